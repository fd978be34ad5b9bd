using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Ralnolia
{
    internal sealed class Session
    {
        public string Token;
        public string Email;
    }

    /// <summary>
    /// Keeps the email-login session between runs, encrypted with Windows DPAPI
    /// (bound to this Windows user on this machine) so other apps/accounts can't read it.
    /// </summary>
    internal static class SessionStore
    {
        /// <summary>
        /// The same entropy is needed to Protect and Unprotect. Changing this string makes every
        /// existing session file unreadable, and Load then returns null.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ralnolia session v1");

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralnolia"); }
        }
        static string FilePath { get { return Path.Combine(Folder, "session.dat"); } }

        /// <summary>Returns the saved session if one exists and its token isn't obviously broken/expired, else null.</summary>
        public static Session Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // This throws when another Windows user's file is read or when the data has been
                // altered, and the catch below turns that into "no session".
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                Dictionary<string, object> obj = Json.Read(Encoding.UTF8.GetString(plain));
                Session s = new Session { Token = Json.Str(obj, "token"), Email = Json.Str(obj, "email") };
                // The token is re-verified on every load, so an expired or wrongly typed token is
                // discarded while the file stays on disk.
                if (Signature.Verify(s.Token, "kr-device") == null) return null;
                return s;
            }
            catch (Exception) { return null; }
        }

        public static void Save(Session s)
        {
            Directory.CreateDirectory(Folder);
            byte[] plain = Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object> { { "token", s.Token }, { "email", s.Email } }));
            // This replaces any earlier file. Disk and DPAPI errors reach the caller, unlike in
            // Load and Clear.
            File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        }

        public static void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { }
        }
    }
}
