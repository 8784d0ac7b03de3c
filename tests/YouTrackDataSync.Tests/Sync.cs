using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Inflectra.SpiraTest.PlugIns;
using Newtonsoft.Json.Linq;
using SpiraStub;
using Xunit;
using YouTrackDataSync;
using YouTrackStub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YouTrackDataSync.Tests
{
    /// <summary>
    /// Both stand-ins on free loopback ports with their seeds, an event log of its own, and runs of
    /// the plug-in as the data-sync service makes them
    /// </summary>
    public sealed class Sync : IDisposable
    {
        public const string Token = "perm:YWRtaW4=.c3R1Yg==.stand-in-token";

        public SpiraServer Spira { get; private set; }
        public YouTrackServer YouTrack { get; private set; }
        public EventLog Log { get; private set; }
        public string Password = "PleaseChange";
        public string YouTrackUrl;

        public Sync(bool startServers = true)
        {
            // Mono's local event log keeps entries under the folder named in MONO_EVENTLOG_TYPE. A
            // new folder per Sync means Messages sees only this test's entries.
            string folder = Path.Combine(Path.GetTempPath(), "ytds-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            EventLog.CreateEventSource("YouTrackDataSync", "Application");
            Log = new EventLog("Application", ".", "YouTrackDataSync");
            if (startServers)
            {
                string seeds = AppDomain.CurrentDomain.BaseDirectory;
                Spira = SpiraServer.Start(FreePort(), Path.Combine(seeds, "spira.json"));
                // Each server gets its own port, and YouTrackUrl is copied so a test can still aim
                // runs at it after Dispose closes the listener.
                YouTrack = YouTrackServer.Start(FreePort(), Path.Combine(seeds, "youtrack.json"));
                YouTrackUrl = YouTrack.BaseUrl;
            }
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static DataSync SetUp(EventLog log, string spiraUrl, string password, string youTrackUrl, string token)
        {
            DataSync plugIn = new DataSync();
            plugIn.Setup(log, true, 1, spiraUrl, "fredbloggs", password, youTrackUrl, "", "", 0, false, token, "Task", "", "", "");
            return plugIn;
        }

        /// <summary>
        /// One run: a new plug-in, Setup, Execute and Dispose, as the service makes it
        /// </summary>
        public ServiceReturnType Run(DateTime? lastSyncDate = null, string token = Token)
        {
            // A new plug-in is set up for every run, and Dispose in finally runs even when Execute
            // throws.
            IDataSyncPlugIn plugIn = SetUp(Log, Spira.BaseUrl, Password, YouTrackUrl, token);
            try
            {
                return plugIn.Execute(lastSyncDate, DateTime.UtcNow);
            }
            finally
            {
                plugIn.Dispose();
            }
        }

        public List<string> Messages
        {
            // Re-reads the log on each access, so the list is a snapshot and misses entries
            // written later.
            get { return Log.Entries.Cast<EventLogEntry>().Select(e => e.Message).ToList(); }
        }

        public JObject IssueNamed(string summary)
        {
            // Single throws when no issue or more than one issue has the summary, so each lookup
            // also checks that the summary is unique.
            return YouTrack.Issues.Cast<JObject>().Single(i => (string)i["summary"] == summary);
        }

        public static string Field(JObject issue, string name, string key = "name")
        {
            return (string)issue["fields"][name]?[key];
        }

        public void Dispose()
        {
            // Null-conditional because Sync(false) leaves both servers unset.
            Spira?.Dispose();
            YouTrack?.Dispose();
        }
    }
}
