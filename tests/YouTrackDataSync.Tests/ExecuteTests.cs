/*
 * Checks that Execute fails and logs ER01 when the YouTrack access token is empty, with nothing
 * listening at either address.
 */
using System.Linq;
using Inflectra.SpiraTest.PlugIns;
using Xunit;

namespace YouTrackDataSync.Tests
{
    public class ExecuteTests
    {
        [Fact]
        public void EmptyAccessTokenFailsWithER01()
        {
            using (Sync sync = new Sync(false))
            {
                IDataSyncPlugIn plugIn = Sync.SetUp(sync.Log, "http://127.0.0.1:9", "PleaseChange", "http://127.0.0.1:9/", "");
                Assert.Equal(ServiceReturnType.Failure, plugIn.Execute(null, System.DateTime.UtcNow));
                Assert.Contains(sync.Messages, m => m.StartsWith("ER01 Unable to authenticate with YouTrack API"));
            }
        }
    }
}
