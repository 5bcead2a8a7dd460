    /*
     * Holds one chat message as a role string and its text, both settable and null until assigned.
     */
    namespace ComponentAnalysisEditor
    {
        internal sealed class AssistantChatMessage
        {
            public AssistantChatMessage()
            {
            }

            public string Role { get; set; }
            public string Text { get; set; }
        }
    }
