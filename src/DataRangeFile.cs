/*
 * Builds file-name suffixes for a numeric range: 1 and 500 give "_1-500.range.xml" or
 * "_1-500.diff.xml".
 */
namespace VNExtConnector
{
    class DataRangeFile
    {
        public static string FileSuffix(int firstInRange, int LastInRange)
        {
            return "_" + firstInRange + "-" + LastInRange + ".range.xml";
        }
        public static string FileDiffSuffix(int firstInRange, int LastInRange)
        {
            return "_" + firstInRange + "-" + LastInRange + ".diff.xml";
        }
    }
}
