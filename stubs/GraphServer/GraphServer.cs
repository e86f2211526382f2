// Stand-in for Microsoft's sign-in server (login.microsoftonline.com), Microsoft Graph
// (graph.microsoft.com, v1.0 and beta alike) and the Azure blob storage that Intune hands out for
// app content, as far as clsMSGraphAPI calls them. A plain HTTP server on 127.0.0.1 that keeps
// everything in memory, one store per tenant:
// - POST /{tenant}/oauth2/v2.0/token (grant_type=client_credentials) issues a signed JWT for that
//   tenant and client, with the roles below. Graph answers 401 to a request without such a token.
// - Graph: GET on a collection lists it ({"value":[...]}, one page), GET on an item reads it, POST
//   on a collection creates an item (new id, createdDateTime), PATCH merges, DELETE removes.
//   "microsoft.graph.*" cast segments are skipped and names are not case-sensitive. Query options
//   ($filter, expand, ...) are not applied.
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
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GraphServer
{
    public class GraphServer
    {
        public static readonly string[] Roles = { "DeviceManagementApps.ReadWrite.All", "DeviceManagementManagedDevices.ReadWrite.All", "Group.ReadWrite.All", "User.Read.All" };
        static readonly string[] Containers = { "deviceappmanagement", "devicemanagement", "directory" };

        public readonly string BaseUrl;
        readonly HttpListener listener = new HttpListener();
        readonly byte[] signingKey = new byte[32];
        readonly Dictionary<string, List<JObject>> collections = new Dictionary<string, List<JObject>>();
        readonly Dictionary<string, string> blobSigs = new Dictionary<string, string>();
        readonly Dictionary<string, Dictionary<string, byte[]>> blocks = new Dictionary<string, Dictionary<string, byte[]>>();
        readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();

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
                    catch (Exception ex) { Reply(ctx, 500, Error("InternalServerError", ex.Message)); }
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
            string action = null;
            if (method == "POST" && segs.Count > root && (segs.Count - root) % 2 == 0 && new[] { "commit", "renewupload", "syncdevice" }.Contains(segs[segs.Count - 1]))
            {
                action = segs[segs.Count - 1];
                segs.RemoveAt(segs.Count - 1);
            }
            bool isItem = segs.Count > root && (segs.Count - root) % 2 == 1;
            string collection = string.Join("/", segs.Take(isItem ? segs.Count - 1 : segs.Count));
            List<JObject> items = Items(tenant + "|" + collection);
            JObject item = isItem ? items.FirstOrDefault(i => ((string)i["id"]).ToLowerInvariant() == segs[segs.Count - 1]) : null;
            if (isItem && item == null)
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
            else if (action != null) Reply(ctx, 204, null);
            else if (method == "GET") Reply(ctx, 200, isItem ? item : new JObject { ["value"] = new JArray(items) });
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
                item.Merge(JObject.Parse(body));
                Reply(ctx, 204, null);
            }
            else if (method == "DELETE" && isItem)
            {
                items.Remove(item);
                Reply(ctx, 204, null);
            }
            else Reply(ctx, 405, Error("BadRequest", method + " is not supported here."));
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
