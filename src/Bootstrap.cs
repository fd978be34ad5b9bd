/*
 * Lets the runtime load the BouncyCastle assembly from this program's own folder and adds TLS 1.2
 * to the enabled protocols, once per process.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace Ralnolia {
    // Self-setup before the UI starts.
    //   - AssemblyResolve: load BouncyCastle.Cryptography.dll from the application's folder.
    //   - Enable TLS 1.2 on top of the default protocols.
    internal static class Bootstrap {
        private static bool done = false;

        public static string Folder { get { return Path.GetDirectoryName(typeof(Bootstrap).Assembly.Location); } }

        public static void Init() {
            // Setting the flag first means a repeated call never attaches OnResolve a second time.
            if (done) return;
            done = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
            // The OR keeps every protocol already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs e) {
            AssemblyName name = new AssemblyName(e.Name);
            string shortName = name.Name;
            // Only the short name is compared, so any requested version or key matches; other
            // assemblies get null.
            if (!string.Equals(shortName, "BouncyCastle.Cryptography", StringComparison.OrdinalIgnoreCase)) return null;

            string candidate = Path.Combine(Folder, shortName + ".dll");
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }
    }
}
