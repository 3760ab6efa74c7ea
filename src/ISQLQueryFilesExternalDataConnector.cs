using MqCenCore;
using System.Data;
using VNDBUtils;

namespace VNExtConnector
{
    internal interface ISQLQueryFilesExternalDataConnector
    {
        /// <summary>
        /// Rows that ExtSystemQueryRule.Load turns into rules.
        /// </summary>
        DataTable QueryRules { get; set; }

        ExtConnectorConfiguration Configuration { get; set; }

        VNDataStore Source { get; set; }

        /// <summary>
        /// Export process turnaround. This is called before the data is created. 
        /// Ex. We could export entities that have a specific field changed, put a flag on the rows, wait confirmation.
        ///     And repeat N times until the process is complete.
        /// </summary>
        bool OnBeforeQueryData(ExtSystemFileTx fileTx);
        
        /// <summary>
        /// This will usually be the unique identifier of the entity. Ex. User Name, GID, AID...
        /// </summary>
        string GetSelectAppend();
    }
}
