// Stand-in for the outside package/shop server, as far as the portal screens call it: its JSON
// business interface (<base>/aspwebforms/shared/interface/jsonbusiness.aspx), which takes a POST
// of {"cmd":"...","data":{...},"logmode":"..."} and answers with JSON. A plain HTTP server on
// 127.0.0.1 that keeps the software catalog in memory.
// - cmd "publicShopGetSoftwareCatalog" answers {"data":{"packages":[...]}} with the catalog's
//   packages (softwareid, deployid, releasename, softwarename, manufacturer, product, ...).
//   With a "shopclientid" in the data, only packages added for that shop client or for all are
//   listed.
// - Any other cmd, or another address, answers 404 with {"error":"..."}.
// Packages are put into the catalog with Add().
// Alone: mono ShopServer.exe [port] [catalog.json]   (catalog.json: an array of packages)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ShopServer
{
    public class ShopServer
    {
        public readonly string BaseUrl;
        readonly HttpListener listener = new HttpListener();
        readonly List<KeyValuePair<string, JObject>> packages = new List<KeyValuePair<string, JObject>>();

        public ShopServer(int port = 0)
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
            ShopServer server = new ShopServer(args.Length > 0 ? int.Parse(args[0]) : 0);
            if (args.Length > 1)
                foreach (JObject package in JArray.Parse(File.ReadAllText(args[1]))) server.Add(package);
            server.Start();
            Console.WriteLine("ShopServer listening on " + server.BaseUrl);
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
                    catch (Exception ex) { Reply(ctx, 500, new JObject { ["error"] = ex.Message }); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        // Puts a package into the catalog, for every shop client or for one.
        public void Add(JObject package, string shopClientId = "")
        {
            lock (packages) packages.Add(new KeyValuePair<string, JObject>((shopClientId ?? "").ToLowerInvariant(), package));
        }

        void Handle(HttpListenerContext ctx)
        {
            string body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            if (ctx.Request.HttpMethod != "POST" || !ctx.Request.Url.AbsolutePath.ToLowerInvariant().EndsWith("/aspwebforms/shared/interface/jsonbusiness.aspx"))
            {
                Reply(ctx, 404, new JObject { ["error"] = "no such address" });
                return;
            }
            JObject request = JObject.Parse(body);
            JObject data = request["data"] as JObject ?? new JObject();
            switch ((string)request["cmd"])
            {
                case "publicShopGetSoftwareCatalog":
                    string shopClientId = ((string)data["shopclientid"] ?? "").ToLowerInvariant();
                    JArray list = new JArray();
                    lock (packages)
                        foreach (KeyValuePair<string, JObject> entry in packages.Where(p => p.Key == "" || p.Key == shopClientId))
                            list.Add(entry.Value.DeepClone());
                    Reply(ctx, 200, new JObject { ["data"] = new JObject { ["packages"] = list } });
                    break;
                default:
                    Reply(ctx, 404, new JObject { ["error"] = "unknown cmd " + (string)request["cmd"] });
                    break;
            }
        }

        static void Reply(HttpListenerContext ctx, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
