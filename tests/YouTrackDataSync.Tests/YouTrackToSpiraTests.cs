/*
 * Tests a sync from a stubbed YouTrack to a stubbed Spira. Each test builds a disposable Sync
 * fixture, calls Run, and then checks the incidents, tasks, comments and documents held in the
 * Spira stub's Data. Some tests then edit the YouTrack issue JSON, set its "updated" field to the
 * current Unix time in milliseconds, and run again to check that the change reaches Spira.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SpiraStub;
using Xunit;
using YouTrackDataSync.SpiraSoapService;

namespace YouTrackDataSync.Tests
{
    public class YouTrackToSpiraTests
    {
        [Fact]
        public void YouTrackIssueBecomesSpiraIncident()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();

                RemoteIncident incident = sync.Spira.Data.Incidents.Single(i => i.Name == "Login page crashes on submit");
                Assert.Contains("<strong>crashes</strong>", incident.Description);
                Assert.Equal(1, incident.IncidentTypeId);
                Assert.Equal(1, incident.PriorityId);
                Assert.Equal(2, incident.SeverityId);
                Assert.Equal(2, incident.IncidentStatusId);
                Assert.Equal(2, incident.OpenerId);
                Assert.Equal(1, incident.OwnerId);
                Assert.Equal(11, incident.CustomProperties.Single(p => p.PropertyNumber == 1).IntegerValue);
                // Besides copying fields, the sync stores a document on the incident whose
                // FilenameOrUrl is the YouTrack issue URL, which links back to issue 2-1.
                Assert.Contains(sync.Spira.Data.Documents, d => d.AttachedArtifacts[0].ArtifactId == incident.IncidentId && d.FilenameOrUrl == sync.YouTrackUrl + "issue/2-1");
                // The sync also writes back to YouTrack: after a run, the issue description ends
                // with DataSync.DATA_SYNC_TOKEN.
                Assert.EndsWith(DataSync.DATA_SYNC_TOKEN, (string)sync.YouTrack.Issue("2-1")["description"]);

                // The reporter is changed to "ring-9" and the sync runs again. The test expects
                // the incident's OpenerId to become null while OwnerId keeps its value.
                sync.YouTrack.Issue("2-1")["reporter"] = "ring-9";
                sync.YouTrack.Issue("2-1")["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                sync.Run();
                incident = sync.Spira.Data.Incidents.Single(i => i.Name == "Login page crashes on submit");
                Assert.Null(incident.OpenerId);
                Assert.Equal(1, incident.OwnerId);
            }
        }

        [Fact]
        public void YouTrackIssueOfTaskTypeBecomesSpiraTask()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();

                RemoteTask task = sync.Spira.Data.Tasks.Single(t => t.Name == "Update the install guide");
                Assert.Equal(1, task.TaskTypeId);
                Assert.Equal(1, task.TaskStatusId);
                Assert.Equal(3, task.TaskPriorityId);
                Assert.Equal(2, task.OwnerId);
                Assert.Equal(1, task.CreatorId);
                // The test expects the run to log no message that starts with "ER45".
                Assert.DoesNotContain(sync.Messages, m => m.StartsWith("ER45"));

                // This is a Spira-side document attached to the task (artifact type 6). Its Size
                // of 2 matches its two content bytes, and its id is one more than the largest
                // AttachmentId already stored.
                sync.Spira.Data.Documents.Add(new StoredDocument { AttachmentId = sync.Spira.Data.Documents.Max(d => d.AttachmentId) + 1, ProjectId = 1, AttachmentTypeId = 1, FilenameOrUrl = "spira-notes.txt", Size = 2, Content = new byte[] { 111, 107 },
                    AttachedArtifacts = new[] { new RemoteLinkedArtifact { ArtifactId = task.TaskId.Value, ArtifactTypeId = 6 } } });
                JObject issue = sync.YouTrack.Issue("2-2");
                ((JArray)issue["attachments"]).Add(new JObject { ["id"] = "6-900", ["name"] = "install-notes.txt", ["created"] = 0, ["updated"] = 0, ["removed"] = false, ["size"] = 2, ["author"] = new JObject { ["ringId"] = "ring-2" }, ["content"] = "b2s=" });
                issue["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                sync.Run();
                // Only the YouTrack attachment's arrival on the task is asserted; the Spira-only
                // document added above is not checked.
                Assert.Contains(sync.Spira.Data.Documents, d => d.AttachedArtifacts[0].ArtifactId == task.TaskId && d.AttachedArtifacts[0].ArtifactTypeId == 6 && d.FilenameOrUrl == "install-notes.txt");
            }
        }

        [Fact]
        public void YouTrackCommentsReachSpiraOnce()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();
                sync.Run();

                int incidentId = sync.Spira.Data.Incidents.Single(i => i.Name == "Login page crashes on submit").IncidentId.Value;
                RemoteComment comment = sync.Spira.Data.IncidentComments.Single(c => c.ArtifactId == incidentId);
                Assert.Contains("Seen on Firefox too.", comment.Text);
                // The comment text ends with a marker that carries the YouTrack comment id, 4-1.
                Assert.EndsWith("[SpiraYouTrackDataSync 4-1]", comment.Text);
                Assert.Equal(2, comment.UserId);
            }
        }

        [Fact]
        public void YouTrackAttachmentsReachSpiraAndRemovedOnesAreDeleted()
        {
            using (Sync sync = new Sync())
            {
                sync.Run();
                int incidentId = sync.Spira.Data.Incidents.Single(i => i.Name == "Login page crashes on submit").IncidentId.Value;
                // This is a lambda, so each call reads the current Documents again. It keeps file
                // attachments (type 1) on this incident (artifact type 3) and formats each as
                // "name:content".
                Func<string[]> files = () => sync.Spira.Data.Documents.Where(d => d.AttachedArtifacts[0].ArtifactId == incidentId && d.AttachedArtifacts[0].ArtifactTypeId == 3 && d.AttachmentTypeId == 1)
                    .Select(d => d.FilenameOrUrl + ":" + Encoding.UTF8.GetString(d.Content)).ToArray();
                Assert.Equal(new[] { "console.log:TypeError: form is undefined\n", "steps.txt:1. open /login\n2. press Send\n" }, files());

                // Setting "removed" on the first attachment should delete it from Spira, and
                // replacing the second attachment's content should update its copy.
                sync.YouTrack.Issue("2-1")["attachments"][0]["removed"] = true;
                JToken steps = sync.YouTrack.Issue("2-1")["attachments"][1];
                steps["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("1. open /login\n"));
                // The size is 15 because "1. open /login\n" is 14 characters plus the newline.
                steps["size"] = 15;
                steps["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                sync.Run();

                Assert.Equal(new[] { "steps.txt:1. open /login\n" }, files());
            }
        }
    }
}
