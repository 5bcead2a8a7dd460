/*
 * Implements IDataReader by handing each file path straight to a ShimadzuGcmsQgdDirectDataReader
 * created with the instance.
 */
namespace ComponentAnalysisEditor
{
    internal sealed class ShimadzuGcmsQgdDataReader : IDataReader
    {
        private readonly ShimadzuGcmsQgdDirectDataReader directReader =
            new ShimadzuGcmsQgdDirectDataReader();

        public Sample ReadSample(string filePath)
        {
            return directReader.ReadSample(filePath);
        }
    }
}
