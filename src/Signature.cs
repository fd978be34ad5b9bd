/*
 * Checks tokens made of a base64url payload and a base64url Ed25519 signature joined by one dot.
 * The signature is verified against an embedded public key before the payload is decoded. The
 * payload must then carry the expected typ and an exp still in the future. Every failure,
 * including thrown decoding errors, becomes a null result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Ralnolia
{
    /// <summary>
    /// Ed25519 verification of server-signed tokens.
    /// </summary>
    internal static class Signature
    {
        const string ServerPublicKey = "MCowBQYDK2VwAyEAXSnj66FWFkG+YMe7nFUot43qBUjAhuHeYtPzL5ApWqQ=";

        static byte[] RawPublicKey()
        {
            // The key is stored as base64 SubjectPublicKeyInfo, and only its final 32 bytes, the
            // raw Ed25519 key, are used.
            byte[] spki = Convert.FromBase64String(ServerPublicKey);
            byte[] raw = new byte[32];
            Buffer.BlockCopy(spki, spki.Length - 32, raw, 0, 32); // SPKI: fixed 12-byte header
            return raw;
        }

        public static byte[] FromBase64Url(string s)
        {
            string b = s.Replace('-', '+').Replace('_', '/');
            // Padding removed by base64url is restored: two "=" for a remainder of 2 and one for
            // 3. A remainder of 1 cannot be valid, so Convert throws and Verify returns null.
            switch (b.Length % 4) { case 2: b += "=="; break; case 3: b += "="; break; }
            return Convert.FromBase64String(b);
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, as a double, for comparison with the payload's exp.
        /// </summary>
        public static double UnixNow() { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        /// <summary>Verifies a "&lt;b64url payload&gt;.&lt;b64url sig&gt;" token; returns the payload object or null.</summary>
        public static Dictionary<string, object> Verify(string token, string typ)
        {
            // Empty or over-long tokens are rejected before any splitting or decoding work.
            if (string.IsNullOrEmpty(token) || token.Length > 4000) return null;
            string[] parts = token.Split('.');
            if (parts.Length != 2) return null;
            try
            {
                byte[] sig = FromBase64Url(parts[1]);
                if (sig.Length != 64) return null;
                // The signature covers the ASCII of the still-encoded payload segment, so it is
                // checked before the payload is decoded or trusted.
                if (!Ed25519Verify(Encoding.ASCII.GetBytes(parts[0]), sig)) return null;
                byte[] payloadBytes = FromBase64Url(parts[0]);
                Dictionary<string, object> obj = Json.Read(Encoding.UTF8.GetString(payloadBytes));
                if (Json.Str(obj, "typ") != typ) return null;
                double? exp = Json.Num(obj, "exp");
                // A missing exp is rejected like an expired one. An exp equal to the current
                // second already counts as expired.
                if (!exp.HasValue || exp.Value <= UnixNow()) return null;
                return obj;
            }
            catch (Exception) { return null; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Ed25519Verify(byte[] message, byte[] signature)
        {
            // A fresh key object and signer are built on each call, so no verifier state is shared
            // between calls.
            Ed25519PublicKeyParameters pub = new Ed25519PublicKeyParameters(RawPublicKey(), 0);
            Ed25519Signer verifier = new Ed25519Signer();
            verifier.Init(false, pub);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
    }
}
