// Stand-in Spira server: serves the plug-in's ISoapService contract over WCF from memory, loaded from
// a seed file and changed by what the plug-in writes. One line is printed for each write it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using YouTrackDataSync;
using YouTrackDataSync.SpiraSoapService;

namespace SpiraStub
{
    /// <summary>
    /// A data mapping as the stand-in keeps it: kind is Project, User, FieldValue, CustomProperty,
    /// CustomPropertyValue or Artifact; Field is the artifact field or artifact type it belongs to
    /// (the contract types are data contracts, so JSON takes only the members marked for it)
    /// </summary>
    public class StoredMapping : RemoteDataMapping
    {
        [JsonProperty] public int System { get; set; }
        [JsonProperty] public string Kind { get; set; }
        [JsonProperty] public int Field { get; set; }
        [JsonProperty] public int CustomPropertyId { get; set; }
    }

    public class StoredCustomProperty : RemoteCustomProperty
    {
        [JsonProperty] public int ArtifactTypeId { get; set; }
    }

    public class StoredDocument : RemoteDocument
    {
        [JsonProperty] public byte[] Content { get; set; }
    }

    public class SpiraData
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string ProductName { get; set; }
        public List<int> Projects { get; set; } = new List<int>();
        public List<RemoteProjectUser> Users { get; set; } = new List<RemoteProjectUser>();
        public List<StoredMapping> Mappings { get; set; } = new List<StoredMapping>();
        public List<StoredCustomProperty> CustomProperties { get; set; } = new List<StoredCustomProperty>();
        public List<RemoteIncident> Incidents { get; set; } = new List<RemoteIncident>();
        public List<RemoteTask> Tasks { get; set; } = new List<RemoteTask>();
        public List<RemoteComment> IncidentComments { get; set; } = new List<RemoteComment>();
        public List<RemoteComment> TaskComments { get; set; } = new List<RemoteComment>();
        public List<StoredDocument> Documents { get; set; } = new List<StoredDocument>();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public class SpiraServer : ISoapService, IDisposable
    {
        private const string SESSION_COOKIE = "SpiraStubSession";

        private class Session
        {
            public bool Authenticated;
            public int? ProjectId;
        }

        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private ServiceHost host;

        public SpiraData Data { get; private set; }
        public string BaseUrl { get; private set; }
        public string ServiceUrl { get { return BaseUrl + "/Services/v5_0/SoapService.svc"; } }

        /// <summary>
        /// Loads the seed file and serves it at http://127.0.0.1:port/Services/v5_0/SoapService.svc
        /// </summary>
        public static SpiraServer Start(int port, string seedFile)
        {
            SpiraServer server = new SpiraServer();
            server.Data = JsonConvert.DeserializeObject<SpiraData>(File.ReadAllText(seedFile));
            server.BaseUrl = "http://127.0.0.1:" + port;
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            server.host = new ServiceHost(server, new Uri(server.ServiceUrl));
            server.host.AddServiceEndpoint(typeof(ISoapService), binding, "");
            server.host.Open();
            return server;
        }

        public void Dispose()
        {
            host.Close();
        }

        private static void Log(string line)
        {
            Console.WriteLine("[Spira] " + line);
        }

        /// <summary>
        /// A copy of the object as the given contract type (drops what the stand-in keeps beside it)
        /// </summary>
        private static T Copy<T>(object item)
        {
            return item == null ? default(T) : JObject.FromObject(item).ToObject<T>();
        }

        #region Session

        /// <summary>
        /// The caller's session, found by its cookie; a caller without one is given a new one
        /// </summary>
        private Session CurrentSession()
        {
            OperationContext context = OperationContext.Current;
            HttpRequestMessageProperty request = context.IncomingMessageProperties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            string cookies = request == null ? null : request.Headers["Cookie"];
            string key = (cookies ?? "").Split(';').Select(c => c.Trim()).Where(c => c.StartsWith(SESSION_COOKIE + "="))
                .Select(c => c.Substring(SESSION_COOKIE.Length + 1)).FirstOrDefault();
            if (key == null || !sessions.ContainsKey(key))
            {
                key = Guid.NewGuid().ToString("N");
                sessions[key] = new Session();
                HttpResponseMessageProperty response = new HttpResponseMessageProperty();
                response.Headers["Set-Cookie"] = SESSION_COOKIE + "=" + key + "; path=/";
                context.OutgoingMessageProperties[HttpResponseMessageProperty.Name] = response;
            }
            return sessions[key];
        }

        private void RequireLogin()
        {
            if (!CurrentSession().Authenticated)
            {
                throw new FaultException("Session not authenticated");
            }
        }

        private int ProjectId()
        {
            Session session = CurrentSession();
            if (!session.Authenticated || !session.ProjectId.HasValue)
            {
                throw new FaultException("Not connected to a project");
            }
            return session.ProjectId.Value;
        }

        public bool Connection_Authenticate2(string userName, string password, string plugInName)
        {
            Session session = CurrentSession();
            session.Authenticated = userName == Data.Login && password == Data.Password;
            session.ProjectId = null;
            return session.Authenticated;
        }

        public bool Connection_ConnectToProject(int projectId)
        {
            RequireLogin();
            if (!Data.Projects.Contains(projectId))
            {
                return false;
            }
            CurrentSession().ProjectId = projectId;
            return true;
        }

        #endregion

        #region System

        public string System_GetProductName()
        {
            return Data.ProductName;
        }

        public string System_GetWebServerUrl()
        {
            return BaseUrl;
        }

        public string System_GetArtifactUrl(int navigationLinkId, int projectId, int artifactId, string tabName)
        {
            return "~/" + projectId + "/" + (Constants.ArtifactType)navigationLinkId + "/" + artifactId + ".aspx";
        }

        #endregion

        #region Data mappings

        private RemoteDataMapping[] Mappings(int system, string kind, int field = 0, int customPropertyId = 0)
        {
            RequireLogin();
            return Data.Mappings.Where(m => m.System == system && m.Kind == kind && m.Field == field && m.CustomPropertyId == customPropertyId)
                .Select(Copy<RemoteDataMapping>).ToArray();
        }

        private void AddMappings(int system, string kind, int field, RemoteDataMapping[] mappings)
        {
            RequireLogin();
            foreach (RemoteDataMapping mapping in mappings ?? new RemoteDataMapping[0])
            {
                StoredMapping stored = Copy<StoredMapping>(mapping);
                stored.System = system;
                stored.Kind = kind;
                stored.Field = field;
                Data.Mappings.Add(stored);
                Log("DataMapping_Add " + kind + " mapping " + mapping.InternalId + " -> " + mapping.ExternalKey);
            }
        }

        public RemoteDataMapping[] DataMapping_RetrieveProjectMappings(int dataSyncSystemId)
        {
            return Mappings(dataSyncSystemId, "Project");
        }

        public RemoteDataMapping[] DataMapping_RetrieveUserMappings(int dataSyncSystemId)
        {
            return Mappings(dataSyncSystemId, "User");
        }

        public RemoteDataMapping[] DataMapping_RetrieveFieldValueMappings(int dataSyncSystemId, int artifactFieldId)
        {
            return Mappings(dataSyncSystemId, "FieldValue", artifactFieldId);
        }

        public RemoteDataMapping DataMapping_RetrieveCustomPropertyMapping(int dataSyncSystemId, int artifactTypeId, int customPropertyId)
        {
            return Mappings(dataSyncSystemId, "CustomProperty", artifactTypeId, customPropertyId).FirstOrDefault();
        }

        public RemoteDataMapping[] DataMapping_RetrieveCustomPropertyValueMappings(int dataSyncSystemId, int artifactTypeId, int customPropertyId)
        {
            return Mappings(dataSyncSystemId, "CustomPropertyValue", artifactTypeId, customPropertyId);
        }

        public RemoteDataMapping[] DataMapping_RetrieveArtifactMappings(int dataSyncSystemId, int artifactTypeId)
        {
            return Mappings(dataSyncSystemId, "Artifact", artifactTypeId);
        }

        public void DataMapping_AddArtifactMappings(int dataSyncSystemId, int artifactTypeId, RemoteDataMapping[] remoteDataMappings)
        {
            AddMappings(dataSyncSystemId, "Artifact", artifactTypeId, remoteDataMappings);
        }

        public void DataMapping_AddUserMappings(int dataSyncSystemId, RemoteDataMapping[] remoteDataMappings)
        {
            AddMappings(dataSyncSystemId, "User", 0, remoteDataMappings);
        }

        public RemoteCustomProperty[] CustomProperty_RetrieveForArtifactType(int artifactTypeId, bool includeDeleted)
        {
            ProjectId();
            // The includeDeleted argument is ignored, so every stored property of the artifact
            // type is returned. The Spira service leaves out deleted properties when
            // includeDeleted is false.
            return Data.CustomProperties.Where(p => p.ArtifactTypeId == artifactTypeId).Select(Copy<RemoteCustomProperty>).ToArray();
        }

        #endregion

        #region Incidents and tasks

        /// <summary>
        /// Keeps the artifacts whose LastUpdateDate lies in the filters' date ranges
        /// </summary>
        private static IEnumerable<T> Filter<T>(IEnumerable<T> artifacts, Func<T, DateTime> lastUpdate, RemoteFilter[] filters)
        {
            // Only LastUpdateDate filters with a date range are applied here, and any other filter
            // is dropped. The Spira service applies every filter it is given.
            foreach (RemoteFilter filter in (filters ?? new RemoteFilter[0]).Where(f => f.PropertyName == "LastUpdateDate" && f.DateRangeValue != null))
            {
                DateRange range = filter.DateRangeValue;
                Func<DateTime, DateTime> time = d => range.ConsiderTimes ? d : d.Date;
                artifacts = artifacts.Where(a => (!range.StartDate.HasValue || time(lastUpdate(a)) >= time(range.StartDate.Value))
                    && (!range.EndDate.HasValue || time(lastUpdate(a)) <= time(range.EndDate.Value))).ToList();
            }
            return artifacts;
        }

        private static T[] Page<T>(IEnumerable<T> artifacts, RemoteSort sort, int startingRow, int numberOfRows)
        {
            // Only the sort direction is used here: the sort's property name is ignored, and the
            // list stays in id order, reversed when descending. The Spira service sorts by the
            // named property.
            if (sort != null && !sort.SortAscending)
            {
                artifacts = artifacts.Reverse();
            }
            return artifacts.Skip(startingRow - 1).Take(numberOfRows).ToArray();
        }

        private static FaultException<ValidationFaultMessage> NameMissing()
        {
            ValidationFaultMessage message = new ValidationFaultMessage
            {
                Summary = "Validation failed",
                Messages = new[] { new ValidationFaultMessageItem { FieldName = "Name", Message = "The name is required" } }
            };
            return new FaultException<ValidationFaultMessage>(message, new FaultReason(message.Summary));
        }

        /// <summary>
        /// Gives each custom property value its definition, as the service returns them
        /// </summary>
        private T WithDefinitions<T>(T artifact, Constants.ArtifactType artifactType) where T : RemoteArtifact
        {
            artifact = Copy<T>(artifact);
            foreach (RemoteArtifactCustomProperty property in artifact.CustomProperties ?? new RemoteArtifactCustomProperty[0])
            {
                property.Definition = Copy<RemoteCustomProperty>(Data.CustomProperties.FirstOrDefault(p => p.ArtifactTypeId == (int)artifactType && p.PropertyNumber == property.PropertyNumber));
            }
            return artifact;
        }

        private IEnumerable<RemoteIncident> ProjectIncidents()
        {
            int projectId = ProjectId();
            return Data.Incidents.Where(i => i.ProjectId == projectId).OrderBy(i => i.IncidentId);
        }

        public long Incident_Count(RemoteFilter[] remoteFilters)
        {
            return Filter(ProjectIncidents(), i => i.LastUpdateDate, remoteFilters).Count();
        }

        public RemoteIncident[] Incident_Retrieve(RemoteFilter[] remoteFilters, RemoteSort remoteSort, int startingRow, int numberOfRows)
        {
            return Page(Filter(ProjectIncidents(), i => i.LastUpdateDate, remoteFilters), remoteSort, startingRow, numberOfRows)
                .Select(i => WithDefinitions(i, Constants.ArtifactType.Incident)).ToArray();
        }

        public RemoteIncident Incident_RetrieveById(int incidentId)
        {
            RemoteIncident incident = ProjectIncidents().FirstOrDefault(i => i.IncidentId == incidentId);
            if (incident == null)
            {
                throw new FaultException("Incident " + incidentId + " not found");
            }
            return WithDefinitions(incident, Constants.ArtifactType.Incident);
        }

        public RemoteIncident Incident_Create(RemoteIncident remoteIncident)
        {
            int projectId = ProjectId();
            if (string.IsNullOrEmpty(remoteIncident.Name))
            {
                throw NameMissing();
            }
            remoteIncident.IncidentId = Data.Incidents.Select(i => i.IncidentId ?? 0).DefaultIfEmpty().Max() + 1;
            remoteIncident.ProjectId = projectId;
            remoteIncident.CreationDate = remoteIncident.CreationDate ?? DateTime.UtcNow;
            remoteIncident.LastUpdateDate = DateTime.UtcNow;
            Data.Incidents.Add(Copy<RemoteIncident>(remoteIncident));
            Log("Incident_Create IN" + remoteIncident.IncidentId + " '" + remoteIncident.Name + "'");
            return WithDefinitions(remoteIncident, Constants.ArtifactType.Incident);
        }

        public void Incident_Update(RemoteIncident remoteIncident)
        {
            int index = Data.Incidents.FindIndex(i => i.IncidentId == remoteIncident.IncidentId && i.ProjectId == ProjectId());
            if (index < 0)
            {
                throw new FaultException("Incident " + remoteIncident.IncidentId + " not found");
            }
            remoteIncident.LastUpdateDate = DateTime.UtcNow;
            Data.Incidents[index] = Copy<RemoteIncident>(remoteIncident);
            Log("Incident_Update IN" + remoteIncident.IncidentId + " '" + remoteIncident.Name + "'");
        }

        private IEnumerable<RemoteTask> ProjectTasks()
        {
            int projectId = ProjectId();
            return Data.Tasks.Where(t => t.ProjectId == projectId).OrderBy(t => t.TaskId);
        }

        public long Task_Count(RemoteFilter[] remoteFilters)
        {
            return Filter(ProjectTasks(), t => t.LastUpdateDate, remoteFilters).Count();
        }

        public RemoteTask[] Task_Retrieve(RemoteFilter[] remoteFilters, RemoteSort remoteSort, int startingRow, int numberOfRows)
        {
            return Page(Filter(ProjectTasks(), t => t.LastUpdateDate, remoteFilters), remoteSort, startingRow, numberOfRows)
                .Select(t => WithDefinitions(t, Constants.ArtifactType.Task)).ToArray();
        }

        public RemoteTask Task_RetrieveById(int taskId)
        {
            RemoteTask task = ProjectTasks().FirstOrDefault(t => t.TaskId == taskId);
            if (task == null)
            {
                throw new FaultException("Task " + taskId + " not found");
            }
            return WithDefinitions(task, Constants.ArtifactType.Task);
        }

        public RemoteTask Task_Create(RemoteTask remoteTask)
        {
            int projectId = ProjectId();
            if (string.IsNullOrEmpty(remoteTask.Name))
            {
                throw NameMissing();
            }
            remoteTask.TaskId = Data.Tasks.Select(t => t.TaskId ?? 0).DefaultIfEmpty().Max() + 1;
            remoteTask.ProjectId = projectId;
            remoteTask.LastUpdateDate = DateTime.UtcNow;
            Data.Tasks.Add(Copy<RemoteTask>(remoteTask));
            Log("Task_Create TK" + remoteTask.TaskId + " '" + remoteTask.Name + "'");
            return WithDefinitions(remoteTask, Constants.ArtifactType.Task);
        }

        public void Task_Update(RemoteTask remoteTask)
        {
            int index = Data.Tasks.FindIndex(t => t.TaskId == remoteTask.TaskId && t.ProjectId == ProjectId());
            if (index < 0)
            {
                throw new FaultException("Task " + remoteTask.TaskId + " not found");
            }
            remoteTask.LastUpdateDate = DateTime.UtcNow;
            Data.Tasks[index] = Copy<RemoteTask>(remoteTask);
            Log("Task_Update TK" + remoteTask.TaskId + " '" + remoteTask.Name + "'");
        }

        #endregion

        #region Comments

        private RemoteComment AddComment(List<RemoteComment> comments, string prefix, RemoteComment comment)
        {
            ProjectId();
            comment.CommentId = Data.IncidentComments.Concat(Data.TaskComments).Select(c => c.CommentId ?? 0).DefaultIfEmpty().Max() + 1;
            comment.CreationDate = comment.CreationDate ?? DateTime.UtcNow;
            comments.Add(Copy<RemoteComment>(comment));
            Log("AddComment " + prefix + comment.ArtifactId + " comment " + comment.CommentId + " '" + comment.Text + "'");
            return comment;
        }

        public RemoteComment[] Incident_RetrieveComments(int incidentId)
        {
            ProjectId();
            return Data.IncidentComments.Where(c => c.ArtifactId == incidentId).ToArray();
        }

        public RemoteComment[] Incident_AddComments(RemoteComment[] remoteComments)
        {
            return remoteComments.Select(c => AddComment(Data.IncidentComments, "IN", c)).ToArray();
        }

        public RemoteComment[] Task_RetrieveComments(int taskId)
        {
            ProjectId();
            return Data.TaskComments.Where(c => c.ArtifactId == taskId).ToArray();
        }

        public RemoteComment Task_CreateComment(RemoteComment remoteComment)
        {
            return AddComment(Data.TaskComments, "TK", remoteComment);
        }

        public RemoteComment[] Requirement_RetrieveComments(int requirementId)
        {
            ProjectId();
            // This always returns no comments. The Spira service returns the requirement's
            // comments.
            return new RemoteComment[0];
        }

        #endregion

        #region Documents

        private StoredDocument Document(int attachmentId)
        {
            int projectId = ProjectId();
            StoredDocument document = Data.Documents.FirstOrDefault(d => d.AttachmentId == attachmentId && d.ProjectId == projectId);
            if (document == null)
            {
                throw new FaultException("Document " + attachmentId + " not found");
            }
            return document;
        }

        private RemoteDocument AddDocument(RemoteDocument remoteDocument, Constants.AttachmentType type, byte[] content)
        {
            StoredDocument document = Copy<StoredDocument>(remoteDocument);
            document.ProjectId = ProjectId();
            document.AttachmentId = Data.Documents.Select(d => d.AttachmentId ?? 0).DefaultIfEmpty().Max() + 1;
            document.AttachmentTypeId = (int)type;
            document.Content = content;
            document.Size = content == null ? 0 : content.Length;
            document.UploadDate = document.EditedDate = DateTime.UtcNow;
            Data.Documents.Add(document);
            string artifacts = string.Join(",", (document.AttachedArtifacts ?? new RemoteLinkedArtifact[0]).Select(a => (Constants.ArtifactType)a.ArtifactTypeId + " " + a.ArtifactId));
            Log("Document_Add" + type + " DC" + document.AttachmentId + " '" + document.FilenameOrUrl + "' to " + artifacts);
            return Copy<RemoteDocument>(document);
        }

        public RemoteDocument[] Document_RetrieveForArtifact(int artifactTypeId, int artifactId, RemoteFilter[] remoteFilters, RemoteSort remoteSort)
        {
            int projectId = ProjectId();
            // The filters and sort arguments are ignored, and documents come back in attachment id
            // order. The Spira service applies both.
            return Data.Documents.Where(d => d.ProjectId == projectId && d.AttachedArtifacts != null && d.AttachedArtifacts.Any(a => a.ArtifactTypeId == artifactTypeId && a.ArtifactId == artifactId))
                .OrderBy(d => d.AttachmentId).Select(Copy<RemoteDocument>).ToArray();
        }

        public RemoteDocument Document_RetrieveById(int attachmentId)
        {
            return Copy<RemoteDocument>(Document(attachmentId));
        }

        public byte[] Document_OpenFile(int attachmentId)
        {
            return Document(attachmentId).Content;
        }

        public RemoteDocument Document_AddFile(RemoteDocument remoteDocument, byte[] binaryData)
        {
            return AddDocument(remoteDocument, Constants.AttachmentType.FileAttachment, binaryData);
        }

        public RemoteDocument Document_AddUrl(RemoteDocument remoteDocument)
        {
            return AddDocument(remoteDocument, Constants.AttachmentType.WebLink, null);
        }

        public void Document_Delete(int attachmentId)
        {
            Data.Documents.Remove(Document(attachmentId));
            Log("Document_Delete DC" + attachmentId);
        }

        #endregion

        #region Projects and users

        public RemoteAssociation[] Association_RetrieveForArtifact(int artifactTypeId, int artifactId, RemoteFilter[] remoteFilters, RemoteSort remoteSort)
        {
            //The stand-in holds no associations between artifacts
            ProjectId();
            return new RemoteAssociation[0];
        }

        public RemoteProjectUser[] Project_RetrieveUserMembership()
        {
            ProjectId();
            // This returns every seeded user whatever project the session is connected to. The
            // Spira service returns only the members of the current project.
            return Data.Users.ToArray();
        }

        public RemoteUser User_RetrieveById(int userId)
        {
            RequireLogin();
            RemoteProjectUser user = Data.Users.FirstOrDefault(u => u.UserId == userId);
            if (user == null)
            {
                throw new FaultException("User " + userId + " not found");
            }
            // Only UserId is set and the other user fields are left empty. The Spira service
            // returns the user's full details.
            return new RemoteUser { UserId = user.UserId };
        }

        #endregion
    }
}
