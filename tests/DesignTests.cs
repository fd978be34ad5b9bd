/*
 * Checks how CorelDesign sorts a document's pages into size, sleeve, shorts, pattern and other
 * pages. It also checks how LayoutPlan pairs roster rows with those pages to give layout pieces
 * and problems, and the name and size parsing helpers behind both. Page and Master build the
 * fixture the first two tests share, so changing a page there moves expected values in both.
 */
using System.Linq;
using CorelDraw;
using Ralnolia;
using Xunit;

public class DesignTests
{
    // A page with one rectangle of the given size on it (none when w is 0).
    internal static CorelPage Page(CorelDocument doc, string name, double w = 0, double h = 0)
    {
        CorelPage page = doc.AddPage(name, 30, 30);
        if (w > 0) page.Layer1.CreateRectangle2(1, 2, w, h);
        return page;
    }

    // The master file the design check and the layout pieces read.
    internal static CorelApplication Master()
    {
        CorelApplication app = new CorelApplication();
        CorelDocument doc = app.OpenDocument("Lions.cdr");
        // S also carries a 28 x 28 rectangle on a special layer named Guides, yet the assertions
        // still list S among the size pages.
        Page(doc, "S", 10, 12).AddLayer("Guides", special: true).CreateRectangle2(0, 0, 28, 28);
        Page(doc, "M", 11, 13);
        // XL has no shape, which the layout test expects to be reported as an empty page.
        Page(doc, "XL");
        // 2X and Medium are other spellings of 2XL and M. BodyPage keeps the page M for M and 2X
        // for 2XL.
        Page(doc, "2X", 13, 15);
        Page(doc, "Medium", 9, 9);
        Page(doc, "SLEEVE M", 6, 4);
        Page(doc, "SHORTS M", 9, 10);
        Page(doc, "Jersey L", 12, 14);
        Page(doc, "SANDO M", 11, 12);
        Page(doc, "PRINT 01", 20, 20);
        Page(doc, "FINAL", 20, 20);
        return app;
    }

    [Fact]
    public void DesignCheckSortsThePages()
    {
        DesignInfo info = CorelDesign.Read(Master());

        Assert.Equal("Lions.cdr", info.DocumentName);
        Assert.Equal(11, info.PageCount);
        Assert.Equal(new[] { "S", "M", "XL", "2X", "Medium" }, info.SizePages);
        Assert.Equal("M", info.BodyPage["M"]);
        Assert.Equal("2X", info.BodyPage["2XL"]);
        Assert.Equal(new[] { "SLEEVE M" }, info.SleevePages);
        Assert.Equal(new[] { "SHORTS M" }, info.ShortsPages);
        // Jersey L and SANDO M are read as pattern pages with one size each, listed in the order
        // the pages stand.
        Assert.Equal(new[] { "Jersey (1 size)", "SANDO (1 size)" }, info.Patterns.Values.Select(p => p.Label));
        Assert.Equal(new[] { "PRINT 01", "FINAL" }, info.OtherPages);
        Assert.True(info.HasBodyPages);

        // Both a document-less application and a null one give null rather than an empty
        // DesignInfo.
        Assert.Null(CorelDesign.Read(new CorelApplication()));
        Assert.Null(CorelDesign.Read(null));
    }

    [Fact]
    public void LayoutPiecesPairTheRosterWithItsPages()
    {
        // Rows are numbered from 0, and that number is each piece's Owner: ANA is 0, BEN 1 and EVE
        // 4.
        RosterResult roster = RosterReader.Read(
            "NAME\tNUMBER\tSIZE\tREMARKS\n" +
            "ANA\t7\tM\t\n" +
            "BEN\t8\tM\tSleeveless, no shorts\n" +
            "CAL\t9\tXL\t\n" +
            "DAN\t10\t\t\n" +
            "EVE\t11\tL\tJersey\n" +
            "FAY\t12\tXL\tJersey\n" +
            "GUS\t13\t3XL\t\n");

        // BEN's remark drops his sleeves and shorts and CAL's XL page is empty. DAN has no size,
        // and FAY's Jersey XL and GUS's 3XL have no page. So only ANA gets body, shorts and
        // sleeves.
        LayoutResult result = LayoutPlan.Pieces(Master(), roster.Rows, sleeves: true, shorts: true);

        Assert.Equal(new[] { "0 Body M 11x13", "0 Shorts SHORTS M 9x10", "0 Sleeves SLEEVE M 6x4", "1 Body M 11x13", "4 Body Jersey L 12x14" },
            result.Pieces.Select(p => p.Owner + " " + p.Kind + " " + p.Page + " " + p.W + "x" + p.H));
        Assert.Equal(4, result.People);
        Assert.Equal(new[] {
            "Page \"XL\" is empty",
            "\"3XL\" (1 name(s)) has no matching page",
            "\"Jersey XL\" (1 name(s)) has no matching page",
            "Shorts size \"L\" (1 name(s)) has no SHORTS page",
            "Shorts size \"XL\" (1 name(s)) has no SHORTS page",
            "1 row(s) have no size" }, result.Problems);
        // Check holds one message per row in roster order. CAL's row names only the missing shorts
        // page, even though his XL body page is empty.
        Assert.Equal(new[] { "", "", "No SHORTS page for XL", "No size", "No SHORTS page for L", "No page \"Jersey XL\"", "No page for size 3XL" },
            roster.Rows.Select(r => r.Check));
    }

