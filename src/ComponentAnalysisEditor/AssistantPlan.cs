using System;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// A small MCAT-specific plan returned by ChatGPT as strict JSON.
    /// </summary>
    internal sealed class AssistantPlan
    {
        /// <summary>
        /// Target and Value start as empty strings rather than null, so they stay non-null when the
        /// JSON omits them.
        /// </summary>
        public string Target { get; set; } = "";
        public string Value { get; set; } = "";
        public string Action { get; set; }
        public string Folder { get; set; }
        public string Message { get; set; }
    }

}
