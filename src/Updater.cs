/*
 * Runs the update flow in three steps that the caller drives in order. Check asks the server,
 * verifies a signed token, and returns an UpdateInfo only for a newer version. Download fetches
 * the zip, matches it against that info's hash and size, and unpacks it; StartInstall launches the
 * unpacked install script elevated. Failures reach the caller as an ApiException with a short
 * code, a status or 0, and a user-facing message, while a null from Check means no update.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;

namespace Ralnolia
{
    // What the server says about a newer version.
    internal sealed class UpdateInfo
    {
        /// <summary>
        /// Filled only by Check from the verified payload: Sha256 is 64 lower-case hex characters
        /// and Size is the expected byte count.
        /// </summary>
        public Version Version;
        public string Sha256;
        public long   Size;

        public string VersionText { get { return Updater.Normal(Version).ToString(3); } }
        /// <summary>
        /// Converts bytes to mebibytes with one decimal in the current culture, so 3,145,728
        /// becomes 3.0 MB.
        /// </summary>
        public string SizeText    { get { return (Size / 1024.0 / 1024.0).ToString("0.0") + " MB"; } }
    }

    // Check, download and install a new version.
    internal static class Updater
    {
        // RALNOLIA_SERVER, when set, takes the place of the update server.
        private static readonly string Server = Environment.GetEnvironmentVariable("RALNOLIA_SERVER") ?? "https://app.ralnolia.example";
        /// <summary>
        /// The zip address is fixed and not taken from the signed answer; only the signed hash and
        /// size tie the download to it.
        /// </summary>
        private static readonly string ZipUrl = Server + "/downloads/ralnolia-setup.zip";
        /// <summary>
        /// 80 MiB, or 83,886,080 bytes; limits both the size the server declares and the bytes
        /// actually read.
        /// </summary>
        private const long   MaxZip = 80L * 1024 * 1024;

        public static Version Current { get { return typeof(Updater).Assembly.GetName().Version; } }

        private static HttpClient NewClient(int seconds)
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("Ralnolia-Addin/" + RalnoliaApi.Version);
            return c;
        }

        // -------------------------------------------------------------------- check

        public static UpdateInfo Check()
        {
            // One attempt that fails because the server is briefly unready must not send the user
            // back to "can't reach the server", so a failed first attempt is retried once.
            string raw = null;
            // The loop ends when raw is set or an exception escapes, and attempt only reaches 2,
            // where every failure path throws. For example, 503 then 503 gives one retry, then an
            // update_check error with status 503.
            for (var attempt = 1; raw == null; attempt++)
            {
                try
                {
                    using (var http = NewClient(60))
                    {
                        var r = http.GetAsync(Server + "/api/ralnolia/update")
                            .GetAwaiter().GetResult();
                        var code = (int)r.StatusCode;
                        // Only 5xx answers are retried, while a 4xx fails at once; continue leaves
                        // the using block, so the client is disposed first.
                        if (code >= 500 && attempt < 2) continue;   // server error: one retry
                        if (!r.IsSuccessStatusCode)
                            throw new ApiException("update_check", code, code == 404
                                ? "The server doesn't offer updates yet (404). It may still be deploying: try again in a few minutes."
                                : "The update check failed: the server answered " + code
                                  + ". Try again in a few minutes.");
                        raw = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
                catch (ApiException) { throw; }
                catch (Exception e)
                {
                    // Any other failure, such as a timeout or a name lookup error, is retried once
                    // and then reported as offline.
                    if (attempt < 2) continue;
                    throw new ApiException("offline", 0,
                        "Ralnolia can't reach its server to check for updates (" + Reason(e)
                        + "). Check the internet connection, or try again in a minute.", e);
                }
            }

            Dictionary<string, object> j;
            // Unparseable JSON is reported as update_check, not offline.
            try { j = Json.Read(raw); }
            catch (Exception) { throw new ApiException("update_check", 0,
                "The update check got an unexpected answer from the server. Try again in a few minutes."); }
            if (!Json.Bool(j, "available")) return null;

            // Version, hash and size are read from the verified payload pl, never from the outer
            // JSON.
            var pl = Signature.Verify(Json.Str(j, "token"), "kr-update");
            if (pl == null)
                throw new ApiException("bad_signature", 0,
                    "The update answer could not be verified, so nothing was downloaded. "
                    + "Email support@ralnolia.example.");

            var v    = Json.Str(pl, "v");
            var sha  = Json.Str(pl, "sha256");
            var size = Json.Num(pl, "size");
            Version ver;
            // A payload with an unparseable version, a hash that is not 64 characters (a 32-byte
            // SHA-256 in hex) or no size counts as no update.
            if (!Version.TryParse(v ?? "", out ver) || sha == null || sha.Length != 64 || !size.HasValue)
                return null;
            if (Normal(ver) <= Normal(Current)) return null;   // the server never goes backwards
            return new UpdateInfo { Version = ver, Sha256 = sha.ToLowerInvariant(), Size = (long)size.Value };
        }

        // What went wrong, in the user's words.
        private static string Reason(Exception e)
        {
            // A client timeout surfaces as a cancellation, which gets a fixed phrase instead of an
            // exception message.
            if (e is System.Threading.Tasks.TaskCanceledException || e is OperationCanceledException)
                return "no answer within a minute";
            var inner = e.GetBaseException();
            // Messages longer than 160 characters are cut to 160 and end with an ellipsis.
            var msg = inner.Message ?? inner.GetType().Name;
            return msg.Length > 160 ? msg.Substring(0, 160) + "…" : msg;
        }

        // A version comparison does not count the fourth number.
        internal static Version Normal(Version v)
        {
            // Build is -1 when a version has only two parts; clamping it to 0 makes 1.2 compare
            // equal to 1.2.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }

        // -------------------------------------------------------------------- download

        // Downloads, checks the hash, unpacks into LocalAppData, and returns the unpacked folder.
        public static string Download(UpdateInfo info, Action<string> progress)
        {
            // Checked before any network use; a Size above 0 also keeps the percentage division
            // below from dividing by zero.
            if (info.Size <= 0 || info.Size > MaxZip)
                throw new ApiException("update_size", 0, "The update has an unexpected size, so it was not downloaded.");

            var baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Ralnolia\updates");
            // For version 2.4.1 this is updates\2.4.1, with the zip saved beside it as
            // ralnolia-2.4.1.zip.
            var folder  = Path.Combine(baseDir, info.VersionText);
            var zipPath = Path.Combine(baseDir, "ralnolia-" + info.VersionText + ".zip");
            Directory.CreateDirectory(baseDir);

            byte[] bytes;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is read below
                // in 80 KB chunks and progress can be reported.
                using (var http = NewClient(600))
                using (var r = http.GetAsync(ZipUrl, HttpCompletionOption.ResponseHeadersRead)
                                   .GetAwaiter().GetResult())
                {
                    if (!r.IsSuccessStatusCode)
                        throw new ApiException("update_download", (int)r.StatusCode,
                            "The download failed (" + (int)r.StatusCode + "). Try again later.");
                    using (var src = r.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var ms  = new MemoryStream())
                    {
                        var buf = new byte[81920];
                        int n;
                        var lastPct = -1;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            // Counts the bytes actually read, so a body larger than the cap stops
                            // even if the declared size was small.
                            if (ms.Length > MaxZip)
                                throw new ApiException("update_size", 0,
                                    "The download is bigger than expected, so it was stopped.");
                            // With Size 10,000,000, after 5,079,040 bytes pct is 50 and is
                            // reported. Only multiples of 5 are reported, each once, and the
                            // message caps at 100%.
                            var pct = (int)(ms.Length * 100 / info.Size);
                            if (pct != lastPct && progress != null && pct % 5 == 0)
                            {
                                lastPct = pct;
                                progress("Downloading Ralnolia " + info.VersionText + "… " + Math.Min(100, pct) + "%");
                            }
                        }
                        bytes = ms.ToArray();
                    }
                }
            }
            catch (ApiException) { throw; }
            catch (Exception e)
            {
                throw new ApiException("offline", 0,
                    "The download stopped (" + Reason(e) + "). Check the internet connection and try again.", e);
            }

            string hash;
            // BitConverter gives dashed upper-case hex such as AB-CD; removing the dashes and
            // lower-casing gives the form that Check stored.
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            // Both the hash and the exact byte length must match.
            if (hash != info.Sha256 || bytes.Length != info.Size)
                throw new ApiException("update_hash", 0,
                    "The downloaded file did not match the signed update, so it was not installed. "
                    + "A newer build may have just been published: try Check for updates again.");

            File.WriteAllBytes(zipPath, bytes);

            // Unpack to a clean folder - never unpack over a possibly half-superseded copy.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            // The trailing separator keeps the prefix test below from accepting a sibling such as
            // 2.4.10 when the folder is 2.4.1.
            var full = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
            using (var z = ZipFile(zipPath))
            {
                foreach (var e in z.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(folder, e.FullName));
                    // Entries whose resolved path lies outside the folder, such as ones with ..\
                    // segments, are skipped without error.
                    if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\"))
                        Directory.CreateDirectory(target);
                    else
                    {
                        // Parent folders are created for each file, since an archive need not list
                        // its directories.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (var s = e.Open())
                        using (var ofs = File.Create(target)) s.CopyTo(ofs);
                    }
                }
            }
            try { File.Delete(zipPath); } catch (Exception) { }

            // Checked after unpacking: the folder must hold both the install script and the built
            // DLL, or an error is thrown instead of returning the folder.
            if (!File.Exists(Path.Combine(folder, "install.ps1"))
                || !File.Exists(Path.Combine(folder, @"build\Release\Ralnolia.dll")))
                throw new ApiException("update_bad_zip", 0,
                    "The update is missing files. Email support@ralnolia.example.");
            return folder;
        }

        private static ZipArchive ZipFile(string path)
        {
            // The archive owns the file stream and closes it when disposed, which the using block
            // in Download does.
            return new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read);
        }

        // -------------------------------------------------------------------- install

        // Hands off to install.ps1 -Update in the new folder, elevated. Returns false if UAC was cancelled.
        public static bool StartInstall(string dir)
        {
            // Shell execute is required for the runas verb, which asks for elevation; the script
            // path is quoted so folders with spaces work.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(dir, "install.ps1") + "\" -Update")
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = dir
            };
            // Returns true as soon as the process starts, without waiting for the script; Win32
            // errors other than 1223 propagate.
            try { Process.Start(psi); return true; }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return false; }
            // 1223 = "The operation was canceled by the user"
        }
    }
}
