/*
 * Holds two shared integer constants; because they are const, their values are compiled into each
 * caller.
 */
namespace ComponentAnalysisEditor
{
    public static class Const
    {
        public const int MaxNumArea = 20;
        public const int DefaultMaxPeakCount = 1;
    }
}
