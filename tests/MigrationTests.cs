/*
 * Builds small CorelDraw documents with a designed FINAL page and plain size pages. It checks that
 * LayoutMigration matches each size page's pieces to the design's pieces and copies the design
 * onto them. Kit is the main fixture: each size page scales its pieces by one factor, so expected
 * widths and positions are FINAL values times that factor. Plan's last argument, 5, is the logo
 * growth per step in percent, as the +5% and +10% descriptions show.
 */
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using CorelDraw;
using Ralnolia;
using Xunit;

public class MigrationTests
{
    static readonly CorelColor Red = new CorelColor(200, 0, 0);

    // A body piece 10 x 12 with its neckline dipping neck inches at the centre.
    static CorelShape Body(CorelLayer layer, double x, double y, double k, double neck)
    {
        // The outline is a 10k x 12k rectangle whose top edge has a V notch from 3.5k to 6.5k, its
        // point neck * k below the top. For k = 1.15 and neck 2.5 the point sits 2.875 below the
        // top.
        return layer.CreateCurve(true, x, y, x + 10 * k, y, x + 10 * k, y + 12 * k, x + 6.5 * k, y + 12 * k,
            x + 5 * k, y + (12 - neck) * k, x + 3.5 * k, y + 12 * k, x, y + 12 * k);
    }

    static void Clip(CorelShape piece, CorelShape art)
    {
        // The art becomes PowerClip contents of the piece, which is where the tests later look for
        // the copied design.
        CorelShapeRange r = new CorelShapeRange((CorelApplication)piece.Application);
        r.Add(art);
        r.AddToPowerClip(piece, cdrTriState.cdrFalse);
    }

    // FINAL: front, back and two sleeves with PowerClipped art, a logo, NAME, NUMBER, a size
    // label and an element on no piece; size pages with the same pieces at their sizes.
    static CorelApplication Kit(out Dictionary<string, CorelShape[]> sizes)
    {
        CorelApplication app = new CorelApplication();
        CorelDocument doc = app.OpenDocument("Kit.cdr");
        CorelLayer final = doc.AddPage("FINAL", 40, 30).Layer1;
        CorelShape front = Body(final, 2, 2, 1, 2.5), back = Body(final, 14, 2, 1, 0.5);
        front.Fill.ApplyUniformFill(Red);
        front.OutlineType = cdrOutlineType.cdrOutline;
        front.OutlineWidth = 0.02;
        // Each body holds an 8 x 8 art square. The front's square has its top at 11, 0.5 below the
        // front's neckline point at 11.5, and the 2XL placement assert scales that gap.
        Clip(front, (CorelShape)final.CreateRectangle2(3, 3, 8, 8));
        Clip(back, (CorelShape)final.CreateRectangle2(15, 3, 8, 8));
        // Two 6 x 4 sleeves, each holding 5 x 3 art whose bottom is 0.5 above the sleeve's hem.
        foreach (double y in new[] { 2.0, 8.0 })
            Clip((CorelShape)final.CreateRectangle2(26, y, 6, 4), (CorelShape)final.CreateRectangle2(26.5, y + 0.5, 5, 3));
        CorelShape logo = final.CreateEllipse(4, 9, 1.5, 1);
        logo.Name = "Logo";
        logo.AddEffect(cdrEffectType.cdrDropShadow, cdrShapeType.cdrDropShadowGroupShape);
        final.CreateArtisticText(17, 11, "NAME", 1).Name = "NAME";
        final.CreateArtisticText(17, 6, "##", 3).Name = "NUMBER";
        // The SIZE: M text and the rectangle at 35, 25, which lies on no piece, are the size label
        // and the stray element the plan reports as left out.
        final.CreateArtisticText(19, 3, "SIZE: M", 0.3);
        final.CreateRectangle2(35, 25, 2, 2);

        // Pages out of size order; the back stands left of the front on them.
        sizes = new Dictionary<string, CorelShape[]>();
        // Each page scales every piece by its factor from M. The pages are added out of size
        // order, and Plan returns them sorted S, M, 2XL, 3XL.
        foreach (var size in new[] { ("3XL", 1.2), ("M", 1.0), ("S", 0.9), ("2XL", 1.15) })
        {
            CorelLayer layer = doc.AddPage(size.Item1, 40, 30).Layer1;
            double k = size.Item2;
            CorelShape b = Body(layer, 1, 1, k, 0.5), f = Body(layer, 2 + 11 * k, 1, k, 2.5);
            CorelShape s1 = (CorelShape)layer.CreateRectangle2(30, 1, 6 * k, 4 * k);
            // 3XL's second sleeve is a strip: too unlike a sleeve to be taken for one.
            CorelShape s2 = (CorelShape)layer.CreateRectangle2(30, 10, size.Item1 == "3XL" ? 8 : 6 * k, size.Item1 == "3XL" ? 1.2 : 4 * k);
            // Stored as front, back, sleeve, sleeve, the order the tests index them by.
            sizes[size.Item1] = new[] { f, b, s1, s2 };
        }
        CorelShape[] m = sizes["M"];
        // M's front already holds its own HEM text and M's page has an old NUMBER text, so the run
        // must keep the first and replace the second.
        CorelShape hem = m[0].OnLayer.CreateArtisticText(5, 3, "HEM", 0.3);
        hem.Name = "HEM";
        Clip(m[0], hem);
        m[1].OnLayer.CreateArtisticText(4, 5, "00", 2).Name = "NUMBER";
        return app;
    }

