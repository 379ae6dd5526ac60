// Stand-in for the TELVILIN cloud library service, not the real service: a small HTTP service on
// 127.0.0.1 that keeps connection codes, connections, assets, their STEP files and thumbnails in
// memory and answers what the add-in's Api sends under /api/v1. Every answer is computed from that
// state. GET /portal shows a page with a new connection code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LibraryService
{
    public sealed class Service : IDisposable
    {
        private sealed class Connection { public string Id, Token, InstallationId, InstallationSecret; }
        private sealed class Asset { public string Id, Name; public int Revision; public bool Current; public byte[] Source, Thumbnail; }

        private readonly HttpListener listener = new HttpListener();
        private readonly string workspace, role;
        private readonly long maxFileBytes;
        private readonly object gate = new object();
        private readonly HashSet<string> codes = new HashSet<string>();
        private readonly List<Connection> connections = new List<Connection>();
        private readonly List<Asset> assets = new List<Asset>();

        public Service(int port, string workspace, string role, long maxFileBytes)
        {
            this.workspace = workspace; this.role = role; this.maxFileBytes = maxFileBytes;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Listen);
        }

        /// <summary>A new pending connection code, 43 URL-safe characters.</summary>
        public string NewCode() { string code = Token(); lock (gate) codes.Add(code); return code; }

        private static string Token()
        {
            byte[] bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var ignored = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200; string type = "application/json"; byte[] body;
            try
            {
                byte[] request;
                using (var input = new MemoryStream()) { context.Request.InputStream.CopyTo(input); request = input.ToArray(); }
                object result;
                lock (gate) result = Answer(context.Request, request);
                if (result is byte[]) { body = (byte[])result; type = context.Request.Url.AbsolutePath.EndsWith(".png") ? "image/png" : "application/octet-stream"; }
                else if (result is string) { body = Encoding.UTF8.GetBytes((string)result); type = "text/html; charset=utf-8"; }
                else body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(result));
            }
            catch (Exception error)
            {
                // A request that is not what the add-in sends, such as a body that is not JSON.
                var failure = error as Failure ?? new Failure(400, "BAD_REQUEST");
                status = failure.Status;
                body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { error = new { code = failure.Code } }));
            }
            try
            {
                context.Response.StatusCode = status; context.Response.ContentType = type; context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private sealed class Failure : Exception { public readonly int Status; public readonly string Code; public Failure(int status, string code) { Status = status; Code = code; } }

        private object Answer(HttpListenerRequest request, byte[] body)
        {
            string method = request.HttpMethod, path = request.Url.AbsolutePath;
            if (method == "GET" && path == "/portal")
                return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>TELVILIN portal</title></head><body><h1>" + WebUtility.HtmlEncode(workspace) +
                    "</h1><p>SOLIDWORKS connection code:</p><p><code id=\"code\">" + NewCode() + "</code></p></body></html>";
            if (!path.StartsWith("/api/v1/")) throw new Failure(404, "NOT_FOUND");
            path = path.Substring(7);
            if (method == "POST" && path == "/solidworks/redeem")
            {
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                object code, installation, secret;
                if (values == null || !values.TryGetValue("code", out code) || !codes.Remove(code as string ?? "")) throw new Failure(400, "PAIRING_EXPIRED");
                values.TryGetValue("installationId", out installation); values.TryGetValue("installationSecret", out secret);
                var connection = new Connection { Id = Guid.NewGuid().ToString(), Token = Token(), InstallationId = installation as string, InstallationSecret = secret as string };
                connections.Add(connection);
                return new { accessToken = connection.Token, connection = new { id = connection.Id } };
            }
            Connection caller = connections.FirstOrDefault(c => request.Headers["Authorization"] == "Bearer " + c.Token && request.Headers["X-TELVILIN-Connection-ID"] == c.Id &&
                request.Headers["X-TELVILIN-Installation-ID"] == c.InstallationId && request.Headers["X-TELVILIN-Installation-Secret"] == c.InstallationSecret);
            if (caller == null) throw new Failure(401, "SESSION_EXPIRED");
            if (path == "/solidworks/connection" && method == "GET") return new { tenant = new { name = workspace }, role, effectivePlan = new { maxFileBytes } };
            if (path == "/solidworks/connection" && method == "DELETE") { connections.Remove(caller); return new { }; }
            if (path == "/assets" && method == "GET") return new { assets = assets.Select(Row).ToList() };
            if (path == "/assets" && method == "POST") return Store(request, body, null);
            Match match = Regex.Match(path, "^/assets/([0-9a-f-]{36})/(preview/thumbnail\\.png|preview/source|versions|thumbnail)$");
            Asset asset = match.Success ? assets.FirstOrDefault(a => a.Id == match.Groups[1].Value) : null;
            if (asset == null) throw new Failure(404, "NOT_FOUND");
            string part = match.Groups[2].Value;
            if (method == "GET" && part == "preview/thumbnail.png") { if (asset.Thumbnail == null) throw new Failure(404, "PREVIEW_NOT_READY"); return asset.Thumbnail; }
            if (method == "GET" && part == "preview/source") return asset.Source;
            if (method == "POST" && part == "versions") return Store(request, body, asset);
            if (method == "POST" && part == "thumbnail") { asset.Thumbnail = body; return new { asset = Row(asset) }; }
            throw new Failure(405, "METHOD_NOT_ALLOWED");
        }

        /// <summary>A new STEP asset at revision 1, or a new current version of a current asset.</summary>
        private object Store(HttpListenerRequest request, byte[] body, Asset previous)
        {
            if (role != "OWNER" && role != "ADMIN") throw new Failure(403, "MANAGER_REQUIRED");
            if (body.Length > maxFileBytes) throw new Failure(413, "FILE_TOO_LARGE");
            string name = Uri.UnescapeDataString(request.Headers["X-TELVILIN-Filename"] ?? "");
            if (name.Length == 0) throw new Failure(400, "FILENAME_REQUIRED");
            if (previous != null && !previous.Current) throw new Failure(409, "VERSION_CONFLICT");
            var asset = new Asset { Id = Guid.NewGuid().ToString(), Name = name, Revision = previous == null ? 1 : previous.Revision + 1, Current = true, Source = body };
            if (previous != null) previous.Current = false;
            assets.Add(asset);
            return new { asset = Row(asset) };
        }

        private static object Row(Asset asset)
        {
            return new { id = asset.Id, name = asset.Name, sourceName = asset.Name, kind = "STEP", revision = asset.Revision, isCurrent = asset.Current };
        }

        public void Dispose() { listener.Close(); }

        /// <summary>LibraryService [--port 8765] [--workspace NAME] [--role OWNER|ADMIN|MEMBER] [--max-file-bytes N]</summary>
        static void Main(string[] args)
        {
            Func<string, string, string> option = (name, fallback) => { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback; };
            int port = int.Parse(option("--port", "8765"));
            var service = new Service(port, option("--workspace", "Demo workspace"), option("--role", "OWNER"), long.Parse(option("--max-file-bytes", "52428800")));
            Console.WriteLine("Library service stand-in on http://127.0.0.1:" + port + "/api/v1");
            Console.WriteLine("Portal: http://127.0.0.1:" + port + "/portal");
            Console.WriteLine("Connection code: " + service.NewCode());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
