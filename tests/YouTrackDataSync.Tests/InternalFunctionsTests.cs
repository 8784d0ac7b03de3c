/*
 * Checks two helpers directly: how FindMappingByExternalKey picks among mappings that share an
 * external key, and how HtmlRenderAsPlainText turns HTML into text.
 */
using Xunit;
using YouTrackDataSync.SpiraSoapService;

namespace YouTrackDataSync.Tests
{
    public class InternalFunctionsTests
    {
        [Fact]
        public void FindMappingByExternalKeyKeepsOnlyPrimaryEntriesWhenAsked()
        {
            RemoteDataMapping secondary = new RemoteDataMapping { ProjectId = 1, InternalId = 3, ExternalKey = "Open", Primary = false };
            RemoteDataMapping primary = new RemoteDataMapping { ProjectId = 1, InternalId = 2, ExternalKey = "Open", Primary = true };
            RemoteDataMapping otherProject = new RemoteDataMapping { ProjectId = 2, InternalId = 5, ExternalKey = "Open", Primary = true };
            // The other project's entry comes first and the secondary entry comes ahead of the
            // primary one, so a match found by key alone, ignoring project or the primary flag,
            // would return the wrong object.
            RemoteDataMapping[] mappings = { otherProject, secondary, primary };

            Assert.Same(primary, InternalFunctions.FindMappingByExternalKey(1, "Open", mappings, true));
            Assert.Same(secondary, InternalFunctions.FindMappingByExternalKey(1, "Open", mappings, false));
            // A key that no mapping in the project has gives null rather than an exception.
            Assert.Null(InternalFunctions.FindMappingByExternalKey(1, "Closed", mappings, false));
        }

        [Fact]
        public void HtmlRenderAsPlainTextDropsTagsAndDecodesEntities()
        {
            // The expected text keeps <cheap>, so entities must be decoded after tags are
            // stripped; otherwise the decoded angle brackets would be removed as a tag.
            Assert.Equal("Fish & chips <cheap>", InternalFunctions.HtmlRenderAsPlainText("<p>Fish &amp; <b>chips</b> &lt;cheap&gt;</p>"));
        }
    }
}
