// The start: does the data-sync service's part for one run of the plug-in, and no more.
// Usage: mono DataSyncHost.exe [last sync date (UTC), e.g. 2026-12-13T10:00:00Z]
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using Inflectra.SpiraTest.PlugIns;
using YouTrackDataSync;

namespace DataSyncHost
{
    /// <summary>
    /// Runs the plug-in once from the command line and reports what happened through the console
    /// and the exit code.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 0 only when Execute reports Success and 1 for any other result. A missing or
        /// unparsable setting or argument throws before the plug-in runs.
        /// </summary>
        public static int Main(string[] args)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // Null means there is no earlier sync. The run is then reported as a full sync, and
            // Execute receives null.
            DateTime? lastSyncDate = null;
            if (args.Length > 0)
            {
                // The argument is read in the invariant culture and kept as UTC. A string without
                // an offset is taken as UTC, not local time.
                lastSyncDate = DateTime.Parse(args[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }

            if (!EventLog.SourceExists("YouTrackDataSync"))
            {
                EventLog.CreateEventSource("YouTrackDataSync", "Application");
            }
            EventLog eventLog = new EventLog("Application", ".", "YouTrackDataSync");
            // Counting the entries before the run lets the loop below print only the entries added
            // after this point.
            int firstEntry = eventLog.Entries.Count;
            DateTime runStart = DateTime.UtcNow;
            Console.WriteLine("Run started at " + runStart.ToString("yyyy-MM-ddTHH:mm:ssZ") + (lastSyncDate.HasValue ? ", last sync date " + lastSyncDate.Value.ToString("o") : ", full sync"));

            IDataSyncPlugIn plugIn = new DataSync();
            // bool.Parse and int.Parse throw when a key is absent or malformed, so every one of
            // these keys must be in the app settings.
            plugIn.Setup(eventLog, bool.Parse(settings["TraceLogging"]), int.Parse(settings["DataSyncSystemId"]), settings["SpiraUrl"], settings["SpiraLogin"], settings["SpiraPassword"],
                settings["YouTrackUrl"], settings["ExternalLogin"], settings["ExternalPassword"], int.Parse(settings["TimeOffsetHours"]), bool.Parse(settings["AutoMapUsers"]),
                settings["Custom01"], settings["Custom02"], settings["Custom03"], settings["Custom04"], settings["Custom05"]);
            // The upper bound is read after Setup, so it is a little later than runStart.
            ServiceReturnType result = plugIn.Execute(lastSyncDate, DateTime.UtcNow);

            Console.WriteLine("Result: " + result);
            for (int i = firstEntry; i < eventLog.Entries.Count; i++)
            {
                EventLogEntry entry = eventLog.Entries[i];
                Console.WriteLine(entry.EntryType + ": " + entry.Message.TrimEnd());
            }
            plugIn.Dispose();
            return result == ServiceReturnType.Success ? 0 : 1;
        }
    }
}
