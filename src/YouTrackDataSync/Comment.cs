/*
 * Holds one comment's id, body, author, creation time and deletion flag. It also keeps two parent
 * references, parentId and spiraParentId, and all fields are set through a single constructor. It
 * does not override Equals, so two instances compare by reference.
 */
using System;

namespace YouTrackDataSync
{
    public class Comment
    {
        public string commentId;
        public string body;
        public string creatorId;
        public DateTime creationDate;
        public bool isDeleted;
        public string parentId;
        public int spiraParentId;
        public int operation;

        public Comment(string commentId, string body, string creatorId, DateTime creationDate, bool isDeleted, string parentId, int spiraParentId, int operation)
        {
            this.commentId = commentId;
            this.body = body;
            this.creatorId = creatorId;
            this.creationDate = creationDate;
            this.isDeleted = isDeleted;
            this.parentId = parentId;
            this.spiraParentId = spiraParentId;
            this.operation = operation;
        }
    }
}
