using System.Collections.Generic;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    // Demonstration > Settings: edits config/DemonstrationFlow.xml (settings, nodes, compound rules).
    internal sealed class DemonstrationFlowEditorWindow : FlowEditorWindow
    {
        private DemonstrationFlow flow;

        public DemonstrationFlowEditorWindow() : base("Demonstration flow")
        {
        }

        protected override void LoadFlow(bool useDefault)
        {
            flow = useDefault ? DemonstrationFlow.CreateDefault() : DemonstrationFlowSettings.GetEditableCopy();
            ShowTables("Flow", new List<DemonstrationFlow> { flow }, "Nodes", flow.Nodes,
                "Compound rules (sample names separated by ';')", flow.CompoundRules);
        }

        protected override List<string> ValidateFlow()
        {
            return flow.Validate();
        }

        protected override void SaveFlow()
        {
            DemonstrationFlowSettings.Save(flow);
        }

        protected override void DrawFlow()
        {
            var nodes = new List<FlowDiagramNode>();
            var edges = new List<FlowDiagramEdge>();
            foreach (DemonstrationFlowNode node in flow.Nodes)
            {
                if (node == null) continue;
                DrawNode(node.Id, node.Label, node.X, node.Y, node.Kind == DemonstrationFlowNodeKind.Action ? Brushes.AliceBlue : null, nodes);
                if (node.Kind == DemonstrationFlowNodeKind.End) continue;
                edges.Add(Edge(node.Id, node.Yes, node.Kind == DemonstrationFlowNodeKind.Condition ? "Yes" : null, Brushes.SeaGreen));
                if (node.Kind == DemonstrationFlowNodeKind.Condition) edges.Add(Edge(node.Id, node.No, "No", Brushes.Firebrick));
            }
            DrawConnections(nodes, edges);
        }
    }
}
