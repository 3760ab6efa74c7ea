/*
 * Contract for exporters that query a source per rule and upload the results.
 */
using VNDBUtils;

namespace VNExtConnector
{
    internal interface IQueryExporter
    {
        void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log);
    }
}
