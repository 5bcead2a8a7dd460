/*
 * Declares a snapshot type whose only member reports, as a bool, whether it is current.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ComponentAnalysisEditor
{
    internal interface IAssistantStateSnapshot
    {
        bool IsCurrent();
    }
}
