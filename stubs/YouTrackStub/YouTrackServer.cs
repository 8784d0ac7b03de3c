// Stand-in YouTrack server: an HttpListener serving, from memory, the REST routes the plug-in calls.
// Data comes from a seed file and from what the plug-in writes; one line is printed for each write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace YouTrackStub
{
    /// <summary>
    /// Seed and state: Token, TokenUser (the ringId of the token's owner), Users, Projects (with their
    /// customFields) and Issues (with their field values by name, comments and attachments)
    /// </summary>
    public class YouTrackServer : IDisposable
    {
        /// <summary>
        /// Only path segments made of digits, a dash and digits are treated as ids, so an issue
        /// requested by its readable project-and-number id finds no route and gets 404. YouTrack
        /// accepts either the database id or the readable id in an issue path.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private int nextId = 100;

        public JObject Data { get; private set; }
        public string BaseUrl { get; private set; }

        public static YouTrackServer Start(int port, string seedFile)
        {
            YouTrackServer server = new YouTrackServer();
            server.Data = JObject.Parse(File.ReadAllText(seedFile));
            server.BaseUrl = "http://127.0.0.1:" + port + "/";
            server.listener.Prefixes.Add(server.BaseUrl);
            server.listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose()
        {
            listener.Close();
        }

        public JArray Issues { get { return (JArray)Data["Issues"]; } }

        public JObject Issue(string id)
        {
            return Issues.Cast<JObject>().FirstOrDefault(i => (string)i["id"] == id);
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private static void Log(string line)
        {
            Console.WriteLine("[YouTrack] " + line);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status = 200;
                JToken answer;
                try
                {
                    lock (sync)
                    {
                        answer = Handle(context.Request);
                    }
                    if (answer == null)
                    {
                        status = 404;
                        answer = new JObject { ["error"] = "Not Found" };
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    status = 401;
                    answer = new JObject { ["error"] = "Unauthorized" };
                }
                catch (Exception exception)
                {
                    status = 400;
                    answer = new JObject { ["error"] = exception.Message };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Answers one request; null for a route or item that is not there
        /// </summary>
        private JToken Handle(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != "Bearer " + (string)Data["Token"])
            {
                throw new UnauthorizedAccessException();
            }
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            JObject body = null;
            if (request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
            }
            string route = request.HttpMethod + " " + string.Join("/", path.Select(p => Regex.IsMatch(p, @"^\d+-\d+$") ? "{}" : p));
            switch (route)
            {
                case "GET api/users":
                    // The fields query parameter is never read. Every route answers with the fixed
                    // shape built in this class, whereas YouTrack returns only the attributes that
                    // fields names, or just id and $type when it is absent.
                    return Page(Data["Users"], request);
                case "GET api/admin/projects":
                    return Page(new JArray(Data["Projects"].Select(p => new JObject { ["$type"] = "Project", ["id"] = p["id"], ["name"] = p["name"], ["shortName"] = p["shortName"] })), request);
                case "GET api/admin/projects/{}/customFields":
                    JToken project = Project(path[3]);
                    return project == null ? null : Page(project["customFields"], request);
                case "GET api/issues":
                    return Page(new JArray(Query(request.QueryString["query"]).Select(Render)), request);
                case "POST api/issues":
                    return CreateIssue(body);
                case "GET api/issues/{}":
                    return Issue(path[2]) == null ? null : Render(Issue(path[2]));
                case "POST api/issues/{}":
                    return Issue(path[2]) == null ? null : UpdateIssue(Issue(path[2]), body);
                case "GET api/issues/{}/comments":
                    return Issue(path[2]) == null ? null : Page(Issue(path[2])["comments"], request);
                case "POST api/issues/{}/comments":
                    return Issue(path[2]) == null ? null : AddComment(Issue(path[2]), body);
                case "GET api/issues/{}/attachments":
                    return Issue(path[2]) == null ? null : Page(new JArray(Issue(path[2])["attachments"].Select(RenderAttachment)), request);
                case "POST api/issues/{}/attachments":
                    return Issue(path[2]) == null ? null : AddAttachment(Issue(path[2]), body);
                case "POST api/issues/{}/attachments/{}":
                    return Issue(path[2]) == null ? null : UpdateAttachment(Issue(path[2]), path[4], body);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The part of a list that $skip and $top ask for
        /// </summary>
        private static JArray Page(JToken items, HttpListenerRequest request)
        {
            int skip = int.Parse(request.QueryString["$skip"] ?? "0");
            int top = int.Parse(request.QueryString["$top"] ?? int.MaxValue.ToString());
            return new JArray(items.Skip(skip).Take(top));
        }

        private JToken Project(string idOrName)
        {
            return Data["Projects"].FirstOrDefault(p => (string)p["id"] == idOrName || (string)p["name"] == idOrName || (string)p["shortName"] == idOrName);
        }

        /// <summary>
        /// The issues a query of the form "project: {Name} updated: yyyy-MM-ddTHH:mm:ss .. *" asks for
        /// </summary>
        private IEnumerable<JObject> Query(string query)
        {
            IEnumerable<JObject> issues = Issues.Cast<JObject>();
            // Only the project and updated clauses are read and the rest of the query is ignored,
            // whereas YouTrack applies its whole query language. A project name that matches no
            // project filters out every issue.
            Match project = Regex.Match(query ?? "", @"project:\s*\{([^}]*)\}");
            if (project.Success)
            {
                JToken found = Project(project.Groups[1].Value);
                issues = issues.Where(i => found != null && (string)i["project"] == (string)found["id"]);
            }
            Match updated = Regex.Match(query ?? "", @"updated:\s*(\S+)\s*\.\.");
            if (updated.Success)
            {
                long since = new DateTimeOffset(DateTime.SpecifyKind(DateTime.Parse(updated.Groups[1].Value), DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                issues = issues.Where(i => (long)i["updated"] >= since);
            }
            return issues;
        }

        /// <summary>
        /// An issue in the JSON form the REST API gives it
        /// </summary>
        private JObject Render(JObject issue)
        {
            JToken project = Project((string)issue["project"]);
            JObject values = (JObject)issue["fields"];
            return new JObject
            {
                ["$type"] = "Issue",
                ["id"] = issue["id"],
                ["summary"] = issue["summary"],
                ["description"] = issue["description"],
                ["created"] = issue["created"],
                ["updated"] = issue["updated"],
                ["resolved"] = issue["resolved"],
                ["project"] = new JObject { ["$type"] = "Project", ["id"] = project["id"], ["name"] = project["name"] },
                ["reporter"] = new JObject { ["$type"] = "User", ["ringId"] = issue["reporter"] },
                ["customFields"] = new JArray(project["customFields"].Select(f => new JObject
                {
                    ["projectCustomField"] = f,
                    ["value"] = values[(string)f["field"]["name"]] ?? JValue.CreateNull()
                }))
            };
        }

        private static JObject RenderAttachment(JToken attachment)
        {
            JObject rendered = (JObject)attachment.DeepClone();
            rendered["base64Content"] = "data:application/octet-stream;base64," + (string)attachment["content"];
            rendered.Remove("content");
            return rendered;
        }

        private JObject Author(JObject body)
        {
            return new JObject { ["$type"] = "User", ["ringId"] = (string)body.SelectToken("author.ringId") ?? (string)Data["TokenUser"] };
        }

        private JToken CreateIssue(JObject body)
        {
            JToken project = Project((string)body.SelectToken("project.id"));
            if (project == null)
            {
                return null;
            }
            string id = "2-" + (Issues.Count + 1);
            JObject issue = new JObject
            {
                ["id"] = id,
                ["project"] = project["id"],
                ["created"] = Now(),
                ["resolved"] = null,
                ["reporter"] = Data["TokenUser"],
                ["fields"] = new JObject(),
                ["comments"] = new JArray(),
                ["attachments"] = new JArray()
            };
            Issues.Add(issue);
            Log("POST api/issues " + id + " created");
            return UpdateIssue(issue, body);
        }

        private JToken UpdateIssue(JObject issue, JObject body)
        {
            List<string> changed = new List<string>();
            foreach (string field in new[] { "summary", "description" }.Where(f => body[f] != null))
            {
                issue[field] = body[field];
                changed.Add(field + "='" + body[field] + "'");
            }
            foreach (JToken field in body["customFields"] ?? new JArray())
            {
                issue["fields"][(string)field["name"]] = field["value"];
                changed.Add(field["name"] + "=" + field["value"].ToString(Newtonsoft.Json.Formatting.None));
            }
            issue["updated"] = Now();
            Log("POST api/issues/" + issue["id"] + " " + string.Join(", ", changed));
            return new JObject { ["$type"] = "Issue", ["id"] = issue["id"] };
        }

        private JToken AddComment(JObject issue, JObject body)
        {
            JObject comment = new JObject
            {
                ["$type"] = "IssueComment",
                ["id"] = "4-" + nextId++,
                ["text"] = body["text"],
                ["created"] = Now(),
                ["updated"] = null,
                ["author"] = Author(body),
                ["deleted"] = false,
                ["attachments"] = new JArray()
            };
            ((JArray)issue["comments"]).Add(comment);
            issue["updated"] = Now();
            Log("POST api/issues/" + issue["id"] + "/comments " + comment["id"] + " '" + comment["text"] + "'");
            return comment;
        }

        private JToken AddAttachment(JObject issue, JObject body)
        {
            JObject attachment = new JObject
            {
                ["$type"] = "IssueAttachment",
                ["id"] = "6-" + nextId++,
                ["created"] = Now(),
                ["removed"] = false,
                ["author"] = Author(body)
            };
            ((JArray)issue["attachments"]).Add(attachment);
            Log("POST api/issues/" + issue["id"] + "/attachments " + attachment["id"] + " added");
            return UpdateAttachment(issue, (string)attachment["id"], body);
        }

        private JToken UpdateAttachment(JObject issue, string attachmentId, JObject body)
        {
            JToken attachment = issue["attachments"].FirstOrDefault(a => (string)a["id"] == attachmentId);
            if (attachment == null)
            {
                return null;
            }
            if (body["base64Content"] != null)
            {
                string content = ((string)body["base64Content"]).Split(',').Last();
                attachment["content"] = content;
                attachment["size"] = Convert.FromBase64String(content).Length;
            }
            foreach (string field in new[] { "name", "removed" }.Where(f => body[f] != null))
            {
                attachment[field] = body[field];
            }
            attachment["updated"] = Now();
            issue["updated"] = Now();
            Log("POST api/issues/" + issue["id"] + "/attachments/" + attachmentId + " name='" + attachment["name"] + "' size=" + attachment["size"] + " removed=" + attachment["removed"]);
            return RenderAttachment(attachment);
        }
    }
}
