// Stand-in for HubSpot's CRM API v3 (api.hubapi.com), as far as clsHubSpot calls it for contacts
// and companies. A plain HTTP server on 127.0.0.1 that keeps the records in memory; every request
// needs an "Authorization: Bearer <token>" header (any token), else 401.
// - GET /crm/v3/objects/{contacts|companies}?properties=a,b&limit=N&after=C lists the records by
//   id, from the id C on, at most N (default 10, at most MaxPageSize); while more are left the
//   answer carries paging.next.after (the next record's id) and paging.next.link.
// - POST .../{type}/search takes filterGroups (groups OR-ed, filters in a group AND-ed; operator EQ,
//   not case-sensitive), query (a case-insensitive substring of a default searchable property:
//   contacts firstname, lastname, email, phone, company; companies name, domain, website, phone),
//   limit and after (an offset); answers {"total","results","paging"}.
// - POST .../{type} creates a record from {"properties":{...}} (201); PATCH .../{type}/{id} sets
//   the given properties; PUT .../contacts/{id}/associations/companies/{companyId}/{label}
//   associates the two records (and the company back to the contact).
// A record is {"id","properties":{...},"createdAt","updatedAt","archived":false}; its properties
// are the ones asked for (null when unset) with hs_object_id, createdate and the last-modified date.
// Errors answer {"status":"error","message","category"} with 400, 401 or 404.
// Alone: mono HubSpotServer.exe [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace HubSpot
{
    public class HubSpotServer
    {
        static readonly Dictionary<string, string[]> Searchable = new Dictionary<string, string[]>
        {
            ["contacts"] = new[] { "firstname", "lastname", "email", "phone", "company" },
            ["companies"] = new[] { "name", "domain", "website", "phone" },
        };

        public readonly string BaseUrl;
        // The largest page a list or search answers (HubSpot: 100).
        public int MaxPageSize = 100;
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, SortedDictionary<long, JObject>> records = new Dictionary<string, SortedDictionary<long, JObject>>
        {
            ["contacts"] = new SortedDictionary<long, JObject>(),
            ["companies"] = new SortedDictionary<long, JObject>(),
        };
        readonly List<string[]> associations = new List<string[]>();
        long nextId = 101;

        public HubSpotServer(int port = 0)
        {
            if (port == 0)
            {
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public static void Main(string[] args)
        {
            HubSpotServer server = new HubSpotServer(args.Length > 0 ? int.Parse(args[0]) : 0);
            server.Start();
            Console.WriteLine("HubSpotServer listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    // Requests are served one at a time under the records lock, and this stub
                    // never answers 429 Too Many Requests, although HubSpot does once its rate
                    // limits are reached.
                    try { lock (records) Handle(ctx); }
                    catch (Exception ex) when (ex is ArgumentException || ex is Newtonsoft.Json.JsonException) { Reply(ctx, 400, Error("VALIDATION_ERROR", ex.Message)); }
                    catch (Exception ex) { Reply(ctx, 500, Error("INTERNAL_ERROR", ex.Message)); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        // The ids of the records of toType that the record fromType/id is associated with, and the labels.
        public List<string> Associations(string fromType, string id, string toType)
        {
            lock (records) return associations.Where(a => a[0] == fromType && a[1] == id && a[2] == toType).Select(a => a[3] + " " + a[4]).ToList();
        }

        void Handle(HttpListenerContext ctx)
        {
            string body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string auth = ctx.Request.Headers["Authorization"];
            // Any non-empty bearer value passes here, whereas HubSpot checks the token itself and
            // answers 401 for an unknown or expired one.
            if (auth == null || !auth.StartsWith("Bearer ") || auth.Length == 7)
            {
                Reply(ctx, 401, Error("INVALID_AUTHENTICATION", "Authentication credentials not found."));
                return;
            }
            string[] parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            string method = ctx.Request.HttpMethod;
            if (parts.Length < 4 || parts[0] != "crm" || parts[1] != "v3" || parts[2] != "objects" || !records.ContainsKey(parts[3]))
            {
                Reply(ctx, 404, Error("OBJECT_NOT_FOUND", "no such address"));
                return;
            }
            string type = parts[3];
            SortedDictionary<long, JObject> store = records[type];
            if (parts.Length == 4 && method == "GET") List(ctx, type, store);
            else if (parts.Length == 4 && method == "POST") Create(ctx, type, store, JObject.Parse(body));
            else if (parts.Length == 5 && parts[4] == "search" && method == "POST") Search(ctx, type, store, JObject.Parse(body));
            else if (parts.Length == 5 && method == "PATCH") Update(ctx, type, Find(type, parts[4]), JObject.Parse(body));
            else if (parts.Length == 9 && parts[5] == "associations" && method == "PUT") Associate(ctx, type, parts[4], parts[6], parts[7], parts[8]);
            else Reply(ctx, 404, Error("OBJECT_NOT_FOUND", "no such address"));
        }

        void List(HttpListenerContext ctx, string type, SortedDictionary<long, JObject> store)
        {
            string[] properties = (ctx.Request.QueryString["properties"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            long after, limit;
            if (!long.TryParse(ctx.Request.QueryString["after"] ?? "0", out after) || !long.TryParse(ctx.Request.QueryString["limit"] ?? "10", out limit) || limit < 1)
            {
                Reply(ctx, 400, Error("VALIDATION_ERROR", "after and limit must be numbers, limit at least 1"));
                return;
            }
            List<KeyValuePair<long, JObject>> left = store.Where(r => r.Key >= after).ToList();
            int take = (int)Math.Min(limit, MaxPageSize);
            JObject answer = new JObject { ["results"] = new JArray(left.Take(take).Select(r => Shape(type, r.Value, properties))) };
            if (left.Count > take)
            {
                string next = left[take].Key.ToString();
                answer["paging"] = new JObject { ["next"] = new JObject { ["after"] = next, ["link"] = BaseUrl + "/crm/v3/objects/" + type + "?after=" + next } };
            }
            Reply(ctx, 200, answer);
        }

        void Search(HttpListenerContext ctx, string type, SortedDictionary<long, JObject> store, JObject request)
        {
            string query = (string)request["query"];
            List<JObject> found = new List<JObject>();
            foreach (JObject record in store.Values)
            {
                JObject props = (JObject)record["properties"];
                JArray groups = request["filterGroups"] as JArray ?? new JArray();
                bool match = groups.Count == 0 || groups.Any(g => g["filters"].All(f => Matches(props, (JObject)f)));
                if (!string.IsNullOrEmpty(query))
                    match &= Searchable[type].Any(p => ((string)props[p] ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match) found.Add(record);
            }
            int after = (int?)request["after"] ?? 0, take = Math.Min((int?)request["limit"] ?? 10, MaxPageSize);
            string[] properties = request["properties"]?.Select(p => (string)p).ToArray() ?? new string[0];
            JObject answer = new JObject { ["total"] = found.Count, ["results"] = new JArray(found.Skip(after).Take(take).Select(r => Shape(type, r, properties))) };
            if (found.Count > after + take) answer["paging"] = new JObject { ["next"] = new JObject { ["after"] = (after + take).ToString() } };
            Reply(ctx, 200, answer);
        }

        static bool Matches(JObject props, JObject filter)
        {
            // HubSpot's search also serves operators such as NEQ, GT, LT, IN and HAS_PROPERTY. Any
            // of these here throws, and the request gets a 400 VALIDATION_ERROR.
            if ((string)filter["operator"] != "EQ") throw new ArgumentException("operator " + (string)filter["operator"] + " is not served");
            return string.Equals((string)props[(string)filter["propertyName"]], (string)filter["value"], StringComparison.OrdinalIgnoreCase);
        }

        void Create(HttpListenerContext ctx, string type, SortedDictionary<long, JObject> store, JObject request)
        {
            long id = nextId++;
            string now = Now();
            JObject record = new JObject { ["id"] = id.ToString(), ["properties"] = new JObject(), ["createdAt"] = now, ["updatedAt"] = now, ["archived"] = false };
            record["properties"]["createdate"] = now;
            record["properties"]["hs_object_id"] = id.ToString();
            store[id] = record;
            Update(ctx, type, record, request, 201);
        }

        void Update(HttpListenerContext ctx, string type, JObject record, JObject request, int status = 200)
        {
            if (record == null)
            {
                Reply(ctx, 404, Error("OBJECT_NOT_FOUND", "resource not found"));
                return;
            }
            string now = Now();
            // Any property name is stored as given, with its value turned into a string. HubSpot
            // instead rejects a property that is not defined for the object type with a 400
            // validation error.
            foreach (JProperty p in ((JObject)request["properties"] ?? new JObject()).Properties())
                record["properties"][p.Name] = (string)p.Value;
            record["properties"][type == "contacts" ? "lastmodifieddate" : "hs_lastmodifieddate"] = now;
            record["updatedAt"] = now;
            Reply(ctx, status, Shape(type, record, ((JObject)record["properties"]).Properties().Select(p => p.Name).ToArray()));
        }

        void Associate(HttpListenerContext ctx, string type, string id, string toType, string toId, string label)
        {
            JObject from = Find(type, id), to = records.ContainsKey(toType) ? Find(toType, toId) : null;
            if (from == null || to == null)
            {
                Reply(ctx, 404, Error("OBJECT_NOT_FOUND", "resource not found"));
                return;
            }
            if (!associations.Any(a => a[0] == type && a[1] == id && a[2] == toType && a[3] == toId))
            {
                associations.Add(new[] { type, id, toType, toId, label });
                associations.Add(new[] { toType, toId, type, id, string.Join("_to_", label.Split(new[] { "_to_" }, StringSplitOptions.None).Reverse()) });
            }
            JObject answer = Shape(type, from, new string[0]);
            answer["associations"] = new JObject
            {
                [toType] = new JObject { ["results"] = new JArray(associations.Where(a => a[0] == type && a[1] == id && a[2] == toType).Select(a => new JObject { ["id"] = a[3], ["type"] = a[4] })) }
            };
            Reply(ctx, 200, answer);
        }

        JObject Find(string type, string id)
        {
            long key;
            JObject record;
            return long.TryParse(id, out key) && records[type].TryGetValue(key, out record) ? record : null;
        }

        static JObject Shape(string type, JObject record, string[] properties)
        {
            JObject props = (JObject)record["properties"], shown = new JObject();
            foreach (string p in properties.Concat(new[] { "createdate", "hs_object_id", type == "contacts" ? "lastmodifieddate" : "hs_lastmodifieddate" }))
                shown[p] = props[p]?.DeepClone() ?? JValue.CreateNull();
            JObject copy = (JObject)record.DeepClone();
            copy["properties"] = shown;
            return copy;
        }

        static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"); }

        static JObject Error(string category, string message)
        {
            return new JObject { ["status"] = "error", ["message"] = message, ["correlationId"] = Guid.NewGuid().ToString(), ["category"] = category };
        }

        static void Reply(HttpListenerContext ctx, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json;charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
