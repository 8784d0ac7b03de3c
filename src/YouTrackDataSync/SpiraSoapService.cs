/*
 * Declares the Spira SOAP operations as a WCF service contract, together with a client that
 * forwards each call to the channel ClientBase creates, and the data contracts those calls carry.
 * The contract and every data contract share SoapNamespace.Value. WCF builds SOAP actions and
 * message element names from that namespace and the member names, so both must match what the
 * service expects. SpiraClientFactory builds the client from a binding and an address.
 * InternalFunctions works on the RemoteArtifact, RemoteDataMapping and RemoteProjectUser objects
 * these calls carry. Operations marked with a fault contract can fail with a typed
 * ValidationFaultMessage detail.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace YouTrackDataSync.SpiraSoapService
{
    /// <summary>
    /// The operations of the Spira SOAP web service that the plug-in calls
    /// </summary>
    [ServiceContract(Namespace = SoapNamespace.Value)]
    public interface ISoapService
    {
        /// <summary>
        /// No Action is set, so WCF derives each operation's SOAP action from the namespace, the
        /// interface name and the method name. Renaming a method here changes what is sent.
        /// </summary>
        [OperationContract]
        bool Connection_Authenticate2(string userName, string password, string plugInName);

        /// <summary>
        /// The outcome comes back as the bool result, and no fault contract is declared for this
        /// operation.
        /// </summary>
        [OperationContract]
        bool Connection_ConnectToProject(int projectId);

        [OperationContract]
        string System_GetProductName();

        [OperationContract]
        string System_GetWebServerUrl();

        [OperationContract]
        string System_GetArtifactUrl(int navigationLinkId, int projectId, int artifactId, string tabName);

        [OperationContract]
        RemoteDataMapping[] DataMapping_RetrieveProjectMappings(int dataSyncSystemId);

        [OperationContract]
        RemoteDataMapping[] DataMapping_RetrieveUserMappings(int dataSyncSystemId);

        [OperationContract]
        RemoteDataMapping[] DataMapping_RetrieveFieldValueMappings(int dataSyncSystemId, int artifactFieldId);

        [OperationContract]
        RemoteDataMapping DataMapping_RetrieveCustomPropertyMapping(int dataSyncSystemId, int artifactTypeId, int customPropertyId);

        [OperationContract]
        RemoteDataMapping[] DataMapping_RetrieveCustomPropertyValueMappings(int dataSyncSystemId, int artifactTypeId, int customPropertyId);

        [OperationContract]
        RemoteDataMapping[] DataMapping_RetrieveArtifactMappings(int dataSyncSystemId, int artifactTypeId);

        /// <summary>
        /// IsOneWay is not set, so void operations are still request-reply: the caller waits for
        /// the reply and receives any fault.
        /// </summary>
        [OperationContract]
        void DataMapping_AddArtifactMappings(int dataSyncSystemId, int artifactTypeId, RemoteDataMapping[] remoteDataMappings);

        [OperationContract]
        void DataMapping_AddUserMappings(int dataSyncSystemId, RemoteDataMapping[] remoteDataMappings);

        [OperationContract]
        RemoteCustomProperty[] CustomProperty_RetrieveForArtifactType(int artifactTypeId, bool includeDeleted);

        /// <summary>
        /// Count and Retrieve take the same filter array, and Retrieve returns one page, chosen by
        /// startingRow and numberOfRows.
        /// </summary>
        [OperationContract]
        long Incident_Count(RemoteFilter[] remoteFilters);

        [OperationContract]
        RemoteIncident[] Incident_Retrieve(RemoteFilter[] remoteFilters, RemoteSort remoteSort, int startingRow, int numberOfRows);

        [OperationContract]
        RemoteIncident Incident_RetrieveById(int incidentId);

        /// <summary>
        /// Because of the fault contract, a validation failure arrives as
        /// FaultException&lt;ValidationFaultMessage&gt;, and its Detail holds the summary and the
        /// per-field messages.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        RemoteIncident Incident_Create(RemoteIncident remoteIncident);

        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        void Incident_Update(RemoteIncident remoteIncident);

        [OperationContract]
        RemoteComment[] Incident_RetrieveComments(int incidentId);

        /// <summary>
        /// Takes and returns an array of comments, while the task operation below takes and returns
        /// a single comment.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        RemoteComment[] Incident_AddComments(RemoteComment[] remoteComments);

        [OperationContract]
        long Task_Count(RemoteFilter[] remoteFilters);

        [OperationContract]
        RemoteTask[] Task_Retrieve(RemoteFilter[] remoteFilters, RemoteSort remoteSort, int startingRow, int numberOfRows);

        [OperationContract]
        RemoteTask Task_RetrieveById(int taskId);

        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        RemoteTask Task_Create(RemoteTask remoteTask);

        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        void Task_Update(RemoteTask remoteTask);

        [OperationContract]
        RemoteComment[] Task_RetrieveComments(int taskId);

        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        RemoteComment Task_CreateComment(RemoteComment remoteComment);

        [OperationContract]
        RemoteDocument[] Document_RetrieveForArtifact(int artifactTypeId, int artifactId, RemoteFilter[] remoteFilters, RemoteSort remoteSort);

        [OperationContract]
        RemoteDocument Document_RetrieveById(int attachmentId);

        /// <summary>
        /// File contents travel as one byte array inside the message, so large files depend on the
        /// quotas SpiraClientFactory raises.
        /// </summary>
        [OperationContract]
        byte[] Document_OpenFile(int attachmentId);

        /// <summary>
        /// The bytes are sent in the same message as the document's metadata.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        RemoteDocument Document_AddFile(RemoteDocument remoteDocument, byte[] binaryData);

        [OperationContract]
        [FaultContract(typeof(ValidationFaultMessage))]
        RemoteDocument Document_AddUrl(RemoteDocument remoteDocument);

        [OperationContract]
        void Document_Delete(int attachmentId);

        [OperationContract]
        RemoteAssociation[] Association_RetrieveForArtifact(int artifactTypeId, int artifactId, RemoteFilter[] remoteFilters, RemoteSort remoteSort);

        [OperationContract]
        RemoteProjectUser[] Project_RetrieveUserMembership();

        [OperationContract]
        RemoteComment[] Requirement_RetrieveComments(int requirementId);

        [OperationContract]
        RemoteUser User_RetrieveById(int userId);
    }

    /// <summary>
    /// The namespace is a const because attribute arguments must be compile-time constants.
    /// </summary>
    internal static class SoapNamespace
    {
        public const string Value = "urn:YouTrackDataSync:SpiraSoapService";
    }

    /// <summary>
    /// The client of the Spira SOAP web service
    /// </summary>
    public class SoapServiceClient : ClientBase<ISoapService>, ISoapService
    {
        /// <summary>
        /// The binding and the address come from the caller. In this code, SpiraClientFactory
        /// supplies both.
        /// </summary>
        public SoapServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Each method hands its call to Channel, which ClientBase creates and opens on first use.
        /// The class implements ISoapService, so any operation added to the interface needs a
        /// matching forwarder here or the class no longer compiles.
        /// </summary>
        public bool Connection_Authenticate2(string userName, string password, string plugInName) { return Channel.Connection_Authenticate2(userName, password, plugInName); }
        public bool Connection_ConnectToProject(int projectId) { return Channel.Connection_ConnectToProject(projectId); }
        public string System_GetProductName() { return Channel.System_GetProductName(); }
        public string System_GetWebServerUrl() { return Channel.System_GetWebServerUrl(); }
        public string System_GetArtifactUrl(int navigationLinkId, int projectId, int artifactId, string tabName) { return Channel.System_GetArtifactUrl(navigationLinkId, projectId, artifactId, tabName); }
        public RemoteDataMapping[] DataMapping_RetrieveProjectMappings(int dataSyncSystemId) { return Channel.DataMapping_RetrieveProjectMappings(dataSyncSystemId); }
        public RemoteDataMapping[] DataMapping_RetrieveUserMappings(int dataSyncSystemId) { return Channel.DataMapping_RetrieveUserMappings(dataSyncSystemId); }
        public RemoteDataMapping[] DataMapping_RetrieveFieldValueMappings(int dataSyncSystemId, int artifactFieldId) { return Channel.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, artifactFieldId); }
        public RemoteDataMapping DataMapping_RetrieveCustomPropertyMapping(int dataSyncSystemId, int artifactTypeId, int customPropertyId) { return Channel.DataMapping_RetrieveCustomPropertyMapping(dataSyncSystemId, artifactTypeId, customPropertyId); }
        public RemoteDataMapping[] DataMapping_RetrieveCustomPropertyValueMappings(int dataSyncSystemId, int artifactTypeId, int customPropertyId) { return Channel.DataMapping_RetrieveCustomPropertyValueMappings(dataSyncSystemId, artifactTypeId, customPropertyId); }
        public RemoteDataMapping[] DataMapping_RetrieveArtifactMappings(int dataSyncSystemId, int artifactTypeId) { return Channel.DataMapping_RetrieveArtifactMappings(dataSyncSystemId, artifactTypeId); }
        public void DataMapping_AddArtifactMappings(int dataSyncSystemId, int artifactTypeId, RemoteDataMapping[] remoteDataMappings) { Channel.DataMapping_AddArtifactMappings(dataSyncSystemId, artifactTypeId, remoteDataMappings); }
        public void DataMapping_AddUserMappings(int dataSyncSystemId, RemoteDataMapping[] remoteDataMappings) { Channel.DataMapping_AddUserMappings(dataSyncSystemId, remoteDataMappings); }
        public RemoteCustomProperty[] CustomProperty_RetrieveForArtifactType(int artifactTypeId, bool includeDeleted) { return Channel.CustomProperty_RetrieveForArtifactType(artifactTypeId, includeDeleted); }
        public long Incident_Count(RemoteFilter[] remoteFilters) { return Channel.Incident_Count(remoteFilters); }
        public RemoteIncident[] Incident_Retrieve(RemoteFilter[] remoteFilters, RemoteSort remoteSort, int startingRow, int numberOfRows) { return Channel.Incident_Retrieve(remoteFilters, remoteSort, startingRow, numberOfRows); }
        public RemoteIncident Incident_RetrieveById(int incidentId) { return Channel.Incident_RetrieveById(incidentId); }
        public RemoteIncident Incident_Create(RemoteIncident remoteIncident) { return Channel.Incident_Create(remoteIncident); }
        public void Incident_Update(RemoteIncident remoteIncident) { Channel.Incident_Update(remoteIncident); }
        public RemoteComment[] Incident_RetrieveComments(int incidentId) { return Channel.Incident_RetrieveComments(incidentId); }
        public RemoteComment[] Incident_AddComments(RemoteComment[] remoteComments) { return Channel.Incident_AddComments(remoteComments); }
        public long Task_Count(RemoteFilter[] remoteFilters) { return Channel.Task_Count(remoteFilters); }
        public RemoteTask[] Task_Retrieve(RemoteFilter[] remoteFilters, RemoteSort remoteSort, int startingRow, int numberOfRows) { return Channel.Task_Retrieve(remoteFilters, remoteSort, startingRow, numberOfRows); }
        public RemoteTask Task_RetrieveById(int taskId) { return Channel.Task_RetrieveById(taskId); }
        public RemoteTask Task_Create(RemoteTask remoteTask) { return Channel.Task_Create(remoteTask); }
        public void Task_Update(RemoteTask remoteTask) { Channel.Task_Update(remoteTask); }
        public RemoteComment[] Task_RetrieveComments(int taskId) { return Channel.Task_RetrieveComments(taskId); }
        public RemoteComment Task_CreateComment(RemoteComment remoteComment) { return Channel.Task_CreateComment(remoteComment); }
        public RemoteDocument[] Document_RetrieveForArtifact(int artifactTypeId, int artifactId, RemoteFilter[] remoteFilters, RemoteSort remoteSort) { return Channel.Document_RetrieveForArtifact(artifactTypeId, artifactId, remoteFilters, remoteSort); }
        public RemoteDocument Document_RetrieveById(int attachmentId) { return Channel.Document_RetrieveById(attachmentId); }
        public byte[] Document_OpenFile(int attachmentId) { return Channel.Document_OpenFile(attachmentId); }
        public RemoteDocument Document_AddFile(RemoteDocument remoteDocument, byte[] binaryData) { return Channel.Document_AddFile(remoteDocument, binaryData); }
        public RemoteDocument Document_AddUrl(RemoteDocument remoteDocument) { return Channel.Document_AddUrl(remoteDocument); }
        public void Document_Delete(int attachmentId) { Channel.Document_Delete(attachmentId); }
        public RemoteAssociation[] Association_RetrieveForArtifact(int artifactTypeId, int artifactId, RemoteFilter[] remoteFilters, RemoteSort remoteSort) { return Channel.Association_RetrieveForArtifact(artifactTypeId, artifactId, remoteFilters, remoteSort); }
        public RemoteProjectUser[] Project_RetrieveUserMembership() { return Channel.Project_RetrieveUserMembership(); }
        public RemoteComment[] Requirement_RetrieveComments(int requirementId) { return Channel.Requirement_RetrieveComments(requirementId); }
        public RemoteUser User_RetrieveById(int userId) { return Channel.User_RetrieveById(userId); }
    }

    /// <summary>
    /// The shared base lets InternalFunctions set and read custom properties on incidents, tasks
    /// and requirements alike.
    /// </summary>
    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteArtifact
    {
        /// <summary>
        /// No Order is set, so DataContractSerializer writes base-class members before derived ones
        /// and puts each class's members in alphabetical order.
        /// </summary>
        [DataMember] public int? ProjectId { get; set; }
        /// <summary>
        /// Null and empty are different values here. InternalFunctions treats null as empty and
        /// replaces the array whenever it adds a property.
        /// </summary>
        [DataMember] public RemoteArtifactCustomProperty[] CustomProperties { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteIncident : RemoteArtifact
    {
        /// <summary>
        /// Nullable members can be nil on the wire. Non-nullable ones, such as LastUpdateDate and
        /// CompletionPercent, are always written, and an unset one is sent as its default.
        /// </summary>
        [DataMember] public int? IncidentId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int? IncidentStatusId { get; set; }
        [DataMember] public string IncidentStatusName { get; set; }
        [DataMember] public int? IncidentTypeId { get; set; }
        [DataMember] public int? PriorityId { get; set; }
        [DataMember] public int? SeverityId { get; set; }
        [DataMember] public int? OpenerId { get; set; }
        [DataMember] public int? OwnerId { get; set; }
        [DataMember] public DateTime? CreationDate { get; set; }
        [DataMember] public DateTime LastUpdateDate { get; set; }
        [DataMember] public DateTime? StartDate { get; set; }
        [DataMember] public DateTime? ClosedDate { get; set; }
        [DataMember] public int? EstimatedEffort { get; set; }
        [DataMember] public int? ActualEffort { get; set; }
        [DataMember] public int? ProjectedEffort { get; set; }
        [DataMember] public int? RemainingEffort { get; set; }
        [DataMember] public int CompletionPercent { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteTask : RemoteArtifact
    {
        [DataMember] public int? TaskId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        /// <summary>
        /// Unlike the incident's status and type, the task's status and type ids are not nullable,
        /// so an unset id is sent as 0.
        /// </summary>
        [DataMember] public int TaskStatusId { get; set; }
        [DataMember] public string TaskStatusName { get; set; }
        [DataMember] public int TaskTypeId { get; set; }
        [DataMember] public int? TaskPriorityId { get; set; }
        [DataMember] public int? CreatorId { get; set; }
        [DataMember] public int? OwnerId { get; set; }
        /// <summary>
        /// CreationDate is also non-nullable here, while on incidents and requirements it is
        /// nullable.
        /// </summary>
        [DataMember] public DateTime CreationDate { get; set; }
        [DataMember] public DateTime LastUpdateDate { get; set; }
        [DataMember] public DateTime? StartDate { get; set; }
        [DataMember] public DateTime? EndDate { get; set; }
        [DataMember] public int? EstimatedEffort { get; set; }
        [DataMember] public int? ActualEffort { get; set; }
        [DataMember] public int? ProjectedEffort { get; set; }
        [DataMember] public int? RemainingEffort { get; set; }
        [DataMember] public int CompletionPercent { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteRequirement : RemoteArtifact
    {
        [DataMember] public int? RequirementId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int? StatusId { get; set; }
        [DataMember] public int? ImportanceId { get; set; }
        [DataMember] public int? AuthorId { get; set; }
        [DataMember] public int? OwnerId { get; set; }
        [DataMember] public DateTime? CreationDate { get; set; }
        [DataMember] public DateTime LastUpdateDate { get; set; }
        [DataMember] public int? EstimatedEffort { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteArtifactCustomProperty
    {
        /// <summary>
        /// PropertyNumber is the key InternalFunctions uses to find a property on an artifact.
        /// </summary>
        [DataMember] public int PropertyNumber { get; set; }
        [DataMember] public RemoteCustomProperty Definition { get; set; }
        /// <summary>
        /// Each value type has its own slot, and each InternalFunctions setter fills exactly one of
        /// them.
        /// </summary>
        [DataMember] public string StringValue { get; set; }
        [DataMember] public int? IntegerValue { get; set; }
        [DataMember] public int[] IntegerListValue { get; set; }
        [DataMember] public bool? BooleanValue { get; set; }
        [DataMember] public DateTime? DateTimeValue { get; set; }
        [DataMember] public decimal? DecimalValue { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteCustomProperty
    {
        [DataMember] public int? CustomPropertyId { get; set; }
        [DataMember] public int CustomPropertyTypeId { get; set; }
        [DataMember] public int PropertyNumber { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string CustomPropertyFieldName { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteDataMapping
    {
        /// <summary>
        /// ProjectId and InternalId are non-nullable, so the FindMapping searches compare them
        /// directly. ExternalKey is compared as exact, case-sensitive text.
        /// </summary>
        [DataMember] public int ProjectId { get; set; }
        [DataMember] public int InternalId { get; set; }
        [DataMember] public string ExternalKey { get; set; }
        /// <summary>
        /// In the code shown, Primary is read only by FindMappingByExternalKey when
        /// onlyPrimaryEntries is true.
        /// </summary>
        [DataMember] public bool Primary { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteFilter
    {
        /// <summary>
        /// A filter pairs a property name with a date range.
        /// </summary>
        [DataMember] public string PropertyName { get; set; }
        [DataMember] public DateRange DateRangeValue { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class DateRange
    {
        [DataMember] public DateTime? StartDate { get; set; }
        [DataMember] public DateTime? EndDate { get; set; }
        /// <summary>
        /// ConsiderTimes is a plain bool and is sent as false when it is not set.
        /// </summary>
        [DataMember] public bool ConsiderTimes { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteSort
    {
        [DataMember] public string PropertyName { get; set; }
        /// <summary>
        /// SortAscending is sent as false when it is not set.
        /// </summary>
        [DataMember] public bool SortAscending { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteAssociation
    {
        [DataMember] public int DestArtifactId { get; set; }
        [DataMember] public int DestArtifactTypeId { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteDocument
    {
        [DataMember] public int? AttachmentId { get; set; }
        [DataMember] public int? ProjectId { get; set; }
        [DataMember] public int AttachmentTypeId { get; set; }
        [DataMember] public string AttachmentTypeName { get; set; }
        [DataMember] public string FilenameOrUrl { get; set; }
        [DataMember] public string Description { get; set; }
        /// <summary>
        /// UploadDate and EditedDate are non-nullable, so they are always sent, as
        /// DateTime.MinValue when unset.
        /// </summary>
        [DataMember] public DateTime UploadDate { get; set; }
        [DataMember] public DateTime EditedDate { get; set; }
        [DataMember] public int Size { get; set; }
        /// <summary>
        /// Each linked artifact pairs an artifact id with an artifact type id.
        /// </summary>
        [DataMember] public RemoteLinkedArtifact[] AttachedArtifacts { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteLinkedArtifact
    {
        [DataMember] public int ArtifactId { get; set; }
        [DataMember] public int ArtifactTypeId { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteComment
    {
        [DataMember] public int? CommentId { get; set; }
        /// <summary>
        /// A comment names its artifact by id only, and the operation it goes through (the
        /// Incident_, Task_ or Requirement_ calls) fixes the artifact type.
        /// </summary>
        [DataMember] public int ArtifactId { get; set; }
        [DataMember] public int? UserId { get; set; }
        [DataMember] public string Text { get; set; }
        [DataMember] public DateTime? CreationDate { get; set; }
        /// <summary>
        /// IsDeleted is a plain bool and is false unless set.
        /// </summary>
        [DataMember] public bool IsDeleted { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteProjectUser
    {
        /// <summary>
        /// GetUserEquivalent skips members whose UserId is null. It joins FirstName and LastName
        /// with one space to match YouTrack full names.
        /// </summary>
        [DataMember] public int? UserId { get; set; }
        [DataMember] public string FirstName { get; set; }
        [DataMember] public string LastName { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class RemoteUser
    {
        /// <summary>
        /// Only the id is carried.
        /// </summary>
        [DataMember] public int? UserId { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class ValidationFaultMessage
    {
        /// <summary>
        /// This is the detail type of every operation marked with FaultContract: a Summary for the
        /// whole failure, plus one item per field in Messages.
        /// </summary>
        [DataMember] public string Summary { get; set; }
        [DataMember] public ValidationFaultMessageItem[] Messages { get; set; }
    }

    [DataContract(Namespace = SoapNamespace.Value)]
    public class ValidationFaultMessageItem
    {
        /// <summary>
        /// Each item pairs a field name with its message.
        /// </summary>
        [DataMember] public string FieldName { get; set; }
        [DataMember] public string Message { get; set; }
    }
}
