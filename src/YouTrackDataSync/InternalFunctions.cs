/*
 * Talks to the YouTrack REST API through one request helper, which adds the permanent token as a
 * bearer header and parses each JSON answer. List endpoints are read in pages of PAGE_SIZE until a
 * page comes back empty. The lookup methods turn those lists into dictionaries: full names to
 * ringIds, a project's short name or name to a field of that project, and custom field names to
 * their kinds. The name-to-kind dictionary from GetExternalFields has the shape IssueBody needs:
 * IssueBody sends only the values whose field the project has, and shapes each value by that
 * field's kind. The remaining methods work on Spira data alone: first-match searches over mapping
 * arrays, and typed reads and writes of artifact custom properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using YouTrackDataSync.SpiraSoapService;

namespace YouTrackDataSync
{
    /// <summary>
    /// Calls to the YouTrack REST API and the mapping helpers used by DataSync
    /// </summary>
    public static class InternalFunctions
    {
        /// <summary>
        /// With 100 items per page, 250 items take four requests, at skip 0, 100, 200 and 300. The
        /// last request returns an empty page, which ends the loop.
        /// </summary>
        private const int PAGE_SIZE = 100;

        /// <summary>
        /// Sends a GET to the YouTrack REST API and returns the parsed JSON answer
        /// </summary>
        public static JToken httpGET(string url, string token)
        {
            return Send("GET", url, token, null);
        }

        /// <summary>
        /// Sends a JSON body to the YouTrack REST API and returns the parsed JSON answer
        /// </summary>
        public static JToken httpPOST(string url, string token, string body)
        {
            return Send("POST", url, token, body);
        }

        /// <summary>
        /// GetResponse throws WebException for an error status, so HTTP failures reach the caller
        /// as exceptions. An empty or whitespace-only answer comes back as null, not as a parse
        /// error.
        /// </summary>
        private static JToken Send(string method, string url, string token, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            //Setup takes the 'perm:' off the permanent token
            request.Headers[HttpRequestHeader.Authorization] = "Bearer perm:" + token;
            // GET passes null, so only POSTs send a body and a JSON content type.
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                // ContentLength is the UTF-8 byte count, not the character count. For example, "é"
                // is one character but two bytes.
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            }
        }

        /// <summary>
        /// Gets every item of a YouTrack list, page by page until a page comes back empty
        /// </summary>
        private static List<JToken> GetAllPages(string url, string token)
        {
            List<JToken> items = new List<JToken>();
            // The callers' paths already carry a fields query, so in practice the paging
            // parameters are joined with "&".
            string separator = url.Contains("?") ? "&" : "?";
            for (int skip = 0; ; skip += PAGE_SIZE)
            {
                JArray page = (JArray)httpGET(url + separator + "$skip=" + skip + "&$top=" + PAGE_SIZE, token);
                // A null answer (an empty body) ends paging the same way an empty array does.
                if (page == null || page.Count == 0)
                {
                    return items;
                }
                items.AddRange(page);
            }
        }

        private static string ApiUrl(string baseUrl, string path)
        {
            return baseUrl.TrimEnd('/') + "/api/" + path;
        }

        /// <summary>
        /// Returns the YouTrack users: full name (any case) -> ringId
        /// </summary>
        public static Dictionary<string, object> GetUserIds(string token, string baseUrl)
        {
            // The comparer makes lookups ignore case, so GetUserEquivalent still matches a Spira
            // name that differs from the YouTrack name only in case.
            Dictionary<string, object> userIds = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            foreach (JToken user in GetAllPages(ApiUrl(baseUrl, "users?fields=ringId,fullName"), token))
            {
                string fullName = (string)user["fullName"];
                // Users without a full name are skipped. When a name repeats, the first user
                // listed keeps the entry, and its value is the ringId string stored as object.
                if (!string.IsNullOrEmpty(fullName) && !userIds.ContainsKey(fullName))
                {
                    userIds.Add(fullName, (string)user["ringId"]);
                }
            }
            return userIds;
        }

        /// <summary>
        /// Returns ringId -> Spira user id for each Spira project member whose name is a YouTrack user's
        /// </summary>
        public static Dictionary<string, string> GetUserEquivalent(RemoteProjectUser[] projectUsers, Dictionary<string, object> userIds)
        {
            Dictionary<string, string> equivalents = new Dictionary<string, string>();
            foreach (RemoteProjectUser projectUser in projectUsers)
            {
                // The name is joined with a single space, so it matches only a YouTrack full name
                // written as first name, space, last name.
                string fullName = projectUser.FirstName + " " + projectUser.LastName;
                // Members without a Spira user id are left out.
                if (projectUser.UserId.HasValue && userIds.ContainsKey(fullName))
                {
                    // The indexer overwrites, so when two members resolve to the same ringId, the
                    // later one in the array wins.
                    equivalents[userIds[fullName].ToString()] = projectUser.UserId.Value.ToString();
                }
            }
            return equivalents;
        }

        /// <summary>
        /// Finds the YouTrack project whose short name or name is the given key and returns one of its fields ("id" or "name")
        /// </summary>
        public static string GetExternalProject(string baseUrl, string token, string key, string field)
        {
            foreach (JToken project in GetAllPages(ApiUrl(baseUrl, "admin/projects?fields=id,name,shortName"), token))
            {
                // Projects are scanned in page order, and the first one whose short name or name
                // equals the key is returned. The comparison is case-sensitive.
                if ((string)project["shortName"] == key || (string)project["name"] == key)
                {
                    // Only id, name and shortName are requested, so any other field name gives
                    // null.
                    return (string)project[field];
                }
            }
            // Null when no project matches.
            return null;
        }

        /// <summary>
        /// Returns the project's custom fields: name -> the kind ($type) of the field
        /// </summary>
        public static Dictionary<string, object> GetExternalFields(string baseUrl, string token, string projectId)
        {
            Dictionary<string, object> fields = new Dictionary<string, object>();
            foreach (JToken field in GetAllPages(ApiUrl(baseUrl, "admin/projects/" + projectId + "/customFields?fields=$type,field(name)"), token))
            {
                // Keys are field names, and values are the $type strings that CustomFieldValue
                // tests by prefix. A repeated name keeps the last kind.
                fields[(string)field["field"]["name"]] = (string)field["$type"];
            }
            return fields;
        }

        /// <summary>
        /// Returns the project's issues updated since the start date, each as a dictionary whose first key is the issue id
        /// </summary>
        public static List<Dictionary<string, object>> GetTableArtifacts(string baseUrl, string token, DataSync dataSync, DateTime startDate, string projectName, string taskTypes)
        {
            // Asks for issues in the named project updated from startDate onward. The date is
            // written without a time zone, exactly as startDate holds it.
            string query = "project: {" + projectName + "} updated: " + startDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + " .. *";
            List<Dictionary<string, object>> artifacts = new List<Dictionary<string, object>>();
            // The query holds spaces, braces and colons, so it is escaped before it goes into the
            // URL.
            foreach (JToken issue in GetAllPages(ApiUrl(baseUrl, "issues?fields=id,updated&query=" + Uri.EscapeDataString(query)), token))
            {
                // Each dictionary has exactly one entry: the key is the issue id, and the value is
                // the issue JSON, holding id and updated.
                artifacts.Add(new Dictionary<string, object> { { (string)issue["id"], issue } });
            }
            return artifacts;
        }

        /// <summary>
        /// Creates a YouTrack issue in the project and returns it as a dictionary holding its "id"
        /// </summary>
        public static Dictionary<string, object> CreateTableArtifact(DataSync dataSync, string externalUrl, string internalId, string baseUrl, string token,
            Dictionary<string, object> externalFields, string projectId, string type, string summary, string priority, string severity, string description, string state,
            string reporter, string assignee, Dictionary<string, object> customValues)
        {
            JObject issue = IssueBody(externalFields, type, summary, priority, severity, description, state, assignee, customValues);
            // Only creation names the project. An update addresses an existing issue through the
            // id in its URL.
            issue["project"] = new JObject { ["id"] = projectId };
            JObject created = (JObject)httpPOST(ApiUrl(baseUrl, "issues?fields=id"), token, issue.ToString());
            // The dictionary holds the members YouTrack returned for fields=id.
            return created.ToObject<Dictionary<string, object>>();
        }

        /// <summary>
        /// Updates the YouTrack issue with the given values
        /// </summary>
        public static void UpdateTableArtifact(string issueId, DataSync dataSync, string externalUrl, string internalId, string baseUrl, string token,
            Dictionary<string, object> externalFields, string projectId, string type, string summary, string priority, string severity, string description, string state,
            string reporter, string assignee, Dictionary<string, object> customValues)
        {
            JObject issue = IssueBody(externalFields, type, summary, priority, severity, description, state, assignee, customValues);
            // The update goes as a POST to the issue's own URL, and the answer is not used.
            httpPOST(ApiUrl(baseUrl, "issues/" + issueId + "?fields=id"), token, issue.ToString());
        }

        private static JObject IssueBody(Dictionary<string, object> externalFields, string type, string summary, string priority, string severity, string description, string state,
            string assignee, Dictionary<string, object> customValues)
        {
            // Copying leaves the caller's customValues untouched by the standard fields added
            // next.
            Dictionary<string, object> values = new Dictionary<string, object>(customValues);
            // These writes replace any custom value of the same name, so the standard arguments
            // win over customValues.
            values["Type"] = type;
            values["Priority"] = priority;
            values["Severity"] = severity;
            values["State"] = state;
            values["Assignee"] = assignee;

            JArray customFields = new JArray();
            foreach (KeyValuePair<string, object> value in values)
            {
                // A value is sent only when the project has a field of that name and the value's
                // text is non-empty. A null or empty argument is therefore left out of the body,
                // not sent as empty.
                if (externalFields.ContainsKey(value.Key) && value.Value != null && value.Value.ToString() != "")
                {
                    customFields.Add(CustomFieldValue(value.Key, (string)externalFields[value.Key], value.Value.ToString()));
                }
            }
            return new JObject
            {
                ["summary"] = summary,
                ["description"] = description,
                ["customFields"] = customFields
            };
        }

        /// <summary>
        /// The value of an issue custom field, in the form its kind of project field takes
        /// </summary>
        private static JObject CustomFieldValue(string name, string kind, string value)
        {
            JObject field = new JObject { ["name"] = name };
            // Kinds are tested by prefix in this order. Any kind that does not start with User,
            // State, Enum or Text falls through to the simple branch.
            if (kind.StartsWith("User"))
            {
                field["$type"] = "SingleUserIssueCustomField";
                // User fields are identified by ringId, so the value must already be a ringId,
                // such as one from GetUserIds.
                field["value"] = new JObject { ["ringId"] = value };
            }
            else if (kind.StartsWith("State"))
            {
                field["$type"] = "StateIssueCustomField";
                // State and enum values are set by name.
                field["value"] = new JObject { ["name"] = value };
            }
            else if (kind.StartsWith("Enum"))
            {
                field["$type"] = "SingleEnumIssueCustomField";
                field["value"] = new JObject { ["name"] = value };
            }
            else if (kind.StartsWith("Text"))
            {
                field["$type"] = "TextIssueCustomField";
                field["value"] = new JObject { ["text"] = value };
            }
            else
            {
                field["$type"] = "SimpleIssueCustomField";
                decimal number;
                // Text that parses as an invariant-culture number is sent as a JSON number, and
                // anything else as a string. "12.5" becomes 12.5, "1,000" becomes 1000, and "abc"
                // stays "abc". The millisecond dates from GetCustomPropertyValue therefore arrive
                // as numbers.
                field["value"] = decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? (JToken)number : value;
            }
            return field;
        }

        /// <summary>
        /// Returns dictionary[name], logging through the plug-in when it is absent
        /// </summary>
        public static object retrieveProperty(DataSync dataSync, Dictionary<string, object> dictionary, string name)
        {
            // A null dictionary is handled the same way as a missing key.
            if (dictionary != null && dictionary.ContainsKey(name))
            {
                return dictionary[name];
            }
            dataSync.LogErrorEvent("Unable to find the property '" + name + "' in the YouTrack answer");
            // A stored null and a missing key both return null, but only the missing key is
            // logged.
            return null;
        }

        /// <summary>
        /// Appends the data-sync token to the YouTrack issue's description unless it is there already
        /// </summary>
        public static void UpdateExternalIncidentDescription(string issueId, string baseUrl, string token)
        {
            JToken issue = httpGET(ApiUrl(baseUrl, "issues/" + issueId + "?fields=description"), token);
            // A missing or null description is treated as empty.
            string description = (string)issue["description"] ?? "";
            // Checking first stops a second run from appending the token twice.
            if (!description.Contains(DataSync.DATA_SYNC_TOKEN))
            {
                // The token is joined with one space, so an empty description becomes a space
                // followed by the token.
                JObject body = new JObject { ["description"] = description + " " + DataSync.DATA_SYNC_TOKEN };
                httpPOST(ApiUrl(baseUrl, "issues/" + issueId + "?fields=description"), token, body.ToString());
            }
        }

        /// <summary>
        /// Returns the text of an HTML fragment: tags removed, entities decoded
        /// </summary>
        public static string HtmlRenderAsPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                // Null and empty input come back unchanged.
                return html;
            }
            // Tags are removed before entities are decoded, so "&lt;b&gt;" ends up as the text
            // "<b>" instead of being stripped, and "<p>a &amp; b</p>" gives "a & b". Nothing
            // replaces a removed tag, so "<p>a</p><p>b</p>" gives "ab".
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }

        /// <summary>
        /// Each FindMapping overload returns the first match in array order, or null when nothing
        /// matches.
        /// </summary>
        public static RemoteDataMapping FindMappingByInternalId(int projectId, int internalId, RemoteDataMapping[] dataMappings)
        {
            return dataMappings.FirstOrDefault(m => m.ProjectId == projectId && m.InternalId == internalId);
        }

        /// <summary>
        /// Matches on the internal id in any project.
        /// </summary>
        public static RemoteDataMapping FindMappingByInternalId(int internalId, RemoteDataMapping[] dataMappings)
        {
            return dataMappings.FirstOrDefault(m => m.InternalId == internalId);
        }

        public static RemoteDataMapping FindMappingByExternalKey(string externalKey, RemoteDataMapping[] dataMappings)
        {
            return dataMappings.FirstOrDefault(m => m.ExternalKey == externalKey);
        }

        /// <summary>
        /// Finds the project's mapping for an external key; several Spira values can share one
        /// external value, and onlyPrimaryEntries keeps the one marked primary
        /// </summary>
        public static RemoteDataMapping FindMappingByExternalKey(int projectId, string externalKey, RemoteDataMapping[] dataMappings, bool onlyPrimaryEntries)
        {
            // With onlyPrimaryEntries false, the Primary flag is ignored and the first match for
            // the project is returned.
            return dataMappings.FirstOrDefault(m => m.ProjectId == projectId && m.ExternalKey == externalKey && (!onlyPrimaryEntries || m.Primary));
        }

        /// <summary>
        /// Each setter fills one typed slot of the property and leaves the other slots as they
        /// were.
        /// </summary>
        public static void SetCustomPropertyValue(RemoteArtifact artifact, int propertyNumber, int? value)
        {
            CustomProperty(artifact, propertyNumber).IntegerValue = value;
        }

        public static void SetCustomPropertyValue(RemoteArtifact artifact, int propertyNumber, List<int> value)
        {
            // The list is copied into a new array, and null clears the value.
            CustomProperty(artifact, propertyNumber).IntegerListValue = value == null ? null : value.ToArray();
        }

        public static void SetCustomPropertyValue(RemoteArtifact artifact, int propertyNumber, bool? value)
        {
            CustomProperty(artifact, propertyNumber).BooleanValue = value;
        }

        public static void SetCustomPropertyValue(RemoteArtifact artifact, int propertyNumber, DateTime? value)
        {
            CustomProperty(artifact, propertyNumber).DateTimeValue = value;
        }

        public static void SetCustomPropertyValue(RemoteArtifact artifact, int propertyNumber, decimal? value)
        {
            CustomProperty(artifact, propertyNumber).DecimalValue = value;
        }

        public static void SetCustomPropertyValue(RemoteArtifact artifact, int propertyNumber, string value)
        {
            CustomProperty(artifact, propertyNumber).StringValue = value;
        }

        /// <summary>
        /// The artifact's custom property of that number, added when the artifact has none
        /// </summary>
        private static RemoteArtifactCustomProperty CustomProperty(RemoteArtifact artifact, int propertyNumber)
        {
            // A null CustomProperties array is treated as empty.
            List<RemoteArtifactCustomProperty> properties = (artifact.CustomProperties ?? new RemoteArtifactCustomProperty[0]).ToList();
            // If several properties share the number, the first one is used.
            RemoteArtifactCustomProperty property = properties.FirstOrDefault(p => p.PropertyNumber == propertyNumber);
            if (property == null)
            {
                property = new RemoteArtifactCustomProperty { PropertyNumber = propertyNumber };
                properties.Add(property);
                // The array is replaced only when a property is added. An existing property is
                // returned by reference, so setting its value changes the artifact without
                // reassigning the array.
                artifact.CustomProperties = properties.ToArray();
            }
            return property;
        }

        /// <summary>
        /// Returns the value of a custom property as text (dates as YouTrack's milliseconds)
        /// </summary>
        public static string GetCustomPropertyValue(RemoteArtifactCustomProperty customProperty)
        {
            // Slots are read in a fixed order: string, then integer, decimal, boolean and date,
            // and the first non-null slot wins. IntegerListValue is not read, so a property
            // holding only a list gives null.
            if (customProperty.StringValue != null)
            {
                return customProperty.StringValue;
            }
            if (customProperty.IntegerValue.HasValue)
            {
                return customProperty.IntegerValue.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (customProperty.DecimalValue.HasValue)
            {
                return customProperty.DecimalValue.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (customProperty.BooleanValue.HasValue)
            {
                return customProperty.BooleanValue.Value ? "true" : "false";
            }
            if (customProperty.DateTimeValue.HasValue)
            {
                // The stored date is marked UTC without conversion, so its clock value is taken as
                // UTC whatever its Kind. One second past the Unix epoch gives "1000".
                return new DateTimeOffset(DateTime.SpecifyKind(customProperty.DateTimeValue.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }
    }
}
