/*
 * Supplies the peak-judgement flow to the generic flow editor base. LoadFlow fills the shared flow
 * field from the defaults or an editable copy. The base's validate, save and draw hooks all act on
 * that same object, so LoadFlow has to run before any of them. DrawFlow turns each node into a
 * diagram box and each of its outgoing links into a coloured edge.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    // Settings > Peak judgement flow: edits a copy of config/PeakJudgementFlow.xml and activates it on save.
    internal sealed class PeakJudgementEditorWindow : FlowEditorWindow
    {
        private PeakJudgementFlow flow;

        public PeakJudgementEditorWindow() : base("Peak judgement flow")
        {
        }

        protected override void LoadFlow(bool useDefault)
        {
            flow = useDefault ? PeakJudgementFlow.CreateDefault() : PeakJudgementSettings.GetEditableCopy();
            // The flow itself is shown as a one-row table beside its node list.
            ShowTables("Flow", new List<PeakJudgementFlow> { flow }, "Nodes", flow.Nodes);
        }

        protected override List<string> ValidateFlow()
        {
            return flow.Validate();
        }

        protected override void SaveFlow()
        {
            PeakJudgementSettings.SaveAndActivate(flow);
        }

        protected override void DrawFlow()
        {
            var nodes = new List<FlowDiagramNode>();
            var edges = new List<FlowDiagramEdge>();
            foreach (PeakFlowNode node in flow.Nodes)
            {
                if (node == null) continue;
                // Only result nodes get a fill. The colour's enum name is handed to BrushConverter
                // as a named WPF colour, with Black replaced by DarkGray.
                Brush fill = node.Kind == PeakFlowNodeKind.Result ? (Brush)new BrushConverter().ConvertFromString(node.Color == PeakFlowColor.Black ? "DarkGray" : node.Color.ToString()) : null;
                DrawNode(node.Id, node.Label, node.X, node.Y, fill, nodes);
                // Every non-result node gets a Yes link. Only condition nodes label it, so a plain
                // step's single link is drawn without a label.
                if (node.Kind != PeakFlowNodeKind.Result) edges.Add(Edge(node.Id, node.Yes, node.Kind == PeakFlowNodeKind.Condition ? "Yes" : null, Brushes.SeaGreen));
                // Only condition nodes branch further, adding the No and N/A links.
                if (node.Kind != PeakFlowNodeKind.Condition) continue;
                edges.Add(Edge(node.Id, node.No, "No", Brushes.Firebrick));
                edges.Add(Edge(node.Id, node.Unavailable, "N/A", Brushes.Gray));
            }
            DrawConnections(nodes, edges);
        }
    }
}
