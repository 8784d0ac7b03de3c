/*
 * Checks that Attachment equality and hashing, as a HashSet uses them, ignore differences in the
 * second and the last two constructor arguments but not in the file name.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace YouTrackDataSync.Tests
{
    public class AttachmentTests
    {
        [Fact]
        public void AttachmentsThatDifferOnlyInSyncStateAreFoundInASet()
        {
            byte[] buffer = { 111, 107 };
            DateTime created = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            HashSet<Attachment> seen = new HashSet<Attachment> { new Attachment("6-1", -1, "trace.txt", "", "", created, "ring-1", 2, buffer, false, 1) };

            Assert.Contains(new Attachment("6-1", 7, "trace.txt", "", "", created, "ring-1", 2, buffer, true, 0), seen);
            Assert.DoesNotContain(new Attachment("6-1", -1, "trace.log", "", "", created, "ring-1", 2, buffer, false, 1), seen);
        }
    }
}
