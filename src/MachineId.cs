using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Ralnolia
{
    // This computer's fingerprint = the SHA-256 of the board UUID combined with the
    // Windows MachineGuid.
    internal static class MachineId
    {
        private static readonly object Gate = new object();
        private static string cached;

        /// <summary>
        /// Computed once and reused for the life of the process. The lock makes concurrent first
        /// callers share one result. A throw caches nothing, so the next call tries again.
        /// </summary>
        public static string Fingerprint()
        {
            lock (Gate)
            {
                if (cached != null) return cached;

                // The board UUID needs WMI, which can be broken or locked down on some
                // PCs; a bad result beats an exception — fall back to the MachineGuid alone.
                string uuid = SmbiosUuid();
                if (!UsableUuid(uuid)) uuid = "";
                string guid = MachineGuid();

                if (uuid.Length == 0 && guid.Length == 0)
                    throw new InvalidOperationException(
                        "Ralnolia could not read this computer's ID. Email support@helpdesk.example for help.");

                using (SHA256 sha = SHA256.Create())
                {
                    // The prefix, separators, casing and order are all part of the hash. Changing
                    // any of them gives every machine a new fingerprint.
                    byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes("ralnolia|" +
                                                    uuid.ToUpperInvariant() + "|" + guid.ToLowerInvariant()));
                    StringBuilder hex = new StringBuilder(64);
                    // 32 digest bytes become 64 lowercase hex characters.
                    foreach (byte b in digest) hex.Append(b.ToString("x2"));
                    cached = hex.ToString();
                }
                return cached;
            }
        }

        private static string MachineGuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same key as a 64-bit one instead
                // of the redirected copy.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return ((k == null ? null : k.GetValue("MachineGuid")) as string ?? "").Trim();
            }
            catch (Exception) { return ""; }
        }

        // The motherboard's firmware UUID; blank when not exposed or WMI is unavailable.
        private static string SmbiosUuid()
        {
            try
            {
                using (ManagementObjectSearcher s =
                           new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        string u = o["UUID"] as string;
                        // The first non-blank UUID returned is used.
                        if (!string.IsNullOrWhiteSpace(u)) return u.Trim();
                    }
            }
            catch (Exception) { }
            return "";
        }

        // "00000000-..." / "ffffffff-..." mean the firmware didn't set a real UUID.
        private static bool UsableUuid(string uuid)
        {
            string u = (uuid ?? "").Replace("-", "").ToUpperInvariant();
            // Fewer than 32 hex digits once dashes are removed is rejected.
            if (u.Length < 32) return false;
            // All-zero or all-F values trim to empty and are rejected.
            return u.Trim('0').Length > 0 && u.Trim('F').Length > 0;
        }
    }
}