    static List<CorelShape> Marked(CorelShape[] pieces)
    {
        // The copies the migration places on the layer carry names starting with KR>, which is how
        // this finds them.
        return pieces[0].OnLayer.Items.Where(s => s.Name.StartsWith("KR>")).ToList();
    }

    [Fact]
    public void CheckPiecesMatchesEverySizePage()
    {
        Dictionary<string, CorelShape[]> sizes;
        MigPlan plan = LayoutMigration.Plan(Kit(out sizes), "FINAL", 5);

        Assert.Empty(plan.Problems);
        Assert.Equal("FINAL: 4 piece(s) — Sleeve 1, Sleeve 2, Back (+3), Front (+2). 1 element(s) on no piece will be left out.",
            LayoutMigration.Describe(plan));
        Assert.Equal(new[] { "S", "M", "2XL", "3XL" }, plan.Sizes.Select(s => s.Label));
        foreach (MigSize size in plan.Sizes)
        {
            Dictionary<string, Shape> match = size.Match.ToDictionary(p => p.Key.Label, p => p.Value.Shape);
            Assert.Same(sizes[size.Size][0], match["Front"]);
            Assert.Same(sizes[size.Size][1], match["Back"]);
        }
        // Sizes[1] is M at factor 1. Sizes[2] is 2XL, one growth step. Sizes[3] is 3XL, two steps,
        // and its strip-shaped second sleeve goes unmatched.
        Assert.Equal("4 matched", LayoutMigration.DescribeSize(plan.Sizes[1]));
        Assert.Equal("4 matched; logos +5%", LayoutMigration.DescribeSize(plan.Sizes[2]));
        Assert.Equal("3 matched; not found: Sleeve 2; logos +10%", LayoutMigration.DescribeSize(plan.Sizes[3]));
    }

    [Fact]
    public void MigrateCopiesTheDesignOntoEachPieceOnce()
    {
        Dictionary<string, CorelShape[]> sizes;
        CorelApplication app = Kit(out sizes);
        MigPlan plan = LayoutMigration.Plan(app, "FINAL", 5);

        // Run returns the number of size pages it filled.
        Assert.Equal(4, LayoutMigration.Run(app, plan));

        CorelShape[] m = sizes["M"];
        Assert.True(m[0].Fill.UniformColor.IsSame(Red));
        Assert.Equal(0.02, m[0].Outline.Width);
        Assert.Equal(new[] { "HEM", "KR>" }, m[0].Contents.Select(s => s.Name));
        // Logo, NAME and NUMBER arrive as marked copies, and the logo's drop shadow as a separate
        // group named KR>.
        Assert.Equal(new[] { "KR>", "KR>Logo", "KR>NAME", "KR>NUMBER" }, Marked(m).Select(s => s.Name).OrderBy(n => n));
        Assert.Equal(cdrShapeType.cdrDropShadowGroupShape, Marked(m).Single(s => s.Name == "KR>").Type);
        Assert.DoesNotContain(m[0].OnLayer.Items, s => s.Name == "NUMBER");
        Assert.Equal("4 matched; 1 size label(s) left out; 1 old name/number text(s) replaced; 1 own item(s) inside the piece kept on top",
            LayoutMigration.DescribeSize(plan.Sizes[1]));

        // 2XL: the art scaled to the wider piece and hung from its neckline; a sleeve's from its hem.
        CorelShape[] xxl = sizes["2XL"];
        Shape art = xxl[0].Contents[0], sleeveArt = xxl[2].Contents[0];
        // 8 * 1.15 = 9.2, the FINAL art width times the 2XL factor.
        Assert.Equal(9.2, art.SizeWidth, 6);
        Assert.Equal(xxl[0].CenterX, art.CenterX, 6);
        // The piece top, less the scaled neck dip of 2.5 * 1.15, less the scaled 0.5 gap the FINAL
        // art kept below its neckline point.
        Assert.Equal(xxl[0].TopY - 2.5 * 1.15 - 0.5 * 1.15, art.TopY, 3);
        // The sleeve art keeps its 0.5 gap above the hem, scaled to 0.575.
        Assert.Equal(xxl[2].BottomY + 0.5 * 1.15, sleeveArt.BottomY, 6);
        // 3XL is two steps above XL, so the 1.5-wide logo grows 10% to 1.65.
        Assert.Equal(1.65, Marked(sizes["3XL"]).Single(s => s.Name == "KR>Logo").SizeWidth, 6);

        // A second run over the same pages must leave one copy of each item rather than add
        // another.
        LayoutMigration.Run(app, LayoutMigration.Plan(app, "FINAL", 5));
        Assert.Equal(new[] { "HEM", "KR>" }, m[0].Contents.Select(s => s.Name));
        Assert.Equal(4, Marked(m).Count);
    }

