/*
 * Holds three nullable token counts, which the constructor sets once and read-only properties
 * expose.
 */
namespace ComponentAnalysisEditor
{
    internal sealed class AssistantApiUsage
    {
        internal long? InputTokens { get; }
        internal long? CachedInputTokens { get; }
        internal long? OutputTokens { get; }

        /// <summary>
        /// Arguments are stored as given, without checks, so a null count stays distinct from zero.
        /// </summary>
        internal AssistantApiUsage(long? inputTokens, long? cachedInputTokens, long? outputTokens)
        {
            InputTokens = inputTokens;
            CachedInputTokens = cachedInputTokens;
            OutputTokens = outputTokens;
        }
    }
}
