// Stand-in for Microsoft's sign-in server (login.microsoftonline.com), Microsoft Graph
// (graph.microsoft.com, v1.0 and beta alike) and the Azure blob storage that Intune hands out for
// app content, as far as clsMSGraphAPI calls them. A plain HTTP server on 127.0.0.1 that keeps
// everything in memory, one store per tenant:
// - POST /{tenant}/oauth2/v2.0/token (grant_type=client_credentials) issues a signed JWT for that
//   tenant and client, with the roles below. Graph answers 401 to a request without such a token.
// - Graph: GET on a collection lists it ({"value":[...]}, one page), GET on an item reads it (a
//   user also by userPrincipalName), POST on a collection creates an item (new id,
//   createdDateTime), PATCH merges, DELETE removes. "microsoft.graph.*" cast segments are skipped
//   and names are not case-sensitive. Query options (with or without "$"): $filter of the forms
//   prop eq 'v' and startswith(prop,'v') joined by and/or; $search "prop:word" (needs the header
//   ConsistencyLevel: eventual, as Graph does); expand=categories on mobile apps. Others are
//   not applied.
// - Group members are references to users, groups and devices: PATCH a group with
//   members@odata.bind, POST .../members/$ref, DELETE .../members/{id}/$ref; GET .../members
//   lists them, GET {users|groups|devices}/{id}/memberOf the groups holding the object. App
//   categories likewise: POST mobileApps/{id}/categories/$ref, DELETE .../categories/{id}/$ref.
// - POST mobileApps/{id}/updateRelationships replaces the dependencies and supersedences the app
//   is the source of (kept in deviceAppManagement/mobileAppRelationships); GET
//   mobileApps/{id}/relationships lists them and those naming the app as target (targetType
//   parent).
// - POST deviceManagement/reports/getDeviceInstallStatusReport (and
//   retrieveDeviceAppInstallationStatusReport) answers from the device statuses the run put
//   under mobileApps/{id}/deviceStatuses, as TotalRowCount, Schema and Values.
// - Content files are created with uploadState azureStorageUriRequestSuccess and an
//   azureStorageUri on this server; .../commit checks the uploaded blob against the HMAC in the
//   fileEncryptionInfo (commitFileSuccess or commitFileFailed); .../renewUpload hands out a new
//   address. POST .../syncDevice is accepted and keeps nothing.
// - PUT /blob/{fileId}?sig=..&comp=block&blockid=.. keeps a block, &comp=blocklist joins the
//   listed blocks into the blob.
// Managed devices can't be created through Graph: Add() puts them (or anything else) in a store.
// Alone: mono GraphServer.exe [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GraphServer
{
    public class GraphServer
    {
        public static readonly string[] Roles = { "DeviceManagementApps.ReadWrite.All", "DeviceManagementManagedDevices.ReadWrite.All", "Group.ReadWrite.All", "User.Read.All" };
        static readonly string[] Containers = { "deviceappmanagement", "devicemanagement", "directory" };
        static readonly string[] DirectoryObjects = { "users", "groups", "devices" };

        public readonly string BaseUrl;
        readonly HttpListener listener = new HttpListener();
        readonly byte[] signingKey = new byte[32];
        readonly Dictionary<string, List<JObject>> collections = new Dictionary<string, List<JObject>>();
        readonly Dictionary<string, string> blobSigs = new Dictionary<string, string>();
        readonly Dictionary<string, Dictionary<string, byte[]>> blocks = new Dictionary<string, Dictionary<string, byte[]>>();
        readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
        // References by tenant|owner/navigation (group members, app categories): the objects' ids.
        readonly Dictionary<string, List<string>> refs = new Dictionary<string, List<string>>();

        public GraphServer(int port = 0)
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
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(signingKey);
        }

        public static void Main(string[] args)
        {
            GraphServer server = new GraphServer(args.Length > 0 ? int.Parse(args[0]) : 0);
            server.Start();
            Console.WriteLine("GraphServer listening on " + server.BaseUrl);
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
                    try { Handle(ctx); }
                    catch (Exception ex) { Reply(ctx, ex is ArgumentException ? 400 : 500, Error(ex is ArgumentException ? "BadRequest" : "InternalServerError", ex.Message)); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        // Puts an item into a tenant's collection, e.g. Add(tenant, "deviceManagement/managedDevices", device).
        public JObject Add(string tenant, string collection, JObject item)
        {
            lock (collections)
            {
                if (item["id"] == null) item["id"] = Guid.NewGuid().ToString();
                Items(tenant.ToLowerInvariant() + "|" + collection.ToLowerInvariant()).Add(item);
            }
            return item;
        }

        List<JObject> Items(string key)
        {
            if (!collections.ContainsKey(key)) collections[key] = new List<JObject>();
            return collections[key];
        }

        void Handle(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod;
            MemoryStream raw = new MemoryStream();
            ctx.Request.InputStream.CopyTo(raw);
            string body = Encoding.UTF8.GetString(raw.ToArray());
            List<string> segs = ctx.Request.Url.AbsolutePath.Split('/').Where(s => s != "").Select(s => Uri.UnescapeDataString(s)).ToList();
            lock (collections)
            {
                if (method == "POST" && segs.Count == 4 && segs[1] == "oauth2" && segs[3] == "token") Token(ctx, segs[0], body);
                else if (method == "PUT" && segs.Count == 2 && segs[0] == "blob") Blob(ctx, segs[1], raw.ToArray(), body);
                else if (segs.Count > 1 && (segs[0] == "v1.0" || segs[0] == "beta"))
                {
                    string tenant = Tenant(ctx.Request.Headers["Authorization"]);
                    if (tenant == null) Reply(ctx, 401, Error("InvalidAuthenticationToken", "Access token is empty or invalid."));
                    else Graph(ctx, tenant, method, segs.Skip(1).Where(s => !s.StartsWith("microsoft.graph.")).Select(s => s.ToLowerInvariant()).ToList(), body);
                }
                else Reply(ctx, 404, Error("NotFound", "No such address."));
            }
        }

        void Token(HttpListenerContext ctx, string tenant, string body)
        {
            Dictionary<string, string> form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2).ToDictionary(p => Uri.UnescapeDataString(p[0].Trim()), p => Uri.UnescapeDataString(p[1].Trim()));
            if (!form.ContainsKey("grant_type") || form["grant_type"] != "client_credentials" || !form.ContainsKey("client_id") || form["client_id"] == "")
            {
                Reply(ctx, 400, new JObject { ["error"] = "invalid_request", ["error_description"] = "client_credentials with client_id expected" });
                return;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JObject payload = new JObject
            {
                ["aud"] = "https://graph.microsoft.com", ["iss"] = BaseUrl + "/" + tenant + "/v2.0", ["tid"] = tenant,
                ["appid"] = form["client_id"], ["roles"] = new JArray(Roles), ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600
            };
            string unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None)));
            Reply(ctx, 200, new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["access_token"] = unsigned + "." + Sign(unsigned) });
        }

        // The tenant of a valid bearer token this server signed, else null.
        string Tenant(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ")) return null;
            string[] parts = authorization.Substring(7).Split('.');
            if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2]) return null;
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            JObject payload = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='))));
            if ((long)payload["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return ((string)payload["tid"]).ToLowerInvariant();
        }

        void Graph(HttpListenerContext ctx, string tenant, string method, List<string> segs, string body)
        {
            // A path is a root collection (one segment, or two under a container such as
            // deviceAppManagement), then id, collection, id, ... An item path ends with an id.
            int root = Containers.Contains(segs[0]) ? 2 : 1;
            Dictionary<string, string> query = Query(ctx.Request.Url.Query);
            if (method == "POST" && segs.Count == 3 && segs[0] == "devicemanagement" && segs[1] == "reports")
            {
                Report(ctx, tenant, JObject.Parse(body));
                return;
            }
            string action = null;
            if (method == "POST" && segs.Count > root && (segs.Count - root) % 2 == 0 && new[] { "commit", "renewupload", "syncdevice", "updaterelationships" }.Contains(segs[segs.Count - 1]))
            {
                action = segs[segs.Count - 1];
                segs.RemoveAt(segs.Count - 1);
            }
            bool isRef = segs[segs.Count - 1] == "$ref";
            if (isRef) segs.RemoveAt(segs.Count - 1);
            bool isItem = segs.Count > root && (segs.Count - root) % 2 == 1;
            string collection = string.Join("/", segs.Take(isItem ? segs.Count - 1 : segs.Count));
            string owner = collection.Contains("/") ? collection.Substring(0, collection.LastIndexOf('/')) : null;
            string nav = collection.Substring(collection.LastIndexOf('/') + 1);
            string[] refTargets = owner == null || segs.Count - (isItem ? 1 : 0) - root < 2 ? null
                : segs[0] == "groups" && nav == "members" ? DirectoryObjects
                : owner.StartsWith("deviceappmanagement/mobileapps/") && nav == "categories" ? new[] { "deviceappmanagement/mobileappcategories" } : null;
            List<JObject> items = Items(tenant + "|" + collection);
            JObject item = isItem ? Find(tenant, collection, segs[segs.Count - 1]) : null;
            if (refTargets != null || (owner != null && (nav == "memberof" || nav == "relationships")))
            {
                // Navigations computed from the store: references (group members, app
                // categories), the groups an object is a direct member of, an app's relationships.
                if (Find(tenant, owner.Substring(0, owner.LastIndexOf('/')), owner.Substring(owner.LastIndexOf('/') + 1)) == null)
                    Reply(ctx, 404, Error("Request_ResourceNotFound", "Resource '" + owner + "' does not exist."));
                else Navigation(ctx, tenant, method, owner, nav, refTargets, isItem ? segs[segs.Count - 1] : null, isRef, body, query);
            }
            else if (isItem && item == null)
            {
                Reply(ctx, 404, Error("ResourceNotFound", "No " + collection + " item " + segs[segs.Count - 1]));
            }
            else if (action == "commit")
            {
                JObject info = (JObject)JObject.Parse(body)["fileEncryptionInfo"];
                string id = (string)item["id"];
                bool ok = blobs.ContainsKey(id) && blobs[id].Length >= 48 && info != null
                    && Convert.ToBase64String(blobs[id], 0, 32) == (string)info["mac"]
                    && Convert.ToBase64String(new HMACSHA256(Convert.FromBase64String((string)info["macKey"])).ComputeHash(blobs[id], 32, blobs[id].Length - 32)) == (string)info["mac"];
                item["uploadState"] = ok ? "commitFileSuccess" : "commitFileFailed";
                item["isCommitted"] = ok;
                Reply(ctx, 204, null);
            }
            else if (action == "renewupload")
            {
                item["azureStorageUri"] = BlobUri((string)item["id"]);
                item["uploadState"] = "azureStorageUriRenewalSuccess";
                Reply(ctx, 204, null);
            }
            else if (action == "updaterelationships") UpdateRelationships(ctx, tenant, item, JObject.Parse(body));
            else if (action != null) Reply(ctx, 204, null);
            else if (method == "GET" && query.ContainsKey("search") && ctx.Request.Headers["ConsistencyLevel"] != "eventual")
                Reply(ctx, 400, Error("Request_UnsupportedQuery", "Request with $search query parameter only works through MSGraph with a special request header: 'ConsistencyLevel: eventual'"));
            else if (method == "GET")
            {
                List<JObject> found = (isItem ? new List<JObject> { item } : items.Where(Filter(query)).ToList())
                    .Select(i => query.ContainsKey("expand") && query["expand"].Contains("categories") ? Expanded(tenant, collection, i) : i).ToList();
                Reply(ctx, 200, isItem ? found[0] : new JObject { ["value"] = new JArray(found) });
            }
            else if (method == "POST" && !isItem)
            {
                item = body.Trim() == "" ? new JObject() : JObject.Parse(body);
                item["id"] = collection.EndsWith("/contentversions") ? (items.Count + 1).ToString() : Guid.NewGuid().ToString();
                item["createdDateTime"] = DateTime.UtcNow.ToString("o");
                if (collection.EndsWith("/files"))
                {
                    item["uploadState"] = "azureStorageUriRequestSuccess";
                    item["azureStorageUri"] = BlobUri((string)item["id"]);
                    item["isCommitted"] = false;
                }
                items.Add(item);
                Reply(ctx, 201, item);
            }
            else if (method == "PATCH" && isItem)
            {
                JObject patch = JObject.Parse(body);
                JToken bind = patch["members@odata.bind"];
                patch.Remove("members@odata.bind");
                if (bind == null || collection != "groups" || AddRefs(ctx, tenant, "groups/" + ((string)item["id"]).ToLowerInvariant() + "/members", DirectoryObjects, bind.Select(u => (string)u)))
                {
                    item.Merge(patch);
                    Reply(ctx, 204, null);
                }
            }
            else if (method == "DELETE" && isItem)
            {
                items.Remove(item);
                Reply(ctx, 204, null);
            }
            else Reply(ctx, 405, Error("BadRequest", method + " is not supported here."));
        }

        // Query options, names without "$" (Graph takes both) and trimmed, values decoded.
        static Dictionary<string, string> Query(string raw)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string[] p in raw.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
                query[Uri.UnescapeDataString(p[0].Replace('+', ' ')).Trim().TrimStart('$').ToLowerInvariant()] = Uri.UnescapeDataString(p[1].Replace('+', ' ')).Trim();
            return query;
        }

        // An item of a collection by id; a user also by userPrincipalName, as Graph allows.
        JObject Find(string tenant, string collection, string key)
        {
            return Items(tenant + "|" + collection).FirstOrDefault(i => ((string)i["id"]).ToLowerInvariant() == key
                || (collection == "users" && ((string)i["userPrincipalName"] ?? "").ToLowerInvariant() == key));
        }

        // The $filter forms "prop eq 'v'" and "startswith(prop,'v')", joined by "and"/"or" ("and"
        // binds first), in parentheses or not; strings compare ignoring case. And $search
        // "prop:word" (quoted): a word of the property starts with word. Unreadable: 400.
        static Func<JObject, bool> Filter(Dictionary<string, string> query)
        {
            Func<JObject, string, string> value = (o, p) => ((string)o.GetValue(p, StringComparison.OrdinalIgnoreCase) ?? "").ToLowerInvariant();
            if (query.ContainsKey("search"))
            {
                string[] search = query["search"].Trim('"').Split(new[] { ':' }, 2);
                if (search.Length < 2) throw new ArgumentException("Invalid $search: " + query["search"]);
                return o => value(o, search[0]).Split(' ', '.', '@', '_', '-').Any(w => w.StartsWith(search[1].Trim().ToLowerInvariant()));
            }
            if (!query.ContainsKey("filter") || query["filter"] == "") return o => true;
            List<List<Func<JObject, bool>>> ors = new List<List<Func<JObject, bool>>> { new List<Func<JObject, bool>>() };
            string filter = query["filter"].Trim();
            while (filter.StartsWith("(") && filter.EndsWith(")")) filter = filter.Substring(1, filter.Length - 2).Trim();
            foreach (Match m in Regex.Matches(filter, @"\G\s*(?:(\w+)\s+eq\s+'((?:[^']|'')*)'|startswith\(\s*(\w+)\s*,\s*'((?:[^']|'')*)'\s*\))\s*(and|or|$)", RegexOptions.IgnoreCase))
            {
                string p = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value;
                string v = (m.Groups[1].Success ? m.Groups[2].Value : m.Groups[4].Value).Replace("''", "'").ToLowerInvariant();
                bool eq = m.Groups[1].Success;
                ors[ors.Count - 1].Add(o => eq ? value(o, p) == v : value(o, p).StartsWith(v));
                if (m.Groups[5].Value.ToLowerInvariant() == "or") ors.Add(new List<Func<JObject, bool>>());
                filter = filter.Substring(m.Length);
            }
            if (filter.Trim() != "") throw new ArgumentException("Invalid filter clause: " + query["filter"]);
            return o => ors.Any(and => and.All(c => c(o)));
        }

        // Directory objects (members of groups) with their type, as Graph lists them.
        JObject DirectoryObject(string tenant, string id)
        {
            foreach (string c in DirectoryObjects)
            {
                JObject o = Find(tenant, c, id.ToLowerInvariant());
                if (o != null) return new JObject(new JProperty("@odata.type", "#microsoft.graph." + c.TrimEnd('s'))) { o.Properties() };
            }
            return null;
        }

        // Adds references (URLs ending in the id) to the list under key: each must name an existing
        // object (else 404) not yet in the list (else 400). False when answered with an error.
        bool AddRefs(HttpListenerContext ctx, string tenant, string key, string[] targets, IEnumerable<string> urls)
        {
            List<string> list = Refs(tenant + "|" + key);
            foreach (string id in urls.Select(u => u.TrimEnd('/').Substring(u.TrimEnd('/').LastIndexOf('/') + 1).ToLowerInvariant()))
            {
                if (!targets.Any(c => Find(tenant, c, id) != null))
                {
                    Reply(ctx, 404, Error("Request_ResourceNotFound", "Resource '" + id + "' does not exist or one of its queried reference-property objects are not present."));
                    return false;
                }
                if (list.Contains(id))
                {
                    Reply(ctx, 400, Error("Request_BadRequest", "One or more added object references already exist for the following modified properties: '" + key.Split('/').Last() + "'."));
                    return false;
                }
                list.Add(id);
            }
            return true;
        }

        List<string> Refs(string key)
        {
            if (!refs.ContainsKey(key)) refs[key] = new List<string>();
            return refs[key];
        }

        void Navigation(HttpListenerContext ctx, string tenant, string method, string owner, string nav, string[] refTargets, string id, bool isRef, string body, Dictionary<string, string> query)
        {
            string ownerId = (string)Find(tenant, owner.Substring(0, owner.LastIndexOf('/')), owner.Substring(owner.LastIndexOf('/') + 1))["id"];
            if (nav == "memberof" && method == "GET")
            {
                // Direct memberships: the groups whose members list holds this object.
                List<JObject> groups = Items(tenant + "|groups").Where(g => Refs(tenant + "|groups/" + ((string)g["id"]).ToLowerInvariant() + "/members").Contains(ownerId.ToLowerInvariant()))
                    .Select(g => DirectoryObject(tenant, (string)g["id"])).Where(Filter(query)).ToList();
                Reply(ctx, 200, new JObject { ["value"] = new JArray(groups) });
            }
            else if (nav == "relationships" && method == "GET")
            {
                // Those the app is the source of as stored (targetType child), and those it is the
                // target of seen from its side (targetType parent, the target is the source).
                List<JObject> found = Items(tenant + "|deviceappmanagement/mobileapprelationships").Where(r => (string)r["sourceId"] == ownerId).Select(r => (JObject)r.DeepClone())
                    .Concat(Items(tenant + "|deviceappmanagement/mobileapprelationships").Where(r => (string)r["targetId"] == ownerId).Select(r => new JObject((JObject)r.DeepClone())
                    {
                        ["targetId"] = r["sourceId"], ["targetDisplayName"] = r["sourceDisplayName"], ["targetDisplayVersion"] = r["sourceDisplayVersion"],
                        ["targetPublisher"] = r["sourcePublisher"], ["sourceId"] = r["targetId"], ["sourceDisplayName"] = r["targetDisplayName"],
                        ["sourceDisplayVersion"] = r["targetDisplayVersion"], ["sourcePublisher"] = r["targetPublisher"], ["targetType"] = "parent"
                    })).ToList();
                Reply(ctx, 200, new JObject { ["value"] = new JArray(found) });
            }
            else if (nav == "relationships" && method == "DELETE" && id != null)
            {
                int removed = Items(tenant + "|deviceappmanagement/mobileapprelationships").RemoveAll(r => ((string)r["id"]).ToLowerInvariant() == id && ((string)r["sourceId"] == ownerId || (string)r["targetId"] == ownerId));
                Reply(ctx, removed > 0 ? 204 : 404, removed > 0 ? null : Error("ResourceNotFound", "No relationship " + id));
            }
            else if (refTargets != null && method == "GET" && id == null)
            {
                List<JObject> found = Refs(tenant + "|" + owner + "/" + nav).Select(r => refTargets[0] == "deviceappmanagement/mobileappcategories" ? Find(tenant, refTargets[0], r) : DirectoryObject(tenant, r))
                    .Where(o => o != null).Where(Filter(query)).ToList();
                Reply(ctx, 200, new JObject { ["value"] = new JArray(found) });
            }
            else if (refTargets != null && isRef && method == "POST" && id == null)
            {
                if (AddRefs(ctx, tenant, owner + "/" + nav, refTargets, new[] { (string)JObject.Parse(body)["@odata.id"] ?? "" })) Reply(ctx, 204, null);
            }
            else if (refTargets != null && isRef && method == "DELETE" && id != null)
            {
                // A member that is not in the group is answered 404; a category that exists but is
                // not the app's leaves nothing to remove (204).
                bool removed = Refs(tenant + "|" + owner + "/" + nav).Remove(id);
                bool exists = refTargets.Any(c => Find(tenant, c, id) != null);
                Reply(ctx, removed || (exists && nav == "categories") ? 204 : 404, removed || (exists && nav == "categories") ? null : Error("Request_ResourceNotFound", "Resource '" + id + "' does not exist or one of its queried reference-property objects are not present."));
            }
            else Reply(ctx, 405, Error("BadRequest", method + " is not supported here."));
        }

        // An app with its categories, as $expand=categories gives it.
        JObject Expanded(string tenant, string collection, JObject item)
        {
            if (collection != "deviceappmanagement/mobileapps") return item;
            JObject copy = (JObject)item.DeepClone();
            copy["categories"] = new JArray(Refs(tenant + "|deviceappmanagement/mobileapps/" + ((string)item["id"]).ToLowerInvariant() + "/categories")
                .Select(c => Find(tenant, "deviceappmanagement/mobileappcategories", c)).Where(c => c != null));
            return copy;
        }

        // updateRelationships: the given dependencies and supersedences replace all those the app
        // is the source of. Each names an existing app and only its type's properties (400 else).
        void UpdateRelationships(HttpListenerContext ctx, string tenant, JObject app, JObject body)
        {
            List<JObject> created = new List<JObject>();
            foreach (JObject r in body["relationships"] ?? new JArray())
            {
                string type = ((string)r["@odata.type"] ?? "").TrimStart('#');
                string kind = type == "microsoft.graph.mobileAppDependency" ? "dependencyType" : type == "microsoft.graph.mobileAppSupersedence" ? "supersedenceType" : null;
                JObject target = Find(tenant, "deviceappmanagement/mobileapps", ((string)r["targetId"] ?? "").ToLowerInvariant());
                string unknown = r.Properties().Select(p => p.Name).FirstOrDefault(n => !new[] { "@odata.type", "id", "targetId", "targetDisplayName", "targetDisplayVersion", "targetPublisher", "targetType", kind }.Contains(n));
                if (kind == null || target == null || unknown != null)
                {
                    Reply(ctx, 400, Error("BadRequest", kind == null ? "Unknown relationship type '" + type + "'." : target == null ? "No app " + r["targetId"] + "."
                        : "The property '" + unknown + "' does not exist on type '" + type + "'. Make sure to only use property names that are defined by the type."));
                    return;
                }
                created.Add(new JObject
                {
                    ["@odata.type"] = "#" + type, ["id"] = app["id"] + "_" + target["id"], ["sourceId"] = app["id"], ["sourceDisplayName"] = app["displayName"],
                    ["sourceDisplayVersion"] = app["displayVersion"], ["sourcePublisher"] = app["publisher"], ["targetId"] = target["id"], ["targetDisplayName"] = target["displayName"],
                    ["targetDisplayVersion"] = target["displayVersion"], ["targetPublisher"] = target["publisher"], ["targetType"] = "child", [kind] = r[kind]
                });
            }
            List<JObject> all = Items(tenant + "|deviceappmanagement/mobileapprelationships");
            all.RemoveAll(r => (string)r["sourceId"] == (string)app["id"]);
            all.AddRange(created);
            Reply(ctx, 204, null);
        }

        // The app install-status reports (getDeviceInstallStatusReport and
        // retrieveDeviceAppInstallationStatusReport): one row per device status the run gave an app
        // (mobileApps/{id}/deviceStatuses), with the platform of its managed device. Body: filter,
        // select (the columns in order, else all), skip, top. Answer: TotalRowCount, Schema, Values.
        void Report(HttpListenerContext ctx, string tenant, JObject body)
        {
            List<JObject> rows = new List<JObject>();
            foreach (JObject app in Items(tenant + "|deviceappmanagement/mobileapps"))
                foreach (JObject st in Items(tenant + "|deviceappmanagement/mobileapps/" + ((string)app["id"]).ToLowerInvariant() + "/devicestatuses"))
                {
                    JObject device = Find(tenant, "devicemanagement/manageddevices", ((string)st["deviceId"] ?? "").ToLowerInvariant());
                    string state = (string)st["installState"] ?? (string)st["mobileAppInstallStatusValue"] ?? "unknown";
                    string loc = Regex.Replace(state, "(?<=[a-z])([A-Z])", " $1").ToLowerInvariant();
                    rows.Add(new JObject
                    {
                        ["ApplicationId"] = app["id"], ["DeviceId"] = st["deviceId"], ["DeviceName"] = st["deviceName"], ["UserPrincipalName"] = st["userPrincipalName"],
                        ["UserName"] = st["userName"], ["UserId"] = device?["userId"], ["Platform"] = device?["operatingSystem"], ["AppVersion"] = st["displayVersion"] ?? app["displayVersion"],
                        ["LastModifiedDateTime"] = st["lastSyncDateTime"], ["InstallState"] = state, ["AppInstallState"] = state,
                        ["AppInstallState_loc"] = char.ToUpper(loc[0]) + loc.Substring(1), ["InstallStateDetail"] = st["installStateDetail"],
                        ["AppInstallStateDetails"] = st["installStateDetail"], ["ErrorCode"] = st["errorCode"] ?? 0, ["HexErrorCode"] = "0x" + ((int?)st["errorCode"] ?? 0).ToString("X8")
                    });
                }
            rows = rows.Where(Filter(new Dictionary<string, string> { ["filter"] = (string)body["filter"] ?? "" })).ToList();
            List<string> columns = body["select"] is JArray select && select.Count > 0 ? select.Select(c => (string)c).ToList() : rows.Count > 0 ? rows[0].Properties().Select(p => p.Name).ToList() : new List<string>();
            Reply(ctx, 200, new JObject
            {
                ["TotalRowCount"] = rows.Count,
                ["Schema"] = new JArray(columns.Select(c => new JObject { ["Column"] = c, ["PropertyType"] = "String" })),
                ["Values"] = new JArray(rows.Skip((int?)body["skip"] ?? 0).Take((int?)body["top"] ?? 50).Select(r => new JArray(columns.Select(c => r[c] ?? JValue.CreateNull())))),
                ["SessionId"] = ""
            });
        }

        string BlobUri(string fileId)
        {
            blobSigs[fileId] = Guid.NewGuid().ToString("N");
            blocks[fileId] = new Dictionary<string, byte[]>();
            return BaseUrl + "/blob/" + fileId + "?sv=2019-02-02&sig=" + blobSigs[fileId];
        }

        void Blob(HttpListenerContext ctx, string fileId, byte[] data, string body)
        {
            var query = ctx.Request.QueryString;
            if (!blobSigs.ContainsKey(fileId) || query["sig"] != blobSigs[fileId])
            {
                Reply(ctx, 403, null);
                return;
            }
            if (query["comp"] == "block")
            {
                blocks[fileId][query["blockid"]] = data;
                Reply(ctx, 201, null);
            }
            else if (query["comp"] == "blocklist")
            {
                List<string> ids = XDocument.Parse(body).Root.Elements("Latest").Select(e => e.Value).ToList();
                if (ids.Any(i => !blocks[fileId].ContainsKey(i)))
                {
                    Reply(ctx, 400, null);
                    return;
                }
                blobs[fileId] = ids.SelectMany(i => blocks[fileId][i]).ToArray();
                Reply(ctx, 201, null);
            }
            else Reply(ctx, 400, null);
        }

        string Sign(string data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(signingKey)) return Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(data)));
        }

        static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static JObject Error(string code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }

        static void Reply(HttpListenerContext ctx, int status, JObject json)
        {
            ctx.Response.StatusCode = status;
            if (json != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            }
            ctx.Response.Close();
        }
    }
}
