/*
 * Checks what one or two runs carry from the Spira seed into YouTrack: an incident and a task as
 * issues with mapped fields, an incident comment, and an attachment. It also checks the links,
 * marker and mappings the plug-in writes back into Spira.
 */
using System;
using System.Linq;
using System.Text;
using Inflectra.SpiraTest.PlugIns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace YouTrackDataSync.Tests
{
    public class SpiraToYouTrackTests
    {
        [Fact]
        public void SpiraIncidentBecomesYouTrackIssue()
        {
            using (Sync sync = new Sync())
            {
                // Run with no last sync date, as a first sync.
                Assert.Equal(ServiceReturnType.Success, sync.Run());

                JObject issue = sync.IssueNamed("Report export times out");
                Assert.Contains("Exporting a large report times out", (string)issue["description"]);
                Assert.Equal("Bug", Sync.Field(issue, "Type"));
                Assert.Equal("Major", Sync.Field(issue, "Priority"));
                Assert.Equal("Normal", Sync.Field(issue, "Severity"));
                Assert.Equal("Open", Sync.Field(issue, "State"));
                Assert.Equal("ring-2", Sync.Field(issue, "Assignee", "ringId"));
                Assert.Equal("Backend", Sync.Field(issue, "Component"));

                string issueId = (string)issue["id"];
                // The plug-in is expected to leave, on incident 1, a Spira document whose address
                // is the YouTrack base URL plus issue/ and the new issue's id.
                Assert.Contains(sync.Spira.Data.Documents, d => d.AttachedArtifacts[0].ArtifactId == 1 && d.AttachedArtifacts[0].ArtifactTypeId == 3 && d.FilenameOrUrl == sync.YouTrackUrl + "issue/" + issueId);
                Assert.EndsWith(DataSync.DATA_SYNC_TOKEN, sync.Spira.Data.Incidents.Single(i => i.IncidentId == 1).Description);
                // The artifact mapping ties incident 1 to the issue id under field 3, while the
                // task test below expects field 6 for a task.
                Assert.Contains(sync.Spira.Data.Mappings, m => m.Kind == "Artifact" && m.Field == 3 && m.InternalId == 1 && m.ExternalKey == issueId);
            }
        }

        [Fact]
        public void SpiraTaskBecomesYouTrackIssueOfTaskType()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();

                JObject issue = sync.IssueNamed("Prepare the demo data");
                Assert.Equal("Task", Sync.Field(issue, "Type"));
                Assert.Equal("Submitted", Sync.Field(issue, "State"));
                Assert.Contains(sync.Spira.Data.Mappings, m => m.Kind == "Artifact" && m.Field == 6 && m.InternalId == 1 && m.ExternalKey == (string)issue["id"]);
            }
        }

        [Fact]
        public void SpiraCommentsReachYouTrackOnce()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();
                // The incident is marked changed and synced again; Single then fails if the second
                // run posts the same comment a second time.
                sync.Spira.Data.Incidents.Single(i => i.IncidentId == 1).LastUpdateDate = DateTime.UtcNow;
                sync.Run();

                JArray comments = (JArray)sync.IssueNamed("Report export times out")["comments"];
                Assert.Single(comments);
                // The expected text carries the Spira comment text followed by a bracketed tag
                // with a number.
                Assert.Contains("Happens with reports over 10 MB [SpiraYouTrackDataSync 1]", (string)comments[0]["text"]);
                Assert.Equal("ring-2", (string)comments[0]["author"]["ringId"]);
            }
        }

        [Fact]
        public void SpiraAttachmentReachesYouTrack()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();

                JToken attachment = sync.IssueNamed("Report export times out")["attachments"].Single();
                Assert.Equal("export-log.txt", (string)attachment["name"]);
                Assert.Equal("export started\nexport timed out after 30 s\n", Encoding.UTF8.GetString(Convert.FromBase64String((string)attachment["content"])));
            }
        }

        [Fact]
        public void YouTrackCommentsPastTheFirstPageAreCompared()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();
                JArray comments = (JArray)sync.IssueNamed("Report export times out")["comments"];
                for (int i = 0; i < 100; i++)
                {
                    // A hundred comments are put ahead of the one synced from Spira, which becomes
                    // the 101st. A plug-in that read only a page ending before it would post it
                    // again and make 102.
                    comments.Insert(0, new JObject { ["id"] = "4-" + (1000 + i), ["text"] = "note " + i, ["created"] = 0, ["author"] = new JObject { ["ringId"] = "ring-1" }, ["deleted"] = false });
                }
                sync.Spira.Data.Incidents.Single(i => i.IncidentId == 1).LastUpdateDate = DateTime.UtcNow;
                sync.Run();

                Assert.Equal(101, comments.Count);
            }
        }
    }
}
