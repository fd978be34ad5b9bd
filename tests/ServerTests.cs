/*
 * Runs the client calls against a local Server started once on a free loopback port. Sign-in,
 * licence and export should be refused with status 401, credits should come back unpaid, layout
 * packing should keep pieces apart inside their canvases, and an update should be refused unless
 * it is signed and matches the expected size and hash. StartServer sets the environment variable
 * before any client call reads it. Each test deletes the releases folder on entry and exit, so a
 * release exists only after Publish writes it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Ralnolia;
using RalnoliaStandIn;
using Xunit;

// Against the account server stand-in (stubs/RalnoliaServer): sign-in,
// credits, export approval, layout packing, update check and download.
public class ServerTests : IDisposable
{
    // One stand-in for the run. RalnoliaApi and Updater read RALNOLIA_SERVER once, so it is set
    // here, before either is first used; other tests that call the server touch Server first.
    internal static readonly Server Server = StartServer();
    static readonly Session S = new Session { Token = "t", Email = "e" };

    static Server StartServer()
    {
        // Port 0 lets the system choose a free port; the listener is stopped so that the Server
        // can bind the same number.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // A GUID in the folder name gives each run its own releases folder under the temp path.
        Server server = new Server(port, Path.Combine(Path.GetTempPath(), "ralnolia-releases-" + Guid.NewGuid().ToString("N")));
        server.Start();
        Environment.SetEnvironmentVariable("RALNOLIA_SERVER", server.Url);
        return server;
    }

    // Each test starts with nothing published and removes what it published.
    public ServerTests() { Dispose(); }

    /// <summary>
    /// xUnit calls Dispose after every test, and the constructor calls it too, so leftovers from an
    /// earlier run are cleared; a missing folder is skipped.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(Server.Releases)) Directory.Delete(Server.Releases, true);
    }

    [Fact]
    public void SignInIsRefusedWithTheServersMessage()
    {
        ApiException e = Assert.Throws<ApiException>(() => RalnoliaApi.SignIn("e@x.example", "pw"));
        Assert.Equal(401, e.Status);
        Assert.Contains("signs nobody in", e.Message);
        Assert.Null(SessionStore.Load());
    }

    [Fact]
    public void CreditsAreUnpaidAndTheChargeIsRefused()
    {
        Assert.Equal(new[] { 0, 3 }, RalnoliaApi.GetCredits(S));
        Assert.Equal("no_credits", Assert.Throws<ApiException>(() => RalnoliaApi.ChargeMigration(S, "r", 2)).Code);
    }

    [Fact]
    public void LicenceAndExportAreRefused()
    {
        Assert.Equal(401, Assert.Throws<ApiException>(() => RalnoliaApi.GetLicense(S)).Status);
        Assert.Equal(401, Assert.Throws<ApiException>(() => RalnoliaApi.ApproveExport(S, "r", 3, "job")).Status);
        Assert.Equal(401, Assert.Throws<ApiException>(() => RalnoliaApi.FinishExport(S, "x", 3)).Status);
    }

    [Fact]
    public void PreviewLayoutPlacesThePiecesOfTheOpenDesign()
    {
        // The header plus three tab-separated rows give three roster rows; with sleeves and shorts
        // this is expected to yield five pieces, too many for one 24 by 16 canvas.
        RosterResult roster = RosterReader.Read("NAME\tNUMBER\tSIZE\nANA\t7\tM\nBEN\t8\t2XL\nCAL\t9\tS\n");
        LayoutResult r = LayoutPlan.Pieces(DesignTests.Master(), roster.Rows, sleeves: true, shorts: true);
        LayoutPlan.Plan(S, r, new ShopSettings { Width = 24, Length = 16 }, 0.35, true);

        Assert.Equal(5, r.Pieces.Count);
        Assert.True(r.CanvasLength.Count >= 2);
        // Canvas is a 1-based index into CanvasLength, and the 1e-6 allowance absorbs
        // floating-point rounding at the canvas end.
        Assert.All(r.Pieces, p => Assert.True(p.Canvas >= 1 && p.Canvas <= r.CanvasLength.Count && p.X + p.W <= 24 && p.Y + p.H <= r.CanvasLength[p.Canvas - 1] + 1e-6));
    }

    /// <summary>
    /// Sides are read in pairs as width then height, and the owner is the pair index, so Pieces(10,
    /// 10, 35, 45) gives a 10x10 piece for owner 0 and a 35x45 piece for owner 1.
    /// </summary>
    static LayoutResult Pieces(params double[] sides)
    {
        LayoutResult r = new LayoutResult();
        for (int i = 0; i < sides.Length; i += 2)
            r.Pieces.Add(new Piece { Owner = i / 2, Kind = PieceKind.Body, Page = "L", W = sides[i], H = sides[i + 1] });
        return r;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PlanPacksEveryPieceInsideItsCanvasWithTheGap(bool upright)
    {
        ShopSettings shop = new ShopSettings { Width = 30, Length = 40 };
        // The eleven pieces cover 5*252 + 2*192 + 2*80 + 145 + 195 = 2144 square units against
        // 1200 for one 30 by 40 canvas, so more than one canvas is needed; 29x5 and 5x39 nearly
        // span the width and length.
        LayoutResult r = Pieces(14, 18, 14, 18, 14, 18, 14, 18, 14, 18, 12, 16, 12, 16, 8, 10, 8, 10, 29, 5, 5, 39);
        const double gap = 0.5, e = 1e-6;
        LayoutPlan.Plan(S, r, shop, gap, upright);

        Assert.Equal(30, r.Width);
        Assert.True(r.CanvasLength.Count > 1);
        for (int c = 1; c <= r.CanvasLength.Count; c++)
        {
            Piece[] on = r.Pieces.Where(p => p.Canvas == c).ToArray();
            // A rotated piece swaps W and H, so a canvas's length must equal the lowest bottom
            // edge among its pieces, to four decimal places.
            Assert.Equal(on.Max(p => p.Y + (p.Rotated ? p.W : p.H)), r.CanvasLength[c - 1], 4);
            Assert.True(r.CanvasLength[c - 1] <= shop.Length);
            foreach (Piece a in on)
            {
                Assert.True(a.X >= 0 && a.Y >= 0 && a.X + (a.Rotated ? a.H : a.W) <= shop.Width + e);
                foreach (Piece b in on.Where(b => b != a))
                    Assert.True(a.X + (a.Rotated ? a.H : a.W) + gap <= b.X + e || b.X + (b.Rotated ? b.H : b.W) + gap <= a.X + e
                             || a.Y + (a.Rotated ? a.W : a.H) + gap <= b.Y + e || b.Y + (b.Rotated ? b.W : b.H) + gap <= a.Y + e);
            }
        }
        Assert.All(r.Pieces, p => Assert.InRange(p.Canvas, 1, r.CanvasLength.Count));
        if (upright) Assert.DoesNotContain(r.Pieces, p => p.Rotated);
    }

    // The stand-in leaves out a square that fits no canvas, so its placements don't match the pieces.
    [Fact]
    public void PlanRefusesPlacementsThatDontMatchThePieces()
    {
        // At 35x45 the second piece exceeds 30x40 whichever way it is turned, so Plan is expected
        // to throw bad_plan.
        LayoutResult r = Pieces(10, 10, 35, 45);
        Assert.Equal("bad_plan", Assert.Throws<ApiException>(() =>
            LayoutPlan.Plan(S, r, new ShopSettings { Width = 30, Length = 40 }, 0.35, false)).Code);
    }

    /// <summary>
    /// leaveOpen keeps the MemoryStream usable after the archive is disposed, which writes the
    /// zip's directory. Each entry holds its own name as text, and the same bytes that are saved as
    /// version.zip are returned for hashing.
    /// </summary>
    static byte[] Publish(string version)
    {
        MemoryStream ms = new MemoryStream();
        Directory.CreateDirectory(Server.Releases);
        using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (string name in new[] { "install.ps1", "build/Release/Ralnolia.dll" })
                using (StreamWriter w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(name);
        File.WriteAllBytes(Path.Combine(Server.Releases, version + ".zip"), ms.ToArray());
        return ms.ToArray();
    }

    [Fact]
    public void UpdateCheckAnswersNoneOrRefusesTheUnsignedOffer()
    {
        // An empty folder gives no update, and a release at the current version is not newer.
        // Version 99.0.0 is newer but unsigned, so Check throws bad_signature.
        Assert.Null(Updater.Check());
        Publish(Updater.Current.ToString(3));
        Assert.Null(Updater.Check());
        Publish("99.0.0");
        Assert.Equal("bad_signature", Assert.Throws<ApiException>(() => Updater.Check()).Code);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, true)]
    [InlineData(0, false)]
    public void DownloadUnpacksOnlyTheZipOfTheGivenSizeAndHash(int extra, bool rightHash)
    {
        byte[] zip = Publish("99.0.0");
        string hash;
        using (SHA256 sha = SHA256.Create())
            hash = BitConverter.ToString(sha.ComputeHash(rightHash ? zip : new byte[1])).Replace("-", "").ToLowerInvariant();
        // The three cases are the exact size and hash, a size one byte too large, and a wrong
        // hash; both failing cases must throw update_hash.
        UpdateInfo info = new UpdateInfo { Version = new Version(99, 0), Sha256 = hash, Size = zip.Length + extra };
        // Download unpacks under this folder in local application data, and the finally block
        // removes it whatever the outcome.
        string updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralnolia", "updates");
        try
        {
            if (extra == 0 && rightHash)
            {
                string folder = Updater.Download(info, null);
                Assert.True(File.Exists(Path.Combine(folder, "install.ps1")));
                Assert.True(File.Exists(Path.Combine(folder, "build", "Release", "Ralnolia.dll")));
            }
            else Assert.Equal("update_hash", Assert.Throws<ApiException>(() => Updater.Download(info, null)).Code);
        }
        finally { if (Directory.Exists(updates)) Directory.Delete(updates, true); }
    }
}
