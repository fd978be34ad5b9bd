using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Ralnolia;
using Xunit;

// The saved sign-in: SessionStore keeps it, and Signature.Verify only lets the server's tokens through.
public class SessionTests
{
    // A token in the server's form (right typ, not expired), signed with a key the test makes, not the server's.
    static string Resigned()
    {
        string payload = B64(Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object>
            { { "typ", "kr-device" }, { "exp", Signature.UnixNow() + 3600 }, { "email", "e" } })));
        Ed25519Signer signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(new SecureRandom()));
        byte[] message = Encoding.ASCII.GetBytes(payload);
        signer.BlockUpdate(message, 0, message.Length);
        return payload + "." + B64(signer.GenerateSignature());
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void SavedSignInIsDroppedUnlessTheServerSignedIt()
    {
        string file = Path.Combine(SessionStore.Folder, "session.dat");
        byte[] kept = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            SessionStore.Save(new Session { Token = Resigned(), Email = "e" });
            Assert.True(File.Exists(file));
            Assert.Null(SessionStore.Load());
            SessionStore.Clear();
            Assert.False(File.Exists(file));
        }
        finally { if (kept != null) File.WriteAllBytes(file, kept); }
    }

    [Theory]
    [InlineData("{0}.{1}")]      // re-signed
    [InlineData("")]
    [InlineData("{0}")]          // no signature
    [InlineData("{0}.{1}.{1}")]  // three parts
    [InlineData("{0}.!{1}")]     // not base64
    [InlineData("{0}.{1}===")]   // wrongly padded: 89 characters
    [InlineData("{0}.{1}AA")]    // a 66-byte signature
    public void VerifyRefusesTokensTheServerDidNotSign(string form)
    {
        string[] parts = Resigned().Split('.');
        Assert.Null(Signature.Verify(string.Format(form, parts[0], parts[1]), "kr-device"));
    }
}
