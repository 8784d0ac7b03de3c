/*
 * Implements a Spira data-sync plug-in that copies issues in both directions between Spira and a
 * YouTrack server. Setup stores the connection settings in fields, and Execute reads them. For
 * each mapped project, Execute loads the field, custom-property and artifact mappings, pushes
 * changed Spira tasks and incidents to YouTrack through ProcessTask and ProcessIncident, then
 * pulls YouTrack issues back through ProcessExternalBug. New mappings are collected in lists
 * passed into those methods and saved in batches after each pass. A token appended to descriptions
 * and comments lets both directions tell which text already crossed over, and Execute logs
 * failures with ER codes instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using Inflectra.SpiraTest.PlugIns;
using Newtonsoft.Json.Linq;
using SalesforceDataSync.Model;
using YouTrackDataSync.SpiraSoapService;

using Markdig;

namespace YouTrackDataSync
{
    /// <summary>
    /// Per-run settings live in instance fields filled by Setup. The disposed flag makes Setup and
    /// Execute throw after disposal, and both the finalizer and Dispose route through
    /// Dispose(bool).
    /// </summary>
    public class DataSync : IDataSyncPlugIn, IDisposable
    {
        /// <summary>
        /// Passed as the plug-in name to Connection_Authenticate2 on each of the three
        /// authentications that Execute makes per project.
        /// </summary>
        private const string DATA_SYNC_NAME = "YouTrackDataSync";
        private const string EXTERNAL_SYSTEM_NAME = "YouTrack";
        /// <summary>
        /// Appended, after a space, to Spira incident and task descriptions once they take part in
        /// a sync. Every append is guarded by a Contains check, so a description carries the token
        /// at most once however many runs touch it.
        /// </summary>
        public const string DATA_SYNC_TOKEN = "[SpiraYouTrackDataSync]";
        /// <summary>
        /// Has no closing bracket because comments carry it as " [SpiraYouTrackDataSync
        /// &lt;id&gt;]", where id is the source comment's id. Parsers take the text between the end
        /// of this token and the last "]". For example, "Done [SpiraYouTrackDataSync 57]" yields
        /// "57" after Trim.
        /// </summary>
        public const string DATA_SYNC_COMMENT_TOKEN = "[SpiraYouTrackDataSync";
        /// <summary>
        /// Event-log entries are written in pieces no longer than this. A 70000-character message
        /// becomes three entries of 31000, 31000 and 8000 characters.
        /// </summary>
        private const int MAX_MESSAGE_SIZE = 31000;

        //Markdown pipeline used for YouTrack text copied into Spira (raw HTML is escaped, Markdown is rendered)
        private static readonly MarkdownPipeline externalMarkdownPipeline = new MarkdownPipelineBuilder().DisableHtml().Build();


        /// <summary>
        /// Set by Dispose(bool) and checked first in Setup and Execute, which throw
        /// ObjectDisposedException when it is true.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Comes from Setup and is set to null by Dispose(true). Both log helpers test for null, so
        /// logging stops quietly after disposal instead of throwing.
        /// </summary>
        private EventLog eventLog;
        /// <summary>
        /// Gates LogTraceEvent only. LogErrorEvent writes whatever this is set to, so ER codes
        /// always reach the log.
        /// </summary>
        private bool traceLogging;
        /// <summary>
        /// Key that scopes every DataMapping_* call, so the same Spira instance can hold separate
        /// mappings for several sync systems.
        /// </summary>
        private int dataSyncSystemId;
        /// <summary>
        /// Execute appends "/Services/v5_0/SoapService.svc" directly to this value, so the value is
        /// expected to have no trailing slash.
        /// </summary>
        private string webServiceBaseUrl;
        /// <summary>
        /// Reused on each Connection_Authenticate2 call. Execute re-authenticates before each
        /// section of a project instead of relying on one session.
        /// </summary>
        private string internalLogin;
        private string internalPassword;

        //Holds the YouTrack server URL
        public string connectionString;
        //Holds the external login for this system
        public string externalLogin;
        //Holds the external password for this system
        public string externalPassword;
        //Other Settings
        public int timeOffsetHours;
        /// <summary>
        /// Chooses how FindUserMappingByInternalId and FindUserMappingByExternalKey resolve users.
        /// When true, they match by name and create new mappings. When false, they look only at the
        /// stored user mappings.
        /// </summary>
        private bool autoMapUsers;

        //Aux variables
        public string accessToken;
        public string instanceURL;
        /// <summary>
        /// Holds the value Execute uses as the YouTrack bearer token for every HTTP call, after
        /// Setup has removed "perm:".
        /// </summary>
        private string custom01;
        /// <summary>
        /// Comma-separated YouTrack Type names that mark an issue as a Spira task. When it is
        /// empty, no Spira task is pushed and every pulled issue becomes an incident.
        /// </summary>
        private string custom02;
        /// <summary>
        /// Read only by ProcessRequirement, which returns at once when this is an empty string.
        /// </summary>
        private string custom03;
        private string custom04;
        private string custom05;

        /// <summary>
        /// Default constructor
        /// </summary>
        public DataSync()
        {
        }

        /// <summary>
        /// Sets up the service
        /// </summary>
        /// <param name="eventLog">The event log to associate the plug-in with</param>
        /// <param name="traceLogging">Should we log trace Messages?</param>
        /// <param name="dataSyncSystemId">The id of this data-sync system in Spira</param>
        /// <param name="webServiceBaseUrl">The root of the SpiraTeam web service URL eg http://localhost:8080/SpiraTest</param>
        /// <param name="internalLogin">The username for Spira</param>
        /// <param name="internalPassword">The password for Spira</param>
        /// <param name="connectionString">The base URL of the YouTrack server</param>
        /// <param name="externalLogin">The external login</param>
        /// <param name="externalPassword">The external password</param>
        /// <param name="timeOffsetHours">The number of hours to offset the dates from SpiraTest when synchronizing (to handle differences in timezones)</param>
        /// <param name="autoMapUsers">Should we try and automatically map users by their name</param>
        /// <param name="custom01">the YouTrack permanent access token</param>
        /// <param name="custom02">comma-separated list of YouTrack types that are synchronized as tasks</param>
        /// <param name="custom03">the YouTrack type used for requirements</param>
        /// <param name="custom04">not used</param>
        /// <param name="custom05">not used</param>
        /// <remarks>The SpiraTest system should already be added as an 'application'</remarks>
        public void Setup(EventLog eventLog, bool traceLogging, int dataSyncSystemId, string webServiceBaseUrl, string internalLogin, string internalPassword, string connectionString, string externalLogin, string externalPassword, int timeOffsetHours, bool autoMapUsers, string custom01,
            string custom02,
            string custom03,
            string custom04,
            string custom05)
        {
            //Make sure not disposed
            if (this.disposed)
            {
                // Thrown before any field is assigned, so a disposed instance keeps its cleared
                // state.
                throw new ObjectDisposedException("YouTrackDataSync has been disposed already.");
            }

            // Copying the arguments sits inside a try so that any failure, such as a null
            // custom01, is logged with its stack trace to the event log passed in before being
            // rethrown.
            try
            {
                //Set up member fields
                this.eventLog = eventLog;
                this.traceLogging = traceLogging;
                this.dataSyncSystemId = dataSyncSystemId;
                this.webServiceBaseUrl = webServiceBaseUrl;
                this.internalLogin = internalLogin;
                this.internalPassword = internalPassword;

                // Base YouTrack URL. Later code adds a trailing slash when missing and then
                // appends paths such as "api/issues/<id>".
                this.connectionString = connectionString;
                this.externalLogin = externalLogin;
                this.externalPassword = externalPassword;

                this.timeOffsetHours = timeOffsetHours;
                this.autoMapUsers = autoMapUsers;

                // Throws NullReferenceException when custom01 is null, which the catch below logs
                // and rethrows. Replace removes every "perm:" occurrence, not only the leading
                // one: "perm:abc" becomes "abc".
                if (custom01.StartsWith("perm:"))
                {
                    this.custom01 = custom01.Replace("perm:", "");
                }
                else
                {
                    // Values without the "perm:" prefix are stored unchanged.
                    this.custom01 = custom01;
                }

                this.custom02 = custom02;
                this.custom03 = custom03;
                this.custom04 = custom04;
                this.custom05 = custom05;
                // Uses LogErrorEvent, at Information level, so this notice is written even when
                // trace logging is off.
                LogErrorEvent("You are using the version 0.3.0 of the YouTrack add-on. [BETA VERSION] ", EventLogEntryType.Information);
            }
            catch (Exception exception)
            {
                // Writes through the eventLog parameter rather than the field, so it works even
                // though the field was only just assigned.
                eventLog.WriteEntry("Unable to setup the YouTrackDataSync plug-in ('" + exception.Message + "')\n" + exception.StackTrace, EventLogEntryType.Error);
                // Rethrows so the host knows setup failed and does not go on to call Execute.
                throw exception;
            }
        }

        /// <summary>
        /// This function triggers the execution of the data-synchronization plugin
        /// </summary>
        /// <param name="lastSyncDate">The last synchronization date/time (UTC)</param>
        /// <param name="serverDateTime">The local time on the server machine (in UTC format obviously)</param>
        /// <returns>Success/Failure/Warning</returns>
        /// <remarks>Errors:
        /// ER01 - Unable to authenticate with YouTrack API
        /// ER02 - Unable to authenticate with SpiraTest API
        /// ER03 - Unable to connect to SpiraTest project
        /// ER04 - Unable to retrieve data from YouTrack
        /// ER06 - Error adding SpiraTest incident to YouTrack
        /// ER08 - Unable to authenticate with SpiraTest API
        /// ER09 - Unable to connect to SpiraTest project
        /// ER10 - Error Inserting/Updating YouTrack Bug in SpiraTest
        /// ER13 - General Error
        /// ER14 - Unable to locate mapping entry for incident/task status
        /// ER15 - Unable to locate mapping entry for incident/task type
        /// ER16 - Unable to locate mapping entry for incident/task priority
        /// ER17 - Unable to locate mapping entry for incident severity
        /// ER21 - Unable to locate mapping entry for requirement status
        /// ER22 - Unable to locate mapping entry for requirement importance
        /// ER23 - Unable to locate mapping entry for user
        /// ER24 - Error adding SpiraTest requirement attachment to YouTrack
        /// ER25 - Error adding SpiraTest requirement attachment url to YouTrack
        /// ER33 - Unable to locate custom property value mapping (YouTrack -> SpiraTest)
        /// ER34 - YouTrack bug doesn't have a custom field definition (YouTrack -> SpiraTest)
        /// ER35 - YouTrack bug doesn't have a custom field definition (YouTrack -> SpiraTest)
        /// ER36 - Unable to locate custom property value mapping (YouTrack -> SpiraTest)
        /// ER37 - YouTrack bug doesn't have a custom field definition (YouTrack -> SpiraTest)
        /// ER38 - YouTrack bug doesn't have a custom field definition (YouTrack -> SpiraTest)
        /// ER39 - Unable to locate mapping entry for YouTrack bug severity
        /// ER44 - Unable to locate mapping entry for YouTrack bug/task status
        /// ER45 - Unable to locate mapping entry for YouTrack bug/task type
        /// ER55 - Validation error adding YouTrack bug/task to SpiraTest
        /// ER60 - Error Inserting YouTrack bug to SpiraTest
        /// ER65 - Unable to add YouTrack hyperlink to the SpiraTest incident/task
        /// ER66 - Validation error Inserting/Updating YouTrack bug in SpiraTest
        /// ER67 - Error Inserting/Updating YouTrack bug in SpiraTest
        /// ER74 - Error adding SpiraTest task to YouTrack / Error Inserting/Updating YouTrack comment
        /// ER77 - Error adding issue/task comment
        /// </remarks>
        public ServiceReturnType Execute(DateTime? lastSyncDate, DateTime serverDateTime)
        {
            //Make sure not disposed
            if (this.disposed)
            {
                // Checked before any network work, so a disposed plug-in never opens a SOAP
                // client.
                throw new ObjectDisposedException("YouTrackDataSync has been disposed already.");
            }

            // Everything below sits in one try. An exception that no inner handler catches ends
            // the whole run with ER13 and Failure, while per-item handlers further down log and
            // continue.
            try
            {
                // Written only when traceLogging is on.
                LogTraceEvent(eventLog, "Starting YouTrackDataSync data synchronization", EventLogEntryType.Information);

                //Now we need to open a connection to the SOAP web service for the rest of this process
                SoapServiceClient spiraSoapService = SpiraClientFactory.CreateClient(new Uri(this.webServiceBaseUrl + @"/Services/v5_0/SoapService.svc"));


                // This local hides the public accessToken field. Every YouTrack call in this run
                // uses custom01, not externalLogin or externalPassword.
                var accessToken = custom01;
                // Stops the run before any YouTrack request when no token was configured. Null and
                // empty are treated the same.
                if (string.IsNullOrEmpty(accessToken))
                {
                    LogErrorEvent("ER01 Unable to authenticate with YouTrack API, stopping data-synchronization. Please verify if your access token is correct.", EventLogEntryType.Error);
                    return ServiceReturnType.Failure;
                }

                // Fetched once per run, before the Spira login. Each project later combines it
                // with its Spira membership through GetUserEquivalent.
                Dictionary<string, object> localUserIds = InternalFunctions.GetUserIds(accessToken, connectionString);

                //Get/store the name of the external product
                string externalProductName = spiraSoapService.System_GetProductName();

                //Now we need to authenticate with SpiraTest so that we can call the normal web service
                if (!spiraSoapService.Connection_Authenticate2(this.internalLogin, this.internalPassword, DATA_SYNC_NAME))
                {
                    // A failed first login ends the whole run, because no project can be processed
                    // without it.
                    LogErrorEvent("ER02 Unable to authenticate with " + externalProductName + " API, stopping data-synchronization", EventLogEntryType.Error);
                    return ServiceReturnType.Failure;
                }

                //Next we need to get the list of projects to process
                RemoteDataMapping[] projectMappings = spiraSoapService.DataMapping_RetrieveProjectMappings(dataSyncSystemId);

                //Next we need to get the list of user mappings
                RemoteDataMapping[] userMappings = spiraSoapService.DataMapping_RetrieveUserMappings(dataSyncSystemId);

                //Now we need to iterate through each of the mapped projects and perform a synchronization
                foreach (RemoteDataMapping projectMapping in projectMappings)
                {
                    // InternalId of a project mapping is the Spira project id, and ExternalKey is
                    // the YouTrack project name used for the lookups below.
                    int projectId = projectMapping.InternalId;
                    string externalProjectName = projectMapping.ExternalKey;

                    // Gets externalProjectID
                    var externalProjectID = InternalFunctions.GetExternalProject(connectionString, custom01, externalProjectName, "id");
                    // Second lookup of the same project that returns its name. The id is used for
                    // the schema request and for the project check in ProcessExternalBug, while
                    // the name filters GetTableArtifacts.
                    var externalProject = InternalFunctions.GetExternalProject(connectionString, custom01, externalProjectName, "name");


                    //Next we need to 'connect' to the specified SpiraTest project
                    if (!spiraSoapService.Connection_ConnectToProject(projectId))
                    {
                        // Only this project is skipped, with continue. The later authentication
                        // and connection failures inside the loop return Failure and skip the
                        // remaining projects too.
                        LogErrorEvent("ER03 Unable to connect to " + externalProductName + " project PR" + projectId + ", please check that the " + externalProductName + " login has the appropriate permissions", EventLogEntryType.Error);
                        continue;
                    }

                    // Gets dictionary with YouTrack users and SpiraTeam users equivalent
                    Dictionary<string, string> usersEquivalent = InternalFunctions.GetUserEquivalent(spiraSoapService.Project_RetrieveUserMembership(), localUserIds);

                    //First we need to get the list of field-value mappings for Incident severity, priority, status and type
                    RemoteDataMapping[] incidentFieldValueSeverityMappings = spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.Severity);
                    // Incident priority mappings. They are also passed twice to
                    // ProcessExternalBug, once into its importanceMappings slot and once into
                    // priorityMappings.
                    RemoteDataMapping[] incidentFieldValuePriorityMappings = spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.Priority);
                    // Task priorities are mapped separately from incident priorities. ProcessTask
                    // receives these as priorityMappings and ProcessExternalBug as
                    // taskPriorityMappings.
                    RemoteDataMapping[] taskFieldValuePriorityMappings = spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.TaskPriority);
                    RemoteDataMapping[] incidentFieldValueStatusMappings = spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.IncidentStatus);
                    // Incident type mappings. The push side maps Spira type ids to YouTrack Type
                    // names, and the pull side reverses the lookup.
                    RemoteDataMapping[] incidentFieldValueTypeMappings = spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.IncidentType);

                    //And for task type and status
                    RemoteDataMapping[] taskFieldValueTypeMappings = spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.TaskType);
                    // Task status mappings. They are used by ProcessTask and by the task branch of
                    // ProcessExternalBug, which falls back to status id 1 when a YouTrack state
                    // has no entry.
                    RemoteDataMapping[] taskFieldValueStatusMappings = spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.TaskStatus);
                    spiraSoapService.DataMapping_RetrieveFieldValueMappings(dataSyncSystemId, (int)Constants.FieldValuesType.RequirementImportance);

                    //Now we need to get the custom property definitions for the Incidents
                    RemoteCustomProperty[] incidentCustomProperties = spiraSoapService.CustomProperty_RetrieveForArtifactType((int)Constants.ArtifactType.Incident, false);
                    // Keyed by Spira custom property id. The stored mapping can be null when the
                    // property has no YouTrack field configured, and both custom-property helpers
                    // test for that.
                    Dictionary<int, RemoteDataMapping> incidentCustomPropertyMappingList = new Dictionary<int, RemoteDataMapping>();
                    // Holds value mappings only for List and MultiList properties.
                    // ProcessExternalSystemCustomFields indexes this dictionary for those two
                    // types only, so every such property needs an entry here.
                    Dictionary<int, RemoteDataMapping[]> incidentCustomPropertyValueMappingList = new Dictionary<int, RemoteDataMapping[]>();

                    // Definitions without an id are left out of both dictionaries, so they never
                    // take part in the sync.
                    foreach (RemoteCustomProperty incidentCustomProperty in incidentCustomProperties)
                    {
                        if (incidentCustomProperty.CustomPropertyId.HasValue)
                        {
                            RemoteDataMapping incidentCustomPropertyMapping = spiraSoapService.DataMapping_RetrieveCustomPropertyMapping(dataSyncSystemId, (int)Constants.ArtifactType.Incident, incidentCustomProperty.CustomPropertyId.Value);
                            // Dictionary.Add throws on a repeated id. Such an exception reaches
                            // the outer handler and ends the run with ER13.
                            incidentCustomPropertyMappingList.Add(incidentCustomProperty.CustomPropertyId.Value, incidentCustomPropertyMapping);

                            //Now the value mappings
                            if (incidentCustomProperty.CustomPropertyTypeId == (int)Constants.CustomPropertyType.List ||
                                incidentCustomProperty.CustomPropertyTypeId == (int)Constants.CustomPropertyType.MultiList)
                            {
                                // One SOAP call per list-type property, so the cost grows with the
                                // number of list properties.
                                RemoteDataMapping[] incidentCustomPropertyValueMappings = spiraSoapService.DataMapping_RetrieveCustomPropertyValueMappings(dataSyncSystemId, (int)Constants.ArtifactType.Incident, incidentCustomProperty.CustomPropertyId.Value);
                                incidentCustomPropertyValueMappingList.Add(incidentCustomProperty.CustomPropertyId.Value, incidentCustomPropertyValueMappings);
                            }
                        }
                    }

                    //Now we need to get the custom property definitions for the Tasks
                    RemoteCustomProperty[] taskCustomProperties = spiraSoapService.CustomProperty_RetrieveForArtifactType((int)Constants.ArtifactType.Task, false);
                    // Same structure as the incident dictionaries, but for Task custom properties.
                    // These feed ProcessTask and the task branch of ProcessExternalBug.
                    Dictionary<int, RemoteDataMapping> taskCustomPropertyMappingList = new Dictionary<int, RemoteDataMapping>();
                    Dictionary<int, RemoteDataMapping[]> taskCustomPropertyValueMappingList = new Dictionary<int, RemoteDataMapping[]>();
                    foreach (RemoteCustomProperty taskCustomProperty in taskCustomProperties)
                    {
                        if (taskCustomProperty.CustomPropertyId.HasValue)
                        {
                            RemoteDataMapping taskCustomPropertyMapping = spiraSoapService.DataMapping_RetrieveCustomPropertyMapping(dataSyncSystemId, (int)Constants.ArtifactType.Task, taskCustomProperty.CustomPropertyId.Value);
                            // Stores the task-level mapping even when it is null, matching the
                            // incident loop.
                            taskCustomPropertyMappingList.Add(taskCustomProperty.CustomPropertyId.Value, taskCustomPropertyMapping);

                            //Now the value mappings
                            if (taskCustomProperty.CustomPropertyTypeId == (int)Constants.CustomPropertyType.List ||
                                taskCustomProperty.CustomPropertyTypeId == (int)Constants.CustomPropertyType.MultiList)
                            {
                                RemoteDataMapping[] taskCustomPropertyValueMappings = spiraSoapService.DataMapping_RetrieveCustomPropertyValueMappings(dataSyncSystemId, (int)Constants.ArtifactType.Task, taskCustomProperty.CustomPropertyId.Value);
                                // Value mappings for task List and MultiList properties.
                                taskCustomPropertyValueMappingList.Add(taskCustomProperty.CustomPropertyId.Value, taskCustomPropertyValueMappings);
                            }
                        }
                    }

                    //Next we need to actually get the entire list of incidents and tasks (mappings) for that product so 
                    //we can avoid having to check each one individually
                    RemoteDataMapping[] incidentMappings = spiraSoapService.DataMapping_RetrieveArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Incident);
                    // Both arrays are fetched once before the push. ProcessIncident and
                    // ProcessTask decide between create and update from them, so items linked
                    // during this pass are seen only after the refresh in the Spira-update
                    // section.
                    RemoteDataMapping[] taskMappings = spiraSoapService.DataMapping_RetrieveArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Task);

                    //Get the synchronization start date, use the full synchronization date if necessary
                    if (!lastSyncDate.HasValue)
                    {
                        // A null lastSyncDate means a full sync. Because the parameter itself is
                        // reassigned, later projects in this loop see the same value.
                        lastSyncDate = DateTime.ParseExact("1/1/1950", "M/d/yyyy", CultureInfo.InvariantCulture);
                    }

                    // Subtracts the configured hour offset. For example, a last sync at 10:00 with
                    // timeOffsetHours 5 gives 05:00, so a time-zone gap does not hide changes.
                    DateTime startDate = lastSyncDate.Value.AddHours(-this.timeOffsetHours);
                    // Floors the start at 1990, so the 1950 full-sync value is always raised to
                    // this floor.
                    if (startDate < DateTime.Parse("1/1/1990"))
                    {
                        startDate = DateTime.Parse("1/1/1990 00:00 AM");
                    }

                    //Create a filter to bring back all artifacts changed between the last sync-date and now
                    RemoteFilter dateFilter = new RemoteFilter();
                    // Open-ended range on LastUpdateDate, from startDate with no end.
                    // ConsiderTimes makes the time of day count, not just the date.
                    dateFilter.PropertyName = "LastUpdateDate";
                    DateRange dateFilterRange = new DateRange();
                    dateFilterRange.StartDate = startDate;
                    dateFilterRange.EndDate = null;
                    dateFilterRange.ConsiderTimes = true;
                    dateFilter.DateRangeValue = dateFilterRange;

                    //Sort ascending
                    RemoteSort sort = new RemoteSort();
                    // Ascending order, with no PropertyName set on the sort.
                    sort.SortAscending = true;

                    //Get the incidents changed since the last synchronization, page by page
                    List<RemoteIncident> remoteIncidents = new List<RemoteIncident>();
                    // The page count comes from an unfiltered count of all incidents, while each
                    // page applies the date filter. Starting rows are 1, 101, 201 and so on. A
                    // count of 250 gives three requests, and later pages may come back short or
                    // empty.
                    long count = spiraSoapService.Incident_Count(null);
                    int incidentPageIndex = 1;
                    // Rows per request. The loop adds this to a one-based starting row.
                    int remoteIncidentPageSize = 100;
                    for (int i = incidentPageIndex; i <= count; i += remoteIncidentPageSize)
                    {
                        remoteIncidents.AddRange(spiraSoapService.Incident_Retrieve(new RemoteFilter[] { dateFilter }, sort, i, remoteIncidentPageSize));
                    }
                    // Reports how many incidents matched the date filter across all pages.
                    LogTraceEvent(eventLog, "Found " + remoteIncidents.Count.ToString() + " new incidents in " + externalProductName, EventLogEntryType.Information);

                    //Get the tasks changed since the last synchronization, page by page
                    List<RemoteTask> remoteTasks = new List<RemoteTask>();
                    // Tasks are paged the same way as incidents, from an unfiltered task count.
                    long taskCount = spiraSoapService.Task_Count(null);
                    int taskPageIndex = 1;
                    int remoteTaskPageSize = 100;
                    for (int i = taskPageIndex; i <= taskCount; i += remoteTaskPageSize)
                    {
                        // Each page applies the date filter and adds its rows to remoteTasks.
                        remoteTasks.AddRange(spiraSoapService.Task_Retrieve(new RemoteFilter[] { dateFilter }, sort, i, remoteTaskPageSize));
                    }
                    LogTraceEvent(eventLog, "Found " + remoteTasks.Count.ToString() + " new tasks in " + externalProductName, EventLogEntryType.Information);

                    //Get the list of external bugs in that product
                    List<Dictionary<string, object>> externalBugs = null;
                    try
                    {
                        // Fetched once, before the push, using startDate, the YouTrack project
                        // name and the task-type list. YouTrack issues created by the push below
                        // are therefore not in this list for the current run.
                        externalBugs = InternalFunctions.GetTableArtifacts(connectionString, custom01, this, startDate, externalProject, custom02);
                    }
                    catch (Exception)
                    {
                        // Unlike the per-item handlers, this returns Failure for the whole run
                        // rather than skipping the project.
                        LogErrorEvent("ER04 Unable to retrieve data from YouTrack. Please verify you filled Custom 01 correctly.", EventLogEntryType.Error);
                        return ServiceReturnType.Failure;
                    }

                    // Fresh lists for each project. They gather mappings for issues created in
                    // YouTrack during the push, which are saved after the incident loop.
                    var newDefectMappings = new List<RemoteDataMapping>();
                    var newTaskMappings = new List<RemoteDataMapping>();
                    // Collects user mappings that FindUserMappingByExternalKey creates. Execute
                    // saves them once, at the end of the project.
                    var newUserMappings = new List<RemoteDataMapping>();
                    var newReleaseMappings = new List<RemoteDataMapping>();


                    #region Updating External System issues



                    #region Retrieving more data

                    // Get schema information about the current project
                    var externalCustomFields = InternalFunctions.GetExternalFields(connectionString, custom01, externalProjectID);
                    #endregion

                    // Spira tasks are pushed only when task types are configured. With custom02
                    // empty, tasks stay on the Spira side.
                    if (!string.IsNullOrEmpty(custom02))
                    {
                        foreach (RemoteTask remoteTask in remoteTasks)
                        {
                            // The try is per task, so one failing task logs ER74 and the loop
                            // moves on.
                            try
                            {
                                // The long positional argument list must match ProcessTask's
                                // parameter order exactly. New task mappings go into
                                // newTaskMappings, which Execute saves after the incident loop.
                                ProcessTask(connectionString, custom01, externalCustomFields, projectId, spiraSoapService, remoteTask, newTaskMappings, newTaskMappings, null, newUserMappings, newReleaseMappings,
                                    taskCustomPropertyMappingList, taskCustomPropertyValueMappingList, taskCustomProperties, taskMappings, taskMappings, externalProjectID, externalProductName, incidentFieldValueSeverityMappings, taskFieldValuePriorityMappings, taskFieldValueStatusMappings, taskFieldValueTypeMappings, userMappings, usersEquivalent);
                            }
                            catch (Exception exception)
                            {
                                // Logs the message and stack trace and then continues with the
                                // next task.
                                LogErrorEvent("ER74 Error Adding " + externalProductName + " TASK to YouTrack: " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                            }
                        }
                    }

                    //Process External Bugs In Spira

                    //First Authenticate against the Service as before
                    if (!spiraSoapService.Connection_Authenticate2(this.internalLogin, this.internalPassword, DATA_SYNC_NAME))
                    {
                        // Re-authenticates before the incident push. A failure here ends the whole
                        // run, not just this project.
                        LogErrorEvent("ER08 Unable to authenticate with " + externalProductName + " API, stopping data-synchronization", EventLogEntryType.Error);
                        return ServiceReturnType.Failure;
                    }

                    //Now we need to connect to the correct project
                    if (!spiraSoapService.Connection_ConnectToProject(projectId))
                    {
                        // The project connection is refreshed along with the login.
                        LogErrorEvent("ER09 Unable to connect to " + externalProductName + " project PR" + projectId + ", please check that the " + externalProductName + " login has the appropriate permissions", EventLogEntryType.Error);
                        return ServiceReturnType.Failure;
                    }

                    // Every incident changed since startDate is sent through ProcessIncident.
                    foreach (RemoteIncident remoteIncident in remoteIncidents)
                    {
                        try
                        {
                            // Incidents get the incident priority, status, type and severity
                            // mappings, and their created links go into newDefectMappings.
                            ProcessIncident(connectionString, custom01, externalCustomFields, projectId, spiraSoapService, remoteIncident, newDefectMappings, newTaskMappings, null, newUserMappings, newReleaseMappings,
                                incidentCustomPropertyMappingList, incidentCustomPropertyValueMappingList, incidentCustomProperties, incidentMappings, taskMappings, externalProjectID, externalProductName, incidentFieldValueSeverityMappings, incidentFieldValuePriorityMappings, incidentFieldValueStatusMappings, incidentFieldValueTypeMappings, userMappings, usersEquivalent);
                        }
                        catch (Exception exception)
                        {
                            // A failure is logged as ER06 for this incident only.
                            LogErrorEvent("ER06 Error Adding " + externalProductName + " Incident to YouTrack: " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                        }
                    }

                    //Store the mappings of the SpiraTest incidents and tasks added to YouTrack
                    spiraSoapService.DataMapping_AddArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Incident, newDefectMappings.ToArray());
                    // Task and incident links from the push are saved here, once per project.
                    // Saving them before the pull lets the pull treat those YouTrack issues as
                    // already linked.
                    spiraSoapService.DataMapping_AddArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Task, newTaskMappings.ToArray());
                    #endregion



                    #region Updating Spira issues
                    //Synchronization the New and Updated YouTrack issues
                    //Need to refresh the authentication again and connect to the right SpiraTest project
                    if (!spiraSoapService.Connection_Authenticate2(this.internalLogin, this.internalPassword, DATA_SYNC_NAME))
                    {
                        // Another login before the pull, with the same ER08 handling as before the
                        // incident push.
                        LogErrorEvent("ER08 Unable to authenticate with " + externalProductName + " API, stopping data-synchronization", EventLogEntryType.Error);
                        return ServiceReturnType.Failure;
                    }
                    //Now we need to connect to the correct project
                    if (!spiraSoapService.Connection_ConnectToProject(projectId))
                    {
                        // Reconnects to the project for the pull.
                        LogErrorEvent("ER09 Unable to connect to " + externalProductName + " project PR" + projectId + ", please check that the " + externalProductName + " login has the appropriate permissions", EventLogEntryType.Error);
                        return ServiceReturnType.Failure;
                    }

                    //Get the current list of artifact mappings
                    incidentMappings = spiraSoapService.DataMapping_RetrieveArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Incident);
                    // Re-read so the pull works against the mappings as they were just saved,
                    // including links the push created.
                    taskMappings = spiraSoapService.DataMapping_RetrieveArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Task);

                    // Reset the list of added mappings
                    newDefectMappings = new List<RemoteDataMapping>();
                    // New lists for the pull. ProcessExternalBug checks them first to skip an
                    // issue it already created in this same pass.
                    newTaskMappings = new List<RemoteDataMapping>();

                    // reset the start date
                    startDate = lastSyncDate.Value.AddHours(-this.timeOffsetHours);
                    if (startDate < DateTime.Parse("1/1/1990"))
                    {
                        startDate = DateTime.Parse("1/1/1990 00:00 AM");
                    }

                    // Iterates the list captured before the push.
                    foreach (var externalBug in externalBugs)
                    {
                        try
                        {
                            // ProcessExternalBug takes a long positional list where several
                            // mapping arrays share a type. Check its parameter order when changing
                            // this call: incident priority mappings appear twice, and task
                            // priority mappings come last.
                            ProcessExternalBug(custom02, connectionString, custom01, projectId, spiraSoapService, externalBug, newDefectMappings, newTaskMappings, null, newUserMappings, newReleaseMappings,
                                incidentCustomPropertyMappingList, incidentCustomPropertyValueMappingList, taskCustomPropertyValueMappingList, taskCustomPropertyMappingList, incidentCustomProperties, incidentMappings, taskCustomProperties, taskMappings, externalProjectID, externalProductName, incidentFieldValueSeverityMappings, incidentFieldValuePriorityMappings, incidentFieldValueStatusMappings, taskFieldValueStatusMappings, taskFieldValueTypeMappings, userMappings, startDate, usersEquivalent, incidentFieldValuePriorityMappings, incidentFieldValueTypeMappings, taskFieldValuePriorityMappings);
                        }
                        catch (Exception exception)
                        {
                            // A failure is logged as ER10 for this issue only.
                            LogErrorEvent("ER10 Error Inserting/Updating YouTrack Bug in " + externalProductName + ": " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                        }
                    }

                    // Saves the Spira tasks and incidents created from YouTrack issues, and any
                    // user mappings made while mapping custom fields.
                    spiraSoapService.DataMapping_AddArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Task, newTaskMappings.ToArray());
                    spiraSoapService.DataMapping_AddArtifactMappings(dataSyncSystemId, (int)Constants.ArtifactType.Incident, newDefectMappings.ToArray());
                    spiraSoapService.DataMapping_AddUserMappings(dataSyncSystemId, newUserMappings.ToArray());
           
                    #endregion
                }

                // Logged through the trace helper, so it appears only when trace logging is on,
                // even at Warning level.
                LogTraceEvent(eventLog, "Import Completed", EventLogEntryType.Warning);
                // The reference is cleared before returning Success.
                spiraSoapService = null;
                // Success is returned only when every project was handled without an early Failure
                // return.
                return ServiceReturnType.Success;
            }
            catch (Exception exception)
            {
                // Any exception not handled lower down ends the run here.
                LogErrorEvent("ER13 General Error: " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                // The host sees Failure. Mappings already saved for earlier projects remain.
                return ServiceReturnType.Failure;
            }
        }

        /// <summary>
        /// Processes a SpiraTest incident and synchronizes with YouTrack
        /// </summary>
        private void ProcessIncident(string serverHome,
            string acToken,
            Dictionary<string, object> externalCustomFields,
            int projectId,
            SoapServiceClient spiraSoapService,
            RemoteIncident remoteIncident,
            List<RemoteDataMapping> newIncidentMappings,
            List<RemoteDataMapping> newRequirementMappings,
            List<RemoteDataMapping> newReleaseMappings,
            List<RemoteDataMapping> newUserMappings,
            List<RemoteDataMapping> oldReleaseMappings,
            Dictionary<int, RemoteDataMapping> customPropertyMappingList,
            Dictionary<int, RemoteDataMapping[]> customPropertyValueMappingList,
            RemoteCustomProperty[] incidentCustomProperties,
            RemoteDataMapping[] incidentMappings,
            RemoteDataMapping[] requirementMappings,
            string externalProjectId,
            string productName,
            RemoteDataMapping[] severityMappings,
            RemoteDataMapping[] priorityMappings,
            RemoteDataMapping[] statusMappings,
            RemoteDataMapping[] typeMappings,
            RemoteDataMapping[] userMappings,
            Dictionary<string, string> usersEquivalent)
        {
            #region Prepare data from SpiraTeam

            // Pushes one Spira incident to YouTrack. It maps the Spira fields to YouTrack keys,
            // creates or updates the YouTrack issue, then copies Spira comments and file
            // attachments that YouTrack lacks. Value throws when IncidentId is null, and Execute
            // catches that as ER06.
            int incidentId = remoteIncident.IncidentId.Value;
            int incidentStatusId = remoteIncident.IncidentStatusId.Value;

            //Get the URL back to the artifact in Spira. We switch over to the actual SpiraPlan URL
            string baseurl = spiraSoapService.System_GetWebServerUrl();
            // System_GetArtifactUrl returns a path containing "~", which is replaced by the web
            // server URL. The resulting absolute link is passed to YouTrack with the issue.
            string externalIncidentUrl = spiraSoapService.System_GetArtifactUrl((int)Constants.ArtifactType.Incident, projectId, incidentId, "").Replace("~", baseurl);

            //Get the Name and Description
            string incidentName = remoteIncident.Name;

            //Get the description
            string incidentDescription = " ";
            // Empty descriptions, and the "Description Not Specified" text that the pull side can
            // set, are sent as a single space. This keeps the placeholder out of YouTrack.
            if (!string.IsNullOrEmpty(remoteIncident.Description) && !remoteIncident.Description.Contains("Description Not Specified"))
            {
                incidentDescription = remoteIncident.Description;
                // Spira stores HTML, and it is converted to plain text before being sent.
                incidentDescription = InternalFunctions.HtmlRenderAsPlainText(incidentDescription);
            }

            //Get the Associations and attachments for the incident
            RemoteSort sort = new RemoteSort
            {
                SortAscending = true,
                PropertyName = "CreationDate"
            };
            RemoteAssociation[] associations = spiraSoapService.Association_RetrieveForArtifact((int)Constants.ArtifactType.Incident, incidentId, null, sort);


            sort = new RemoteSort
            {
                SortAscending = true,
                PropertyName = "AttachmentId"
            };

            // Sorted by AttachmentId. This array is the Spira side of the attachment comparison
            // near the end of this method.
            RemoteDocument[] attachments = spiraSoapService.Document_RetrieveForArtifact((int)Constants.ArtifactType.Incident, incidentId, null, sort);

            //Get the fields we need
            DateTime creationDate = remoteIncident.CreationDate.Value;
            // Compared with YouTrack's "updated" time to decide whether an existing issue gets
            // overwritten.
            DateTime lastUpdateDate = remoteIncident.LastUpdateDate;
            DateTime? startDate = remoteIncident.StartDate;
            DateTime? closedDate = remoteIncident.ClosedDate;
            decimal? estimatedEffort = remoteIncident.EstimatedEffort;
            decimal? actualEffort = remoteIncident.ActualEffort;
            decimal? projectedEffort = remoteIncident.ProjectedEffort;
            decimal? remainingEffort = remoteIncident.RemainingEffort;
            int? completionPercent = remoteIncident.CompletionPercent;


            //We need to find the equivalent YouTrack statuses
            RemoteDataMapping selectedFieldMapping;
            string externalIncidentStatusKey = "";
            // Status, type, priority and severity use the same lookup. A missing entry logs an ER
            // code but leaves an empty key, and the issue is still sent.
            selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteIncident.IncidentStatusId.Value, statusMappings);
            if (selectedFieldMapping == null)
            {
                LogErrorEvent("ER14 Unable to locate mapping entry for incident status " + remoteIncident.IncidentStatusId.ToString() + " in Spira project ID " + projectId, EventLogEntryType.Error);
            }
            else
            {
                externalIncidentStatusKey = selectedFieldMapping.ExternalKey;
            }

            //We need to find the equivalent YouTrack types
            string externalIncidentTypeKey = "";
            // IncidentTypeId.Value throws when the type is null. The missing-mapping case only
            // logs ER15.
            selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteIncident.IncidentTypeId.Value, typeMappings);
            if (selectedFieldMapping == null)
            {
                LogErrorEvent("ER15 Unable to locate mapping entry for incident type " + remoteIncident.IncidentTypeId.ToString() + " in Spira project ID " + projectId, EventLogEntryType.Error);
            }
            else
            {
                externalIncidentTypeKey = selectedFieldMapping.ExternalKey;
            }


            //We need to find the equivalent YouTrack priority and severity mappings (optional)
            string externalIncidentPriorityKey = "";
            // Priority is optional. A null PriorityId leaves the key empty without logging
            // anything.
            if (remoteIncident.PriorityId.HasValue)
            {
                selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteIncident.PriorityId.Value, priorityMappings);
                if (selectedFieldMapping == null)
                {
                    LogErrorEvent("ER16 Unable to locate mapping entry for incident priority " + remoteIncident.PriorityId.Value + " in Spira project ID " + projectId, EventLogEntryType.Warning);
                }
                else
                {
                    externalIncidentPriorityKey = selectedFieldMapping.ExternalKey;
                }
            }
            string externalIncidentSeverityKey = "";
            // Severity is handled like priority, but an unmapped severity logs ER17 as a warning.
            if (remoteIncident.SeverityId.HasValue)
            {
                selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteIncident.SeverityId.Value, severityMappings);
                if (selectedFieldMapping == null)
                {
                    LogErrorEvent("ER17 Unable to locate mapping entry for incident severity " + remoteIncident.SeverityId.Value + " in Spira project ID " + projectId, EventLogEntryType.Warning);
                }
                else
                {
                    externalIncidentSeverityKey = selectedFieldMapping.ExternalKey;
                }
            }

            // Get the equivalents for the users
            string equivalentDetectedUser = "";
            if (remoteIncident.OpenerId.HasValue)
            {
                // usersEquivalent maps YouTrack ringIds (keys) to Spira user ids as strings
                // (values), so this is a reverse lookup that scans every entry. If two ringIds
                // share a Spira id, the first one found wins.
                if (usersEquivalent.ContainsValue(remoteIncident.OpenerId.ToString()))
                {
                    equivalentDetectedUser = usersEquivalent.FirstOrDefault(x => x.Value == remoteIncident.OpenerId.ToString()).Key;
                }
                else
                {
                    // An unmapped opener leaves the reporter empty and is only trace-logged.
                    LogTraceEvent(eventLog, "Warning: User '" + remoteIncident.OpenerId.Value + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                }
            }

            string equivalentAssignedUser = "";
            if (remoteIncident.OwnerId.HasValue)
            {
                // Same reverse lookup for the owner, which becomes the YouTrack assignee.
                if (usersEquivalent.ContainsValue(remoteIncident.OwnerId.ToString()))
                {
                    equivalentAssignedUser = usersEquivalent.FirstOrDefault(x => x.Value == remoteIncident.OwnerId.ToString()).Key;
                }
                else
                {
                    LogTraceEvent(eventLog, "Warning: User '" + remoteIncident.OwnerId.Value + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                }
            }

            //Next we need to convert the array into a dictionary
            var customIncidentValues = new Dictionary<string, object>();
            // Filled by ProcessCustomProperties with YouTrack field name to value. Artifacts with
            // no custom properties send an empty dictionary.
            if (remoteIncident.CustomProperties != null && remoteIncident.CustomProperties.Length > 0)
            {
                ProcessCustomProperties(productName, projectId, remoteIncident, customIncidentValues, customPropertyMappingList, customPropertyValueMappingList, userMappings, newUserMappings, spiraSoapService);
            }
            LogTraceEvent(eventLog, "Captured incident custom values\n", EventLogEntryType.Information);

            #endregion

            #region Create or Update Bug

            // Stays empty when an existing mapping has no ExternalKey, which skips the comment and
            // attachment sections below.
            string newIssueId = "";

            // No mapping for this incident means it has never been pushed, so a new YouTrack issue
            // is created.
            if (InternalFunctions.FindMappingByInternalId(projectId, incidentId, incidentMappings) == null)
            {
                Dictionary<string, object> tableArtifact = InternalFunctions.CreateTableArtifact(this, externalIncidentUrl, incidentId.ToString(), serverHome, acToken,
                externalCustomFields, externalProjectId, externalIncidentTypeKey, incidentName, externalIncidentPriorityKey, externalIncidentSeverityKey, incidentDescription, externalIncidentStatusKey,
                equivalentDetectedUser, equivalentAssignedUser, customIncidentValues);

                // The created issue's YouTrack id becomes the ExternalKey of the new mapping.
                newIssueId = (string)InternalFunctions.retrieveProperty(this, tableArtifact, "id");
                // Add to mapping
                RemoteDataMapping newMapping = new RemoteDataMapping();
                newMapping.ProjectId = projectId;
                newMapping.InternalId = incidentId;
                newMapping.ExternalKey = newIssueId;
                // Execute saves this list after all incidents are processed. The link is not
                // persisted if the run fails before then.
                newIncidentMappings.Add(newMapping);

                // Add hyperlink to new issue - point back to copy of incident in YouTrack 
                if (!serverHome.EndsWith(@"/"))
                {
                    // serverHome is a parameter copy, so adding the slash affects only this call.
                    serverHome += "/";
                }
                // Builds the browser link "issue/<id>" under the YouTrack base URL.
                string externalDefectUrl = serverHome + "issue/" + newIssueId;
                List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                artifacts.Add(new RemoteLinkedArtifact { ArtifactId = incidentId, ArtifactTypeId = (int)Constants.ArtifactType.Incident });
                RemoteDocument attachment = new RemoteDocument();
                attachment.AttachedArtifacts = artifacts.ToArray();
                attachment.Description = "Link to issue in YouTrack";
                attachment.FilenameOrUrl = externalDefectUrl;
                // Stored as a URL document on the Spira incident. The attachments array was read
                // before this call, so the new link is not part of this run's attachment
                // comparison.
                spiraSoapService.Document_AddUrl(attachment);

                // Updates the SpiraTeam incident
                if (!string.IsNullOrEmpty(incidentDescription) && (!incidentDescription.Contains(DATA_SYNC_TOKEN)))
                {
                    // The token is appended to the original HTML description, not the plain-text
                    // copy, and saved to Spira. The check runs on the plain-text copy, which is a
                    // single space for empty descriptions, so even blank descriptions receive the
                    // token.
                    remoteIncident.Description = remoteIncident.Description + " " + DATA_SYNC_TOKEN;
                    spiraSoapService.Incident_Update(remoteIncident);
                }
            }
            else
            {
                // Get the id of the external task
                string externalKey = "";
                // Linear scan that takes the first mapping with this incident id, without checking
                // the project id.
                foreach (RemoteDataMapping mapping in incidentMappings)
                {
                    if (mapping.InternalId == incidentId)
                    {
                        externalKey = mapping.ExternalKey;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(externalKey))
                {
                    //Check the modify date of the external issue and the spira incident
                    DateTimeOffset modificationDate = getExternalLastUpdate(serverHome, acToken, externalKey);
                    // YouTrack reports milliseconds since the Unix epoch, and converting to
                    // universal time keeps the comparison in UTC.
                    DateTimeOffset modificationDateUTC = modificationDate.ToUniversalTime();

                    // Spira wins only when it changed later. For example, if YouTrack was updated
                    // at 10:00 UTC and Spira at 10:05, the YouTrack issue is overwritten. If
                    // YouTrack is newer or equal, nothing is sent.
                    if (modificationDateUTC.DateTime < lastUpdateDate)
                    {
                        // Updates the external issue with the data.
                        InternalFunctions.UpdateTableArtifact(externalKey, this, externalIncidentUrl, incidentId.ToString(), serverHome, acToken,
                            externalCustomFields, externalProjectId, externalIncidentTypeKey, incidentName, externalIncidentPriorityKey, externalIncidentSeverityKey, incidentDescription, externalIncidentStatusKey,
                            equivalentDetectedUser, equivalentAssignedUser, customIncidentValues);
                    }
                    else
                    {
                        // Returning here also skips the comment and attachment sync for this
                        // incident, not just the field update.
                        return;
                    }

                    // From here on, comments and attachments target the existing YouTrack issue.
                    newIssueId = externalKey;

                    // Appends the token on updates too, if it was not added when the issue was
                    // created.
                    if (!string.IsNullOrEmpty(incidentDescription) && (!incidentDescription.Contains(DATA_SYNC_TOKEN)))
                    {
                        remoteIncident.Description = remoteIncident.Description + " " + DATA_SYNC_TOKEN;
                        spiraSoapService.Incident_Update(remoteIncident);
                    }
                }
            }

            // Comments are pushed only for a known YouTrack issue and a real Spira incident id.
            if (!string.IsNullOrEmpty(newIssueId) && incidentId > 0)
            {
                RemoteComment[] lastComments = null;
                //Getting Comments From Spira incidents
                if (incidentId != -1)
                {
                    // Spira comments for this incident, compared below with the YouTrack comment
                    // list.
                    lastComments = spiraSoapService.Incident_RetrieveComments(incidentId);
                }

                //Getting Comments From Indentifying External Incidents
                List<Comment> oldComments = new List<Comment>();
                // Changes the shared connectionString field, so the trailing slash stays for the
                // rest of the run and for the other methods that read it.
                if (!connectionString.EndsWith(@"/"))
                {
                    connectionString += "/";
                }

                // Pages of 100 comments, requested until an empty page comes back. With 230
                // comments, the requests return 100, 100, 30 and then 0, which is four calls.
                var pageSize = 100;
                var skip = 0;
                // The first request is outside any try, so a failure here propagates to Execute's
                // ER06 handler. Failures on later pages just end the loop.
                var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/comments?fields=id,text,created,updated,author(ringId),issue,deleted,attachments&$skip=" + skip + "&$top=" + pageSize, acToken);

                while (apiResponse.Count > 0)
                {
                    skip += pageSize;
                    for (int count = 0; count < apiResponse.Count; count++)
                    {
                        var idC = apiResponse[count]["id"].Value<string>();
                        // Converted with the default Markdown pipeline. The body is only scanned
                        // for the sync token, not stored anywhere.
                        var bodyC = Markdown.ToHtml(apiResponse[count]["text"].Value<string>());
                        var authorC = apiResponse[count]["author"]["ringId"].Value<string>();
                        var equivalentAuthorC = "";
                        // Maps the YouTrack author to a Spira user id string. Unknown or empty
                        // authors leave it empty.
                        if (!string.IsNullOrEmpty(authorC) && usersEquivalent.ContainsKey(authorC))
                        {
                            equivalentAuthorC = usersEquivalent[authorC];
                        }
                        else
                        {
                            LogTraceEvent(eventLog, "Warning: User '" + authorC + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                        }

                        // "created" is in milliseconds since the Unix epoch, so 1000 means one
                        // second after it.
                        var dateC = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["created"].Value<long>());
                        var deletedC = apiResponse[count]["deleted"].Value<bool>();
                        // The comment is recorded with the YouTrack issue id and the Spira
                        // incident id.
                        oldComments.Add(new Comment(idC, bodyC, equivalentAuthorC, dateC.DateTime, deletedC, newIssueId, incidentId, 0));
                    }

                    try
                    {
                        apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/comments?fields=id,text,created,updated,author(ringId),issue,deleted,attachments&$skip=" + skip + "&$top=" + pageSize, acToken);
                    }
                    catch (Exception)
                    {
                        break;
                    }

                }

                //Comparing The Data Got From Both Sides
                List<int> commentsNotInExternalIssue = new List<int>();

                // For each Spira comment, canAdd ends up as whatever the last comparison set,
                // unless a match breaks out early. A match means the comment already exists on
                // both sides, so it is not sent.
                var canAdd = true;
                foreach (var lastComment in lastComments)
                {
                    canAdd = true;
                    // With no YouTrack comments, the inner loop does not run and every Spira
                    // comment is sent.
                    if (oldComments.Count() == 0)
                    {
                        canAdd = true;
                    }
                    foreach (var oldComment in oldComments)
                    {
                        // A Spira comment that carries the token came from YouTrack. It is skipped
                        // when its embedded id matches its own id or the current YouTrack
                        // comment's id.
                        if (lastComment.Text.Contains(DATA_SYNC_COMMENT_TOKEN))
                        {
                            try
                            {
                                // Reads the id between the token and the last "]". If the "]" lies
                                // before the token's end, Substring throws, and the catch treats
                                // the comment as already synced.
                                int startPosition = lastComment.Text.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                int endPosition = lastComment.Text.LastIndexOf("]");
                                var commentId = lastComment.Text.Substring(startPosition, endPosition - startPosition).Trim();
                                // A match on either id means the pair already corresponds.
                                if (lastComment.CommentId.ToString() == commentId || oldComment.commentId == commentId)
                                {
                                    canAdd = false;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // The loop continues after the catch, so a later YouTrack comment
                                // with no token can set canAdd back to true.
                                canAdd = false;
                            }

                        }
                        else if (oldComment.body.Contains(DATA_SYNC_COMMENT_TOKEN))
                        {
                            try
                            {
                                int startPositionC = oldComment.body.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                int endPositionC = oldComment.body.LastIndexOf("]");
                                // Same extraction as for the Spira text. For example, "Looks fine
                                // [SpiraYouTrackDataSync 12]" yields "12".
                                var commentIdC = oldComment.body.Substring(startPositionC, endPositionC - startPositionC).Trim();
                                if (lastComment.CommentId.ToString() == commentIdC || oldComment.commentId == commentIdC)
                                {
                                    canAdd = false;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                canAdd = false;   
                            }

                        }
                        else
                        {
                            // Neither text has a token, so this pair says nothing about a match
                            // and the comment stays a candidate.
                            canAdd = true;
                        }
                    }
                    if (canAdd)
                    {
                        // Only the ids are kept. The loop below finds each comment again by id.
                        commentsNotInExternalIssue.Add(lastComment.CommentId.Value);
                    }
                }

                //Creating the remoteComments
                var comments = "";
                // For each selected id, the full Spira comment is looked up again.
                foreach (var comment in commentsNotInExternalIssue)
                {
                    var equivalentAuthor = "";
                    foreach (RemoteComment lastComment in lastComments)
                    {
                        if (lastComment.CommentId == comment)
                        {
                            try
                            {
                                // Comments with no user are sent without an author.
                                if (lastComment.UserId != null)
                                {
                                    if (usersEquivalent.ContainsValue(lastComment.UserId.ToString()))
                                    {
                                        // Reverse lookup from the Spira user id to a YouTrack
                                        // ringId.
                                        equivalentAuthor = usersEquivalent.FirstOrDefault(u => u.Value == lastComment.UserId.ToString()).Key;
                                    }
                                    else
                                    {
                                        LogTraceEvent(eventLog, "Warning: User '" + lastComment.UserId + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                                    }
                                }

                                // CreationDate is treated as UTC and converted to epoch
                                // milliseconds.
                                var date = new DateTimeOffset(DateTime.SpecifyKind((DateTime)lastComment.CreationDate, DateTimeKind.Utc));
                                var unixDateTime = date.ToUnixTimeMilliseconds();
                                if (!lastComment.Text.Contains(DATA_SYNC_COMMENT_TOKEN))
                                {
                                    // Adds the Spira comment id in token form to the text being
                                    // sent, without saving it to Spira. This is how later runs
                                    // recognize the YouTrack copy.
                                    lastComment.Text = lastComment.Text + " " + DATA_SYNC_COMMENT_TOKEN + " " + lastComment.CommentId + "]";
                                }

                                // The JSON is built by hand. Each field ends with a comma, and the
                                // last one is trimmed off afterwards.
                                comments = "{";
                                comments += "\"created\":\"" + unixDateTime.ToString() + "\",";
                                // Markdown is rendered to HTML, then DescritionHTMLconverter
                                // escapes quotes and backslashes and turns newlines into "<br>",
                                // so the text fits inside a JSON string.
                                comments += "\"text\":\"" + DescritionHTMLconverter(Markdown.ToHtml(lastComment.Text)) + "\",";
                                comments += "\"$type\":\"IssueComment\",";
                                if (!string.IsNullOrEmpty(equivalentAuthor))
                                {
                                    comments += "\"author\":{\"ringId\":\"" + equivalentAuthor + "\"},";
                                }
                                // Removes the trailing comma. Both the $type field and the
                                // optional author field end with one, so the last character is
                                // always a comma.
                                comments = comments.Remove(comments.Length - 1);
                                comments += "}";

                                if (!serverHome.EndsWith(@"/"))
                                {
                                    serverHome += "/";
                                }
                                // The fields query names what YouTrack returns, and it adds the
                                // author only when one is sent.
                                var commentUrl = serverHome + "api/issues/" + newIssueId + "/comments?fields=created,text,type";
                                if (!string.IsNullOrEmpty(equivalentAuthor))
                                {
                                    commentUrl += ",author(ringId)";
                                }

                                // Each comment is a separate POST.
                                InternalFunctions.httpPOST(commentUrl, acToken, comments);
                            }
                            catch (Exception exception)
                            {
                                // A failed comment is logged and the next one is tried.
                                LogErrorEvent("ER77 Error adding comment: " + exception.Message + "\n" + ". (The issue itself was added.)\n Stack Trace: " + exception.StackTrace, EventLogEntryType.Error);
                            }

                        }
                    }
                }
            }

            // Synchronizing first level Attachments only (Incidents)
            if (!string.IsNullOrEmpty(newIssueId) && incidentId > 0)
            {
                //Sort by attachment ID
                RemoteSort attachmentSort = new RemoteSort
                {
                    PropertyName = "ID",
                    SortAscending = true
                };

                //Gets Attachments from Spira
                spiraSoapService.Document_RetrieveForArtifact((int)Constants.ArtifactType.Incident, (int)remoteIncident.IncidentId, null, attachmentSort);


                //gets Attachments from the external issue
                List<Attachment> oldAttachments = new List<Attachment>();

                // Attachments are paged by 100 like comments. This relies on the comments block
                // above, which has run under the same condition, having already added the trailing
                // slash to connectionString.
                var pageSize = 100;
                var skip = 0;
                // The first page request is not guarded, and an exception reaches Execute's ER06
                // handler.
                var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/attachments?fields=id,name,removed,updated,size&$skip=" + skip + "&$top=" + pageSize, acToken);

                while (apiResponse.Count > 0)
                {
                    skip += pageSize;
                    for (int count = 0; count < apiResponse.Count; count++)
                    {
                        // Attachments removed in YouTrack are still listed with removed set to
                        // true. The comparison uses that flag to avoid re-uploading them.
                        var isDeleted = apiResponse[count]["removed"].Value<bool>();
                        var nameOfFile = apiResponse[count]["name"].Value<string>();
                        var idOfAttachment = apiResponse[count]["id"].Value<string>();

                        // YouTrack's "updated" time is stored as the attachment's creation date,
                        // and the comparison checks it against the Spira upload date.
                        var date = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["updated"].Value<long>());


                        var sizeOfAttachment = apiResponse[count]["size"].Value<int>();
                        // The YouTrack attachment id is kept so a replacement can be posted to
                        // "attachments/<id>".
                        oldAttachments.Add(new Attachment(idOfAttachment, -1, nameOfFile, "", "", date.DateTime, "", sizeOfAttachment, null, isDeleted, 1));
                    }

                    try
                    {
                        apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/attachments?fields=id,name,removed,updated,size&$skip=" + skip + "&$top=" + pageSize, acToken);
                    }
                    catch (Exception)
                    {
                        break;
                    }

                }

                //Comparing Attachments gotted from the Service and Spira Incidents
                Dictionary<int, string> attachmentsNeedOperations = new Dictionary<int, string>();

                // Each Spira file ends up with a code: "1" means upload, "0" means do nothing, and
                // "3" followed by the YouTrack id means replace. Web links are never sent.
                foreach (RemoteDocument spiraAttachment in attachments)
                {
                    // With no YouTrack attachments, every Spira file is marked for upload.
                    if (oldAttachments.Count == 0 && spiraAttachment.AttachmentTypeId != (int)Constants.AttachmentType.WebLink)
                        attachmentsNeedOperations.Add((int)spiraAttachment.AttachmentId, "1");

                    // Names are compared after FileNameConverter. The first YouTrack attachment
                    // with a matching name decides and breaks the loop, and a non-matching one
                    // only marks "1", which a later match can overwrite.
                    foreach (Attachment oldAttachment in oldAttachments)
                    {
                        if (spiraAttachment.AttachmentTypeId != (int)Constants.AttachmentType.WebLink)
                        {
                            // A file removed in YouTrack is not uploaded again.
                            if (oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                            {
                                oldAttachment.operation = 0;
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "0";
                                break;
                            }
                            else if (!oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName) && DateTime.Compare(spiraAttachment.UploadDate, oldAttachment.creationDate) > 0
                                && oldAttachment.fileSize != spiraAttachment.Size)
                            {
                                oldAttachment.operation = 3;
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "3" + oldAttachment.internalAttachId;
                                break;
                            }
                            else if (FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                            {
                                oldAttachment.operation = 0;
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "0";
                                break;
                            }
                            else
                            {
                                // No name match so far, so the file is a candidate for upload.
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "1";
                            }
                        }
                    }

                }

                //Updating the Attachments in YouTrack
                foreach (KeyValuePair<int, string> attachment in attachmentsNeedOperations)
                {
                    //Adding the attachment to YouTrack
                    if (attachment.Value == "1")
                    {
                        // Upload: reads the metadata and the file bytes from Spira.
                        var spiraAttachment = spiraSoapService.Document_RetrieveById(attachment.Key);
                        var blobSpiraAttachment = spiraSoapService.Document_OpenFile(attachment.Key);

                        // UploadDate is treated as UTC and sent as the "created" epoch
                        // milliseconds.
                        var date = new DateTimeOffset(DateTime.SpecifyKind(spiraAttachment.UploadDate, DateTimeKind.Utc));
                        var unixDateTime = date.ToUnixTimeMilliseconds();

                        var attachmentAuthor = "";
                        var jsonData = "{";
                        // The bytes are sent as "multipart/form-data," followed by base64. The
                        // pull side decodes the part after the first comma.
                        jsonData += "\"base64Content\":\"multipart/form-data," + System.Convert.ToBase64String(blobSpiraAttachment) + "\",";
                        // Path.GetExtension returns ".pdf" for "a.pdf", and TrimStart removes the
                        // dot to give "pdf".
                        jsonData += "\"extension\":\"" + System.IO.Path.GetExtension(spiraAttachment.FilenameOrUrl).TrimStart('.') + "\",";
                        jsonData += "\"name\":\"" + spiraAttachment.FilenameOrUrl + "\",";
                        if (!string.IsNullOrEmpty(attachmentAuthor))
                        {
                            jsonData += "{ \"author\":{\"ringId\":\"" + attachmentAuthor + "\"},";
                        }
                        jsonData += "\"created\":\"" + unixDateTime + "\"";
                        jsonData += "}";

                        if (!serverHome.EndsWith(@"/"))
                        {
                            serverHome += "/";
                        }

                        // A POST to the issue's attachments collection adds a new attachment.
                        InternalFunctions.httpPOST(serverHome + "api/issues/" + newIssueId + "/attachments", acToken, jsonData);
                    }
                    else if(attachment.Value.StartsWith("3"))
                    {
                        // Replace: sends the current Spira bytes to the existing YouTrack
                        // attachment.
                        var spiraAttachment = spiraSoapService.Document_RetrieveById(attachment.Key);
                        var blobSpiraAttachment = spiraSoapService.Document_OpenFile(attachment.Key);

                        // EditedDate, not UploadDate, becomes the "updated" value for a
                        // replacement.
                        var date = new DateTimeOffset(DateTime.SpecifyKind(spiraAttachment.EditedDate, DateTimeKind.Utc));
                        var unixDateTime = date.ToUnixTimeMilliseconds();

                        var attachmentAuthor = "";
                        var jsonData = "{";
                        jsonData += "\"base64Content\":\"multipart/form-data," + System.Convert.ToBase64String(blobSpiraAttachment) + "\",";
                        jsonData += "\"extension\":\"" + System.IO.Path.GetExtension(spiraAttachment.FilenameOrUrl).TrimStart('.') + "\",";
                        jsonData += "\"name\":\"" + spiraAttachment.FilenameOrUrl + "\",";
                        if (!string.IsNullOrEmpty(attachmentAuthor))
                        {
                            jsonData += "{ \"author\":{\"ringId\":\"" + attachmentAuthor + "\"},";
                        }
                        jsonData += "\"updated\":\"" + unixDateTime + "\"";
                        jsonData += "}";

                        if (!serverHome.EndsWith(@"/"))
                        {
                            serverHome += "/";
                        }

                        // Substring(1) removes the "3" code, leaving the YouTrack attachment id as
                        // the last path segment.
                        InternalFunctions.httpPOST(serverHome + "api/issues/" + newIssueId + "/attachments/" + attachment.Value.Substring(1), acToken, jsonData);

                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Gets the last update of the YouTrack issue
        /// </summary>
        /// <param name="serverHome"></param>
        /// <param name="acToken"></param>
        /// <param name="externalIncidentKey"></param>
        /// <returns></returns>
        private DateTimeOffset getExternalLastUpdate(string serverHome, string acToken, string externalIncidentKey)
        {
            // A local copy only, so the caller's URL is unchanged.
            if (!serverHome.EndsWith(@"/"))
            {
                serverHome += "/";
            }

            // Asks YouTrack for just the "updated" field of the issue.
            JObject updateDateJSON = (JObject)InternalFunctions.httpGET(serverHome + "api/issues/" + externalIncidentKey + "?fields=updated", acToken);
            // Reads the value as a string, parses it as a double and truncates it to milliseconds.
            // "1000" becomes one second after the Unix epoch, with a zero offset.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)Convert.ToDouble(updateDateJSON["updated"].Value<string>()));
        }

        /// <summary>
        /// Processes a SpiraTest task and synchronizes with YouTrack
        /// </summary>
        private void ProcessTask(string serverHome,
            string acToken,
            Dictionary<string, object> externalCustomFields,
            int projectId,
            SoapServiceClient spiraSoapService,
            RemoteTask remoteTask,
            List<RemoteDataMapping> newTaskMappings,
            List<RemoteDataMapping> newRequirementMappings,
            List<RemoteDataMapping> newReleaseMappings,
            List<RemoteDataMapping> newUserMappings,
            List<RemoteDataMapping> oldReleaseMappings,
            Dictionary<int, RemoteDataMapping> customPropertyMappingList,
            Dictionary<int, RemoteDataMapping[]> customPropertyValueMappingList,
            RemoteCustomProperty[] incidentCustomProperties,
            RemoteDataMapping[] taskMappings,
            RemoteDataMapping[] requirementMappings,
            string externalProjectId,
            string productName,
            RemoteDataMapping[] severityMappings,
            RemoteDataMapping[] priorityMappings,
            RemoteDataMapping[] statusMappings,
            RemoteDataMapping[] typeMappings,
            RemoteDataMapping[] userMappings,
            Dictionary<string, string> usersEquivalent)
        {
            #region Prepare data from SpiraTeam

            // Pushes one Spira task to YouTrack in the same steps as ProcessIncident: map fields,
            // create or update the issue, then send comments and files that YouTrack lacks. Tasks
            // have no severity and use task-specific status, type and priority mappings.
            int taskId = remoteTask.TaskId.Value;
            int taskStatusId = remoteTask.TaskStatusId;

            //Get the URL back to the artifact in Spira. We switch over to the actual SpiraPlan URL
            string baseurl = spiraSoapService.System_GetWebServerUrl();
            // Absolute Spira link for the task, built by replacing "~" with the web server URL.
            string externalTaskUrl = spiraSoapService.System_GetArtifactUrl((int)Constants.ArtifactType.Task, projectId, taskId, "").Replace("~", baseurl);

            //Get the Name and Description
            string taskName = remoteTask.Name;

            //Get the description
            string taskDescription = " ";
            // Blank descriptions and the pull-side placeholder are sent as a single space.
            if (!string.IsNullOrEmpty(remoteTask.Description) && !remoteTask.Description.Contains("Description Not Specified"))
            {
                taskDescription = remoteTask.Description;
                // The HTML description is converted to plain text for YouTrack.
                taskDescription = InternalFunctions.HtmlRenderAsPlainText(taskDescription);
            }

            //Get the Associations and attachments for the task
            RemoteSort sort = new RemoteSort
            {
                SortAscending = true,
                PropertyName = "CreationDate"
            };
            RemoteAssociation[] associations = spiraSoapService.Association_RetrieveForArtifact((int)Constants.ArtifactType.Task, taskId, null, sort);


            sort = new RemoteSort
            {
                SortAscending = true,
                PropertyName = "AttachmentId"
            };


            // Spira documents for the task, sorted by AttachmentId, used in the attachment
            // comparison below.
            RemoteDocument[] attachments = spiraSoapService.Document_RetrieveForArtifact((int)Constants.ArtifactType.Task, taskId, null, sort);

            //Get the fields we need
            DateTime creationDate = remoteTask.CreationDate;
            // Compared with YouTrack's "updated" time to decide whether an existing issue is
            // overwritten.
            DateTime lastUpdateDate = remoteTask.LastUpdateDate;
            DateTime? startDate = remoteTask.StartDate;
            DateTime? endDate = remoteTask.EndDate;
            decimal? estimatedEffort = remoteTask.EstimatedEffort;
            decimal? actualEffort = remoteTask.ActualEffort;
            decimal? projectedEffort = remoteTask.ProjectedEffort;
            decimal? remainingEffort = remoteTask.RemainingEffort;
            int? completionPercent = remoteTask.CompletionPercent;


            //We need to find the equivalent YouTrack statuses
            RemoteDataMapping selectedFieldMapping;
            string externalTaskStatusKey = "";
            // TaskStatusId is not nullable, so there is no Value call here. A missing mapping logs
            // ER14 with the status name and leaves the key empty.
            selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteTask.TaskStatusId, statusMappings);
            if (selectedFieldMapping == null)
            {
                LogErrorEvent("ER14 Unable to locate mapping entry for task status " + remoteTask.TaskStatusName + " in Spira project ID " + projectId, EventLogEntryType.Error);
            }
            else
            {
                externalTaskStatusKey = selectedFieldMapping.ExternalKey;
            }

            //We need to find the equivalent YouTrack types
            string externalTaskTypeKey = "";
            // Task type ids are looked up in the task type mappings, not the incident ones.
            selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteTask.TaskTypeId, typeMappings);
            if (selectedFieldMapping == null)
            {
                LogErrorEvent("ER15 Unable to locate mapping entry for task type " + remoteTask.TaskTypeId + " in Spira project ID " + projectId, EventLogEntryType.Error);
            }
            else
            {
                externalTaskTypeKey = selectedFieldMapping.ExternalKey;
            }


            //We need to find the equivalent YouTrack priority mappings (optional)
            string externalTaskPriorityKey = "";
            // Priority is optional. A null TaskPriorityId leaves the key empty.
            if (remoteTask.TaskPriorityId.HasValue)
            {
                selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteTask.TaskPriorityId.Value, priorityMappings);
                if (selectedFieldMapping == null)
                {
                    LogErrorEvent("ER16 Unable to locate mapping entry for task priority " + remoteTask.TaskPriorityId.Value + " in Spira project ID " + projectId, EventLogEntryType.Warning);
                }
                else
                {
                    externalTaskPriorityKey = selectedFieldMapping.ExternalKey;
                }
            }

            // Get the equivalent
            string equivalentDetectedUser = "";
            if (remoteTask.CreatorId.HasValue)
            {
                // The task creator, reverse-mapped to a YouTrack ringId, becomes the reporter sent
                // to YouTrack.
                if (usersEquivalent.ContainsValue(remoteTask.CreatorId.ToString()))
                {
                    equivalentDetectedUser = usersEquivalent.FirstOrDefault(x => x.Value == remoteTask.CreatorId.ToString()).Key;
                }
                else
                {
                    LogTraceEvent(eventLog, "Warning: User '" + remoteTask.CreatorId.Value + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                }
            }

            string equivalentAssignedUser = "";
            if (remoteTask.OwnerId.HasValue)
            {
                // The owner, reverse-mapped the same way, becomes the assignee.
                if (usersEquivalent.ContainsValue(remoteTask.OwnerId.ToString()))
                {
                    equivalentAssignedUser = usersEquivalent.FirstOrDefault(x => x.Value == remoteTask.OwnerId.ToString()).Key;
                }
                else
                {
                    LogTraceEvent(eventLog, "Warning: User '" + remoteTask.OwnerId.Value + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                }
            }

            //Next we need to convert the array into a dictionary
            var customTaskValues = new Dictionary<string, object>();
            if (remoteTask.CustomProperties != null && remoteTask.CustomProperties.Length > 0)
            {
                // Task custom properties are mapped into YouTrack field names and values.
                ProcessCustomProperties(productName, projectId, remoteTask, customTaskValues, customPropertyMappingList, customPropertyValueMappingList, userMappings, newUserMappings, spiraSoapService);
            }
            LogTraceEvent(eventLog, "Captured incident custom values\n", EventLogEntryType.Information);

            #endregion

            #region Create or Update Task

            string newIssueId = "";

            // No mapping means the task has never been pushed, so an issue is created.
            if (InternalFunctions.FindMappingByInternalId(projectId, taskId, taskMappings) == null)
            {
                // null is passed in the severity slot because tasks have none.
                Dictionary<string, object> tableArtifact = InternalFunctions.CreateTableArtifact(this, externalTaskUrl, taskId.ToString(), serverHome, acToken,
                externalCustomFields, externalProjectId, externalTaskTypeKey, taskName, externalTaskPriorityKey, null, taskDescription, externalTaskStatusKey,
                equivalentDetectedUser, equivalentAssignedUser, customTaskValues);

                // The new YouTrack id is read from the created artifact.
                newIssueId = (string)InternalFunctions.retrieveProperty(this, tableArtifact, "id");
                // Add to mapping
                RemoteDataMapping newMapping = new RemoteDataMapping();
                newMapping.ProjectId = projectId;
                newMapping.InternalId = taskId;
                newMapping.ExternalKey = newIssueId;
                // Saved by Execute after the incident loop, together with the other task mappings.
                newTaskMappings.Add(newMapping);

                // Add hyperlink to new issue - point back to copy of task in YouTrack 
                if (!serverHome.EndsWith(@"/"))
                {
                    // Local copy, so the caller's URL keeps its form.
                    serverHome += "/";
                }
                string externalTaskHyperlink = serverHome + "issue/" + newIssueId;
                List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                artifacts.Add(new RemoteLinkedArtifact { ArtifactId = taskId, ArtifactTypeId = (int)Constants.ArtifactType.Task });
                RemoteDocument attachment = new RemoteDocument();
                attachment.AttachedArtifacts = artifacts.ToArray();
                attachment.Description = "Link to issue in YouTrack";
                attachment.FilenameOrUrl = externalTaskHyperlink;
                // Adds a URL document on the Spira task pointing at the YouTrack issue.
                spiraSoapService.Document_AddUrl(attachment);

                // Updates the SpiraTeam task
                if (!string.IsNullOrEmpty(taskDescription) && (!taskDescription.Contains(DATA_SYNC_TOKEN)))
                {
                    // The token is added to the stored HTML description and saved with
                    // Task_Update.
                    remoteTask.Description = remoteTask.Description + " " + DATA_SYNC_TOKEN;
                    spiraSoapService.Task_Update(remoteTask);
                }
            }
            else
            {

                // Get the id of the external task
                string externalKey = "";
                // Takes the first mapping whose InternalId equals the task id.
                foreach (RemoteDataMapping mapping in taskMappings)
                {
                    if (mapping.InternalId == taskId)
                    {
                        externalKey = mapping.ExternalKey;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(externalKey))
                {
                    //Check the modify date of the external issue and the spira task
                    DateTimeOffset modificationDate = getExternalLastUpdate(serverHome, acToken, externalKey);
                    // Normalised to UTC before the comparison.
                    DateTimeOffset modificationDateUTC = modificationDate.ToUniversalTime();

                    // Overwrites YouTrack only when Spira changed later. Otherwise the method
                    // returns.
                    if (modificationDateUTC.DateTime < lastUpdateDate)
                    {
                        // Updates the external issue with the data.
                        InternalFunctions.UpdateTableArtifact(externalKey, this, externalTaskUrl, taskId.ToString(), serverHome, acToken,
                            externalCustomFields, externalProjectId, externalTaskTypeKey, taskName, externalTaskPriorityKey, null, taskDescription, externalTaskStatusKey,
                            equivalentDetectedUser, equivalentAssignedUser, customTaskValues);
                    }
                    else
                    {
                        // Also skips comment and attachment sync when YouTrack is as new or newer.
                        return;
                    }

                    // Comments and attachments below target the existing YouTrack issue.
                    newIssueId = externalKey;

                    // Appends the token if the task has not carried it yet.
                    if (!string.IsNullOrEmpty(taskDescription) && (!taskDescription.Contains(DATA_SYNC_TOKEN)))
                    {
                        remoteTask.Description = remoteTask.Description + " " + DATA_SYNC_TOKEN;
                        spiraSoapService.Task_Update(remoteTask);
                    }
                }
            }

            // Runs only when a YouTrack issue id is known.
            if (!string.IsNullOrEmpty(newIssueId) && taskId > 0)
            {
                RemoteComment[] lastComments = null;
                //Getting Comments From Spira tasks
                if (taskId != -1)
                {
                    // Spira task comments to compare with YouTrack's.
                    lastComments = spiraSoapService.Task_RetrieveComments(taskId);
                }

                //Getting Comments From Indentifying External Incidents
                List<Comment> oldComments = new List<Comment>();
                // Updates the shared field, so other methods in this run see the slash.
                if (!connectionString.EndsWith(@"/"))
                {
                    connectionString += "/";
                }

                // Pages of 100 until YouTrack returns an empty array.
                var pageSize = 100;
                var skip = 0;
                // The first page is unguarded. Execute logs a failure here as ER74.
                var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/comments?fields=id,text,created,updated,author(ringId),issue,deleted,attachments&$skip=" + skip + "&$top=" + pageSize, acToken);

                while (apiResponse.Count > 0)
                {
                    skip += pageSize;
                    for (int count = 0; count < apiResponse.Count; count++)
                    {
                        var idC = apiResponse[count]["id"].Value<string>();
                        // Default Markdown pipeline. The body is used only to look for the token.
                        var bodyC = Markdown.ToHtml(apiResponse[count]["text"].Value<string>());
                        var authorC = apiResponse[count]["author"]["ringId"].Value<string>();
                        var equivalentAuthorC = "";
                        // YouTrack ringId to Spira id. Unknown authors stay empty.
                        if (!string.IsNullOrEmpty(authorC) && usersEquivalent.ContainsKey(authorC))
                        {
                            equivalentAuthorC = usersEquivalent[authorC];
                        }
                        else
                        {
                            LogTraceEvent(eventLog, "Warning: User '" + authorC + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                        }

                        // Epoch milliseconds converted to a DateTime.
                        var dateC = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["created"].Value<long>());
                        var deletedC = apiResponse[count]["deleted"].Value<bool>();
                        // The YouTrack comment is recorded with this task's Spira id.
                        oldComments.Add(new Comment(idC, bodyC, equivalentAuthorC, dateC.DateTime, deletedC, newIssueId, taskId, 0));
                    }

                    try
                    {
                        apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/comments?fields=id,text,created,updated,author(ringId),issue,deleted,attachments&$skip=" + skip + "&$top=" + pageSize, acToken);
                    }
                    catch (Exception)
                    {
                        break;
                    }

                }

                //Comparing The Data Got From Both Sides
                List<int> commentsNotInExternalIssue = new List<int>();

                // Same pairwise test as in ProcessIncident. A Spira comment is sent only if no
                // YouTrack comment shares its token id.
                var canAdd = true;
                foreach (var lastComment in lastComments)
                {
                    canAdd = true;
                    // No YouTrack comments means every Spira comment is sent.
                    if (oldComments.Count() == 0)
                    {
                        canAdd = true;
                    }
                    foreach (var oldComment in oldComments)
                    {
                        // The Spira text carries a token, so it came from YouTrack. Its embedded
                        // id is compared.
                        if (lastComment.Text.Contains(DATA_SYNC_COMMENT_TOKEN))
                        {
                            try
                            {
                                int startPosition = lastComment.Text.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                int endPosition = lastComment.Text.LastIndexOf("]");
                                // Text between the token and the last "]", trimmed. " 9 " becomes
                                // "9".
                                var commentId = lastComment.Text.Substring(startPosition, endPosition - startPosition).Trim();
                                if (lastComment.CommentId.ToString() == commentId || oldComment.commentId == commentId)
                                {
                                    canAdd = false;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // A parse error counts as synced for this pair but does not break
                                // the loop.
                                canAdd = false;
                            }

                        }
                        else if (oldComment.body.Contains(DATA_SYNC_COMMENT_TOKEN))
                        {
                            // The YouTrack body carries a token, so it came from Spira. Its
                            // embedded id is checked.
                            try
                            {
                                int startPositionC = oldComment.body.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                int endPositionC = oldComment.body.LastIndexOf("]");
                                var commentIdC = oldComment.body.Substring(startPositionC, endPositionC - startPositionC).Trim();
                                if (lastComment.CommentId.ToString() == commentIdC || oldComment.commentId == commentIdC)
                                {
                                    canAdd = false;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                canAdd = false;   
                            }

                        }
                        else
                        {
                            // No tokens in this pair, so it stays a candidate.
                            canAdd = true;
                        }
                    }
                    if (canAdd)
                    {
                        // Remembered by CommentId and looked up again below.
                        commentsNotInExternalIssue.Add(lastComment.CommentId.Value);
                    }
                }

                //Creating the remoteComments
                var comments = "";
                // For each chosen id, the loop finds the matching Spira comment.
                foreach (var comment in commentsNotInExternalIssue)
                {
                    var equivalentAuthor = "";
                    foreach (RemoteComment lastComment in lastComments)
                    {
                        if (lastComment.CommentId == comment)
                        {
                            try
                            {
                                // The author is resolved only when the comment has a user.
                                if (lastComment.UserId != null)
                                {
                                    if (usersEquivalent.ContainsValue(lastComment.UserId.ToString()))
                                    {
                                        equivalentAuthor = usersEquivalent.FirstOrDefault(u => u.Value == lastComment.UserId.ToString()).Key;
                                    }
                                    else
                                    {
                                        LogTraceEvent(eventLog, "Warning: User '" + lastComment.UserId + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                                    }
                                }

                                // CreationDate is taken as UTC and turned into milliseconds since
                                // the epoch.
                                var date = new DateTimeOffset(DateTime.SpecifyKind((DateTime)lastComment.CreationDate, DateTimeKind.Utc));
                                var unixDateTime = date.ToUnixTimeMilliseconds();
                                if (!lastComment.Text.Contains(DATA_SYNC_COMMENT_TOKEN))
                                {
                                    // Adds the Spira id in token form to the outgoing text only.
                                    lastComment.Text = lastComment.Text + " " + DATA_SYNC_COMMENT_TOKEN + " " + lastComment.CommentId + "]";
                                }

                                // Hand-built JSON: created, text and $type, plus an optional
                                // author.
                                comments = "{";
                                comments += "\"created\":\"" + unixDateTime.ToString() + "\",";
                                // Rendered and escaped for use inside a JSON string literal.
                                comments += "\"text\":\"" + DescritionHTMLconverter(Markdown.ToHtml(lastComment.Text)) + "\",";
                                comments += "\"$type\":\"IssueComment\",";
                                if (!string.IsNullOrEmpty(equivalentAuthor))
                                {
                                    comments += "\"author\":{\"ringId\":\"" + equivalentAuthor + "\"},";
                                }
                                // Drops the trailing comma left by the last field.
                                comments = comments.Remove(comments.Length - 1);
                                comments += "}";

                                if (!serverHome.EndsWith(@"/"))
                                {
                                    serverHome += "/";
                                }
                                // Adds author(ringId) to the returned fields when an author is
                                // sent.
                                var commentUrl = serverHome + "api/issues/" + newIssueId + "/comments?fields=created,text,type";
                                if (!string.IsNullOrEmpty(equivalentAuthor))
                                {
                                    commentUrl += ",author(ringId)";
                                }

                                // Each new comment is a separate POST to the issue.
                                InternalFunctions.httpPOST(commentUrl, acToken, comments);
                            }
                            catch (Exception exception)
                            {
                                // Logged per comment, so the rest are still tried.
                                LogErrorEvent("ER77 Error adding comment: " + exception.Message + "\n" + ". (The issue itself was added.)\n Stack Trace: " + exception.StackTrace, EventLogEntryType.Error);
                            }

                        }
                    }
                }
            }

            // Synchronizing first level Attachments only (Tasks)
            if (!string.IsNullOrEmpty(newIssueId) && taskId > 0)
            {

                //Sort by attachment ID
                RemoteSort attachmentSort = new RemoteSort
                {
                    PropertyName = "ID",
                    SortAscending = true
                };

                //Gets Attachments from Spira
                spiraSoapService.Document_RetrieveForArtifact((int)Constants.ArtifactType.Task, (int)remoteTask.TaskId, null, attachmentSort);


                //gets Attachments from the external issue
                List<Attachment> oldAttachments = new List<Attachment>();

                // Paged by 100, using the slash added to connectionString in the comments block
                // above.
                var pageSize = 100;
                var skip = 0;
                // Unguarded first page. Later page failures just stop the loop.
                var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/attachments?fields=id,name,removed,updated,size&$skip=" + skip + "&$top=" + pageSize, acToken);

                while (apiResponse.Count > 0)
                {
                    skip += pageSize;
                    for (int count = 0; count < apiResponse.Count; count++)
                    {
                        var isDeleted = apiResponse[count]["removed"].Value<bool>();
                        var nameOfFile = apiResponse[count]["name"].Value<string>();
                        var idOfAttachment = apiResponse[count]["id"].Value<string>();

                        var date = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["updated"].Value<long>());


                        var sizeOfAttachment = apiResponse[count]["size"].Value<int>();
                        // The id, name, removed flag, updated time and size are kept for the
                        // comparison.
                        oldAttachments.Add(new Attachment(idOfAttachment, -1, nameOfFile, "", "", date.DateTime, "", sizeOfAttachment, null, isDeleted, 1));
                    }

                    try
                    {
                        apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + newIssueId + "/attachments?fields=id,name,removed,updated,size&$skip=" + skip + "&$top=" + pageSize, acToken);
                    }
                    catch (Exception)
                    {
                        break;
                    }

                }

                //Comparing Attachments gotted from the Service and Spira Tasks
                Dictionary<int, string> attachmentsNeedOperations = new Dictionary<int, string>();

                // Per Spira file: "1" upload, "0" skip, "3" plus the YouTrack id replace. Web
                // links are ignored.
                foreach (RemoteDocument spiraAttachment in attachments)
                {
                    // An issue with no YouTrack attachments gets every Spira file.
                    if (oldAttachments.Count == 0 && spiraAttachment.AttachmentTypeId != (int)Constants.AttachmentType.WebLink)
                        attachmentsNeedOperations.Add((int)spiraAttachment.AttachmentId, "1");

                    foreach (Attachment oldAttachment in oldAttachments)
                    {
                        if (spiraAttachment.AttachmentTypeId != (int)Constants.AttachmentType.WebLink)
                        {
                            // Removed in YouTrack under the same normalised name, so the file is
                            // not re-sent.
                            if (oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                            {
                                oldAttachment.operation = 0;
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "0";
                                break;
                            }
                            else if (!oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName) && DateTime.Compare(spiraAttachment.UploadDate, oldAttachment.creationDate) > 0
                                && oldAttachment.fileSize != spiraAttachment.Size)
                            {
                                // The Spira copy is newer and a different size, so the YouTrack
                                // attachment with that id is replaced.
                                oldAttachment.operation = 3;
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "3" + oldAttachment.internalAttachId;
                                break;
                            }
                            else if (FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                            {
                                // Same name otherwise, so nothing is done.
                                oldAttachment.operation = 0;
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "0";
                                break;
                            }
                            else
                            {
                                // Not matched yet. A later same-name attachment can overwrite
                                // this.
                                attachmentsNeedOperations[(int)spiraAttachment.AttachmentId] = "1";
                            }
                        }
                    }

                }

                //Updating the Attachments in YouTrack
                foreach (KeyValuePair<int, string> attachment in attachmentsNeedOperations)
                {
                    //Adding the attachment to YouTrack
                    if (attachment.Value == "1")
                    {
                        // Reads the Spira document and its bytes for upload.
                        var spiraAttachment = spiraSoapService.Document_RetrieveById(attachment.Key);
                        var blobSpiraAttachment = spiraSoapService.Document_OpenFile(attachment.Key);

                        // The upload time goes to YouTrack as the "created" milliseconds.
                        var date = new DateTimeOffset(DateTime.SpecifyKind(spiraAttachment.UploadDate, DateTimeKind.Utc));
                        var unixDateTime = date.ToUnixTimeMilliseconds();

                        var attachmentAuthor = "";
                        var jsonData = "{";
                        // Sent as a "multipart/form-data," prefix followed by base64.
                        jsonData += "\"base64Content\":\"multipart/form-data," + System.Convert.ToBase64String(blobSpiraAttachment) + "\",";
                        jsonData += "\"extension\":\"" + System.IO.Path.GetExtension(spiraAttachment.FilenameOrUrl).TrimStart('.') + "\",";
                        jsonData += "\"name\":\"" + spiraAttachment.FilenameOrUrl + "\",";
                        if (!string.IsNullOrEmpty(attachmentAuthor))
                        {
                            jsonData += "{ \"author\":{\"ringId\":\"" + attachmentAuthor + "\"},";
                        }
                        jsonData += "\"created\":\"" + unixDateTime + "\"";
                        jsonData += "}";

                        if (!serverHome.EndsWith(@"/"))
                        {
                            serverHome += "/";
                        }

                        // POSTs a new attachment to the issue.
                        InternalFunctions.httpPOST(serverHome + "api/issues/" + newIssueId + "/attachments", acToken, jsonData);
                    }
                    else if (attachment.Value.StartsWith("3"))
                    {
                        // Reads the current bytes for the replacement.
                        var spiraAttachment = spiraSoapService.Document_RetrieveById(attachment.Key);
                        var blobSpiraAttachment = spiraSoapService.Document_OpenFile(attachment.Key);

                        // The edit time is sent as "updated".
                        var date = new DateTimeOffset(DateTime.SpecifyKind(spiraAttachment.EditedDate, DateTimeKind.Utc));
                        var unixDateTime = date.ToUnixTimeMilliseconds();

                        var attachmentAuthor = "";
                        var jsonData = "{";
                        jsonData += "\"base64Content\":\"multipart/form-data," + System.Convert.ToBase64String(blobSpiraAttachment) + "\",";
                        jsonData += "\"extension\":\"" + System.IO.Path.GetExtension(spiraAttachment.FilenameOrUrl).TrimStart('.') + "\",";
                        jsonData += "\"name\":\"" + spiraAttachment.FilenameOrUrl + "\",";
                        if (!string.IsNullOrEmpty(attachmentAuthor))
                        {
                            jsonData += "{ \"author\":{\"ringId\":\"" + attachmentAuthor + "\"},";
                        }
                        jsonData += "\"updated\":\"" + unixDateTime + "\"";
                        jsonData += "}";

                        if (!serverHome.EndsWith(@"/"))
                        {
                            serverHome += "/";
                        }

                        // Targets the existing attachment, whose id follows the "3" code.
                        InternalFunctions.httpPOST(serverHome + "api/issues/" + newIssueId + "/attachments/" + attachment.Value.Substring(1), acToken, jsonData);

                    }
                }
            }

            #endregion
        }
        
        /// <summary>
        /// Escapes text for a JSON string built by hand. Backslashes are doubled before quotes are
        /// escaped, so the backslashes added for quotes are not doubled again. For example, say
        /// "hi"\ becomes say \"hi\"\\.
        /// </summary>
        private static string DescritionHTMLconverter(string description)
        {
            try
            {
                // The two-character text "\n" and real newlines become "<br>", and the
                // two-character text "\r" and "\t" become spaces, so no raw control characters
                // reach the JSON.
                description = description.Replace("\\n", "<br>").Replace("\\r", " ").Replace("\\t", " ").Replace("\n", "<br>");

                // A .NET replacement string treats backslash literally, so each single backslash
                // becomes two.
                description = System.Text.RegularExpressions.Regex.Replace(description, @"\\", @"\\");
                // Escapes quotes for the JSON string, then drops the listed runs of "n" that
                // follow a ">".
                description = description.Replace("\"", "\\\"")
                                .Replace(@"\\", @"\\")
                                .Replace(">nn<", ">" + "<")
                                .Replace(">n<", ">" + "<")
                                .Replace(">n", ">")
                                .Replace(">" + "\u00A0" + "nn<", ">" + "<")
                                .Replace(">nn <", "><");
            }
            catch(Exception)
            {
                // Nothing to do, return the same description
                return description;
            }

            // Reached when no exception occurred. A null input makes the first Replace throw, and
            // the catch returns null.
            return description;
        }

        /// <summary>
        /// Normalises file names for comparison by removing parentheses, underscores, hyphens,
        /// commas and dots, then trimming. "my-file (1).txt" and "my_file 1.txt" both become
        /// "myfile 1txt", so they count as the same file. Case is kept.
        /// </summary>
        private static string FileNameConverter(string fileName)
        {
            try
            {
                fileName = fileName.Replace("(", "")
                                .Replace(")", "")
                                .Replace("_", "")
                                .Replace("-", "")
                                .Replace(",", "")
                                .Replace(".", "").
                                Trim();
            }
            catch (Exception)
            {
                // Nothing to do, return the same file name
                return fileName;
            }
            // A null name makes the first Replace throw, and the catch returns null. Two null
            // names therefore compare equal.
            return fileName;
        }

        private string commentHTMLconverter(string comment)
        {
            comment = comment.Replace(">nn<", ">" + "<")
                .Replace(">n<", ">" + "<")
                .Replace(">n", ">")
                .Replace(">" + "\u00A0" + "nn<", ">" + "<")
                .Replace(">nn <", "><");

            comment = System.Text.RegularExpressions.Regex.Replace(comment, @"<(.|\n)*?>", "");
            return comment;
        }

        /// <summary>
        /// Processes a SpiraTest requirement and synchronizes with YouTrack
        /// </summary>
        private void ProcessRequirement(int projectId,
            SoapServiceClient spiraSoapService,
            RemoteRequirement remoteRequirement,
            List<RemoteDataMapping> newRequirementMappings,
            List<RemoteDataMapping> newReleaseMappings,
            List<RemoteDataMapping> newUserMappings,
            List<RemoteDataMapping> oldReleaseMappings,
            Dictionary<int, RemoteDataMapping> customPropertyMappingList,
            Dictionary<int, RemoteDataMapping[]> customPropertyValueMappingList,
            RemoteDataMapping[] requirementMappings,
            string externalProjectId,
            string productName,
            RemoteDataMapping[] importanceMappings,
            RemoteDataMapping[] statusMappings,
            RemoteDataMapping[] typeMappings,
            RemoteDataMapping[] userMappings)
        {
            int requirementId = remoteRequirement.RequirementId.Value;
            int statusId = remoteRequirement.StatusId.Value;
            string equivalentType = "";

            //We only need to consider SpiraTest requirements when a requirement type is configured
            if (custom03 != "")
            {
                equivalentType = custom03;
            }
            else
            {
                return;
            }

            //Next we need to look through the current requirement mappings to see if this requirement is already linked
            if (InternalFunctions.FindMappingByInternalId(projectId, requirementId, requirementMappings) == null)
            {
                string baseurl = spiraSoapService.System_GetWebServerUrl();
                string externalRequirementUrl = spiraSoapService.System_GetArtifactUrl((int)Constants.ArtifactType.Requirement, projectId, requirementId, "").Replace("~", baseurl);


                string requirementName = remoteRequirement.Name;
                string description = InternalFunctions.HtmlRenderAsPlainText(remoteRequirement.Description);

                //Get the associations and attachments for the requirement
                RemoteSort sort = new RemoteSort
                {
                    SortAscending = true,
                    PropertyName = "CreationDate"
                };
                RemoteAssociation[] associations = spiraSoapService.Association_RetrieveForArtifact((int)Constants.ArtifactType.Requirement, requirementId, null, sort);
                sort = new RemoteSort
                {
                    SortAscending = true,
                    PropertyName = "AttachmentId"
                };
                RemoteDocument[] attachments = spiraSoapService.Document_RetrieveForArtifact((int)Constants.ArtifactType.Requirement, requirementId, null, sort);

                //Get the fields we need
                DateTime creationDate = remoteRequirement.CreationDate.Value;
                DateTime lastUpdateDate = remoteRequirement.LastUpdateDate;
                decimal? estimatedEffort = remoteRequirement.EstimatedEffort;


                //We need to find the equivalent YouTrack statuses
                RemoteDataMapping selectedFieldMapping;
                string externalRequirementStatusKey = "";
                selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteRequirement.StatusId.Value, statusMappings);
                if (selectedFieldMapping == null)
                {
                    LogErrorEvent("ER21 Unable to locate mapping entry for requirement status " + remoteRequirement.StatusId + " in Spira project ID " + projectId, EventLogEntryType.Error);
                    return;
                }
                else
                {
                    externalRequirementStatusKey = selectedFieldMapping.ExternalKey;
                }

                //We need to find the equivalent YouTrack importance mappings (optional)
                string externalRequirementImportanceKey = "";
                if (remoteRequirement.ImportanceId.HasValue)
                {
                    selectedFieldMapping = InternalFunctions.FindMappingByInternalId(projectId, remoteRequirement.ImportanceId.Value, importanceMappings);
                    if (selectedFieldMapping == null)
                    {
                        LogErrorEvent("ER22 Unable to locate mapping entry for requirement importance " + remoteRequirement.ImportanceId + " in Spira project ID " + projectId, EventLogEntryType.Warning);
                    }
                    else
                    {
                        externalRequirementImportanceKey = selectedFieldMapping.ExternalKey;
                    }
                }

                //We need to find the User mappings
                string externalAuthorKey = "";
                if (remoteRequirement.AuthorId.HasValue)
                {
                    selectedFieldMapping = null;
                    if (selectedFieldMapping != null)
                    {
                        externalAuthorKey = selectedFieldMapping.ExternalKey;
                    }
                }
                string externalOwnerKey = "";
                if (remoteRequirement.OwnerId.HasValue)
                {
                    selectedFieldMapping = null;
                    if (selectedFieldMapping != null)
                    {
                        externalOwnerKey = selectedFieldMapping.ExternalKey;
                    }
                }
                
                //Next we need to convert the custom properties into an array
                Dictionary<string, object> customRequirementValues = new Dictionary<string, object>();
                if (remoteRequirement.CustomProperties != null && remoteRequirement.CustomProperties.Length > 0)
                {
                    ProcessCustomProperties(productName, projectId, remoteRequirement, customRequirementValues, customPropertyMappingList, customPropertyValueMappingList, userMappings, newUserMappings, spiraSoapService);
                }
                LogTraceEvent(eventLog, "Captured requirement custom values\n", EventLogEntryType.Information);

                Dictionary<string, object> requirementCustomFields = null;

                //Add the mapping entry
                RemoteDataMapping newMapping = new RemoteDataMapping();
                newMapping.ProjectId = projectId;
                newMapping.InternalId = requirementId;
                newRequirementMappings.Add(newMapping);

                //Now we add a hyperlink pointing back to the external item
                string spiraRequirementHyperlink = connectionString + "/" + (string)requirementCustomFields["tableName"] + ".do?sys_id=" + (string)requirementCustomFields["sys_id"];
                List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                artifacts.Add(new RemoteLinkedArtifact { ArtifactId = requirementId, ArtifactTypeId = (int)Constants.ArtifactType.Requirement });
                RemoteDocument attachment = new RemoteDocument();
                attachment.AttachedArtifacts = artifacts.ToArray();
                attachment.Description = "Link to issue in YouTrack";
                attachment.FilenameOrUrl = spiraRequirementHyperlink;
                spiraSoapService.Document_AddUrl(attachment);

                //Lastly we need to go through all the comments of the requirement
                RemoteComment[] requirementComments = spiraSoapService.Requirement_RetrieveComments(requirementId);
                if (requirementComments != null)
                {
                    foreach (RemoteComment comment in requirementComments)
                    {
                        string commentText = comment.Text;
                        DateTime creationDateLocal = comment.CreationDate.Value;
                        selectedFieldMapping = InternalFunctions.FindMappingByInternalId(comment.UserId.Value, userMappings);
                        if (selectedFieldMapping == null)
                        {
                            LogErrorEvent("ER23 Unable to locate mapping entry for user id " + comment.UserId.Value + " so using synchronization user", EventLogEntryType.Warning);
                        }
                        else
                        {
                            string commentOwnerId = selectedFieldMapping.ExternalKey;
                        }
                    }
                }


                // ---------------- ATTACHMENTS ---------------------  
                if (attachments != null && attachments.Length > 0)
                {
                    foreach (RemoteDocument docs in attachments)
                    {
                        if (docs.AttachmentTypeId == (int)Constants.AttachmentType.FileAttachment)
                        {
                            try
                            {
                                byte[] blob = spiraSoapService.Document_OpenFile(docs.AttachmentId.Value);
                                if (blob != null && blob.Length > 0)
                                {
                                    string attachmentName = docs.FilenameOrUrl;
                                    string attachmentDescription = docs.Description;
                                }
                            }
                            catch (Exception exception)
                            {
                                LogErrorEvent("ER24 Error adding " + productName + " requirement attachment DC" + docs.AttachmentId.Value + " to YouTrack: " + exception.Message + "\n" + ". (The issue itself was added.)\n Stack Trace: " + exception.StackTrace, EventLogEntryType.Error);
                            }
                        }

                        if (docs.AttachmentTypeId == (int)Constants.AttachmentType.WebLink)
                        {
                            try
                            {
                                string attachmentName = docs.FilenameOrUrl;
                                string attachmentDescription = docs.Description;
                            }
                            catch (Exception exception)
                            {
                                LogErrorEvent("ER25 Error adding " + productName + " requirement attachment DC" + docs.AttachmentId.Value + " to YouTrack: " + exception.Message + "\n" + ". (The issue itself was added.)\n Stack Trace: " + exception.StackTrace, EventLogEntryType.Error);
                            }
                        }
                    }
                }

                // Get Related Requirements
                if (associations != null && associations.Length > 0)
                {
                    foreach (RemoteAssociation association in associations)
                    {
                        if (association.DestArtifactTypeId == (int)Constants.ArtifactType.Requirement)
                        {
                            selectedFieldMapping = InternalFunctions.FindMappingByInternalId(association.DestArtifactId, requirementMappings);
                            if (selectedFieldMapping != null)
                            {
                                string externalRequirementId = selectedFieldMapping.ExternalKey;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes an item from YouTrack and synchronizes with SpiraTest
        /// </summary>
        private void ProcessExternalBug(string tasktypes,
            string serverHome,
            string acToken,
            int projectId,
            SoapServiceClient spiraSoapService,
            Dictionary<string, object> externalSystemBug,
            List<RemoteDataMapping> newIncidentMappings,
            List<RemoteDataMapping> newTaskMappings,
            List<RemoteDataMapping> newReleaseMappings,
            List<RemoteDataMapping> newUserMappings,
            List<RemoteDataMapping> oldReleaseMappings,
            Dictionary<int, RemoteDataMapping> incidentCustomPropertyMappingList,
            Dictionary<int, RemoteDataMapping[]> incidentCustomPropertyValueMappingList,
            Dictionary<int, RemoteDataMapping[]> taskCustomPropertyValueMappingList,
            Dictionary<int, RemoteDataMapping> taskCustomPropertyMappingList,
            RemoteCustomProperty[] incidentCustomProperties,
            RemoteDataMapping[] incidentMappings,
            RemoteCustomProperty[] taskCustomProperties,
            RemoteDataMapping[] taskMappings,
            string externalProjectId,
            string productName,
            RemoteDataMapping[] severityMappings,
            RemoteDataMapping[] importanceMappings,
            RemoteDataMapping[] incidentStatusMappings,
            RemoteDataMapping[] taskStatusMappings,
            RemoteDataMapping[] taskTypeMappings,
            RemoteDataMapping[] userMappings,
            DateTime filterDate,
            Dictionary<string, string> usersEquivalent,
            RemoteDataMapping[] priorityMappings,
            RemoteDataMapping[] typeMappings,
            RemoteDataMapping[] taskPriorityMappings)
        {
            #region Geting the infoCard Data
            //Start by extracting the various artifact data out of the YouTrack issue

            //Get the External System's bug id
            string externalBugId = externalSystemBug.Keys.First();

            //First check to see if this external bug is already mapped into either a defect or a task
            RemoteDataMapping remoteDataMapping = InternalFunctions.FindMappingByExternalKey(externalBugId, newIncidentMappings.ToArray());
            // Pulls one YouTrack issue into Spira: creates or updates an incident or a task, then
            // copies YouTrack comments and files that Spira lacks. The issue id is the first key
            // of the dictionary from GetTableArtifacts, and these checks skip an issue already
            // created earlier in this same pull pass.
            if (remoteDataMapping == null)
            {
                remoteDataMapping = InternalFunctions.FindMappingByExternalKey(externalBugId, newTaskMappings.ToArray());
            }
            if (remoteDataMapping != null)
            {
                // Already handled in this pass, so nothing more is done.
                return;
            }

            // Get's the complete Object of the bug or task via API from YouTrack to the Dictionary
            Dictionary<string, string> issueData = new Dictionary<string, string>();
            // Local copy of the URL with a trailing slash.
            if (!serverHome.EndsWith(@"/"))
            {
                serverHome += "/";
            }
            // Appended to the single-issue request. Both variables are later reused as the page
            // size for comments and attachments.
            var pageSize = 300;
            var skip = 0;
            
            // One request returns the issue's base fields and every custom field, with several
            // possible value sub-fields per field.
            JObject json = (JObject)InternalFunctions.httpGET(serverHome + "api/issues/" + externalBugId + "?fields=created,updated,resolved,summary,description,project(id,name),reporter(ringId),customFields(projectCustomField(field(name)),value($type,ringId,buildLink,color(id),fullName,id,isResolved,localizedName,login,minutes,name,presentation,text))&$skip=" + skip + "&$top=" + pageSize, acToken);
            // If YouTrack returns an empty object, issueData stays empty. Reading "summary" below
            // then throws, and Execute logs ER10.
            if (json.Count > 0)
            {
                // "project" holds the YouTrack project id, used for the project check, and
                // "project2" holds its name.
                issueData.Add("updated", json["updated"].Value<string>());
                issueData.Add("resolved", json["resolved"].Value<string>());
                issueData.Add("summary", json["summary"].Value<string>());
                issueData.Add("reporter", json["reporter"]["ringId"].Value<string>());
                issueData.Add("description", json["description"].Value<string>());
                issueData.Add("created", json["created"].Value<string>());
                issueData.Add("$type", json["$type"].Value<string>());
                issueData.Add("project", json["project"]["id"].Value<string>());
                issueData.Add("project2", json["project"]["name"].Value<string>());

                // Each custom field is stored under its name from the first of four reads that
                // succeeds: value.ringId for users, value.name for enums and states, value.text
                // for text, or the raw value. Later Add calls for the same name throw on the
                // duplicate key and are swallowed, so a state whose value has name "Open" is
                // stored as "Open".
                for (int count = 0; count < json.Value<JArray>("customFields").Count; count++)
                {
                    try
                    {
                        issueData.Add(json["customFields"][count]["projectCustomField"]["field"]["name"].Value<string>(), json["customFields"][count]["value"]["ringId"].Value<string>());
                    }
                    catch (Exception) { }
                    try
                    {
                        issueData.Add(json["customFields"][count]["projectCustomField"]["field"]["name"].Value<string>(), json["customFields"][count]["value"]["name"].Value<string>());
                    }
                    catch (Exception) { }
                    try
                    {
                        issueData.Add(json["customFields"][count]["projectCustomField"]["field"]["name"].Value<string>(), json["customFields"][count]["value"]["text"].Value<string>());
                    }
                    catch (Exception) { }
                    try
                    {
                        issueData.Add(json["customFields"][count]["projectCustomField"]["field"]["name"].Value<string>(), json["customFields"][count]["value"].Value<string>());
                    }
                    catch (Exception) { }
                }
            }

            // Summary
            string name = "";
            // Missing summary text leaves the name empty, which becomes "N/A" for new artifacts.
            if (!string.IsNullOrEmpty(issueData["summary"]))
            {
                name = issueData["summary"];
            }

            // Get the equivalents for the reporter and assignee
            string equivalentUserDetected = null;
            string equivalentUserAssigned = null;
            // The reporter ringId is mapped to a Spira user id string through usersEquivalent.
            if (!string.IsNullOrEmpty(issueData["reporter"]))
            {
                if (usersEquivalent.ContainsKey(issueData["reporter"]))
                {
                    KeyValuePair<string, string> result = usersEquivalent.FirstOrDefault(x => x.Key == issueData["reporter"]);
                    equivalentUserDetected = result.Value;
                }
                else
                {
                    LogTraceEvent(eventLog, "Warning: User '" + issueData["reporter"] + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                }
            }

            // "Assignee", "Priority", "Severity", "State" and "Type" are matched literally by
            // YouTrack field name. A project whose fields use other names leaves these values
            // empty.
            if (issueData.ContainsKey("Assignee") && !string.IsNullOrEmpty(issueData["Assignee"]))
            {
                if (usersEquivalent.ContainsKey(issueData["Assignee"]))
                {
                    KeyValuePair<string, string> result = usersEquivalent.FirstOrDefault(x => x.Key == issueData["Assignee"]);
                    equivalentUserAssigned = result.Value;
                }
                else
                {
                    LogTraceEvent(eventLog, "Warning: User '" + issueData["Assignee"] + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                }
            }

            // Priority
            string priority = "";
            if (issueData.ContainsKey("Priority") && !string.IsNullOrEmpty(issueData["Priority"]))
            {
                // The priority name is kept only when the field exists and is non-empty.
                priority = issueData["Priority"];
            }


            // Severity
            string severity = "";
            // Can be null when the YouTrack field has no value. Later checks use IsNullOrEmpty.
            if (issueData.ContainsKey("Severity"))
            {
                severity = issueData["Severity"];
            }

            // State
            string status = "";
            if (issueData.ContainsKey("State"))
            {
                // The state name drives the status mapping and the closed-date logic.
                status = issueData["State"];
            }

            // Type
            string equivalentType = "";
            if (issueData.ContainsKey("Type"))
            {
                // The Type value both picks incident or task and feeds the type mapping.
                equivalentType = issueData["Type"];
            }

            // Description
            string description = " ";
            if (issueData.ContainsKey("description") && !string.IsNullOrEmpty(issueData["description"]))
            {
                // Markdown rendered with the pipeline that escapes raw HTML, so literal tags typed
                // in YouTrack do not become live markup in Spira.
                description = Markdown.ToHtml(issueData["description"], externalMarkdownPipeline);
            }
            // DateCreated and DateModified

            DateTimeOffset creationDate = default;
            if (issueData.ContainsKey("created"))
            {
                // Epoch milliseconds parsed as a double and truncated to long.
                creationDate = DateTimeOffset.FromUnixTimeMilliseconds((long)Convert.ToDouble(issueData["created"]));
            }
            DateTimeOffset modificationDate = default;
            if (issueData.ContainsKey("updated"))
            {
                // Compared with Spira's LastUpdateDate to decide whether an existing artifact is
                // overwritten.
                modificationDate = DateTimeOffset.FromUnixTimeMilliseconds((long)Convert.ToDouble(issueData["updated"]));
            }
            #endregion

            #region Determine artifact type
            //Next we need to check to see if the item is either a defect or a task
            bool isTask = false;
            // Exact, case-sensitive match against each entry of custom02 split on commas, with no
            // trimming. "Task, Feature" splits into "Task" and " Feature", so a Type of "Feature"
            // does not match.
            if (!string.IsNullOrEmpty(tasktypes))
            {
                foreach (string type in tasktypes.Split(','))
                {
                    if (type == equivalentType)
                    {
                        isTask = true;
                        break;
                    }
                }
            }
            #endregion

            // Incidents are handled only when the issue's project id equals the mapped project id,
            // ignoring case. Other issues are ignored without logging.
            if (isTask == false)
            {
                //First check that it is associated with the correct Spira project
                if (externalProjectId.Equals(issueData["project"], StringComparison.CurrentCultureIgnoreCase))
                {
                    // Find out if it's a new issue or an old one that needs update
                    RemoteDataMapping selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, externalBugId, incidentMappings, false);

                    // -1 marks a new incident. The code below branches on it to choose between
                    // create and update.
                    int incidentId = -1;
                    RemoteIncident remoteIncident = null;
                    // No existing mapping, so a new incident is built in memory and created
                    // further down.
                    if (selectedFieldMapping == null)
                    {
                        //We need to create a new defect in SpiraTest
                        remoteIncident = new RemoteIncident();
                        // Set explicitly because the SOAP create needs the project.
                        remoteIncident.ProjectId = projectId;

                        //Now set the defect details, starting with the name
                        if (string.IsNullOrEmpty(name))
                        {
                            //Name cannot be blank so set to N/A in that case
                            remoteIncident.Name = "N/A";
                        }
                        else
                        {
                            remoteIncident.Name = name;
                        }

                        //Now set the description
                        if (string.IsNullOrEmpty(description))
                        {
                            remoteIncident.Description = "Description Not Specified";
                        }
                        else
                        {
                            remoteIncident.Description = description;
                        }

                    }
                    else
                    {
                        //Get the existing defect details, and then update changed fields
                        incidentId = selectedFieldMapping.InternalId;
                        //We need to get the incident with that id.
                        try
                        {
                            // If the retrieval throws, remoteIncident stays null and the field
                            // mapping below is skipped.
                            remoteIncident = spiraSoapService.Incident_RetrieveById(incidentId);

                            //Now update the properties
                            if (!string.IsNullOrEmpty(name))
                            {
                                // Blank YouTrack values leave the existing Spira name and
                                // description in place.
                                remoteIncident.Name = name;
                            }
                            if (!string.IsNullOrEmpty(description))
                            {
                                remoteIncident.Description = description;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Validation faults from Spira are reported as ER66 and any other error as
                    // ER67, with the rest of this issue skipped.
                    try
                    {
                        //Only proceed if we have an artifact and a valid Spira object
                        if (remoteIncident != null)
                        {
                            LogTraceEvent(eventLog, "Retrieved incident in " + productName + "\n", EventLogEntryType.Information);

                            //The severity and priority are both optional in YouTrack
                            if (string.IsNullOrEmpty(priority))
                            {
                                // An empty YouTrack priority clears the Spira priority. An
                                // unmapped value logs a warning and keeps the current one.
                                remoteIncident.PriorityId = null;
                            }
                            else
                            {
                                // Reverse lookup from the YouTrack value (the ExternalKey) to the
                                // Spira id, restricted to this project.
                                selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, priority, priorityMappings, true);
                                if (selectedFieldMapping == null)
                                {
                                    LogErrorEvent("Unable to locate mapping entry for YouTrack bug priority '" + priority + "' in Spira project ID " + projectId, EventLogEntryType.Warning);
                                }
                                else
                                {
                                    remoteIncident.PriorityId = selectedFieldMapping.InternalId;
                                }
                            }
                            LogTraceEvent(eventLog, "Got the priority\n", EventLogEntryType.Information);

                            if (string.IsNullOrEmpty(severity))
                            {
                                // Severity follows the same rule as priority: empty clears it,
                                // unmapped keeps it.
                                remoteIncident.SeverityId = null;
                            }
                            else
                            {
                                selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, severity, severityMappings, true);
                                if (selectedFieldMapping == null)
                                {
                                    LogErrorEvent("ER 39: Unable to locate mapping entry for YouTrack bug severity " + severity + " in Spira project ID " + projectId, EventLogEntryType.Warning);
                                }
                                else
                                {
                                    remoteIncident.SeverityId = selectedFieldMapping.InternalId;
                                }
                            }
                            LogTraceEvent(eventLog, "Got the severity\n", EventLogEntryType.Information);

                            //We need to get the status
                            if (!string.IsNullOrEmpty(status))
                            {
                                // An unmapped or empty status leaves the incident's status as it
                                // is. For a new incident that means Spira's default.
                                selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, status, incidentStatusMappings, true);
                                if (selectedFieldMapping == null)
                                {
                                    LogErrorEvent("ER 44: Unable to locate mapping entry for YouTrack bug status '" + status + "' in Spira project ID " + projectId, EventLogEntryType.Error);
                                }
                                else
                                {
                                    remoteIncident.IncidentStatusId = selectedFieldMapping.InternalId;
                                }
                            }
                            LogTraceEvent(eventLog, "Got the status\n", EventLogEntryType.Information);

                            //We need to get the type
                            if (!string.IsNullOrEmpty(equivalentType))
                            {
                                // Type mappings are looked up the same way. A miss is logged as
                                // ER45 directly.
                                selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, equivalentType, typeMappings, true);
                                if (selectedFieldMapping == null)
                                {
                                    eventLog.WriteEntry("ER45: Unable to locate mapping entry for YouTrack incident type " + equivalentType + " in Spira project ID " + projectId, EventLogEntryType.Error);
                                }
                                else
                                {
                                    remoteIncident.IncidentTypeId = selectedFieldMapping.InternalId;
                                }
                            }
                            LogTraceEvent(eventLog, "Got the type\n", EventLogEntryType.Information);

                            //owner and opener are optional
                            if (!string.IsNullOrEmpty(equivalentUserAssigned))
                            {
                                // int.Parse turns the mapped Spira id string into the owner id. A
                                // non-numeric value throws, and the outer catch logs ER67.
                                remoteIncident.OwnerId = int.Parse(equivalentUserAssigned);
                                LogTraceEvent(eventLog, "Got the assignee " + remoteIncident.OwnerId + "\n", EventLogEntryType.Information);
                            }
                            else
                            {
                                // Unmapped or missing assignees clear the owner.
                                remoteIncident.OwnerId = null;
                            }

                            if (!string.IsNullOrEmpty(equivalentUserDetected))
                            {
                                // The reporter becomes the Spira opener when mapped, otherwise the
                                // opener is cleared.
                                remoteIncident.OpenerId = int.Parse(equivalentUserDetected);
                            }
                            else
                            {
                                remoteIncident.OpenerId = null;
                            }
                        }

                        //See if this is a new artifact, or an existing one.
                        if (incidentId == -1)
                        {
                            //We have a new artifact so list it as open now
                            DateTime createdDate = DateTime.UtcNow;

                            //Create the defect in SpiraTest
                            try
                            {
                                // The token goes into the description before creation, so the new
                                // incident carries the marker from the start.
                                if (!string.IsNullOrEmpty(remoteIncident.Description) && (!remoteIncident.Description.Contains(DATA_SYNC_TOKEN)))
                                {
                                    remoteIncident.Description = remoteIncident.Description + " " + DATA_SYNC_TOKEN;
                                }
                                // Returns the created incident, whose IncidentId is used for the
                                // mapping, the link and the custom properties.
                                remoteIncident = spiraSoapService.Incident_Create(remoteIncident);
                                incidentId = remoteIncident.IncidentId.Value;                                
                                // Called only after a successful create, with the YouTrack issue
                                // id.
                                InternalFunctions.UpdateExternalIncidentDescription(externalBugId, serverHome, acToken);
                            }
                            catch (FaultException<ValidationFaultMessage> exception)
                            {
                                // Joins each validation message as field=message on its own line.
                                string errorMessage = "";
                                ValidationFaultMessage messages = exception.Detail;
                                errorMessage = messages.Summary + ": \n";
                                foreach (ValidationFaultMessageItem messageItem in messages.Messages)
                                {
                                    errorMessage += messageItem.FieldName + "=" + messageItem.Message + " \n";
                                }
                                // Returning before the mapping is added means no link is stored,
                                // so the next run tries to create this incident again.
                                LogErrorEvent("ER 55: Error Adding table " + externalBugId + " to " + productName + " (" + errorMessage + ")\n" + exception.StackTrace, EventLogEntryType.Error);
                                return;
                            }
                            catch (Exception exception)
                            {
                                // Any other create failure is logged as ER60 and skips the rest of
                                // this issue.
                                LogErrorEvent("ER 60: Error Adding YouTrack bug " + externalBugId + " to " + productName + " (" + exception.Message + ")\n" + exception.StackTrace, EventLogEntryType.Error);
                                return;
                            }
                            LogTraceEvent(eventLog, "Successfully added YouTrack bug " + externalBugId + " to " + productName + "\n", EventLogEntryType.Information);

                            //Add the mapping to the table
                            RemoteDataMapping newMapping = new RemoteDataMapping();
                            newMapping.ProjectId = projectId;
                            newMapping.InternalId = remoteIncident.IncidentId.Value;
                            newMapping.ExternalKey = externalBugId;
                            // Saved by Execute after the pull loop. The check at the top of this
                            // method also uses it to skip repeats in this pass.
                            newIncidentMappings.Add(newMapping);

                            //Now we add a hyperlink pointing back to the YouTrack bug
                            try
                            {
                                // Adds the slash before building the issue link.
                                if (!serverHome.EndsWith(@"/"))
                                {
                                    serverHome += "/";
                                }

                                string externalBugHyperlink = serverHome + "issue/" + externalBugId;
                                List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                                artifacts.Add(new RemoteLinkedArtifact { ArtifactId = remoteIncident.IncidentId.Value, ArtifactTypeId = (int)Constants.ArtifactType.Incident });
                                RemoteDocument attachment = new RemoteDocument();
                                attachment.AttachedArtifacts = artifacts.ToArray();
                                attachment.Description = "Link to issue in YouTrack";
                                attachment.FilenameOrUrl = externalBugHyperlink;
                                // Adds a URL document linking the incident back to the YouTrack
                                // issue. A failure only warns with ER65 and does not undo the
                                // create.
                                spiraSoapService.Document_AddUrl(attachment);
                            }
                            catch (Exception exception)
                            {
                                LogErrorEvent("ER 65: Unable to add YouTrack hyperlink to the " + productName + " incident, error was: " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Warning);
                            }

                            // Update/add custom properties in Spira
                            if (incidentCustomPropertyMappingList.Count > 0)
                            {
                                // The just-created incident is reloaded so custom properties are
                                // applied to Spira's current copy before Incident_Update.
                                remoteIncident = spiraSoapService.Incident_RetrieveById(remoteIncident.IncidentId.Value);
                                // Writes mapped YouTrack custom field values into the incident's
                                // custom properties.
                                ProcessExternalSystemCustomFields(productName, projectId, remoteIncident, issueData, incidentCustomProperties, incidentCustomPropertyMappingList, incidentCustomPropertyValueMappingList, userMappings, newUserMappings, spiraSoapService);
                                //if the incoming status is closed then we need to update the date closed
                                if (status == "Closed" || status == "Close"){
                                    // Sets the closed date only when Spira does not already show a
                                    // closed status. The value is local time plus the hour offset,
                                    // so 10:00 with an offset of 2 gives 12:00. For new incidents
                                    // this happens only when custom property mappings exist.
                                    if(remoteIncident.IncidentStatusName != "Closed" && remoteIncident.IncidentStatusName != "Close")
                                        remoteIncident.ClosedDate = DateTime.Now.AddHours(this.timeOffsetHours);
                                }
                                // Saves the custom properties and closed date in one update.
                                spiraSoapService.Incident_Update(remoteIncident);
                                incidentId = remoteIncident.IncidentId.Value;
                            }
                        }
                        else
                        {
                            //The artifact already exists so need to update

                            //We need to set the closed date if we are passed a 'Closed' status
                            if (status == "Closed" || status == "Close")
                            {
                                // Same closed-date rule for an existing incident. The value is
                                // saved only if the update below runs.
                                if (remoteIncident.IncidentStatusName != "Closed" && remoteIncident.IncidentStatusName != "Close")
                                    remoteIncident.ClosedDate = DateTime.Now.AddHours(this.timeOffsetHours);
                            }

                            DateTime lastIncidentUpdate = remoteIncident.LastUpdateDate;
                            DateTimeOffset issueModificationDateUTC = modificationDate.ToUniversalTime();
                            // Spira is written only when YouTrack changed later. For example, if
                            // Spira was updated at 09:00 UTC and YouTrack at 09:30, the incident
                            // is updated. Otherwise the field changes made above are dropped.
                            if (lastIncidentUpdate < issueModificationDateUTC.DateTime)
                            {
                                //Send back to SpiraTest
                                if (!string.IsNullOrEmpty(remoteIncident.Description) && (!remoteIncident.Description.Contains(DATA_SYNC_TOKEN)))
                                {
                                    // Adds the token to an existing incident that lacks it.
                                    remoteIncident.Description = remoteIncident.Description + " " + DATA_SYNC_TOKEN;
                                }
                                // Saves name, description, status, priority, severity, users and
                                // closed date.
                                spiraSoapService.Incident_Update(remoteIncident);
                                incidentId = remoteIncident.IncidentId.Value;
                                //Update external incident description
                                InternalFunctions.UpdateExternalIncidentDescription(externalBugId, serverHome, acToken);

                                //Update custom properties in Spira
                                if (incidentCustomPropertyMappingList.Count > 0)
                                {
                                    // Reloaded so custom properties are set on Spira's current
                                    // copy.
                                    remoteIncident = spiraSoapService.Incident_RetrieveById(remoteIncident.IncidentId.Value);
                                    ProcessExternalSystemCustomFields(productName, projectId, remoteIncident, issueData, incidentCustomProperties, incidentCustomPropertyMappingList, incidentCustomPropertyValueMappingList, userMappings, newUserMappings, spiraSoapService);
                                    spiraSoapService.Incident_Update(remoteIncident);
                                    incidentId = remoteIncident.IncidentId.Value;
                                }
                            }
                        }

                        #region Comments

                        //Synchronize the comments from YouTrack into Spira
                        try
                        {
                            // Comments are pulled only once there is a Spira incident id, whether
                            // newly created or already mapped.
                            if (!string.IsNullOrEmpty(externalBugId) && incidentId > 0)
                            {
                                RemoteComment[] lastComments = null;
                                //Getting Comments From Spira incidents
                                if (incidentId != -1)
                                {
                                    // The current Spira comments, used to avoid adding duplicates.
                                    lastComments = spiraSoapService.Incident_RetrieveComments(incidentId);
                                }

                                //Getting Comments From Indentifying External Incidents
                                List<Comment> oldComments = new List<Comment>();
                                // Updates the shared connectionString field.
                                if (!connectionString.EndsWith(@"/"))
                                {
                                    connectionString += "/";
                                }

                                // A single request reads at most 500 YouTrack comments.
                                pageSize = 500;
                                skip = 0;
                                var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + externalBugId + "/comments?fields=id,text,created,updated,author(ringId),issue,deleted,attachments&$skip=" + skip + "&$top=" + pageSize, acToken);
                                skip += pageSize;
                                for (int count = 0; count < apiResponse.Count; count++)
                                {
                                    var idC = apiResponse[count]["id"].Value<string>();
                                    // Uses the pipeline that escapes raw HTML, unlike the push
                                    // side.
                                    var bodyC = Markdown.ToHtml(apiResponse[count]["text"].Value<string>(), externalMarkdownPipeline);
                                    var authorC = apiResponse[count]["author"]["ringId"].Value<string>();
                                    var equivalentAuthorC = "";
                                    // Empty authors are neither mapped nor logged.
                                    if (!string.IsNullOrEmpty(authorC))
                                    {
                                        if (usersEquivalent.ContainsKey(authorC))
                                        {
                                            equivalentAuthorC = usersEquivalent[authorC];
                                        }
                                        else
                                        {
                                            LogTraceEvent(eventLog, "Warning: User '" + authorC + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                                        }
                                    }


                                    var dateC = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["created"].Value<long>());
                                    var deletedC = apiResponse[count]["deleted"].Value<bool>();
                                    // Keeps the YouTrack comment id, mapped author, date, deleted
                                    // flag, and both parent ids.
                                    oldComments.Add(new Comment(idC, bodyC, equivalentAuthorC, dateC.DateTime, deletedC, externalBugId, incidentId, 0));
                                }

                                //Comparing The Data Got From Both Sides
                                List<int> commentsNotInSpira = new List<int>();

                                // The push-side test with roles swapped: for each YouTrack
                                // comment, every Spira comment is checked. index records the
                                // comment's position in oldComments for the loop below.
                                var canAdd = true;
                                var index = 0;
                                foreach (var oldComment in oldComments)
                                {
                                    canAdd = true;
                                    // An incident with no Spira comments takes every YouTrack
                                    // comment.
                                    if (lastComments.Count() == 0)
                                    {
                                        canAdd = true;
                                    }
                                    foreach (var lastComment in lastComments)
                                    {
                                        // A Spira comment with a token came from YouTrack. It
                                        // matches if its embedded id equals this YouTrack
                                        // comment's id.
                                        if (lastComment.Text.Contains(DATA_SYNC_COMMENT_TOKEN))
                                        {
                                            try
                                            {
                                                int startPosition = lastComment.Text.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                                int endPosition = lastComment.Text.LastIndexOf("]");
                                                var commentId = lastComment.Text.Substring(startPosition, endPosition - startPosition).Trim();
                                                // A hit on either id means the comment already
                                                // exists on the Spira side.
                                                if (lastComment.CommentId.ToString() == commentId || oldComment.commentId == commentId)
                                                {
                                                    canAdd = false;
                                                    break;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // A parse error counts as a match for this pair
                                                // only.
                                                canAdd = false;
                                            }

                                        }
                                        else if (oldComment.body.Contains(DATA_SYNC_COMMENT_TOKEN))
                                        {
                                            // A YouTrack comment with a token was sent from Spira.
                                            // Its embedded Spira id is compared with this Spira
                                            // comment.
                                            try
                                            {
                                                int startPositionC = oldComment.body.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                                int endPositionC = oldComment.body.LastIndexOf("]");
                                                var commentIdC = oldComment.body.Substring(startPositionC, endPositionC - startPositionC).Trim();
                                                if (lastComment.CommentId.ToString() == commentIdC || oldComment.commentId == commentIdC)
                                                {
                                                    canAdd = false;
                                                    break;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                canAdd = false;
                                            }

                                        }
                                        else
                                        {
                                            // No tokens in this pair, so no evidence of a match.
                                            canAdd = true;
                                        }
                                    }
                                    if (canAdd)
                                    {
                                        // Stores the position, not the id. The loop below tests
                                        // positions.
                                        commentsNotInSpira.Add(index);
                                    }
                                    index++;
                                }

                                //Adding the new comments to Spira incident
                                for (int i = 0; i < oldComments.Count(); i++)
                                {
                                    // A linear Contains on a small list.
                                    if (commentsNotInSpira.Contains(i))
                                    {
                                        try
                                        {
                                            // Each comment goes in its own Incident_AddComments
                                            // call, so one failure does not block the others.
                                            List<RemoteComment> remoteComments = new List<RemoteComment>();
                                            RemoteComment remoteComment = new RemoteComment();
                                            var commentText = oldComments[i].body;
                                            // The YouTrack id in token form lets the push side
                                            // recognize this Spira comment later.
                                            if (!commentText.Contains(DATA_SYNC_COMMENT_TOKEN))
                                            {
                                                commentText = commentText + " " + DATA_SYNC_COMMENT_TOKEN + " " + oldComments[i].commentId + "]";
                                            }
                                            remoteComment.Text = commentText;
                                            if (!string.IsNullOrEmpty(oldComments[i].creatorId))
                                            {
                                                // creatorId holds a Spira id string from
                                                // usersEquivalent. Empty leaves UserId unset.
                                                remoteComment.UserId = int.Parse(oldComments[i].creatorId);
                                            }
                                            // Keeps YouTrack's creation time.
                                            remoteComment.CreationDate = oldComments[i].creationDate;
                                            remoteComment.IsDeleted = oldComments[i].isDeleted;
                                            remoteComment.ArtifactId = oldComments[i].spiraParentId;
                                            remoteComments.Add(remoteComment);
                                            if (remoteComments.Count > 0)
                                            {
                                                spiraSoapService.Incident_AddComments(remoteComments.ToArray());
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            LogErrorEvent("ER77 Error adding comment: " + exception.Message + "\n" + ". (The issue itself was added.)\n Stack Trace: " + exception.StackTrace, EventLogEntryType.Error);
                                        }
                                    }
                                }

                            }
                        }
                        catch (Exception exception)
                        {
                            // An exception outside the per-comment handlers skips the remaining
                            // comments, and the attachments are still synced.
                            LogErrorEvent("ER 74: Error Inserting/Updating YouTrack comment in bug " + externalBugId + " in " + productName + ": " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                        }
                        #endregion

                        #region Attachments

                        // Synchronizing first level Attachments only (Incidents)
                        if (!string.IsNullOrEmpty(externalBugId) && incidentId > 0)
                        {
                            //Sort by attachment ID
                            RemoteSort attachmentSort = new RemoteSort
                            {
                                PropertyName = "ID",
                                SortAscending = true
                            };

                            //Gets Attachments from Spira
                            RemoteDocument[] documents = spiraSoapService.Document_RetrieveForArtifact((int)Constants.ArtifactType.Incident, (int)remoteIncident.IncidentId, null, attachmentSort);


                            //gets Attachments from the external issue
                            List<Attachment> oldAttachments = new List<Attachment>();

                            // A single request reads at most 500 attachments, including their
                            // contents in base64.
                            pageSize = 500;
                            skip = 0;
                            var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + externalBugId + "/attachments?fields=id,name,removed,updated,size,base64Content,author(ringId)&$skip=" + skip + "&$top=" + pageSize, acToken);
                            skip += pageSize;
                            for (int count = 0; count < apiResponse.Count; count++)
                            {
                                var isDeleted = apiResponse[count]["removed"].Value<bool>();
                                var originalName = apiResponse[count]["name"].Value<string>();
                                var idOfAttachment = apiResponse[count]["id"].Value<string>();
                                var author = apiResponse[count]["author"]["ringId"].Value<string>();

                                // Keeps the part after the first comma and decodes it.
                                // "multipart/form-data,QUJD" gives the three bytes of "ABC".
                                // Content with no comma throws, ending this issue with ER67.
                                var blob = System.Convert.FromBase64String(apiResponse[count]["base64Content"].Value<string>().Split(',')[1]);

                                var date = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["updated"].Value<long>());


                                var size = apiResponse[count]["size"].Value<int>();
                                // Stores the YouTrack bytes and metadata for the upload or
                                // replacement below.
                                oldAttachments.Add(new Attachment(idOfAttachment, -1, originalName, "", "", date.DateTime, author, size, blob, isDeleted, 1));
                            }



                            //Comparing Attachments gotted from the Service and Spira Incidents
                            Dictionary<string, string> attachmentsNeedOperations = new Dictionary<string, string>();

                            // Each YouTrack attachment gets a code keyed by its YouTrack id: "2"
                            // deletes the Spira copy, "3" replaces it, "0" does nothing and "1"
                            // uploads it.
                            foreach (Attachment oldAttachment in oldAttachments)
                            {
                                foreach (RemoteDocument spiraAttachment in documents)
                                {
                                    if (spiraAttachment.AttachmentTypeId != (int)Constants.AttachmentType.WebLink)
                                    {
                                        // Removed in YouTrack with a Spira file of the same
                                        // normalised name, so that Spira document is deleted.
                                        if (oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                                        {
                                            oldAttachment.operation = 2;
                                            oldAttachment.spiraAttachId = spiraAttachment.AttachmentId.Value;
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "2";
                                            break;
                                        }
                                        else if (!oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName) && DateTime.Compare(spiraAttachment.UploadDate, oldAttachment.creationDate) < 0
                                            && oldAttachment.fileSize != spiraAttachment.Size)
                                        {
                                            // Spira's copy is older and a different size, so it is
                                            // replaced. The date test is the reverse of the push
                                            // side.
                                            oldAttachment.operation = 3;
                                            oldAttachment.spiraAttachId = spiraAttachment.AttachmentId.Value;
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "3";
                                            break;
                                        }
                                        else if (FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                                        {
                                            // Same name with nothing newer, so nothing is done.
                                            oldAttachment.operation = 0;
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "0";
                                            break;
                                        }
                                        else
                                        {
                                            // No name match yet. A later Spira document with the
                                            // same name can overwrite this.
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "1";
                                        }
                                    }
                                    else if(documents.Count() == 1 && spiraAttachment.AttachmentTypeId == (int)Constants.AttachmentType.WebLink)
                                    {
                                        // When the only Spira document is a web link, such as the
                                        // YouTrack link added on create, every YouTrack attachment
                                        // is marked for upload.
                                        attachmentsNeedOperations.Add(oldAttachment.internalAttachId, "1");
                                    }
                                }
                            }

                            //Updating the Attachments in Spira incidents
                            foreach (KeyValuePair<string, string> attachment in attachmentsNeedOperations)
                            {
                                if (attachment.Value == "1")
                                {
                                    foreach (Attachment oldAttachment in oldAttachments)
                                    {
                                        // Removed YouTrack attachments are never uploaded.
                                        if (attachment.Key == oldAttachment.internalAttachId && !oldAttachment.isDeleted)
                                        {
                                            //Creating the Attachment in Spira incidents
                                            List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                                            artifacts.Add(new RemoteLinkedArtifact { ArtifactId = remoteIncident.IncidentId.Value, ArtifactTypeId = (int)Constants.ArtifactType.Incident });
                                            RemoteDocument spiraAttachment = new RemoteDocument();
                                            // Uploaded as a file attachment linked to this
                                            // incident.
                                            spiraAttachment.AttachmentTypeId = (int)Constants.AttachmentType.FileAttachment;
                                            spiraAttachment.EditedDate = DateTime.Now;
                                            spiraAttachment.Size = oldAttachment.fileSize;
                                            // The upload date is set to YouTrack's "updated" time.
                                            spiraAttachment.UploadDate = oldAttachment.creationDate;
                                            spiraAttachment.AttachedArtifacts = artifacts.ToArray();
                                            spiraAttachment.AttachmentTypeName = oldAttachment.fileName;
                                            spiraAttachment.Description = oldAttachment.description;
                                            spiraAttachment.ProjectId = projectId;
                                            spiraAttachment.FilenameOrUrl = oldAttachment.fileName;
                                            // Sends the bytes decoded from YouTrack.
                                            spiraSoapService.Document_AddFile(spiraAttachment, oldAttachment.buffer);
                                            LogTraceEvent(eventLog, "Attachment " + oldAttachment.fileName + " created in Spira \n", EventLogEntryType.Information);

                                        }
                                    }

                                }

                                if (attachment.Value == "2")
                                {
                                    foreach (Attachment oldAttachment in oldAttachments)
                                    {
                                        if (attachment.Key == oldAttachment.internalAttachId)
                                        {
                                            //Deleting the Attachment in Spira incidents
                                            spiraSoapService.Document_Delete(oldAttachment.spiraAttachId);
                                            // Logged only when trace logging is on.
                                            LogTraceEvent(eventLog, "Attachment " + oldAttachment.fileName + " deleted in Spira\n", EventLogEntryType.Information);

                                        }
                                    }
                                }

                                if (attachment.Value.StartsWith("3"))
                                {
                                    foreach (Attachment oldAttachment in oldAttachments)
                                    {
                                        if (attachment.Key == oldAttachment.internalAttachId)
                                        {
                                            //Updating the Attachment in Spira incidents
                                            spiraSoapService.Document_Delete(oldAttachment.spiraAttachId);

                                            //Creating the Attachment in Spira incidents
                                            List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                                            // A replacement deletes the old Spira document and
                                            // adds the YouTrack bytes as a new one, so the
                                            // document id changes.
                                            artifacts.Add(new RemoteLinkedArtifact { ArtifactId = remoteIncident.IncidentId.Value, ArtifactTypeId = (int)Constants.ArtifactType.Incident });
                                            RemoteDocument spiraAttachment = new RemoteDocument();
                                            spiraAttachment.AttachmentTypeName = oldAttachment.fileName;
                                            spiraAttachment.AttachmentTypeId = (int)Constants.AttachmentType.FileAttachment;
                                            spiraAttachment.Description = oldAttachment.description;
                                            spiraAttachment.ProjectId = projectId;
                                            spiraAttachment.FilenameOrUrl = oldAttachment.fileName;
                                            spiraAttachment.AttachedArtifacts = artifacts.ToArray();
                                            spiraSoapService.Document_AddFile(spiraAttachment, oldAttachment.buffer);

                                            // The document has been replaced with the YouTrack
                                            // copy.
                                            LogTraceEvent(eventLog, "Attachment " + oldAttachment.fileName + " updated in Spira\n", EventLogEntryType.Information);
                                        }
                                    }
                                }

                            }

                        }
                        #endregion
                    }
                    catch (FaultException<ValidationFaultMessage> exception)
                    {
                        // Builds the validation message list in the same way as the create
                        // handler.
                        string errorMessage = "";
                        ValidationFaultMessage messages = exception.Detail;
                        errorMessage = messages.Summary + ": \n";
                        foreach (ValidationFaultMessageItem messageItem in messages.Messages)
                        {
                            errorMessage += messageItem.FieldName + "=" + messageItem.Message + " \n";
                        }
                        // Logged as ER66 with the field-level validation messages.
                        LogErrorEvent("ER 66: Error Inserting/Updating YouTrack Bug " + externalBugId + " in " + productName + " (" + errorMessage + ")\n" + exception.StackTrace, EventLogEntryType.Error);

                    }
                    catch (Exception exception)
                    {
                        // Any other failure in this issue is logged as ER67.
                        LogErrorEvent("ER 67: Error Inserting/Updating YouTrack Bug " + externalBugId + " in " + productName + ": " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                    }
                }
            }
            else
            {
                //First check that it is associated with the correct Spira project
                if (externalProjectId.Equals(issueData["project"], StringComparison.CurrentCultureIgnoreCase))
                {
                    //Try an find the appropriate task
                    RemoteDataMapping selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, externalBugId, taskMappings, false);

                    // -1 marks a new task, mirroring incidentId in the incident branch.
                    int taskId = -1;
                    RemoteTask remoteTask = null;
                    if (selectedFieldMapping == null)
                    {
                        //We need to create a new task in SpiraTest
                        remoteTask = new RemoteTask();
                        // The new task is bound to the mapped Spira project.
                        remoteTask.ProjectId = projectId;

                        //Now set the task details, starting with the name
                        if (string.IsNullOrEmpty(name))
                        {
                            // A blank summary becomes "N/A" because a task needs a name.
                            remoteTask.Name = "N/A";
                        }
                        else
                        {
                            remoteTask.Name = name;
                        }

                        //Now set the description
                        if (string.IsNullOrEmpty(description))
                        {
                            remoteTask.Description = "Description Not Specified";
                        }
                        else
                        {
                            remoteTask.Description = description;
                        }
                    }
                    else
                    {
                        //Get the existing task details, and then update changed fields
                        taskId = selectedFieldMapping.InternalId;

                        //We need to get the task with that id.
                        try
                        {
                            // A failed retrieval leaves remoteTask null and skips the field
                            // mapping.
                            remoteTask = spiraSoapService.Task_RetrieveById(taskId);

                            //Now update the properties
                            if (!string.IsNullOrEmpty(name))
                            {
                                // Only non-empty YouTrack values overwrite the Spira name and
                                // description.
                                remoteTask.Name = name;
                            }
                            if (!string.IsNullOrEmpty(description))
                            {
                                remoteTask.Description = description;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    try
                    {
                        if (remoteTask != null)
                        {
                            LogTraceEvent(eventLog, "Retrieved task in " + productName + "\n", EventLogEntryType.Information);

                            //The priority is optional in YouTrack
                            if (string.IsNullOrEmpty(priority))
                            {
                                // An empty YouTrack priority clears the task priority.
                                remoteTask.TaskPriorityId = null;
                            }
                            else
                            {
                                // Uses the task priority mappings, not the incident ones.
                                selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, priority, taskPriorityMappings, true);
                                if (selectedFieldMapping == null)
                                {
                                    LogErrorEvent("Unable to locate mapping entry for YouTrack task '" + priority + "' in Spira project ID " + projectId, EventLogEntryType.Warning);
                                }
                                else
                                {
                                    remoteTask.TaskPriorityId = selectedFieldMapping.InternalId;
                                }
                            }
                            LogTraceEvent(eventLog, "Got the priority\n", EventLogEntryType.Information);

                            //We need to get the status
                            if (!string.IsNullOrEmpty(status))
                            {
                                selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, status, taskStatusMappings, true);
                                if (selectedFieldMapping == null)
                                {
                                    // An unmapped state sets status id 1 instead of keeping the
                                    // current status, unlike incidents.
                                    remoteTask.TaskStatusId = 1;
                                    LogErrorEvent("ER 44: Unable to locate mapping entry for YouTrack task status '" + status + "' in Spira project ID " + projectId, EventLogEntryType.Error);
                                }
                                else
                                {
                                    remoteTask.TaskStatusId = selectedFieldMapping.InternalId;
                                }
                            }
                            LogTraceEvent(eventLog, "Got the status\n", EventLogEntryType.Information);

                            //We need to get the type
                            if (!string.IsNullOrEmpty(equivalentType))
                            {
                                selectedFieldMapping = InternalFunctions.FindMappingByExternalKey(projectId, equivalentType, taskTypeMappings, true);
                                if (selectedFieldMapping == null)
                                {
                                    // An unmapped type likewise sets type id 1.
                                    remoteTask.TaskTypeId = 1;
                                    eventLog.WriteEntry("ER45: Unable to locate mapping entry for YouTrack task type " + equivalentType + " in Spira project ID " + projectId, EventLogEntryType.Error);
                                }
                                else
                                {
                                    remoteTask.TaskTypeId = selectedFieldMapping.InternalId;
                                }
                            }

                            //owner and creator are optional
                            if (!string.IsNullOrEmpty(equivalentUserAssigned))
                            {
                                // The mapped Spira id is parsed into the owner. A non-numeric
                                // value throws to ER67.
                                remoteTask.OwnerId = int.Parse(equivalentUserAssigned);
                                LogTraceEvent(eventLog, "Got the assignee " + remoteTask.OwnerId + "\n", EventLogEntryType.Information);
                            }
                            else
                            {
                                remoteTask.OwnerId = null;
                            }
                            if (!string.IsNullOrEmpty(equivalentUserDetected))
                            {
                                // The reporter becomes the task creator when mapped.
                                remoteTask.CreatorId = int.Parse(equivalentUserDetected);
                            }
                            else
                            {
                                remoteTask.CreatorId = null;
                            }
                            // The creation date is reset from YouTrack's "created" time on every
                            // pull that gets this far, for new and existing tasks alike.
                            remoteTask.CreationDate = creationDate.UtcDateTime;
                            // Completion is set to 0 whenever these fields are mapped.
                            remoteTask.CompletionPercent = 0;
                        }

                        //See if this is a new artifact, or an existing one.
                        if (taskId == -1)
                        {
                            //We have a new artifact so list it as open now
                            DateTime createdDate = DateTime.UtcNow;

                            //Create the task in SpiraTest
                            try
                            {
                                // Adds the token before creation, as for incidents.
                                if (!remoteTask.Description.Contains(DATA_SYNC_TOKEN))
                                {
                                    remoteTask.Description = remoteTask.Description + " " + DATA_SYNC_TOKEN;
                                }
                                // Returns the created task with its new TaskId.
                                remoteTask = spiraSoapService.Task_Create(remoteTask);
                                taskId = remoteTask.TaskId.Value;
                                // Runs after a successful task create.
                                InternalFunctions.UpdateExternalIncidentDescription(externalBugId, serverHome, acToken);
                            }
                            catch (FaultException<ValidationFaultMessage> exception)
                            {
                                string errorMessage = "";
                                ValidationFaultMessage messages = exception.Detail;
                                errorMessage = messages.Summary + ": \n";
                                foreach (ValidationFaultMessageItem messageItem in messages.Messages)
                                {
                                    errorMessage += messageItem.FieldName + "=" + messageItem.Message + " \n";
                                }
                                // Without a mapping, the next run will try to create this task
                                // again.
                                LogErrorEvent("ER 55: Error Adding  table " + externalBugId + " to " + productName + " (" + errorMessage + ")\n" + exception.StackTrace, EventLogEntryType.Error);
                                return;
                            }
                            catch (Exception exception)
                            {
                                // Other create errors are logged as ER60 and skip the rest.
                                LogErrorEvent("ER 60: Error Adding YouTrack bug " + externalBugId + " to " + productName + " (" + exception.Message + ")\n" + exception.StackTrace, EventLogEntryType.Error);
                                return;
                            }
                            LogTraceEvent(eventLog, "Successfully added YouTrack bug " + externalBugId + " to " + productName + "\n", EventLogEntryType.Information);

                            //Add the mapping to the table
                            RemoteDataMapping newMapping = new RemoteDataMapping();
                            newMapping.ProjectId = projectId;
                            newMapping.InternalId = remoteTask.TaskId.Value;
                            newMapping.ExternalKey = externalBugId;
                            // Saved by Execute, and checked at the top of this method for repeats
                            // in this pass.
                            newTaskMappings.Add(newMapping);

                            //Now we add a hyperlink pointing back to the YouTrack issue
                            try
                            {
                                if (!serverHome.EndsWith(@"/"))
                                {
                                    serverHome += "/";
                                }

                                // Browser link to the YouTrack issue.
                                string externalBugHyperlink = serverHome + "issue/" + externalBugId;
                                List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                                artifacts.Add(new RemoteLinkedArtifact { ArtifactId = remoteTask.TaskId.Value, ArtifactTypeId = (int)Constants.ArtifactType.Task });
                                RemoteDocument attachment = new RemoteDocument();
                                attachment.AttachedArtifacts = artifacts.ToArray();
                                attachment.Description = "Link to task in YouTrack";
                                attachment.FilenameOrUrl = externalBugHyperlink;
                                // A URL document links the task back to YouTrack.
                                spiraSoapService.Document_AddUrl(attachment);
                            }
                            catch (Exception exception)
                            {
                                // A failure only warns and the task stays created.
                                LogErrorEvent("ER 65: Unable to add YouTrack hyperlink to the " + productName + " TASK, error was: " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Warning);
                            }

                            //Update and custom properties
                            if (taskCustomPropertyMappingList.Count > 0)
                            {
                                // Reloads before applying custom properties, then saves them.
                                remoteTask = spiraSoapService.Task_RetrieveById(remoteTask.TaskId.Value);
                                ProcessExternalSystemCustomFields(productName, projectId, remoteTask, issueData, taskCustomProperties, taskCustomPropertyMappingList, taskCustomPropertyValueMappingList, userMappings, newUserMappings, spiraSoapService);
                                spiraSoapService.Task_Update(remoteTask);
                                taskId = remoteTask.TaskId.Value;
                            }
                        }
                        else
                        {
                            //The artifact already exists so need to update
                            //We need to set the end date if required
                            if (status == "Closed" || status == "Close")
                            {
                                // A closing YouTrack state sets EndDate to local time plus the
                                // offset, unless Spira already shows it closed.
                                if (remoteTask.TaskStatusName != "Closed" && remoteTask.TaskStatusName != "Close")
                                    remoteTask.EndDate = DateTime.Now.AddHours(this.timeOffsetHours);
                            }

                            DateTime lastTaskUpdate = remoteTask.LastUpdateDate;
                            DateTimeOffset issueModificationDateUTC = modificationDate.ToUniversalTime();
                            // Spira is written only when YouTrack changed after the task's
                            // LastUpdateDate.
                            if (lastTaskUpdate < issueModificationDateUTC.DateTime)
                            {
                                //Send back to SpiraTest
                                if (remoteTask.Description != null && (!remoteTask.Description.Contains(DATA_SYNC_TOKEN)))
                                {
                                    // Adds the token if missing. A null description is skipped
                                    // here.
                                    remoteTask.Description = remoteTask.Description + " " + DATA_SYNC_TOKEN;
                                }
                                spiraSoapService.Task_Update(remoteTask);
                                taskId = remoteTask.TaskId.Value;
                                // The external description update runs after the Spira save.
                                InternalFunctions.UpdateExternalIncidentDescription(externalBugId, serverHome, acToken);
                                //Update custom properties
                                if (taskCustomPropertyMappingList.Count > 0)
                                {
                                    // Reloaded so the custom property values apply to the current
                                    // copy.
                                    remoteTask = spiraSoapService.Task_RetrieveById(remoteTask.TaskId.Value);
                                    ProcessExternalSystemCustomFields(productName, projectId, remoteTask, issueData, taskCustomProperties, taskCustomPropertyMappingList, taskCustomPropertyValueMappingList, userMappings, newUserMappings, spiraSoapService);
                                    spiraSoapService.Task_Update(remoteTask);
                                    taskId = remoteTask.TaskId.Value;
                                }
                            }
                        }

                        #region Comments

                        //Synchronize the comments from YouTrack into Spira
                        try
                        {
                            // Pulls comments once the task has a Spira id.
                            if (!string.IsNullOrEmpty(externalBugId) && taskId > 0)
                            {
                                RemoteComment[] lastComments = null;
                                //Getting Comments From Spira tasks
                                if (taskId != -1)
                                {
                                    // Current Spira task comments used for the duplicate check.
                                    lastComments = spiraSoapService.Task_RetrieveComments(taskId);
                                }

                                //Getting Comments From Indentifying External Incidents
                                List<Comment> oldComments = new List<Comment>();
                                if (!connectionString.EndsWith(@"/"))
                                {
                                    connectionString += "/";
                                }

                                // One request of up to 500 comments.
                                pageSize = 500;
                                skip = 0;
                                var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + externalBugId + "/comments?fields=id,text,created,updated,author(ringId),issue,deleted,attachments&$skip=" + skip + "&$top=" + pageSize, acToken);
                                skip += pageSize;
                                for (int count = 0; count < apiResponse.Count; count++)
                                {
                                    var idC = apiResponse[count]["id"].Value<string>();
                                    // Rendered with the pipeline that escapes raw HTML.
                                    var bodyC = Markdown.ToHtml(apiResponse[count]["text"].Value<string>(), externalMarkdownPipeline);
                                    var authorC = apiResponse[count]["author"]["ringId"].Value<string>();
                                    var equivalentAuthorC = "";
                                    if (!string.IsNullOrEmpty(authorC))
                                    {
                                        if (usersEquivalent.ContainsKey(authorC))
                                        {
                                            equivalentAuthorC = usersEquivalent[authorC];
                                        }
                                        else
                                        {
                                            LogTraceEvent(eventLog, "Warning: User '" + authorC + "' is not mapped into DataSync options to this external product. Skipping associations.", EventLogEntryType.Information);
                                        }
                                    }


                                    var dateC = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["created"].Value<long>());
                                    var deletedC = apiResponse[count]["deleted"].Value<bool>();
                                    // Recorded with the YouTrack issue id and this task's id.
                                    oldComments.Add(new Comment(idC, bodyC, equivalentAuthorC, dateC.DateTime, deletedC, externalBugId, taskId, 0));
                                }

                                //Comparing The Data Got From Both Sides
                                List<int> commentsNotInSpira = new List<int>();

                                // Same test as the incident pull: a YouTrack comment is added
                                // unless a Spira comment shares its token id.
                                var canAdd = true;
                                var index = 0;
                                foreach (var oldComment in oldComments)
                                {
                                    canAdd = true;
                                    // No Spira comments means all YouTrack comments are added.
                                    if (lastComments.Count() == 0)
                                    {
                                        canAdd = true;
                                    }
                                    foreach (var lastComment in lastComments)
                                    {
                                        // A Spira comment with a token came from YouTrack.
                                        if (lastComment.Text.Contains(DATA_SYNC_COMMENT_TOKEN))
                                        {
                                            try
                                            {
                                                int startPosition = lastComment.Text.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                                int endPosition = lastComment.Text.LastIndexOf("]");
                                                // Reads the id between the token and the last "]".
                                                var commentId = lastComment.Text.Substring(startPosition, endPosition - startPosition).Trim();
                                                if (lastComment.CommentId.ToString() == commentId || oldComment.commentId == commentId)
                                                {
                                                    canAdd = false;
                                                    break;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // A parse error counts as a match for this pair.
                                                canAdd = false;
                                            }

                                        }
                                        else if (oldComment.body.Contains(DATA_SYNC_COMMENT_TOKEN))
                                        {
                                            // A YouTrack comment with a token came from Spira.
                                            try
                                            {
                                                int startPositionC = oldComment.body.IndexOf(DATA_SYNC_COMMENT_TOKEN) + DATA_SYNC_COMMENT_TOKEN.Length;
                                                int endPositionC = oldComment.body.LastIndexOf("]");
                                                var commentIdC = oldComment.body.Substring(startPositionC, endPositionC - startPositionC).Trim();
                                                if (lastComment.CommentId.ToString() == commentIdC || oldComment.commentId == commentIdC)
                                                {
                                                    canAdd = false;
                                                    break;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                canAdd = false;
                                            }

                                        }
                                        else
                                        {
                                            // No tokens in this pair, so it stays a candidate.
                                            canAdd = true;
                                        }
                                    }
                                    if (canAdd)
                                    {
                                        // Keeps the position in oldComments.
                                        commentsNotInSpira.Add(index);
                                    }
                                    index++;
                                }

                                //Adding the new comments to Spira task
                                for (int i = 0; i < oldComments.Count(); i++)
                                {
                                    if (commentsNotInSpira.Contains(i))
                                    {
                                        try
                                        {
                                            // One comment per Task_CreateComment call.
                                            RemoteComment remoteComment = new RemoteComment();
                                            var commentText = oldComments[i].body;
                                            if (!commentText.Contains(DATA_SYNC_COMMENT_TOKEN))
                                            {
                                                // The YouTrack id in token form marks the origin for
                                                // later runs.
                                                commentText = commentText + " " + DATA_SYNC_COMMENT_TOKEN + " " + oldComments[i].commentId + "]";
                                            }
                                            remoteComment.Text = commentText;
                                            if (!string.IsNullOrEmpty(oldComments[i].creatorId))
                                            {
                                                // The mapped Spira author, when there is one.
                                                remoteComment.UserId = int.Parse(oldComments[i].creatorId);
                                            }
                                            remoteComment.CreationDate = oldComments[i].creationDate;
                                            remoteComment.IsDeleted = oldComments[i].isDeleted;
                                            remoteComment.ArtifactId = oldComments[i].spiraParentId;
                                            // Adds the comment to the Spira task.
                                            spiraSoapService.Task_CreateComment(remoteComment);
                                        }
                                        catch (Exception exception)
                                        {
                                            // A failed comment is logged and the next is tried.
                                            LogErrorEvent("ER77 Error adding comment: " + exception.Message + "\n" + ". (The issue itself was added.)\n Stack Trace: " + exception.StackTrace, EventLogEntryType.Error);
                                        }
                                    }
                                }

                            }
                        }
                        catch (Exception exception)
                        {
                            // Other comment errors are logged, and the attachments still run.
                            LogErrorEvent("ER 74: Error Inserting/Updating YouTrack comment in bug " + externalBugId + " in " + productName + ": " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                        }
                        #endregion

                        #region Attachments
                        // Synchronizing Attachments (Tasks)
                        if (!string.IsNullOrEmpty(externalBugId) && taskId > 0)
                        {

                            //Sort by attachment ID
                            RemoteSort attachmentSort = new RemoteSort
                            {
                                PropertyName = "ID",
                                SortAscending = true
                            };

                            //Gets Attachments from Spira
                            RemoteDocument[] documents = spiraSoapService.Document_RetrieveForArtifact((int)Constants.ArtifactType.Task, (int)remoteTask.TaskId, null, attachmentSort);


                            //gets Attachments from the external issue
                            List<Attachment> oldAttachments = new List<Attachment>();

                            // One request of up to 500 attachments with their contents.
                            pageSize = 500;
                            skip = 0;
                            var apiResponse = (JArray)InternalFunctions.httpGET(connectionString + "api/issues/" + externalBugId + "/attachments?fields=id,name,removed,updated,size,base64Content,author(ringId)&$skip=" + skip + "&$top=" + pageSize, acToken);
                            skip += pageSize;
                            for (int count = 0; count < apiResponse.Count; count++)
                            {
                                var isDeleted = apiResponse[count]["removed"].Value<bool>();
                                var originalName = apiResponse[count]["name"].Value<string>();
                                var idOfAttachment = apiResponse[count]["id"].Value<string>();
                                var author = apiResponse[count]["author"]["ringId"].Value<string>();

                                // Decodes the base64 after the first comma. A value without a
                                // comma throws to ER67.
                                var blob = System.Convert.FromBase64String(apiResponse[count]["base64Content"].Value<string>().Split(',')[1]);

                                var date = DateTimeOffset.FromUnixTimeMilliseconds(apiResponse[count]["updated"].Value<long>());


                                var size = apiResponse[count]["size"].Value<int>();
                                // The bytes are kept for upload or replacement.
                                oldAttachments.Add(new Attachment(idOfAttachment, -1, originalName, "", "", date.DateTime, author, size, blob, isDeleted, 1));
                            }



                            //Comparing Attachments gotted from the Service and Spira tasks
                            Dictionary<string, string> attachmentsNeedOperations = new Dictionary<string, string>();

                            // Per YouTrack attachment: "2" delete, "3" replace, "0" skip, "1"
                            // upload.
                            foreach (Attachment oldAttachment in oldAttachments)
                            {
                                foreach (RemoteDocument spiraAttachment in documents)
                                {
                                    if (spiraAttachment.AttachmentTypeId != (int)Constants.AttachmentType.WebLink)
                                    {
                                        // Deleted in YouTrack, so the same-named Spira document is
                                        // removed.
                                        if (oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                                        {
                                            oldAttachment.operation = 2;
                                            oldAttachment.spiraAttachId = spiraAttachment.AttachmentId.Value;
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "2";
                                            break;
                                        }
                                        else if (!oldAttachment.isDeleted && FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName) && DateTime.Compare(spiraAttachment.UploadDate, oldAttachment.creationDate) < 0
                                            && oldAttachment.fileSize != spiraAttachment.Size)
                                        {
                                            // YouTrack's copy is newer and a different size, so
                                            // Spira's is replaced.
                                            oldAttachment.operation = 3;
                                            oldAttachment.spiraAttachId = spiraAttachment.AttachmentId.Value;
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "3";
                                            break;
                                        }
                                        else if (FileNameConverter(spiraAttachment.FilenameOrUrl) == FileNameConverter(oldAttachment.fileName))
                                        {
                                            // Same name with no newer change, so nothing is done.
                                            oldAttachment.operation = 0;
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "0";
                                            break;
                                        }
                                        else
                                        {
                                            // Not matched yet. A later document can overwrite
                                            // this.
                                            attachmentsNeedOperations[oldAttachment.internalAttachId] = "1";
                                        }
                                    }
                                    else if (documents.Count() == 1 && spiraAttachment.AttachmentTypeId == (int)Constants.AttachmentType.WebLink)
                                    {
                                        // If the only Spira document is a web link, every YouTrack
                                        // file is marked for upload.
                                        attachmentsNeedOperations.Add(oldAttachment.internalAttachId, "1");
                                    }
                                }
                            }

                            //Updating the Attachments in Spira tasks
                            foreach (KeyValuePair<string, string> attachment in attachmentsNeedOperations)
                            {
                                if (attachment.Value == "1")
                                {
                                    foreach (Attachment oldAttachment in oldAttachments)
                                    {
                                        // Uploads only attachments that are not removed.
                                        if (attachment.Key == oldAttachment.internalAttachId && !oldAttachment.isDeleted)
                                        {
                                            //Creating the Attachment in Spira tasks
                                            List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                                            artifacts.Add(new RemoteLinkedArtifact { ArtifactId = remoteTask.TaskId.Value, ArtifactTypeId = (int)Constants.ArtifactType.Task });
                                            RemoteDocument spiraAttachment = new RemoteDocument();
                                            spiraAttachment.AttachmentTypeId = (int)Constants.AttachmentType.FileAttachment;
                                            spiraAttachment.EditedDate = DateTime.Now;
                                            spiraAttachment.Size = oldAttachment.fileSize;
                                            spiraAttachment.UploadDate = oldAttachment.creationDate;
                                            spiraAttachment.AttachedArtifacts = artifacts.ToArray();
                                            spiraAttachment.AttachmentTypeName = oldAttachment.fileName;
                                            spiraAttachment.Description = oldAttachment.description;
                                            spiraAttachment.ProjectId = projectId;
                                            spiraAttachment.FilenameOrUrl = oldAttachment.fileName;
                                            // Adds the YouTrack bytes as a file on the task.
                                            spiraSoapService.Document_AddFile(spiraAttachment, oldAttachment.buffer);
                                            LogTraceEvent(eventLog, "Attachment " + oldAttachment.fileName + " created in Spira \n", EventLogEntryType.Information);

                                        }
                                    }

                                }

                                if (attachment.Value == "2")
                                {
                                    foreach (Attachment oldAttachment in oldAttachments)
                                    {
                                        if (attachment.Key == oldAttachment.internalAttachId)
                                        {
                                            //Deleting the Attachment in Spira tasks
                                            spiraSoapService.Document_Delete(oldAttachment.spiraAttachId);
                                            // The Spira copy of a removed YouTrack attachment is
                                            // deleted.
                                            LogTraceEvent(eventLog, "Attachment " + oldAttachment.fileName + " deleted in Spira\n", EventLogEntryType.Information);

                                        }
                                    }
                                }

                                // A replacement deletes and then re-adds, which gives the document
                                // a new id.
                                if (attachment.Value.StartsWith("3"))
                                {
                                    foreach (Attachment oldAttachment in oldAttachments)
                                    {
                                        if (attachment.Key == oldAttachment.internalAttachId)
                                        {
                                            //Updating the Attachment in Spira tasks
                                            spiraSoapService.Document_Delete(oldAttachment.spiraAttachId);

                                            //Creating the Attachment in Spira tasks
                                            List<RemoteLinkedArtifact> artifacts = new List<RemoteLinkedArtifact>();
                                            artifacts.Add(new RemoteLinkedArtifact { ArtifactId = remoteTask.TaskId.Value, ArtifactTypeId = (int)Constants.ArtifactType.Task });
                                            RemoteDocument spiraAttachment = new RemoteDocument();
                                            spiraAttachment.AttachmentTypeName = oldAttachment.fileName;
                                            spiraAttachment.AttachmentTypeId = (int)Constants.AttachmentType.FileAttachment;
                                            spiraAttachment.Description = oldAttachment.description;
                                            spiraAttachment.ProjectId = projectId;
                                            spiraAttachment.FilenameOrUrl = oldAttachment.fileName;
                                            spiraAttachment.AttachedArtifacts = artifacts.ToArray();
                                            // Re-adds the file with the current YouTrack bytes.
                                            spiraSoapService.Document_AddFile(spiraAttachment, oldAttachment.buffer);

                                            LogTraceEvent(eventLog, "Attachment " + oldAttachment.fileName + " updated in Spira\n", EventLogEntryType.Information);
                                        }
                                    }
                                }

                            }

                        }
                        #endregion
                    }
                    catch (FaultException<ValidationFaultMessage> exception)
                    {
                        // Validation messages from Spira, joined one per line.
                        string errorMessage = "";
                        ValidationFaultMessage messages = exception.Detail;
                        errorMessage = messages.Summary + ": \n";
                        foreach (ValidationFaultMessageItem messageItem in messages.Messages)
                        {
                            errorMessage += messageItem.FieldName + "=" + messageItem.Message + " \n";
                        }
                        // Logged as ER66 for this issue.
                        LogErrorEvent("ER 66: Error Inserting/Updating YouTrack Bug " + externalBugId + " in " + productName + " (" + errorMessage + ")\n" + exception.StackTrace, EventLogEntryType.Error);

                    }
                    catch (Exception exception)
                    {
                        // Any other task error is logged as ER67.
                        LogErrorEvent("ER 67: Error Inserting/Updating YouTrack Bug " + externalBugId + " in " + productName + ": " + exception.Message + "\n" + exception.StackTrace, EventLogEntryType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// This function takes the custom field values from an external system and updates the
        /// corresponding custom fields in Spira
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="projectId"></param>
        /// <param name="remoteArtifact"></param>
        /// <param name="externalSystemCustomFieldValues"></param>
        /// <param name="customProperties"></param>
        /// <param name="customPropertyMappingList"></param>
        /// <param name="customPropertyValueMappingList"></param>
        /// <param name="userMappings"></param>
        /// <param name="newUserMappings"></param>
        /// <param name="spiraSoapService"></param>
        private void ProcessExternalSystemCustomFields(string productName, int projectId, RemoteArtifact remoteArtifact,
            Dictionary<string, string> externalSystemCustomFieldValues, RemoteCustomProperty[] customProperties,
            Dictionary<int, RemoteDataMapping> customPropertyMappingList, Dictionary<int, RemoteDataMapping[]> customPropertyValueMappingList,
            RemoteDataMapping[] userMappings, List<RemoteDataMapping> newUserMappings, SoapServiceClient spiraSoapService)
        {
            //First we need to generate the array containing all the custom properties
            foreach (RemoteCustomProperty customProperty in customProperties)
            {
                // Only properties with a mapping entry are considered. The YouTrack field name is
                // the mapping's ExternalKey, looked up in issueData, which also holds the fixed
                // keys such as "summary".
                if (customPropertyMappingList.ContainsKey(customProperty.CustomPropertyId.Value))
                {
                    RemoteDataMapping mapping = customPropertyMappingList[customProperty.CustomPropertyId.Value];
                    // A stored null mapping means the property has no YouTrack field, so it is
                    // skipped.
                    if (mapping != null)
                    {
                        LogTraceEvent(eventLog, "Found custom property mapping for YouTrack field " + mapping.ExternalKey + "\n", EventLogEntryType.Information);
                        string fieldName = mapping.ExternalKey;
                        // List values are translated through the value mappings. A missing or
                        // empty YouTrack value clears the property.
                        if (customProperty.CustomPropertyTypeId == (int)Constants.CustomPropertyType.List)
                        {
                            LogTraceEvent(eventLog, "YouTrack field " + mapping.ExternalKey + " is mapped to a LIST property\n", EventLogEntryType.Information);
                            //Need to map from their equivalent 'keys'
                            if (externalSystemCustomFieldValues.ContainsKey(fieldName))
                            {
                                //Handle a NULL value
                                if (externalSystemCustomFieldValues[fieldName] == null || (externalSystemCustomFieldValues[fieldName] != null && externalSystemCustomFieldValues[fieldName].Length < 1))
                                {
                                    //Set to null
                                    InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (int?)null);
                                }
                                else
                                {
                                    //Need to convert value
                                    string externalKeyValue = externalSystemCustomFieldValues[fieldName].ToString();

                                    // Every List property with an id was given a value-mapping
                                    // entry in Execute, so this indexer finds one.
                                    RemoteDataMapping[] customPropertyValueMappings = customPropertyValueMappingList[customProperty.CustomPropertyId.Value];
                                    RemoteDataMapping valueMapping = InternalFunctions.FindMappingByExternalKey(projectId, externalKeyValue, customPropertyValueMappings, false);
                                    // An unmapped value is logged as ER33 and the property keeps
                                    // its old value.
                                    if (valueMapping != null)
                                    {
                                        InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, valueMapping.InternalId);
                                    }
                                    else
                                    {
                                        LogErrorEvent("ER33 Unable to locate custom property value mapping for '" + externalKeyValue + "' for " + productName + " custom property " + customProperty.CustomPropertyFieldName + " in project ID " + projectId, EventLogEntryType.Error);
                                    }
                                }
                            }
                            else
                            {
                                // The field is not in the issue data, so the property is left
                                // unchanged.
                                LogErrorEvent("ER34 " + String.Format("YouTrack bug doesn't have a custom field definition for '{0}' Please double check the external key for '{1}' in Spira project ID {2}\n", fieldName, customProperty.CustomPropertyFieldName, projectId), EventLogEntryType.Warning);
                            }
                        }
                        else if (customProperty.CustomPropertyTypeId == (int)Constants.CustomPropertyType.User)
                        {
                            LogTraceEvent(eventLog, "YouTrack field " + mapping.ExternalKey + " is mapped to a USER property\n", EventLogEntryType.Information);

                            //Need to map from their equivalent 'keys'
                            if (externalSystemCustomFieldValues.ContainsKey(fieldName))
                            {
                                //Handle a NULL value
                                if (externalSystemCustomFieldValues[fieldName] == null)
                                {
                                    //Set to null
                                    InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (int?)null);
                                }
                                else
                                {
                                    object userValue = externalSystemCustomFieldValues[fieldName];
                                    if (userValue is string)
                                    {
                                        InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (int?)null);
                                    }
                                    else
                                    {
                                        var userField = (JObject)userValue;
                                        Dictionary<string, object> userReference = userField.ToObject<Dictionary<string, object>>();

                                        ServiceNowUser user = null;
                                        string fullName = user.firstName + " " + user.lastName;
                                        RemoteDataMapping userMapping = FindUserMappingByExternalKey(fullName, userMappings, newUserMappings, projectId, spiraSoapService);
                                        if (userMapping != null)
                                        {
                                            InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, userMapping.InternalId);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                LogErrorEvent("ER35 " + String.Format("YouTrack bug doesn't have a custom field definition for '{0}' Please double check the external key for '{1}' in Spira project ID {2}\n", fieldName, customProperty.CustomPropertyFieldName, projectId), EventLogEntryType.Warning);
                            }
                        }
                        else if (customProperty.CustomPropertyTypeId == (int)Constants.CustomPropertyType.MultiList)
                        {
                            // Multi-list values are split on commas and each part has leading
                            // spaces trimmed. "A, B" becomes "A" and "B", which matches the ", "
                            // that ProcessCustomProperties joins with.
                            LogTraceEvent(eventLog, "YouTrack field " + mapping.ExternalKey + " is mapped to a MULTILIST property\n", EventLogEntryType.Information);
                            //Need to map from their equivalent 'keys'
                            if (externalSystemCustomFieldValues.ContainsKey(fieldName))
                            {
                                //Handle a NULL value
                                if (externalSystemCustomFieldValues[fieldName] == null || (externalSystemCustomFieldValues[fieldName] != null && externalSystemCustomFieldValues[fieldName].Length < 1))
                                {
                                    //Set to null
                                    InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (List<int>)null);
                                }
                                else
                                {
                                    //Need to convert value
                                    string[] externalKeys = externalSystemCustomFieldValues[fieldName].Split(',');
                                    RemoteDataMapping[] customPropertyValueMappings = customPropertyValueMappingList[customProperty.CustomPropertyId.Value];
                                    List<int> internalIds = new List<int>();
                                    foreach (string externalKeyValue in externalKeys)
                                    {
                                        // Unmapped parts are skipped with ER36 and the mapped ones
                                        // are still set.
                                        RemoteDataMapping valueMapping = InternalFunctions.FindMappingByExternalKey(projectId, externalKeyValue.TrimStart(), customPropertyValueMappings, false);
                                        if (valueMapping != null)
                                        {
                                            internalIds.Add(valueMapping.InternalId);
                                        }
                                        else
                                        {
                                            LogErrorEvent("ER36 Unable to locate custom property value mapping for '" + externalKeyValue.TrimStart() + "' for " + productName + " custom property " + customProperty.CustomPropertyFieldName + " in project ID " + projectId, EventLogEntryType.Error);
                                        }
                                    }
                                    // Sets whatever mapped ids were found, which may be an empty
                                    // list.
                                    InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, internalIds);
                                }
                            }
                            else
                            {
                                LogErrorEvent("ER37 " + String.Format("YouTrack bug doesn't have a custom field definition for '{0}' Please double check the external key for '{1}' in Spira project ID {2}\n", fieldName, customProperty.CustomPropertyFieldName, projectId), EventLogEntryType.Warning);
                            }
                        }
                        else
                        {
                            // Scalar types convert the raw YouTrack string according to the Spira
                            // property type.
                            LogTraceEvent(eventLog, "YouTrack field " + mapping.ExternalKey + " is mapped to a VALUE property\n", EventLogEntryType.Information);
                            //Can map to the actual value
                            if (externalSystemCustomFieldValues.ContainsKey(fieldName))
                            {
                                switch ((Constants.CustomPropertyType)customProperty.CustomPropertyTypeId)
                                {
                                    case Constants.CustomPropertyType.Boolean:
                                        // bool.TryParse accepts "true" or "True". Any other text
                                        // clears the property.
                                        bool value;
                                        //Handle a NULL value
                                        if (externalSystemCustomFieldValues[fieldName] == null || !Boolean.TryParse(externalSystemCustomFieldValues[fieldName], out value))
                                        {
                                            //Set to null
                                            InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (bool?)null);
                                        }
                                        else
                                        {
                                            InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, value);
                                            LogTraceEvent(eventLog, "Setting YouTrack field " + mapping.ExternalKey + " value '" + externalSystemCustomFieldValues[fieldName] + "' on artifact\n", EventLogEntryType.Information);
                                        }
                                        break;
                                    case Constants.CustomPropertyType.Date:
                                        //Handle a NULL value
                                        if (externalSystemCustomFieldValues[fieldName] == null)
                                        {
                                            //Set to null
                                            InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (DateTime?)null);
                                        }
                                        else
                                        {
                                            // Treated as epoch milliseconds, so "86400000" is one
                                            // day after the epoch. Non-numeric text throws, and
                                            // the caller logs ER67.
                                            var unixTimeStampToDateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)Convert.ToDouble(externalSystemCustomFieldValues[fieldName].ToString())).DateTime;
                                            InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, unixTimeStampToDateTime);
                                            LogTraceEvent(eventLog, "Setting YouTrack field " + mapping.ExternalKey + " value '" + unixTimeStampToDateTime.ToString() + "' on artifact\n", EventLogEntryType.Information);
                                        }
                                        break;
                                    case Constants.CustomPropertyType.Decimal:
                                        {
                                            decimal decimalValue;
                                            //Handle a NULL value
                                            if (externalSystemCustomFieldValues[fieldName] == null || !Decimal.TryParse(externalSystemCustomFieldValues[fieldName], out decimalValue))
                                            {
                                                //Set to null
                                                InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (decimal?)null);
                                            }
                                            else
                                            {
                                                InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, decimalValue);
                                                LogTraceEvent(eventLog, "Setting YouTrack field " + mapping.ExternalKey + " value '" + externalSystemCustomFieldValues[fieldName] + "' on artifact\n", EventLogEntryType.Information);
                                            }
                                        }
                                        break;
                                    case Constants.CustomPropertyType.Integer:
                                        {
                                            int integerValue;
                                            //Handle a NULL value
                                            if (externalSystemCustomFieldValues[fieldName] == null || !Int32.TryParse(externalSystemCustomFieldValues[fieldName], out integerValue))
                                            {
                                                //Set to null
                                                InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (int?)null);
                                            }
                                            else
                                            {
                                                InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, integerValue);
                                                LogTraceEvent(eventLog, "Setting YouTrack field " + mapping.ExternalKey + " value '" + externalSystemCustomFieldValues[fieldName] + "' on artifact\n", EventLogEntryType.Information);
                                            }
                                        }
                                        break;
                                    case Constants.CustomPropertyType.Text:
                                    // Text and any unlisted type take the raw string.
                                    default:
                                        //Handle a NULL value
                                        if (externalSystemCustomFieldValues[fieldName] == null)
                                        {
                                            //Set to null
                                            InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, (string)null);
                                        }
                                        else
                                        {
                                            InternalFunctions.SetCustomPropertyValue(remoteArtifact, customProperty.PropertyNumber, externalSystemCustomFieldValues[fieldName].ToString());
                                            LogTraceEvent(eventLog, "Setting YouTrack field " + mapping.ExternalKey + " value '" + externalSystemCustomFieldValues[fieldName].ToString() + "' on artifact\n", EventLogEntryType.Information);
                                        }
                                        break;

                                }
                            }
                            else
                            {
                                // The mapped YouTrack field is missing from the issue, so only a
                                // warning is logged.
                                LogErrorEvent("ER38 " + String.Format("YouTrack bug doesn't have a custom field definition for '{0}' Please double check the external key for '{1}' in Spira project ID {2}\n", fieldName, customProperty.CustomPropertyFieldName, projectId), EventLogEntryType.Warning);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes all the custom properties in a SpiraTest artifact and puts the mapped values
        /// in the appropriate place in the supplied customFieldValues dictionary
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="projectId"></param>
        /// <param name="remoteArtifact"></param>
        /// <param name="externalSystemCustomFieldValues"></param>
        /// <param name="customPropertyMappingList"></param>
        /// <param name="customPropertyValueMappingList"></param>
        /// <param name="userMappings"></param>
        /// <param name="newUserMappings"></param>
        /// <param name="spiraSoapService"></param>
        private void ProcessCustomProperties(string productName, int projectId, RemoteArtifact remoteArtifact,
            Dictionary<string, object> externalSystemCustomFieldValues, Dictionary<int, RemoteDataMapping> customPropertyMappingList, Dictionary<int,
            RemoteDataMapping[]> customPropertyValueMappingList, RemoteDataMapping[] userMappings, List<RemoteDataMapping> newUserMappings,
            SoapServiceClient spiraSoapService)
        {
            //We need to loop through all the custom properties in the artifact
            foreach (RemoteArtifactCustomProperty customProperty in remoteArtifact.CustomProperties)
            {
                // Builds YouTrack field name to value from a Spira artifact's custom properties.
                // Properties with no definition or id are skipped, and only those with a non-empty
                // external key contribute.
                RemoteCustomProperty customPropertyDefinition = customProperty.Definition;
                if (customPropertyDefinition != null && customPropertyDefinition.CustomPropertyId != null)
                {
                    //Lists require special handling
                    if (customPropertyDefinition.CustomPropertyTypeId == (int)Constants.CustomPropertyType.List)
                    {
                        LogTraceEvent(eventLog, "Checking list custom property: " + customPropertyDefinition.Name + "\n", EventLogEntryType.Information);
                        // An unset list value sends nothing for this field.
                        if (customProperty.IntegerValue != null)
                        {
                            if (customPropertyMappingList != null)
                            {
                                if (customPropertyMappingList.ContainsKey(customPropertyDefinition.CustomPropertyId.Value))
                                {
                                    LogTraceEvent(eventLog, "Got value for list custom property: " + customPropertyDefinition.Name + " (" + customProperty.IntegerValue.Value.ToString() + ")\n", EventLogEntryType.Information);
                                    RemoteDataMapping mapping = customPropertyMappingList[customPropertyDefinition.CustomPropertyId.Value];
                                    if (mapping != null)
                                    {
                                        string externalKey = mapping.ExternalKey;
                                        if (!String.IsNullOrEmpty(externalKey))
                                        {
                                            if (customPropertyValueMappingList.ContainsKey(customPropertyDefinition.CustomPropertyId.Value))
                                            {
                                                RemoteDataMapping[] customPropertyValueMappings = customPropertyValueMappingList[customPropertyDefinition.CustomPropertyId.Value];
                                                if (customPropertyValueMappings != null)
                                                {
                                                    // Maps the chosen Spira value id to its YouTrack
                                                    // value through the value mappings.
                                                    RemoteDataMapping valueMapping = InternalFunctions.FindMappingByInternalId(projectId, customProperty.IntegerValue.Value, customPropertyValueMappings);
                                                    if (valueMapping != null)
                                                    {
                                                        string externalValueKey = valueMapping.ExternalKey;
                                                        if (!String.IsNullOrEmpty(externalValueKey))
                                                        {
                                                            LogTraceEvent(eventLog, "The custom property corresponds to the YouTrack '" + externalKey + "' field", EventLogEntryType.Information);
                                                            // Written by key, so two properties mapped to the
                                                            // same YouTrack field leave the last one's value.
                                                            externalSystemCustomFieldValues[externalKey] = externalValueKey;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else if (customPropertyDefinition.CustomPropertyTypeId == (int)Constants.CustomPropertyType.MultiList)
                    {
                        LogTraceEvent(eventLog, "Checking multi-list custom property: " + customPropertyDefinition.Name + "\n", EventLogEntryType.Information);

                        //We have one or more integer values, need to join all the mapped external values into a string
                        if (customProperty.IntegerListValue != null && customProperty.IntegerListValue.Length > 0)
                        {
                            if (customPropertyMappingList != null)
                            {
                                if (customPropertyMappingList.ContainsKey(customPropertyDefinition.CustomPropertyId.Value))
                                {
                                    LogTraceEvent(eventLog, "Got values for multi-list custom property: " + customPropertyDefinition.Name + " (Count=" + customProperty.IntegerListValue.Length + ")\n", EventLogEntryType.Information);

                                    //We need to first get the external name of this field
                                    RemoteDataMapping mapping = customPropertyMappingList[customPropertyDefinition.CustomPropertyId.Value];
                                    if (mapping != null && !String.IsNullOrEmpty(mapping.ExternalKey))
                                    {
                                        //Since we might get more than one value we need to place them in a list and then join together with commas
                                        List<string> externalValues = new List<string>();

                                        string externalKey = mapping.ExternalKey;
                                        LogTraceEvent(eventLog, "Got external key for multi-list custom property: " + customPropertyDefinition.Name + " = " + externalKey + "\n", EventLogEntryType.Information);
                                        foreach (int customPropertyValue in customProperty.IntegerListValue)
                                        {
                                            if (customPropertyValueMappingList.ContainsKey(customPropertyDefinition.CustomPropertyId.Value))
                                            {
                                                RemoteDataMapping[] customPropertyValueMappings = customPropertyValueMappingList[customPropertyDefinition.CustomPropertyId.Value];
                                                if (customPropertyValueMappings != null)
                                                {
                                                    // Unmapped ids are dropped silently.
                                                    RemoteDataMapping valueMapping = InternalFunctions.FindMappingByInternalId(projectId, customPropertyValue, customPropertyValueMappings);
                                                    if (valueMapping != null)
                                                    {
                                                        LogTraceEvent(eventLog, "Added multi-list custom property field value: " + customPropertyDefinition.Name + " (Value=" + valueMapping.ExternalKey + ")\n", EventLogEntryType.Information);
                                                        externalValues.Add(valueMapping.ExternalKey);
                                                    }
                                                }
                                            }
                                        }
                                        LogTraceEvent(eventLog, "Got mapped values for multi-list custom property: " + customPropertyDefinition.Name + " (Count=" + externalValues.Count + ")\n", EventLogEntryType.Information);

                                        //Add a comma-speparated list of values
                                        if (externalValues.Count > 0)
                                        {
                                            // Joins with ", ", so "A", "B", "C" becomes "A, B, C",
                                            // the form the pull side splits back apart.
                                            string externalValue = "";
                                            for (int i = 0; i < externalValues.Count; i++)
                                            {
                                                externalValue += externalValues[i];
                                                if (i < externalValues.Count - 1)
                                                {
                                                    //Add a comma
                                                    externalValue += ", ";
                                                }
                                            }
                                            // Set only when at least one value mapped.
                                            externalSystemCustomFieldValues[externalKey] = externalValue;
                                        }

                                    }
                                }
                            }
                        }

                    }
                    else if (customPropertyDefinition.CustomPropertyTypeId == (int)Constants.CustomPropertyType.User)
                    {
                        LogTraceEvent(eventLog, "Checking user custom property: " + customPropertyDefinition.Name + "\n", EventLogEntryType.Information);
                        if (customProperty.IntegerValue != null)
                        {
                            RemoteDataMapping mapping = customPropertyMappingList[customPropertyDefinition.CustomPropertyId.Value];
                            if (mapping != null && !String.IsNullOrEmpty(mapping.ExternalKey))
                            {
                                string externalKey = mapping.ExternalKey;
                                LogTraceEvent(eventLog, "Got external key for user custom property: " + customPropertyDefinition.Name + " = " + externalKey + "\n", EventLogEntryType.Information);
                                LogTraceEvent(eventLog, "Got value for user custom property: " + customPropertyDefinition.Name + " (" + customProperty.IntegerValue.Value.ToString() + ")\n", EventLogEntryType.Information);

                                //Retrieve the user and find the appropriate mapping
                                RemoteUser spiraUser = spiraSoapService.User_RetrieveById(customProperty.IntegerValue.Value);
                                string externalCustomUser = "";
                                RemoteDataMapping spiraUserMapping = null;
                                if (spiraUserMapping != null)
                                {
                                    externalCustomUser = spiraUserMapping.ExternalKey;

                                    LogTraceEvent(eventLog, "Adding user custom property field value: " + customPropertyDefinition.Name + " (Value=" + externalCustomUser + ")\n", EventLogEntryType.Information);


                                    //The custom property value corresponds to one of the 
                                    //'standard' YouTrack fields, so need to map it
                                    LogTraceEvent(eventLog, "The custom property corresponds to the YouTrack '" + externalKey + "' field", EventLogEntryType.Information);
                                    externalSystemCustomFieldValues[externalKey] = externalCustomUser;
                                }

                            }
                        }
                    }
                    else
                    {
                        // Scalar types are text, boolean, date, decimal and integer. Any non-empty
                        // one is converted with GetCustomPropertyValue.
                        LogTraceEvent(eventLog, "Checking non-list custom property: " + customPropertyDefinition.Name + "\n", EventLogEntryType.Information);
                        //The value may be one of many types, also for YouTrack
                        //it is possible for it to be a standard field, so need to check
                        if (!String.IsNullOrEmpty(customProperty.StringValue)
                            || customProperty.BooleanValue != null
                            || customProperty.DateTimeValue != null
                            || customProperty.DecimalValue != null
                            || customProperty.IntegerValue != null)
                        {
                            LogTraceEvent(eventLog, "Got value for non-list custom property: " + customPropertyDefinition.Name + "\n", EventLogEntryType.Information);

                            //Need to see if it has a mapping
                            if (customPropertyMappingList != null)
                            {
                                if (customPropertyMappingList.ContainsKey(customPropertyDefinition.CustomPropertyId.Value))
                                {
                                    RemoteDataMapping mapping = customPropertyMappingList[customPropertyDefinition.CustomPropertyId.Value];
                                    if (mapping != null)
                                    {
                                        string externalKey = mapping.ExternalKey;
                                        if (!String.IsNullOrEmpty(externalKey))
                                        {
                                            LogTraceEvent(eventLog, "The custom property corresponds to the YouTrack '" + externalKey + "' field", EventLogEntryType.Information);
                                            //The custom property value corresponds to one of the 
                                            //'standard' YouTrack fields, so need to map it
                                            string customValue = InternalFunctions.GetCustomPropertyValue(customProperty);
                                            // The string form is sent under the YouTrack field
                                            // name.
                                            externalSystemCustomFieldValues[externalKey] = customValue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the user mapping for a Spira user, automatically mapping users by name if enabled
        /// </summary>
        /// <returns></returns>
        protected RemoteDataMapping FindUserMappingByInternalId(string connectionString, string accessToken, int internalId, string internalName, RemoteDataMapping[] dataMappings, List<RemoteDataMapping> newDataMappings, int projectId, SoapServiceClient client)
        {
            // When automatic mapping is on, the YouTrack user list is fetched on every call and
            // internalName is looked up in it. A hit creates a mapping, added to newDataMappings,
            // whose ExternalKey is the value found.
            if (this.autoMapUsers)
            {
                Dictionary<string, object> localUserIds = InternalFunctions.GetUserIds(accessToken, connectionString);
                if (localUserIds.ContainsKey(internalName))
                {
                    RemoteDataMapping mapping = new RemoteDataMapping();
                    mapping.ProjectId = projectId;
                    mapping.InternalId = internalId;
                    mapping.ExternalKey = localUserIds[internalName].ToString();
                    newDataMappings.Add(mapping);
                    return mapping;
                }
                else
                {
                    // Automatic mapping is on but no name matched.
                    return null;
                }
            }
            else
            {
                //Find the corresponding user mapping
                return InternalFunctions.FindMappingByInternalId(internalId, dataMappings);
            }
        }

        /// <summary>
        /// Finds the user mapping for an external user, automatically mapping users by name if enabled
        /// </summary>
        /// <returns></returns>
        protected RemoteDataMapping FindUserMappingByExternalKey(string externalKey, RemoteDataMapping[] dataMappings, List<RemoteDataMapping> newDataMappings, int projectId, SoapServiceClient client)
        {
            // When automatic mapping is on, the search order is stored mappings, then mappings
            // made earlier in this run, then Spira project members matched by "First Last"
            // ignoring case. A member with first name "A" and last name "B" matches "a b".
            if (this.autoMapUsers)
            {
                //First try an find an existing mapping
                RemoteDataMapping mapping = InternalFunctions.FindMappingByExternalKey(externalKey, dataMappings);
                if (mapping == null)
                {
                    mapping = InternalFunctions.FindMappingByExternalKey(externalKey, newDataMappings.ToArray());
                }
                else
                {
                    // An existing stored mapping is returned without any network call.
                    return mapping;
                }

                if (mapping == null)
                {
                    //Need to retrieve the project membership first
                    RemoteProjectUser[] projectUsers = client.Project_RetrieveUserMembership();

                    //See if we can match an existing project member, matching on the name
                    foreach (RemoteProjectUser projectUser in projectUsers)
                    {
                        string localName = projectUser.FirstName + " " + projectUser.LastName;
                        if (localName.Equals(externalKey, StringComparison.CurrentCultureIgnoreCase))
                        {
                            //Create a new mapping and return it
                            RemoteDataMapping newMapping = new RemoteDataMapping
                            {
                                ProjectId = projectId,
                                InternalId = projectUser.UserId.Value,
                                ExternalKey = externalKey
                            };
                            // Added to the caller's list so later lookups reuse it. Execute saves
                            // it through DataMapping_AddUserMappings.
                            newDataMappings.Add(newMapping);
                            return newMapping;
                        }
                    }
                }
                else
                {
                    return mapping;
                }
            }
            else
            {
                //Find the corresponding user mapping
                return InternalFunctions.FindMappingByExternalKey(externalKey, dataMappings);
            }

            // Reached only when automatic mapping finds no matching project member.
            return null;
        }

        /// <summary>
        /// Logs advanced trace messages to the Event Log
        /// </summary>
        /// <remarks>Only writes the event log entry if traceLogging is enabled via setup</remarks>
        protected void LogTraceEvent(EventLog eventLog, string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            // Does nothing unless trace logging is on.
            if (traceLogging && eventLog != null)
            {
                if (message.Length > MAX_MESSAGE_SIZE)
                {
                    //Split the message into chunks and then send as chunks
                    for (int i = 0; i < message.Length; i += MAX_MESSAGE_SIZE)
                    {
                        try
                        {
                            // For the final partial chunk Substring throws, and the catch writes
                            // the remainder. A 70000-character message gives 31000, 31000 and then
                            // 8000 characters. A 62000-character message gives exactly two full
                            // chunks without an exception.
                            string messagePart = message.Substring(i, MAX_MESSAGE_SIZE);
                            this.eventLog.WriteEntry(messagePart, type);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            string messagePart = message.Substring(i);
                            this.eventLog.WriteEntry(messagePart, type);
                        }
                    }
                }
                else
                {
                    // Short messages go out as one entry.
                    this.eventLog.WriteEntry(message, type);
                }
            }
        }

        /// <summary>
        /// Logs error messages
        /// </summary>
        public void LogErrorEvent(string message, EventLogEntryType type = EventLogEntryType.Error)
        {
            // Writes whenever an event log exists, whatever traceLogging says.
            if (eventLog != null)
            {
                if (message.Length > MAX_MESSAGE_SIZE)
                {
                    //Split the message into chunks and then send as chunks
                    for (int i = 0; i < message.Length; i += MAX_MESSAGE_SIZE)
                    {
                        try
                        {
                            // Same chunking as LogTraceEvent: full pieces of 31000 characters, and
                            // the remainder from the catch.
                            string messagePart = message.Substring(i, MAX_MESSAGE_SIZE);
                            eventLog.WriteEntry(messagePart, type);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            string messagePart = message.Substring(i);
                            eventLog.WriteEntry(messagePart, type);
                        }
                    }
                }
                else
                {
                    // One entry when the message fits.
                    eventLog.WriteEntry(message, type);
                }
            }
        }

        #region Destructor Code
        /// <summary>
        /// Ensures that any clean up required gets done
        /// </summary>
        public void Dispose()
        {
            // SuppressFinalize stops the finalizer from running Dispose(false) again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ensures that any clean up required gets done
        /// </summary>
        ~DataSync()
        {
            // Finalizer path. It leaves eventLog as it is and only marks the instance disposed.
            Dispose(false);
        }

        /// <summary>
        /// Ensures that any clean up required gets done
        /// </summary>
        /// <param name="disposing">Have we been called by the Dispose method or the destructor</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the first call clears state. Repeated calls just set the flag again.
            if (!disposed)
            {
                if (disposing)
                {
                    //Clean up
                    this.eventLog = null;
                }
            }
            // Set on both paths, so Setup and Execute throw ObjectDisposedException from now on.
            disposed = true;
        }
        #endregion
    }
}