    [Theory]
    [InlineData("x-large", "XL")]
    [InlineData("Medium", "M")]
    [InlineData("2x", "2XL")]
    [InlineData("xxxl", "3XL")]
    [InlineData("Foo Bar", "FOOBAR")]
    public void CanonSizeNamesEverySpelling(string given, string canon)
    {
        // Spelled-out, x-repeated and numbered forms map to a short upper-case code. Anything else
        // is upper-cased with its spaces removed.
        Assert.Equal(canon, CorelDesign.CanonSize(given));
    }

    [Theory]
    [InlineData("XL", true)]
    [InlineData("7XL", true)]
    [InlineData("12", true)]
    [InlineData("YM", true)]
    [InlineData("K10", true)]
    [InlineData("100", false)]
    [InlineData("K", false)]
    [InlineData("6X", false)]
    [InlineData("YX", false)]
    public void KnownSizes(string code, bool known)
    {
        Assert.Equal(known, CorelDesign.IsKnownSize(code));
    }

    [Theory]
    [InlineData("Jersey L", "Jersey", "L")]
    [InlineData("S LOGO M", "S LOGO", "M")]
    [InlineData("xl Sando", "Sando", "XL")]
    [InlineData("Big-Logo (2X)", "Big Logo", "2XL")]
    [InlineData("FINAL M", "", "")]
    [InlineData("AB M", "", "")]
    [InlineData("Size M", "", "")]
    [InlineData("Jersey", "", "")]
    public void SplitPatternTakesTheSizeFromEitherEnd(string page, string pattern, string size)
    {
        string p, s;
        // The bool is true exactly when a pattern is found. The size may stand at either end,
        // hyphens become spaces and brackets are dropped. FINAL, a two-letter name, Size or a lone
        // word gives nothing.
        Assert.Equal(pattern.Length > 0, CorelDesign.SplitPattern(page, out p, out s));
        Assert.Equal(pattern, p);
        Assert.Equal(size, s);
    }

    [Theory]
    [InlineData("Team Logo Stripes", "Stripes")]
    [InlineData("Team Pro Max", "Pro Max")]
    [InlineData("PRO", "Pro")]
    [InlineData("Plain", null)]
    [InlineData("", null)]
    public void PatternForTakesTheLastThenTheLongest(string remarks, string pattern)
    {
        DesignInfo design = new DesignInfo();
        foreach (string name in new[] { "Logo", "Stripes", "Pro", "Pro Max" }) design.Pattern(name);
        // The last pattern name in the remarks wins, and where two match there the longer (Pro Max
        // over Pro) is taken; case is ignored.
        PatternPages found = CorelDesign.PatternFor(design, remarks);
        Assert.Equal(pattern, found == null ? null : found.Name);
    }

    [Theory]
    [InlineData("SLEEVES M", "M")]
    [InlineData("M sleeve", "M")]
    [InlineData("LONGSLEEVE", "LONG")]
    [InlineData("SLEEVELESS M", "")]
    [InlineData("Sleeve", "")]
    [InlineData("Sleeve - (XL)", "XL")]
    public void PageBaseIsWhatTheKindWordLeaves(string page, string rest)
    {
        // The kind word, plural tried before singular, is stripped with its punctuation and
        // brackets. SLEEVELESS M gives empty, so sleeveless is not read as a sleeve page plus a
        // size.
        Assert.Equal(rest, CorelDesign.PageBase(page, new[] { "SLEEVES", "SLEEVE" }));
    }
}