    /// <summary>
    /// A 10 x 12 piece that holds 8 x 8 art only when art is true. A FINAL page built without art
    /// has nothing to migrate.
    /// </summary>
    static void Piece(CorelDocument doc, string page, bool art)
    {
        CorelLayer layer = doc.AddPage(page, 30, 30).Layer1;
        CorelShape piece = (CorelShape)layer.CreateRectangle2(1, 1, 10, 12);
        if (art) Clip(piece, (CorelShape)layer.CreateRectangle2(2, 2, 8, 8));
    }

    [Fact]
    public void EveryFinalPageGoesToItsOwnPatternsPages()
    {
        CorelApplication app = new CorelApplication();
        CorelDocument doc = app.OpenDocument("Two.cdr");
        doc.AddPage("Notes");
        Piece(doc, "SANDO FINAL", true);
        Piece(doc, "FINAL", true);
        Piece(doc, "M", false);
        Piece(doc, "Sando M", false);

        // AllFinals comes first, then pages by name. Notes is kept, but the plain size pages M and
        // Sando M are left out.
        Assert.Equal(new[] { LayoutMigration.AllFinals, "FINAL", "Notes", "SANDO FINAL" }, LayoutMigration.SourceCandidates(app));
        MigPlan all = LayoutMigration.Plan(app, LayoutMigration.AllFinals, 5);
        Assert.Equal("FINAL + SANDO FINAL", all.SourcePage);
        // Each FINAL goes to the size pages of its own pattern: M from FINAL and Sando M from
        // SANDO FINAL, and neither misses a piece.
        Assert.Equal(new[] { "M", "Sando M" }, all.Sizes.Select(s => s.Label + string.Concat(s.Missing)));

        // Removes SANDO FINAL, as the next candidate list shows. OLD FINAL then gets a piece with
        // no art.
        doc.PageList.RemoveAt(1);
        Piece(doc, "OLD FINAL", false);
        Assert.Equal(new[] { LayoutMigration.AllFinals, "FINAL", "Notes", "OLD FINAL" }, LayoutMigration.SourceCandidates(app));
        all = LayoutMigration.Plan(app, LayoutMigration.AllFinals, 5);
        Assert.Equal("FINAL", all.SourcePage);
        // Under AllFinals an artless FINAL is skipped with a note. Named on its own it is a
        // problem, and a page that does not exist throws.
        Assert.StartsWith("OLD FINAL was left out", Assert.Single(all.Notes));
        Assert.Single(LayoutMigration.Plan(app, "OLD FINAL", 5).Problems);
        Assert.Throws<System.InvalidOperationException>(() => LayoutMigration.Plan(app, "FINALS", 5));
    }

    [Theory]
    [InlineData("M", 0)]
    [InlineData("XL", 0)]
    [InlineData("2XL", 1)]
    [InlineData("5XL", 4)]
    [InlineData("12", 0)]
    [InlineData("ZZ", 0)]
    public void LogosGrowAStepPerSizeAboveXL(string size, int steps)
    {
        // One step per size above XL. Sizes at or below XL, and codes such as 12 or ZZ, take no
        // step.
        Assert.Equal(steps, LayoutMigration.GrowthStep(size));
    }
}
