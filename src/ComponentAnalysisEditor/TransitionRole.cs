/*
 * Declares nine transition roles; Auto, numbered 0, is the default value.
 */
using System.Security.Cryptography;
using System.Windows;

namespace ComponentAnalysisEditor
{
    public enum TransitionRole
    {
        Auto,
        Quan,
        QuanPlus,
        QuanMin,
        QuanMax,
        QuanSubtract,
        Qual,
        QualPlus,
        QualBetween
    }
}
