// Stand-in for the Spira data-sync service's plug-in contract: the service loads a plug-in through
// this interface, calls Setup once, Execute on each run, then Dispose.
using System;
using System.Diagnostics;

namespace Inflectra.SpiraTest.PlugIns
{
    /// <summary>
    /// The outcome of one data-synchronization run
    /// </summary>
    public enum ServiceReturnType
    {
        Success,
        Failure
    }

    /// <summary>
    /// The contract a data-sync plug-in implements
    /// </summary>
    public interface IDataSyncPlugIn : IDisposable
    {
        void Setup(EventLog eventLog, bool traceLogging, int dataSyncSystemId, string webServiceBaseUrl, string internalLogin, string internalPassword, string connectionString, string externalLogin, string externalPassword, int timeOffsetHours, bool autoMapUsers, string custom01, string custom02, string custom03, string custom04, string custom05);

        ServiceReturnType Execute(DateTime? lastSyncDate, DateTime serverDateTime);
    }
}
