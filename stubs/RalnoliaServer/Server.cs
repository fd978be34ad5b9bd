/*
 * Start launches Serve on a background thread, which blocks in GetContext and hands each request
 * to the thread pool. Answer asks Route for a body and turns any exception there into a 400
 * bad_request. It writes a byte array as a zip and anything else as JSON. Start must follow the
 * constructor, which registers the prefix. Dispose closes the listener, which makes GetContext
 * throw and ends the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalnoliaStandIn
{
    // Stand-in for the Ralnolia account server (RalnoliaApi in src/RalnoliaServer.cs and Updater in
    // src/Updater.cs), over HTTP on 127.0.0.1. It holds no signing key, so it signs nobody in and
    // approves nothing: sign-in, licence and exports are refused, credits are unpaid (0) and a
    // migration charge is refused with "no_credits". Layouts are packed for real (Packer), and
    // updates come from a folder of releases, each named <version>.zip; the update check answers
    // unsigned, so the add-in refuses what it offers.
    public sealed class Server : IDisposable
    {
        private const int MigrationCost = 3;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        private readonly HttpListener listener = new HttpListener();
        private Thread loop;

        public readonly string Url;
        public readonly string Releases;

        public Server(int port, string releases)
        {
            Url = "http://127.0.0.1:" + port;
            Releases = Path.GetFullPath(releases);
            listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Serve) { IsBackground = true };
            loop.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }   // closed
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            int status = 200;
            object body;
            try { body = Route(req.HttpMethod, req.Url.AbsolutePath.TrimEnd('/'), req, ref status); }
            catch (Exception e) { status = 400; body = Error("bad_request", "The request could not be read: " + e.Message); }
            byte[] bytes = body as byte[] ?? Encoding.UTF8.GetBytes(Json.Serialize(body));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = body is byte[] ? "application/zip" : "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }   // the caller went away
        }

        // The answer for one request: a JSON object, or the bytes of a release zip.
        private object Route(string method, string path, HttpListenerRequest req, ref int status)
        {
            const string api = "/api/ralnolia/";
            string[] parts = path.StartsWith(api) ? path.Substring(api.Length).Split('/') : new string[0];
            string call = method + " " + (parts.Length == 3 ? parts[0] + "/{id}/" + parts[2] : string.Join("/", parts));
            switch (path == "/downloads/ralnolia-setup.zip" ? method + " download" : call)
            {
                case "POST sign-in":
                    status = 401;
                    return Error("sign_in_refused",
                        "This is the Ralnolia stand-in server: it signs nobody in, so sign-in is refused.");
                case "GET license":
                case "POST exports":
                case "POST exports/{id}/finish":
                    status = 401;
                    return Error("signed_out",
                        "This is the Ralnolia stand-in server: it has signed nobody in, so it knows no licence for this session.");
                case "GET credits":
                    return new Dictionary<string, object> { { "creditsBalance", 0 }, { "migrationCost", MigrationCost } };
                case "POST migrations":
                    status = 402;
                    return Error("no_credits", "You have 0 credits and a migration costs " + MigrationCost
                        + ". This is the Ralnolia stand-in server: it sells no credits.");
                case "POST migrations/{id}/finish":
                    status = 404;
                    return Error("no_migration", "There is no migration " + parts[1] + " to finish.");
                case "POST layout":
                    return Layout(ReadBody(req), ref status);
                case "GET update":
                    return Update(req.UserAgent);
                case "GET download":
                    FileInfo zip = Newest();
                    if (zip != null) return File.ReadAllBytes(zip.FullName);
                    status = 404;
                    return Error("no_release", "No release is published.");
                default:
                    status = 404;
                    return Error("not_found", "The stand-in server has no " + method + " " + path + ".");
            }
        }

        private static Dictionary<string, object> Error(string code, string message)
        {
            return new Dictionary<string, object> { { "code", code }, { "error", message } };
        }

        private static Dictionary<string, object> ReadBody(HttpListenerRequest req)
        {
            using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8))
                return Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>
                       ?? new Dictionary<string, object>();
        }

        private static double Num(Dictionary<string, object> d, string key)
        {
            object value;
            return d != null && d.TryGetValue(key, out value) && value != null
                ? Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }

        // Packs {pieces: [{key, w, h}], opts: {canvasW, canvasH, gap, upright}} with Packer. A square that
        // fits on no canvas is left out of "placements" and its index listed in "unplaced".
        private static object Layout(Dictionary<string, object> body, ref int status)
        {
            object value;
            Dictionary<string, object> opts = body.TryGetValue("opts", out value) ? value as Dictionary<string, object> : null;
            IList pieces = body.TryGetValue("pieces", out value) ? value as IList : null;
            Packer packer = new Packer(Num(opts, "canvasW"), Num(opts, "canvasH"), Math.Max(0, Num(opts, "gap")),
                opts != null && opts.TryGetValue("upright", out value) && value is bool && (bool)value);
            if (pieces == null || packer.Width <= 0 || packer.Length <= 0)
            {
                status = 400;
                return Error("bad_request", "A layout needs pieces and opts with a positive canvasW and canvasH.");
            }
            Packer.Square[] squares = pieces.Cast<object>().Select(p => new Packer.Square
            {
                W = Num(p as Dictionary<string, object>, "w"),
                H = Num(p as Dictionary<string, object>, "h"),
            }).ToArray();
            packer.Pack(squares);
            List<object> placements = new List<object>(), unplaced = new List<object>();
            for (int i = 0; i < squares.Length; i++)
            {
                Packer.Square s = squares[i];
                if (s.Canvas == 0) unplaced.Add(i);
                else placements.Add(new Dictionary<string, object>
                {
                    { "canvas", s.Canvas }, { "x", Math.Round(s.X, 4) }, { "y", Math.Round(s.Y, 4) }, { "rotated", s.Rotated },
                });
            }
            return new Dictionary<string, object>
            {
                { "placements", placements },
                { "used", packer.Used.Select(u => (object)Math.Round(u, 4)).ToList() },
                { "unplaced", unplaced },
            };
        }

        // The newest release zip in the releases folder, or null.
        private FileInfo Newest()
        {
            if (!Directory.Exists(Releases)) return null;
            Version v;
            return new DirectoryInfo(Releases).GetFiles("*.zip")
                .Where(f => Version.TryParse(Path.GetFileNameWithoutExtension(f.Name), out v))
                .OrderByDescending(f => Version.Parse(Path.GetFileNameWithoutExtension(f.Name)))
                .FirstOrDefault();
        }

        // Versions compare on three numbers, as the add-in compares them.
        private static Version Normal(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }

        // The add-in sends its version only in its User-Agent ("Ralnolia-Addin/1.0.0"). A newer release
        // is described without the signed "token" the add-in requires, since the stand-in has no key.
        private object Update(string userAgent)
        {
            Version caller;
            string sent = (userAgent ?? "").Split(' ').FirstOrDefault(p => p.StartsWith("Ralnolia-Addin/"));
            if (sent == null || !Version.TryParse(sent.Substring("Ralnolia-Addin/".Length), out caller))
                caller = new Version(0, 0);
            FileInfo zip = Newest();
            Version newest = zip == null ? null : Version.Parse(Path.GetFileNameWithoutExtension(zip.Name));
            if (newest == null || Normal(newest) <= Normal(caller))
                return new Dictionary<string, object> { { "available", false } };
            string sha;
            using (SHA256 hash = SHA256.Create())
            using (FileStream f = zip.OpenRead())
                sha = BitConverter.ToString(hash.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            return new Dictionary<string, object>
            {
                { "available", true }, { "v", newest.ToString() }, { "size", zip.Length }, { "sha256", sha },
            };
        }
    }
}
