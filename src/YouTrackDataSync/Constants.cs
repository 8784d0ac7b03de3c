namespace YouTrackDataSync
{
    /// <summary>
    /// The Spira ids the plug-in passes to the web service
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The types of Spira artifact
        /// </summary>
        public enum ArtifactType
        {
            Requirement = 1,
            Incident = 3,
            Task = 6
        }

        /// <summary>
        /// The types of Spira document
        /// </summary>
        public enum AttachmentType
        {
            FileAttachment = 1,
            WebLink = 2
        }

        /// <summary>
        /// The types of Spira custom property
        /// </summary>
        public enum CustomPropertyType
        {
            Text = 1,
            Integer = 2,
            Decimal = 3,
            Boolean = 4,
            Date = 5,
            List = 6,
            MultiList = 7,
            User = 8
        }

        /// <summary>
        /// The Spira fields whose values are mapped to external values
        /// </summary>
        public enum FieldValuesType
        {
            Severity = 1,
            Priority = 2,
            IncidentStatus = 3,
            IncidentType = 4,
            RequirementImportance = 18,
            TaskStatus = 57,
            TaskPriority = 59,
            TaskType = 145
        }
    }
}
