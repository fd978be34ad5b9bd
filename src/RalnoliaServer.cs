/*
 * Talks to the account server over HTTP with JSON bodies. Each public RalnoliaApi call builds a
 * body and passes it to Send, which adds a bearer token and machine header when a session is given
 * and turns transport failures and non-success statuses into ApiException. Json wraps
 * JavaScriptSerializer with getters that return null or a default on missing or wrongly typed keys
 * instead of throwing. Sign-in, migration charges and export approvals check signed tokens through
 * Signature.Verify and raise bad_signature on a mismatch. Migrations and exports take two steps: a
 * charge or approval carrying a requestId, then a finish call with the id the server returned.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralnolia
{
    // The Ralnolia account server: sign-in, licence, credits, layouts, migrations and exports.

    // The small JSON reader/writer the Ralnolia server protocol is built on.
    internal static class Json
    {
        /// <summary>
        /// Answers up to 8,388,608 characters deserialize; a longer one throws inside Read, and
        /// Send then treats it as an empty answer.
        /// </summary>
        private static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        public static string Write(object value) { return S.Serialize(value); }

        public static Dictionary<string, object> Read(string text)
        {
            // Empty or blank text gives an empty dictionary, and so does a top-level array or
            // scalar through the as-cast, so a successful Read never returns null.
            if (string.IsNullOrWhiteSpace(text)) return new Dictionary<string, object>();
            return S.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            // A null dictionary and an absent key both give null, so the getters below can be
            // chained on a missing nested object from Obj.
            return d != null && d.TryGetValue(key, out value) ? value : null;
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object value = Get(d, key);
            // Invariant culture keeps number formatting fixed, so 1.5 becomes "1.5" whatever the
            // machine's locale.
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static double? Num(Dictionary<string, object> d, string key)
        {
            object value = Get(d, key);
            if (value == null) return null;
            // Numeric strings such as "3" convert; text that isn't a number gives null instead of
            // an exception.
            try { return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
        }

        public static int? Int(Dictionary<string, object> d, string key)
        {
            double? value = Num(d, key);
            // Math.Round rounds halves to even here, so 2.5 becomes 2 and 3.5 becomes 4.
            return value == null ? (int?)null : (int)Math.Round(value.Value);
        }

        public static bool Bool(Dictionary<string, object> d, string key)
        {
            object value = Get(d, key);
            // Only a real JSON true counts; the string "true" or the number 1 gives false.
            return value is bool && (bool)value;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            // Null when the key is absent or its value isn't a JSON object.
            return Get(d, key) as Dictionary<string, object>;
        }
    }

    // A server answer with an error code.
    internal sealed class ApiException : Exception
    {
        /// <summary>
        /// Either the server's own code or one set by the add-in: "offline", "http_" plus the
        /// status, or "bad_signature".
        /// </summary>
        public readonly string Code;
        /// <summary>
        /// Zero when no HTTP status applies, as with offline or signature failures.
        /// </summary>
        public readonly int Status;
        public ApiException(string code, int status, string message, Exception inner = null)
            : base(message, inner) { Code = code; Status = status; }
    }

    // A licence as the server describes it (plan, shirts, end date).
    internal sealed class LicenseInfo
    {
        public string Plan, PlanLabel, Status, ShopName;
        public DateTime? EndsAt, CycleEnd;
        public int? ShirtsLimit, ShirtsLeft;
        public int ShirtsUsed;
        public string MachineCode, BlockCode, Message;
        public bool CanExport;

        public static LicenseInfo From(Dictionary<string, object> d)
        {
            // A null input gives null, so a missing "license" object leaves License null in the
            // results.
            if (d == null) return null;
            return new LicenseInfo
            {
                Plan = Json.Str(d, "plan"),
                PlanLabel = Json.Str(d, "planLabel"),
                Status = Json.Str(d, "status"),
                ShopName = Json.Str(d, "shopName"),
                EndsAt = Date(Json.Str(d, "endsAt")),
                CycleEnd = Date(Json.Str(d, "cycleEnd")),
                ShirtsLimit = Json.Int(d, "shirtsLimit"),
                ShirtsUsed = Json.Int(d, "shirtsUsed") ?? 0,
                ShirtsLeft = Json.Int(d, "shirtsLeft"),
                MachineCode = Json.Str(d, "machineCode"),
                CanExport = Json.Bool(d, "canExport"),
                BlockCode = Json.Str(d, "blockCode"),
                Message = Json.Str(d, "message"),
            };
        }

        private static DateTime? Date(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            DateTime value;
            // RoundtripKind keeps a trailing Z or offset, and ToLocalTime then shifts the value to
            // this machine's time; text that can't be parsed gives null.
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out value)
                ? (DateTime?)value.ToLocalTime() : null;
        }
    }

    // A signed server approval for a migration or an export.
    internal sealed class Approval
    {
        public string Id;
        public int Credits;
        public LicenseInfo License;
    }

    // The account and licence a successful sign-in returns.
    internal sealed class SignInResult
    {
        public Session Session;
        public LicenseInfo License;
    }

    // The account server.
    internal static class RalnoliaApi
    {
        // RALNOLIA_SERVER, when set, points the add-in at another server (such as a stand-in).
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("RALNOLIA_SERVER") ?? "https://app.addin.example";

        public static string Version
        {
            get { return typeof(RalnoliaApi).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>
        /// One client is shared by every call and created once, when the type is first used.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            HttpClient client = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(45),
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Ralnolia-Addin/" + Version);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        private static Dictionary<string, object> Send(HttpMethod method, string path, object body, Session session)
        {
            HttpRequestMessage message = new HttpRequestMessage(method, path);
            if (body != null)
                message.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
            // Only sign-in passes no session; every other call carries the token and the machine
            // fingerprint.
            if (session != null)
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                message.Headers.Add("X-Ralnolia-Machine", MachineId.Fingerprint());
            }
            HttpResponseMessage response;
            string text;
            try
            {
                // Blocks the calling thread until the answer body is read.
                response = Http.SendAsync(message).GetAwaiter().GetResult();
                text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Any failure while sending or reading, timeouts included, becomes code "offline"
                // with status 0.
                throw new ApiException("offline", 0,
                    "Ralnolia can't reach its server. Check this computer's internet connection and try again.", ex);
            }
            Dictionary<string, object> answer;
            // A body that isn't JSON, such as an HTML error page, becomes an empty dictionary, so
            // the status check below still runs.
            try { answer = Json.Read(text); }
            catch (Exception) { answer = new Dictionary<string, object>(); }
            if (!response.IsSuccessStatusCode)
            {
                int status = (int)response.StatusCode;
                // Uses the server's code and error text when present; a bare 503 with no JSON
                // gives code "http_503" and the generic message.
                throw new ApiException(Json.Str(answer, "code") ?? "http_" + status, status,
                    Json.Str(answer, "error")
                    ?? "The Ralnolia server answered with an error (" + status + "). Try again in a minute.");
            }
            return answer;
        }

        public static SignInResult SignIn(string email, string password)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "email", email },
                { "password", password },
                { "machineId", MachineId.Fingerprint() },
                { "machineName", Environment.MachineName },
            };
            Dictionary<string, object> answer = Send(HttpMethod.Post, "api/ralnolia/sign-in", body, null);
            string token = Json.Str(answer, "token");
            // The token is accepted only if verification under "kr-device" returns a result;
            // otherwise no session is created.
            if (Signature.Verify(token, "kr-device") == null)
                throw new ApiException("bad_signature", 0,
                    "The server's answer could not be verified. Make sure you have the latest Ralnolia, or email support@addin.example.");
            return new SignInResult
            {
                Session = new Session { Token = token, Email = email },
                License = LicenseInfo.From(Json.Obj(answer, "license")),
            };
        }

        public static Dictionary<string, object> Layout(Session session, List<Dictionary<string, object>> pieces, Dictionary<string, object> opts)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "pieces", pieces },
                { "opts", opts },
            };
            // The answer is returned unparsed for the caller to read.
            return Send(HttpMethod.Post, "api/ralnolia/layout", body, session);
        }

        // The credit balance and the cost of one migration.
        public static int[] GetCredits(Session session)
        {
            Dictionary<string, object> answer = Send(HttpMethod.Get, "api/ralnolia/credits", null, session);
            // Element 0 is the balance, defaulting to 0; element 1 is the cost of one migration,
            // defaulting to 3 when the server omits it.
            return new[] { Json.Int(answer, "creditsBalance") ?? 0, Json.Int(answer, "migrationCost") ?? 3 };
        }

        public static Approval ChargeMigration(Session session, string requestId, int sizes)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "requestId", requestId },
                { "sizes", sizes },
            };
            Dictionary<string, object> answer = Send(HttpMethod.Post, "api/ralnolia/migrations", body, session);
            string id = Json.Str(answer, "migrationId");
            Dictionary<string, object> approval = Signature.Verify(Json.Str(answer, "approval"), "kr-migration");
            // The signed approval's "mid" must equal the returned migrationId, so an approval
            // issued for another migration is rejected.
            if (id == null || approval == null || Json.Str(approval, "mid") != id)
                throw new ApiException("bad_signature", 0,
                    "The server's approval could not be verified. Nothing was changed; email support@addin.example.");
            // License stays null here; only the credit balance is taken from this answer.
            return new Approval { Id = id, Credits = Json.Int(answer, "creditsBalance") ?? 0 };
        }

        public static int FinishMigration(Session session, string migrationId, bool ok)
        {
            Dictionary<string, object> body = new Dictionary<string, object> { { "ok", ok } };
            Dictionary<string, object> answer = Send(HttpMethod.Post,
                "api/ralnolia/migrations/" + Uri.EscapeDataString(migrationId) + "/finish", body, session);
            // The new balance, or 0 when the answer lacks it.
            return Json.Int(answer, "creditsBalance") ?? 0;
        }

        public static Approval ApproveExport(Session session, string requestId, int shirts, string jobName)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "requestId", requestId },
                { "shirts", shirts },
                { "jobName", jobName ?? "" },
            };
            Dictionary<string, object> answer = Send(HttpMethod.Post, "api/ralnolia/exports", body, session);
            string id = Json.Str(answer, "exportId");
            Dictionary<string, object> approval = Signature.Verify(Json.Str(answer, "approval"), "kr-approval");
            if (id == null || approval == null || Json.Str(approval, "eid") != id
                || (Json.Int(approval, "shirts") ?? -1) != shirts)
                throw new ApiException("bad_signature", 0,
                    "The server's approval could not be verified. Nothing was exported; email support@addin.example.");
            // Credits stays 0 here; the licence comes from the answer's nested "license" object.
            return new Approval { Id = id, License = LicenseInfo.From(Json.Obj(answer, "license")) };
        }

        public static LicenseInfo FinishExport(Session session, string exportId, int exported)
        {
            Dictionary<string, object> body = new Dictionary<string, object> { { "exported", exported } };
            // Unlike sign-in and approval, the licence fields are read from the top level of the
            // answer.
            return LicenseInfo.From(Send(HttpMethod.Post,
                "api/ralnolia/exports/" + Uri.EscapeDataString(exportId) + "/finish", body, session));
        }

        public static LicenseInfo GetLicense(Session session)
        {
            // Reads the licence fields from the top level of the answer, as FinishExport does.
            return LicenseInfo.From(Send(HttpMethod.Get, "api/ralnolia/license", null, session));
        }
    }
}
