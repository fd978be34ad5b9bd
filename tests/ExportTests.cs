/*
 * Exercises the export step end to end, then the export-folder naming alone. The first test builds
 * a master document with named texts on its design pages, reads a pasted roster, and plans the
 * pieces. It then runs ExportJob.MakeFolder and ExportJob.Build twice, first as JPG and then as
 * PDF, and checks the print canvases, the written files and the warnings. It also checks that the
 * design pages are unchanged. The theory checks only MakeFolder. Every path lives under the
 * per-instance root folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;
using CorelDraw;
using Ralnolia;
using Xunit;

// Export (DockerUI.Export) behind the licence check: ExportJob.MakeFolder and ExportJob.Build
// on the CorelDRAW stand-in, after a preview planned by the account server stand-in.
public class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test run gets its own GUID-named folder,
    /// and ExportRoot is pointed inside it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ralnolia-export-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The delete is recursive, so every export folder that MakeFolder made under root goes with
    /// it.
    /// </summary>
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    // Every shape on the page's first layer, groups opened.
    static IEnumerable<Shape> Deep(Shapes shapes) =>
        Enumerable.Range(1, shapes.Count).Select(i => shapes[i])
            .SelectMany(s => new[] { s }.Concat(s.Type == cdrShapeType.cdrGroupShape ? Deep(s.Shapes) : new Shape[0]));

    // The name and text of each shape on the pages (every shape with its box, when at).
    static string[] Texts(IEnumerable<CorelPage> pages, bool at = false) =>
        pages.SelectMany(p => Deep(p.Layer1.Shapes)).Where(s => at || s.Text != null)
            .Select(s => s.Name + "=" + s.Text?.Story.Text + (at ? "@" + s.LeftX + "," + s.TopY + "," + s.SizeWidth : ""))
            .OrderBy(t => t, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Only file names are kept, sorted ordinally, so the assertions don't depend on the order the
    /// directory lists its files; subfolders are not included.
    /// </summary>
    static string[] Files(string folder) =>
        Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Rounds to six decimals so that sizes built up from sums compare equal, e.g. 22.5000000001
    /// becomes 22.5.
    /// </summary>
    static double[] Round(params double[] v) => v.Select(x => Math.Round(x, 6)).ToArray();

    [Fact]
    public void ExportBuildsThePrintCanvasesAndWritesTheJobFiles()
    {
        CorelApplication app = DesignTests.Master();
        CorelDocument doc = (CorelDocument)app.ActiveDocument;
        // First throws if no page has that name, so a renamed master page fails here.
        Func<string, CorelPage> page = n => doc.PageList.First(p => p.Name == n);
        // M: a two-piece body, the back (left) with the taller number.
        CorelPage m = page("M");
        m.Layer1.CreateArtisticText(5, 12, "NAME").Name = "NAME";
        m.Layer1.CreateArtisticText(5, 6, "##", 4).Name = "back no";
        m.Layer1.CreateArtisticText(2, 3, "DEP. NO. 0000", 0.5).Name = "dep line";
        m.Layer1.CreateArtisticText(7, 3, "REMARKS", 0.5).Name = "remark line";
        m.Layer1.CreateRectangle2(14, 2, 8, 13);
        m.Layer1.CreateArtisticText(15, 12, "Player Name", 0.5).Name = "front name";
        m.Layer1.CreateArtisticText(16, 6, "00", 2).Name = "front no";
        page("SHORTS M").Layer1.CreateArtisticText(2, 9, "PLAYER", 0.5).Name = "shorts name";
        page("SHORTS M").Layer1.CreateArtisticText(3, 4, "NUMBER").Name = "shorts no";
        page("SLEEVE M").Layer1.CreateArtisticText(2, 3, "NAME\r##", 0.5).Name = "sleeve";
        // Snapshot of every non-print page with each shape's box, compared again at the end to
        // prove Build leaves the design untouched.
        CorelPage[] design = doc.PageList.Where(p => !ExportJob.IsPrintPage(p)).ToArray();
        string[] before = Texts(design, true);

        // The 2X row (CAL) meets a 2X page without NAME or DEP text, which yields the two
        // "missing" warnings below; the NO NAME row leaves front, sleeve and shorts names blank.
        RosterResult roster = RosterReader.Read(
            "NAME\tNUMBER\tSIZE\tFRONT NAME\tFRONT NUMBER\tSLEEVE NAME\tSHORTS NAME\tSHORTS NUMBER\tDEP\tREMARKS\n" +
            "MAXIMILIANO RODRIGUEZ\t7\tM\tMAX\t17\tRODRIGUEZ\tMAXI\t70\tD-042\tCaptain\n" +
            "NO NAME\t5\tM\t\t15\t\t\t\t\tNo shorts, sleeveless\n" +
            "CAL\t9\t2X\t\t\t\t\t\t31\t\n");
        // The CSV below shows shorts and sleeve pieces only for the first row, the one with a
        // shorts number.
        LayoutResult plan = LayoutPlan.Pieces(app, roster.Rows, sleeves: true, shorts: true);
        ShopSettings shop = new ShopSettings { Width = 24, Length = 30, Dpi = 1400, NameMax = 5, ExportRoot = root };
        // The discarded read makes sure ServerTests.Server is initialized before Plan runs.
        _ = ServerTests.Server;
        // Plan fills each piece's Canvas, X, Y and Rotated and the plan's CanvasLength, which the
        // later asserts compare against.
        LayoutPlan.Plan(new Session { Token = "t", Email = "e" }, plan, shop, 0.5, false);

        // First run: JPG at a dpi the 32,000 px limit lowers; the earlier PRINT page stays.
        string jpg = ExportJob.MakeFolder(shop, "Lions");
        // At 24 in wide, 1400 dpi gives 33,600 px, over the limit; 32,000 / 24 = 1333.3, taken
        // down to 1333.
        ExportResult first = ExportJob.Build(app, plan, shop, "Lions", jpg, false);
        string sleeves = "Sleeves are placed as one set per player (not interlocked yet), so the canvases are a little longer than the macro's.";
        string[] missing = { "No NAME, PLAYER or PLAYER NAME text found on: 2X.", "No DEP. NO. 0000 text found on: 2X (it must be live text, not curves)." };
        Assert.Equal(new[] { "Images can't be wider than 32,000 px, so this export uses 1333 dpi.", sleeves }.Concat(missing), first.Warnings);
        Assert.Equal(new[] { 2, 2, 1333 }, new[] { first.Canvases, first.Files, first.Dpi });
        Assert.Empty(first.Errors);
        Assert.Equal(new[] { "Job Sheet.html", "Job list.csv", "PRINT 01 of 02.jpg", "PRINT 02 of 02.jpg" }, Files(jpg));
        for (int i = 1; i <= 2; i++)
            Assert.StartsWith("Stand-in export: cdrJPEG cdrRGBColorImage 1333x1333 dpi cdrCompressionNone\nPage PRINT 0" + i + " 24 x ",
                File.ReadAllText(Path.Combine(jpg, "PRINT 0" + i + " of 02.jpg")));
        // Fields are quoted and lines end in CRLF; No. is the roster row plus one, padded to three
        // digits; DEP NO. keeps the digits of "D-042" as "042"; shorts list their shorts number,
        // 70.
        Assert.Equal("Canvas,No.,Name,Number,DEP NO.,Size,Piece,Rotated,Remarks\r\n" +
            "\"PRINT 01\",\"001\",\"MAXIMILIANO RODRIGUEZ\",\"7\",\"042\",\"M\",\"Body\",\"\",\"Captain\"\r\n" +
            "\"PRINT 01\",\"002\",\"NO NAME\",\"5\",\"\",\"M\",\"Body\",\"\",\"No shorts, sleeveless\"\r\n" +
            "\"PRINT 02\",\"001\",\"MAXIMILIANO RODRIGUEZ\",\"70\",\"042\",\"M\",\"Shorts\",\"Rotated\",\"Captain\"\r\n" +
            "\"PRINT 02\",\"001\",\"MAXIMILIANO RODRIGUEZ\",\"7\",\"042\",\"M\",\"Sleeves\",\"\",\"Captain\"\r\n" +
            "\"PRINT 02\",\"003\",\"CAL\",\"9\",\"31\",\"2X\",\"Body\",\"Rotated\",\"\"\r\n",
            File.ReadAllText(Path.Combine(jpg, "Job list.csv")));
        // The first three bytes are the UTF-8 byte-order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(jpg, "Job list.csv")).Take(3));
        // Three print pages: the one already in the master plus the two this run added.
        Assert.Equal(3, ExportJob.CountPrintPages(app));

        // Second run: PDF at full dpi, earlier PRINT pages removed, into a folder of its own.
        shop.Format = "PDF";
        string pdf = ExportJob.MakeFolder(shop, "Lions");
        // With the last argument true, the earlier PRINT pages go, including those from the first
        // run, as the page list at 306 shows.
        ExportResult second = ExportJob.Build(app, plan, shop, "Lions", pdf, true);
        Assert.Equal(new[] { sleeves }.Concat(missing), second.Warnings);
        // PDF has no pixel limit here, so the full 1400 dpi stays and the 32,000 px warning is
        // absent.
        Assert.Equal(new[] { 2, 1400 }, new[] { second.Files, second.Dpi });
        Assert.Equal(new[] { "Job Sheet.html", "Job list.csv", "PRINT 01 of 02.pdf", "PRINT 02 of 02.pdf" }, Files(pdf));
        Assert.Equal(new[] { "S", "M", "XL", "2X", "Medium", "SLEEVE M", "SHORTS M", "Jersey L", "SANDO M", "FINAL", "PRINT 01", "PRINT 02" },
            doc.PageList.Select(p => p.Name));
        string sheet = File.ReadAllText(Path.Combine(pdf, "Job Sheet.html"));
        // Splitting on "<section>" leaves one leading part plus one per canvas, so 3 means two
        // canvases.
        Assert.Equal(3, sheet.Split(new[] { "<section>" }, StringSplitOptions.None).Length);
        // Three pieces on PRINT 02, matching its three CSV lines.
        Assert.Contains("<h2>PRINT 02<small>22.5 in long &middot; 3 piece(s)</small></h2>", sheet);
        Assert.Contains("24 in wide &middot; 1400 dpi &middot; PDF RGB", sheet);
        Assert.Contains("<td><b>CAL</b></td><td>9</td><td>31</td><td>2X</td><td>Body (turned)</td><td></td>", sheet);

        CorelPage[] canvases = { page("PRINT 01"), page("PRINT 02") };
        for (int i = 0; i < 2; i++)
        {
            Assert.StartsWith("Stand-in export: PDF pdfRGB\nPage PRINT 0" + (i + 1) + " ", File.ReadAllText(Path.Combine(pdf, "PRINT 0" + (i + 1) + " of 02.pdf")));
            // The canvas is the sheet width by its used length, the white EXPORT AREA at the back.
            Assert.Equal(Round(24, plan.CanvasLength[i]), Round(canvases[i].Width, canvases[i].Height));
            // The export area is the last item, the one at the back.
            Shape area = canvases[i].Layer1.Items.Last();
            Assert.Equal("EXPORT AREA 24in", area.Name);
            // It spans the whole canvas, from bottom 0 to the used length at the top.
            Assert.Equal(Round(0, 0, 24, plan.CanvasLength[i]), Round(area.LeftX, area.BottomY, area.RightX, area.TopY));
            Assert.True(area.Fill.UniformColor.IsSame(app.CreateRGBColor(255, 255, 255)));
        }
        // Each piece at its planned spot, turned where planned.
        Assert.Contains(plan.Pieces, p => p.Rotated);
        foreach (Piece p in plan.Pieces)
        {
            CorelPage c = canvases[p.Canvas - 1];
            // Each placed piece is named "NNN Name - Page"; Single fails on a missing or
            // duplicated name.
            Shape one = c.Layer1.Items.Single(s => s.Name == (p.Owner + 1).ToString("000") + " " + roster.Rows[p.Owner].Name + " - " + p.Page);
            // Planned Y is measured down from the canvas top, hence c.TopY minus the shape's top;
            // a rotated piece swaps its width and height.
            Assert.Equal(Round(p.X, p.Y, p.Rotated ? p.H : p.W, p.Rotated ? p.W : p.H), Round(one.LeftX, c.TopY - one.TopY, one.SizeWidth, one.SizeHeight));
        }
        // Back and front of the two-piece body told apart; the NO NAME row loses its name lines
        // and keeps its front number.
        Assert.Equal(new[] { "NAME=", "NAME=MAXIMILIANO RODRIGUEZ", "back no=5", "back no=7", "dep line=DEP. NO. ", "dep line=DEP. NO. 042",
            "front name=", "front name=MAX", "front no=15", "front no=17", "remark line=Captain", "remark line=No shorts, sleeveless",
            "shorts name=MAXI", "shorts no=70", "sleeve=RODRIGUEZ\r7" }, Texts(canvases));
        // The name wider than NameMax is squeezed to it, keeping its height.
        Shape name = Deep(canvases[0].Layer1.Shapes).Single(s => s.Text?.Story.Text == "MAXIMILIANO RODRIGUEZ");
        // Width 5 equals NameMax, while the height stays at 1.
        Assert.Equal(Round(5, 1), Round(name.SizeWidth, name.SizeHeight));
        Assert.Equal(before, Texts(design, true));
    }

    // Tokens ({DATE} is MM-dd-yyyy) fill the folder pattern in any case and the root in upper case;
    // a blank job takes its separator with it; characters Windows refuses are dropped; an existing
    // folder gets " (2)".
    [Theory]
    [InlineData("{YYYY}", null, "Lions", "{DATE} - Lions")]
    [InlineData("", "{yyyy}{mm}{dd}_{Job}", "Lions", "{YYYY}{MM}{DD}_Lions")]
    [InlineData("", "{DATE} - {JOB}", "  ", "{DATE}")]
    [InlineData("", "{JOB}_{DATE}", "", "{DATE}")]
    [InlineData("", "Order-{JOB}", null, "Order")]
    [InlineData("", "{JOB}", "", "{DATE}")]
    [InlineData("", "{JOB}", "Lions: 1/2 *Final*?.", "Lions 12 Final")]
    public void MakeFolderFillsTheTokensAndNeverReusesAFolder(string under, string pattern, string job, string name)
    {
        DateTime now = DateTime.Now;
        // Builds the expected name with the same tokens; {DATE} becomes MM-dd-yyyy.
        Func<string, string> fill = t => t.Replace("{DATE}", now.ToString("MM-dd-yyyy")).Replace("{YYYY}", now.ToString("yyyy"))
            .Replace("{MM}", now.ToString("MM")).Replace("{DD}", now.ToString("dd"));
        ShopSettings shop = new ShopSettings { ExportRoot = Path.Combine(root, under), FolderPattern = pattern };

        string folder = ExportJob.MakeFolder(shop, job);
        // Tokens in the root part stay only in upper case, as the first InlineData shows, where a
        // null pattern falls back to "{DATE} - {JOB}".
        Assert.Equal(Path.Combine(root, fill(under), fill(name)), folder);
        Assert.True(Directory.Exists(folder));
        // The same call again finds the folder taken and returns the name with " (2)".
        Assert.Equal(folder + " (2)", ExportJob.MakeFolder(shop, job));
    }
}
