using System;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    /// <summary>
    /// A computer of the discovery database, known by its NODENAME.
    /// </summary>
    class VecDiscoveryComputer
    {
        private VNDataStore _source;

        public VecDiscoveryComputer(string computerName, VNDataStore source)
        {
            this.ComputerName = computerName;
            this._source = source;
        }

        public string ComputerName { get; set; }

        public int ID { get; set; }

        /// <summary>
        /// Deletes the computer's hardware and node rows from the source, as another computer
        /// reports the same serial number.
        /// </summary>
        public void RemoveBecauseDuplicateSerialNumber(MqCensusSessionCore session)
        {
            try
            {
                int hwRows = this._source.ExecuteNonQuery("DELETE FROM HWMAIN WHERE NODENAME = @p0", this.ComputerName);
                int nodeRows = this._source.ExecuteNonQuery("DELETE FROM NODES WHERE NODENAME = @p0", this.ComputerName);
                MqEventLog.LogInformation("VecDiscoveryComputer.RemoveBecauseDuplicateSerialNumber, Removed the computer " + this.ComputerName + " (ID " + this.ID + "): "
                    + hwRows + " HWMAIN rows and " + nodeRows + " NODES rows.", MqEventLog.EventLogLevel.Information);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
