using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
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
                Assert.Contains(sync.Spira.Data.Documents, d => d.AttachedArtifacts[0].ArtifactId == incident.IncidentId && d.FilenameOrUrl == sync.YouTrackUrl + "issue/2-1");
                Assert.EndsWith(DataSync.DATA_SYNC_TOKEN, (string)sync.YouTrack.Issue("2-1")["description"]);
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
                Assert.DoesNotContain(sync.Messages, m => m.StartsWith("ER45"));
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
                Func<string[]> files = () => sync.Spira.Data.Documents.Where(d => d.AttachedArtifacts[0].ArtifactId == incidentId && d.AttachedArtifacts[0].ArtifactTypeId == 3 && d.AttachmentTypeId == 1)
                    .Select(d => d.FilenameOrUrl + ":" + Encoding.UTF8.GetString(d.Content)).ToArray();
                Assert.Equal(new[] { "console.log:TypeError: form is undefined\n", "steps.txt:1. open /login\n2. press Send\n" }, files());

                sync.YouTrack.Issue("2-1")["attachments"][0]["removed"] = true;
                JToken steps = sync.YouTrack.Issue("2-1")["attachments"][1];
                steps["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("1. open /login\n"));
                steps["size"] = 15;
                steps["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                sync.Run();

                Assert.Equal(new[] { "steps.txt:1. open /login\n" }, files());
            }
        }
    }
}
