using System;
using System.Linq;
using Inflectra.SpiraTest.PlugIns;
using Newtonsoft.Json.Linq;
using SpiraStub;
using Xunit;
using YouTrackDataSync.SpiraSoapService;

namespace YouTrackDataSync.Tests
{
    public class RunTests
    {
        [Fact]
        public void ChangesOnEitherSideAfterASyncUpdateTheOtherSide()
        {
            using (Sync sync = new Sync())
            {
                // Taken before the first run and passed to the second, so both edits below fall
                // after the last sync date the plug-in is given.
                DateTime firstRun = DateTime.UtcNow;
                sync.Run();
                RemoteIncident incident = sync.Spira.Data.Incidents.Single(i => i.IncidentId == 1);
                incident.Name = "Report export times out for large reports";
                // Each edit also moves its side's update time forward, since that time, not the
                // changed text, is what marks an item as changed since the last sync.
                incident.LastUpdateDate = DateTime.UtcNow;
                JObject issue = sync.YouTrack.Issue("2-1");
                issue["summary"] = "Login page crashes on every submit";
                issue["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                sync.Run(firstRun);

                Assert.NotNull(sync.IssueNamed("Report export times out for large reports"));
                Assert.Single(sync.Spira.Data.Incidents, i => i.Name == "Login page crashes on every submit");
                // Exact counts of 2 incidents and 4 issues fail the test if the second run adds an
                // item instead of updating the existing one.
                Assert.Equal(2, sync.Spira.Data.Incidents.Count);
                Assert.Equal(4, sync.YouTrack.Issues.Count);
                // Neither side may end up with markup from the other: Spira descriptions must hold
                // no escaped angle brackets and YouTrack descriptions no raw ones.
                Assert.DoesNotContain(sync.Spira.Data.Incidents.Select(i => i.Description).Concat(sync.Spira.Data.Tasks.Select(t => t.Description)), d => d.Contains("&lt;"));
                Assert.DoesNotContain(sync.YouTrack.Issues, i => ((string)i["description"]).Contains("<"));
            }
        }

        [Fact]
        public void AttachmentsAddedAfterTheFirstSyncReachTheOtherSide()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();
                int incidentId = sync.Spira.Data.Incidents.Single(i => i.Name == "Login page crashes on submit").IncidentId.Value;
                JArray attachments = (JArray)sync.YouTrack.Issue("2-1")["attachments"];
                attachments[0]["removed"] = true;
                attachments.Add(new JObject { ["id"] = "6-900", ["name"] = "trace.txt", ["created"] = 0, ["updated"] = 0, ["removed"] = false, ["size"] = 2, ["author"] = new JObject { ["ringId"] = "ring-2" }, ["content"] = "b2s=" });
                foreach (string name in new[] { "first.txt", "second.txt" })
                {
                    sync.Spira.Data.Documents.Add(new StoredDocument { AttachmentId = sync.Spira.Data.Documents.Max(d => d.AttachmentId) + 1, ProjectId = 1, AttachmentTypeId = 1, FilenameOrUrl = name, Size = 2, Content = new byte[] { 111, 107 },
                        AttachedArtifacts = new[] { new RemoteLinkedArtifact { ArtifactId = incidentId, ArtifactTypeId = 3 } } });
                    // The incident's update time is moved forward after each new document so the
                    // following run treats the incident as changed.
                    sync.Spira.Data.Incidents.Single(i => i.IncidentId == incidentId).LastUpdateDate = DateTime.UtcNow;
                    sync.Run();
                }

                // YouTrack keeps every attachment, the removed one included, in the order added:
                // its two seed files, trace.txt from the edit above, then the two Spira documents,
                // one per run.
                Assert.Equal(new[] { "console.log", "steps.txt", "trace.txt", "first.txt", "second.txt" }, attachments.Select(a => (string)a["name"]));
                // Only type 1 documents linked to the incident as artifact type 3 are listed.
                // console.log is absent because it was marked removed in YouTrack, while trace.txt
                // arrived, and names are sorted because Spira order is not checked.
                Assert.Equal(new[] { "first.txt", "second.txt", "steps.txt", "trace.txt" }, sync.Spira.Data.Documents.Where(d => d.AttachedArtifacts[0].ArtifactId == incidentId && d.AttachedArtifacts[0].ArtifactTypeId == 3 && d.AttachmentTypeId == 1).Select(d => d.FilenameOrUrl).OrderBy(n => n));
                Assert.DoesNotContain(sync.Messages, m => m.StartsWith("ER06") || m.StartsWith("ER 67"));
            }
        }

        [Fact]
        public void RefusedSpiraLoginFailsWithER02()
        {
            using (Sync sync = new Sync())
            {
                // Password is read by Run when it calls Setup, so this refusal applies to the next
                // run only.
                sync.Password = "wrong";
                Assert.Equal(ServiceReturnType.Failure, sync.Run());
                Assert.Contains(sync.Messages, m => m.StartsWith("ER02"));
            }
        }

        [Fact]
        public void RefusedProjectConnectLogsER03AndGoesOn()
        {
            using (Sync sync = new Sync())
            {
                // A project mapping for project 99 is put first so the run tries it before the
                // seeded projects. The test expects ER03 for it while the run still succeeds and
                // the seeded incident still reaches YouTrack.
                sync.Spira.Data.Mappings.Insert(0, new StoredMapping { System = 1, Kind = "Project", ProjectId = 99, InternalId = 99, ExternalKey = "DEMO" });
                Assert.Equal(ServiceReturnType.Success, sync.Run());
                Assert.Contains(sync.Messages, m => m.StartsWith("ER03 Unable to connect to SpiraTeam project PR99"));
                Assert.NotNull(sync.IssueNamed("Report export times out"));
            }
        }

        [Fact]
        public void UnreachableYouTrackFails()
        {
            using (Sync sync = new Sync())
            {
                sync.YouTrack.Dispose();
                Assert.Equal(ServiceReturnType.Failure, sync.Run());
                Assert.Contains(sync.Messages, m => m.StartsWith("ER13"));
            }
        }

        [Fact]
        public void DisposedPlugInRefusesSetupAndExecute()
        {
            using (Sync sync = new Sync(false))
            {
                // The addresses point at a port with nothing behind it, which is fine because this
                // test only checks that Setup and Execute throw after Dispose.
                DataSync plugIn = Sync.SetUp(sync.Log, "http://127.0.0.1:9", "", "http://127.0.0.1:9/", Sync.Token);
                plugIn.Dispose();
                Assert.Throws<ObjectDisposedException>(() => plugIn.Setup(sync.Log, false, 1, "", "", "", "", "", "", 0, false, "", "", "", "", ""));
                Assert.Throws<ObjectDisposedException>(() => plugIn.Execute(null, DateTime.UtcNow));
            }
        }

        [Fact]
        public void AccessTokenWorksWithOrWithoutItsPermPrefix()
        {
            using (Sync sync = new Sync())
            {
                Assert.Equal(ServiceReturnType.Success, sync.Run(null, Sync.Token.Substring("perm:".Length)));
                Assert.NotNull(sync.IssueNamed("Report export times out"));
            }
        }
    }
}
