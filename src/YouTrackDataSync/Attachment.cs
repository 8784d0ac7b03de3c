/*
 * Holds one attachment's metadata and content as public fields, all set through a single
 * constructor. Equals and GetHashCode compare attachments by value, with the byte buffer compared
 * element by element. Only some fields take part in that comparison.
 */
using System;
using System.Collections;

namespace YouTrackDataSync
{
    public class Attachment
    {
        /// <summary>
        /// Compared in Equals, unlike spiraAttachId, isDeleted and operation. Two attachments that
        /// differ only in those three fields count as equal.
        /// </summary>
        public string internalAttachId;
        public int spiraAttachId;
        public string fileName;
        public string fileExtension;
        public string description;
        public DateTime creationDate;
        public string authorId;
        public int fileSize;
        public byte[] buffer;
        public bool isDeleted;
        public int operation;

        public Attachment(string internalAttachId, int spiraAttachId, string fileName, string fileExtension, string description, DateTime creationDate, string authorId, int fileSize, byte[] buffer, bool isDeleted, int operation)
        {
            this.internalAttachId = internalAttachId;
            this.spiraAttachId = spiraAttachId;
            this.fileName = fileName;
            this.fileExtension = fileExtension;
            this.description = description;
            this.creationDate = creationDate;
            this.authorId = authorId;
            this.fileSize = fileSize;
            this.buffer = buffer;
            this.isDeleted = isDeleted;
            this.operation = operation;
        }

        /// <summary>
        /// Returns false for null or a non-Attachment. The buffers match when both are null or
        /// their bytes match one by one. The arrays need not be the same instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            Attachment a = obj as Attachment;
            return a != null &&
                   internalAttachId == a.internalAttachId &&
                   fileName == a.fileName &&
                   fileExtension == a.fileExtension &&
                   description == a.description &&
                   creationDate == a.creationDate &&
                   authorId == a.authorId &&
                   fileSize == a.fileSize &&
                   StructuralComparisons.StructuralEqualityComparer.Equals(buffer, a.buffer);
        }

        /// <summary>
        /// Hashes the fields that Equals compares, so equal attachments hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // Lets the multiply-and-add wrap on overflow instead of throwing, even in a checked
            // build.
            unchecked
            {
                int hash = 17;
                // Null strings add 0. With a null internalAttachId, hash becomes 17 * 31 + 0 =
                // 527.
                hash = hash * 31 + (internalAttachId?.GetHashCode() ?? 0);
                hash = hash * 31 + (fileName?.GetHashCode() ?? 0);
                hash = hash * 31 + (fileExtension?.GetHashCode() ?? 0);
                hash = hash * 31 + (description?.GetHashCode() ?? 0);
                hash = hash * 31 + creationDate.GetHashCode();
                hash = hash * 31 + (authorId?.GetHashCode() ?? 0);
                hash = hash * 31 + fileSize;
                // Hashes the buffer by content, matching how Equals compares it. Equal byte arrays
                // in different instances give the same hash.
                return hash * 31 + StructuralComparisons.StructuralEqualityComparer.GetHashCode(buffer);
            }
        }

        public override string ToString()
        {
            // Adds nothing to the object default, which returns the type's full name,
            // "YouTrackDataSync.Attachment".
            return base.ToString();
        }
    }
}
