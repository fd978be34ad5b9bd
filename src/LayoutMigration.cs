/*
 * Carries a finished design from a FINAL page onto the size pages in two phases. Plan finds the
 * source pieces (closed shapes holding PowerClip art) and the loose elements lying on them, groups
 * the target pages by pattern and size, and pairs each source piece with a closed shape on those
 * pages through a least-cost search. Run then applies that plan inside one undo group. Both phases
 * switch the document to inches and restore the old unit, so the bounds stored during Plan and the
 * offsets applied during Run use the same unit. MigSize objects carry state between the calls: the
 * pairings, the logo scale and the Own lists that ClearEarlierRun fills and MigratePiece empties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Corel.Interop.VGCore;

namespace Ralnolia
{
    // Ports a design from a FINAL page onto the matching pattern pieces of the size pages,
    // keeping the target pages' own items, growing logos for the bigger sizes and copying the
    // FINAL pieces' fill and outline. Elements on the source page that are not on any piece
    // are counted and left out.
    internal static class LayoutMigration
    {
        // marker prefix on everything Ralnolia puts on a target page, so a second run first
        // removes its own previous additions instead of doubling them
        public const string MarkPrefix = "KR>";

        // Source entry that runs every FINAL page at once, each onto its own pattern's size pages.
        public const string AllFinals = "All FINAL pages";

        // Highest match cost at which a size-page candidate can still be taken for a piece.
        private const double MatchLimit = 1.25;

        // Pieces closer to each other than this are copies of one piece and take their
        // candidates in page order, left to right.
        private const double SamePiece = 0.22;

        /// <summary>
        /// Builds a plan without changing any shape on the pages. When sourcePage is AllFinals it
        /// hands over to PlanAll before checking the document, because PlanAll makes that check
        /// itself.
        /// </summary>
        public static MigPlan Plan(Application app, string sourcePage,
            double logoGrowthPercent)
        {
            if (sourcePage == AllFinals)
                return PlanAll(app, logoGrowthPercent);
            if (app == null || app.Documents.Count == 0 || app.ActiveDocument == null)
                throw new InvalidOperationException("Open your master file first.");
            Document doc = app.ActiveDocument;
            // info supplies the body, sleeve and shorts page maps, the pattern table and the other
            // page names used below.
            DesignInfo info = CorelDesign.Read(app);
            Page src = FindPage(doc, sourcePage);
            if (src == null)
                throw new InvalidOperationException(
                    "There is no page named \"" + sourcePage + "\". Put the finished design on a page named FINAL.");

            MigPlan plan = new MigPlan();
            plan.SourcePage = src.Name;
            // Inches are set because every fixed limit in this class assumes them, such as the 1
            // inch minimum for a candidate and the 0.5 margin in AlreadyThere. The finally block
            // restores the unit even on the early return below.
            cdrUnit oldUnit = doc.Unit;
            doc.Unit = cdrUnit.cdrInch;
            try
            {
                ReadSource(src, plan);
                // A plan that returns here has a problem and no sizes. PlanAll drops such a part,
                // and Run would write nothing for it.
                if (plan.Pieces.Count == 0)
                {
                    plan.Problems.Add(
                        "No pattern pieces with PowerClip artwork were found on " + src.Name
                        + ". Each piece on FINAL needs its design PowerClipped inside it (Object > PowerClip > Place inside frame), and the pieces must not be grouped.");
                    return plan;
                }

                // Keys are group * 10000 + SizeOrder. The sorted dictionary therefore yields the
                // general pages (group 0) first, then each pattern group, and within a group the
                // sizes in SizeOrder.
                SortedDictionary<int, MigSize> sizes = new SortedDictionary<int, MigSize>();
                // A FINAL page named after a pattern (like SANDO FINAL) goes to that pattern's
                // pages only.
                string norm = CorelDesign.Compact(src.Name).Replace("FINAL", "");
                PatternPages ownPattern;
                if (norm.Length > 0 && info.Patterns.TryGetValue(norm, out ownPattern))
                {
                    // Group 1 is enough here, because only this pattern's pages are added.
                    AddPattern(ownPattern, sizes, src.Name, 1);
                }
                else
                {
                    // Body, sleeve and shorts pages of one size land on the same key. Candidates
                    // for a size are therefore pooled from all three kinds of page, while the
                    // flags record which pages are sleeve or shorts pages for IsSleeve and
                    // MigratePiece.
                    AddPages(info.BodyPage, sizes, src.Name, false, "", 0, false);
                    AddPages(info.SleevePage, sizes, src.Name, true, "", 0, false);
                    AddPages(info.ShortsPage, sizes, src.Name, false, "", 0, true);

                    // Every other pattern follows in name order, each in a size group of its own.
                    HashSet<string> otherNames =
                        new HashSet<string>(info.OtherPages.Select(CorelDesign.Compact));
                    // Numbering starts at 1, so pattern sizes never share a key with the general
                    // pages of group 0.
                    int group = 1;
                    foreach (PatternPages p in info.Patterns.Values.OrderBy(
                        x => x.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        // Both word orders are checked against the compacted page names, so either
                        // placement of FINAL beside the pattern key excludes that pattern.
                        if (otherNames.Contains("FINAL" + p.Key) || otherNames.Contains(p.Key + "FINAL"))
                            continue; // this pattern has a FINAL page of its own
                        AddPattern(p, sizes, src.Name, group++);
                    }
                }
                if (sizes.Count == 0)
                    plan.Problems.Add(
                        "No size pages found (pages named XS, S, M, L, XL, 2XL ..., or a pattern and a size like \"Jersey L\").");

                foreach (MigSize size in sizes.Values)
                {
                    // A size may span several pages, and any piece on any of them can be chosen as
                    // a target.
                    List<MigPiece> candidates = new List<MigPiece>();
                    foreach (string pageName in size.Pages)
                    {
                        Page p = FindPage(doc, pageName);
                        if (p != null) ReadCandidates(p, candidates);
                    }
                    // MatchSize fills size.Match with source-to-target pairs and size.Missing with
                    // the labels of pieces that found no target.
                    MatchSize(plan.Pieces, candidates, size);
                    // GrowthStep counts sizes above XL. With 10 percent growth, L gives 1 + 0.1 ×
                    // 0 = 1.0 and 3XL gives 1 + 0.1 × 2 = 1.2. A negative percentage is clamped to
                    // 0, so logos never shrink.
                    int steps = GrowthStep(size.Size);
                    size.LogoScale = 1d + Math.Max(0, logoGrowthPercent) / 100d * steps;
                    plan.Sizes.Add(size);
                }
            }
            finally { doc.Unit = oldUnit; }
            return plan;
        }

        // Pages whose name contains FINAL.
        private static List<string> FinalPages(DesignInfo info)
        {
            // Contains is used rather than equality, so a plain FINAL and pattern-named FINAL
            // pages in either word order are all found.
            return info.OtherPages.Where(
                p => CorelDesign.Compact(p).Contains("FINAL")).ToList();
        }

        // One migration covering every FINAL page, each planned on its own, its pieces and size
        // matches pooled.
        private static MigPlan PlanAll(Application app, double logoGrowthPercent)
        {
            if (app == null || app.Documents.Count == 0 || app.ActiveDocument == null)
                throw new InvalidOperationException("Open your master file first.");
            DesignInfo info = CorelDesign.Read(app);
            List<string> finals = FinalPages(info);
            MigPlan all = new MigPlan();
            // The plain FINAL page (or else the first one not named after a pattern) goes first.
            string plain = finals.FirstOrDefault(f => CorelDesign.Compact(f) == "FINAL");
            List<string> order = new List<string>();
            foreach (string f in finals)
            {
                string norm = CorelDesign.Compact(f).Replace("FINAL", "");
                // Pages named after a known pattern go to the order list. Once a plain page is
                // chosen, each further non-pattern FINAL page gets a note. The plain page itself
                // is passed over because f equals plain.
                if (norm.Length > 0 && info.Patterns.ContainsKey(norm)) order.Add(f);
                else if (plain == null) plain = f;
                else if (f != plain)
                    all.Notes.Add(f + " was left out: its name doesn't match a pattern (name it like SANDO FINAL for the Sando pages).");
            }
            // The plain page is planned first, ahead of the pattern-specific pages.
            if (plain != null) order.Insert(0, plain);
            if (order.Count == 0)
            {
                all.Problems.Add("No FINAL page found. Put the finished design on a page named FINAL (and SANDO FINAL for the Sando pages).");
                return all;
            }
            // This is provisional. It is replaced further down by the names of the parts that
            // survived.
            all.SourcePage = string.Join(" + ", order);
            foreach (string f in order)
            {
                // Each part goes through Plan with its own page name, so Plan's own-pattern rule
                // and its unit switching apply per part.
                MigPlan part = Plan(app, f, logoGrowthPercent);
                // A part with any problem is dropped whole: none of its pieces or sizes are
                // pooled, and the reason becomes a note.
                if (part.Problems.Count > 0)
                    all.Notes.Add(f + " was left out: " + string.Join(" ", part.Problems));
                else
                {
                    all.Parts.Add(part);
                    // Pooling is safe because each MigSize keeps its own Match. When Run walks
                    // all.Sizes, pieces from different parts never meet.
                    all.Pieces.AddRange(part.Pieces);
                    all.Sizes.AddRange(part.Sizes);
                    all.Unplaced += part.Unplaced;
                }
            }
            // If no part survived, the notes are promoted to problems so the caller sees a
            // failure. Otherwise they stay as warnings.
            if (all.Parts.Count == 0) { all.Problems.AddRange(all.Notes); all.Notes.Clear(); }
            else all.SourcePage = string.Join(" + ", all.Parts.Select(x => x.SourcePage));
            return all;
        }

        // Summary of the plan, one line per part when there is more than one.
        public static string Describe(MigPlan plan)
        {
            // A combined plan is described part by part through the single-part branch below, with
            // any notes added after.
            if (plan.Parts.Count > 0)
            {
                string s = string.Join("\n", plan.Parts.Select(Describe));
                return plan.Notes.Count > 0 ? s + "\n" + string.Join("\n", plan.Notes) : s;
            }
            StringBuilder sb = new StringBuilder();
            // For example, "FINAL: 3 piece(s) — Front, Back (+2), Sleeve 1." The +2 counts outside
            // elements attached to Back.
            sb.Append(plan.SourcePage).Append(": ").Append(plan.Pieces.Count).Append(" piece(s) — ");
            sb.Append(string.Join(", ", plan.Pieces.Select(
                p => p.Label + (p.Externals.Count > 0 ? " (+" + p.Externals.Count + ")" : ""))));
            sb.Append(".");
            if (plan.Unplaced > 0)
                sb.Append(" ").Append(plan.Unplaced).Append(" element(s) on no piece will be left out.");
            return sb.ToString();
        }

        public static string DescribeSize(MigSize s)
        {
            // For example, "4 matched; not found: Sleeve 2; logos +20%". Each counter is reported
            // only when it is non-zero.
            string t = s.Match.Count + " matched";
            if (s.Missing.Count > 0) t += "; not found: " + string.Join(", ", s.Missing);
            if (s.LogoScale > 1.0001)
                t += "; logos +" + ((s.LogoScale - 1d) * 100d).ToString("0", CultureInfo.InvariantCulture) + "%";
            if (s.Kept > 0) t += "; " + s.Kept + " already there, kept";
            if (s.SizeLabels > 0) t += "; " + s.SizeLabels + " size label(s) left out";
            if (s.Replaced > 0) t += "; " + s.Replaced + " old name/number text(s) replaced";
            if (s.Labels > 0) t += "; " + s.Labels + " label(s) kept on top";
            if (s.OwnInside > 0) t += "; " + s.OwnInside + " own item(s) inside the piece kept on top";
            return t;
        }

        // Carries out the plan as one undo step. Returns the number of size pages written.
        public static int Run(Application app, MigPlan plan)
        {
            // The plan holds shape references taken from the active document during Plan, so Run
            // works on that same document.
            Document doc = app.ActiveDocument;
            int written = 0;
            bool oldOpt = app.Optimization, oldEvents = app.EventsEnabled;
            cdrUnit oldUnit = doc.Unit;
            // EndCommandGroup sits in the finally block, so the undo group is closed even when a
            // piece throws. Edits made before the throw stay inside the group.
            doc.BeginCommandGroup("Ralnolia layout migration");
            try
            {
                // Screen optimisation is switched on and events are switched off for the bulk
                // edits. Both are restored, together with the unit, before the group ends.
                app.Optimization = true;
                app.EventsEnabled = false;
                // The offsets below come from MigPiece bounds measured in inches during Plan, so
                // the same unit must be active here.
                doc.Unit = cdrUnit.cdrInch;
                foreach (MigSize size in plan.Sizes)
                {
                    // A size with no match is skipped entirely. Its pages keep any marked shapes
                    // from an earlier run, and it is not counted in written.
                    if (size.Match.Count == 0) continue;
                    // The order of these steps matters. ClearEarlierRun must come first: it
                    // removes old marked copies and parks each target's own PowerClip contents in
                    // size.Own, which MigratePiece puts back. KeepLabelsOnTop runs last, so the
                    // page's labels end up above the freshly copied elements.
                    ClearEarlierRun(doc, size);
                    foreach (KeyValuePair<MigPiece, MigPiece> pair in size.Match)
                        MigratePiece(pair.Key, pair.Value, size);
                    KeepLabelsOnTop(size);
                    written++;
                }
            }
            finally
            {
                doc.Unit = oldUnit;
                app.EventsEnabled = oldEvents;
                app.Optimization = oldOpt;
                doc.EndCommandGroup();
                // Refresh failures are ignored, so a failed redraw never turns a finished
                // migration into an error.
                try { app.Refresh(); } catch { }
                try { if (app.ActiveWindow != null) app.ActiveWindow.Refresh(); } catch { }
            }
            return written;
        }

        private static bool IsSleeve(MigPiece from, MigPiece to, MigSize size)
        {
            // A target registered as a sleeve page counts as a sleeve. So does a source piece
            // whose label begins with Sleeve, whether that label comes from the object name or
            // from Label's numbering.
            return size.SleevePages.Contains(to.PageName)
                || (from.Label ?? "").StartsWith("Sleeve", StringComparison.OrdinalIgnoreCase);
        }

        // Sleeves line up at their bottom edge, body pieces at the neckline; shorts keep the
        // neckline shift for the PowerClip art but line up outside elements at the bottom.
        private static void MigratePiece(MigPiece from, MigPiece to, MigSize size)
        {
            double logo = size.LogoScale;
            bool sleeve = IsSleeve(from, to, size);
            if (!sleeve)
            {
                // RefineNeck caches its result through NeckExact, so a source piece paired in
                // several sizes is cut only once.
                RefineNeck(from);
                RefineNeck(to);
            }
            double fromAnchor = sleeve ? from.Bottom : from.NeckY;
            double toAnchor = sleeve ? to.Bottom : to.NeckY;
            Layer layer = to.Shape.Layer;
            // dx lines up the centres horizontally, and dy lines up the anchors. For example, a
            // source neck at 8.0 and a target neck at 8.6 move the art up by 0.6.
            double dx = to.CenterX - from.CenterX;
            double dy = toAnchor - fromAnchor;
            bool shorts = !sleeve && size.ShortsPages.Contains(to.PageName);
            // Logos on sleeves and shorts grow upward from their bottom edge, while body logos
            // hang from their top edge.
            bool growUp = sleeve || shorts;
            // On shorts, outside elements follow the bottom edges while the art follows the neck.
            // For example, a source bottom at 1.0 and a target bottom at 0.7 give an outsideDy of
            // -0.3.
            double outsideDy = shorts ? to.Bottom - from.Bottom : dy;

            try
            {
                // The fill is copied only when the source has one, so a source with no fill leaves
                // the target's fill alone. Failures are ignored.
                if (from.Shape.Fill.Type != cdrFillType.cdrNoFill)
                    to.Shape.Fill.CopyAssign(from.Shape.Fill);
            }
            catch { }
            try
            {
                // The outline is copied only when the source has a visible outline with a positive
                // width.
                if (from.Shape.Outline.Type != cdrOutlineType.cdrNoOutline && from.Shape.Outline.Width > 0d)
                    to.Shape.Outline.CopyAssign(from.Shape.Outline);
            }
            catch { }

            // The art is taken from a duplicate of the source frame, so the FINAL page stays
            // intact. Moving the duplicate to the target layer first means the extracted art lands
            // on the target page, and the empty duplicate frame is then deleted.
            Shape copy = from.Shape.Duplicate(0d, 0d);
            copy.MoveToLayer(layer);
            ShapeRange art = null;
            if (copy.PowerClip != null && copy.PowerClip.Shapes.Count > 0)
                art = copy.PowerClip.ExtractShapes();
            copy.Delete();
            if (art != null && art.Count > 0)
            {
                // Both dimensions are scaled by the width ratio, so the art keeps its proportions.
                // The target's centre and anchor stay fixed. For example, a source W of 10 and a
                // target W of 11 give a scale of 1.1; within 0.0005 of 1 no resize happens.
                double scale = from.W > 0d ? to.W / from.W : 1d;
                art.Move(dx, dy);
                if (Math.Abs(scale - 1d) > 0.0005)
                    art.SetSizeEx(to.CenterX, toAnchor, art.SizeWidth * scale, art.SizeHeight * scale);
                // Any existing prefix is stripped before the mark is added, so the prefix appears
                // only once. The mark is what lets ClearEarlierRun recognise these items on the
                // next run.
                for (int i = 1; i <= art.Count; i++)
                {
                    try
                    {
                        string name = art[i].Name ?? "";
                        art[i].Name = MarkPrefix + (name.StartsWith(MarkPrefix, StringComparison.Ordinal) ? name.Substring(MarkPrefix.Length) : name);
                    }
                    catch { }
                }
                // cdrFalse places the art into the target frame without re-centring it, which
                // keeps the position computed above.
                art.AddToPowerClip(to.Shape, cdrTriState.cdrFalse);
            }

            // the target piece's own PowerClip contents go back in, above the new art
            int id = -1;
            // size.Own is keyed by StaticID, as ClearEarlierRun stored it. An unreadable ID stays
            // -1 and finds nothing.
            try { id = to.Shape.StaticID; } catch { }
            List<Shape> own;
            if (size.Own.TryGetValue(id, out own) && own.Count > 0)
            {
                try
                {
                    ShapeRange range = to.Shape.Application.CreateShapeRange();
                    foreach (Shape s in own) range.Add(s);
                    // The own contents are added after the new art and then brought to the front,
                    // so they sit above it inside the frame.
                    range.AddToPowerClip(to.Shape, cdrTriState.cdrFalse);
                    try { range.OrderToFront(); } catch { }
                    size.OwnInside += own.Count;
                }
                catch
                {
                    // If they cannot go back into the frame, the own shapes stay on the page and
                    // are only brought forward.
                    try
                    {
                        foreach (Shape s in own) s.OrderToFront();
                    }
                    catch { }
                }
                // The entry is consumed, so the same contents are never re-added.
                size.Own.Remove(id);
            }

            // seen is shared by all outside elements of this piece, so a shape or effect group
            // reached through two elements is copied only once.
            HashSet<int> seen = new HashSet<int>();
            List<Shape> toCopy = new List<Shape>();
            HashSet<int> kept = new HashSet<int>();
            for (int i = from.Externals.Count - 1; i >= 0; i--)
            {
                Shape ext = from.Externals[i];
                // Bare effect groups are skipped here, because AddWithEffects copies them along
                // with the shape that owns them.
                if (IsEffectGroup(ext)) continue;
                // A text reading as a size, such as "SIZE: M", is counted in SizeLabels and is
                // never copied.
                if (IsSizeLabel(ext))
                {
                    size.SizeLabels++;
                    continue;
                }
                // An element with a lookalike already on the target is left as it is. The
                // lookalike's ID goes into kept, so RemoveSameRole below will not delete it.
                Shape there = AlreadyThere(ext, to);
                if (there != null)
                {
                    size.Kept++;
                    try { kept.Add(there.StaticID); } catch { }
                }
                else toCopy.Add(ext);
            }

            // For each role in the text about to be copied, the target's old text of that role
            // inside the piece is deleted. The copied NUMBER then replaces the old number instead
            // of appearing beside it.
            HashSet<string> roles = new HashSet<string>(toCopy.Select(x => TextRole(x)).Where(x => x != null));
            if (roles.Count > 0)
                size.Replaced += RemoveSameRole(to, roles, kept);

            foreach (Shape ext in toCopy)
            {
                List<Shape> unit = new List<Shape>();
                AddWithEffects(ext, unit, seen);
                if (unit.Count == 0) continue;
                ShapeRange copies = CopyUnit(unit, layer);
                if (copies == null || copies.Count == 0) continue;
                // Outside elements are only moved. Unlike the PowerClip art, they are not scaled
                // by the piece width ratio.
                copies.Move(dx, outsideDy);
                for (int i = 1; i <= copies.Count; i++)
                {
                    Shape c = copies[i];
                    // Effect groups are not resized directly; they follow their owners. For
                    // example, a logo scale of 1.2 turns a 2 × 1 copy into 2.4 × 1.2, with its
                    // bottom centre (growUp) or top centre held in place.
                    if (logo > 1.0001 && !IsEffectGroup(c))
                    {
                        try
                        {
                            c.SetSizeEx(c.CenterX, growUp ? c.BottomY : c.TopY, c.SizeWidth * logo, c.SizeHeight * logo);
                        }
                        catch { }
                    }
                    try
                    {
                        string name = c.Name ?? "";
                        c.Name = MarkPrefix + (name.StartsWith(MarkPrefix, StringComparison.Ordinal) ? name.Substring(MarkPrefix.Length) : name);
                    }
                    catch { }
                }
            }
        }

        // Small items of the target page that lie on a piece are brought in front of it.
        private static void KeepLabelsOnTop(MigSize size)
        {
            // Every matched target piece is collected, so no piece is lifted as a label of another
            // piece on the same page.
            HashSet<int> pieceIds = new HashSet<int>();
            foreach (MigPiece p in size.Match.Values)
            {
                try { pieceIds.Add(p.Shape.StaticID); } catch { }
            }
            HashSet<int> seen = new HashSet<int>();
            foreach (MigPiece piece in size.Match.Values)
            {
                Page page;
                Layer pieceLayer;
                try
                {
                    page = piece.Shape.Page;
                    pieceLayer = piece.Shape.Layer;
                }
                catch { continue; }
                // This is the bounding-box area, used below as the size limit for a label.
                double area = piece.W * piece.H;
                List<Shape> labels = new List<Shape>();
                for (int l = 1; l <= page.Layers.Count; l++)
                {
                    Layer layer = page.Layers[l];
                    if (layer.IsSpecialLayer || !layer.Visible) continue;
                    for (int i = 1; i <= layer.Shapes.Count; i++)
                    {
                        Shape s = layer.Shapes[i];
                        try
                        {
                            if (pieceIds.Contains(s.StaticID) || seen.Contains(s.StaticID)) continue;
                            // Marked shapes, which are the copies just made, are skipped. Only the
                            // page's own items are lifted.
                            if ((s.Name ?? "").StartsWith(MarkPrefix, StringComparison.Ordinal)) continue;
                            if (IsEffectGroup(s)) continue;
                            double x = s.CenterX, y = s.CenterY;
                            if (x < piece.Left || x > piece.Right || y < piece.Bottom || y > piece.Top) continue;
                            // For example, a 10 × 14 piece has an area of 140, so only items under
                            // 56 square inches are lifted. Larger items are left where they are.
                            if (s.SizeWidth * s.SizeHeight >= area * 0.4) continue;
                            labels.Add(s);
                        }
                        catch { }
                    }
                }
                foreach (Shape label in labels)
                {
                    try
                    {
                        List<Shape> unit = new List<Shape>();
                        // seen is shared across pieces, so an item lying on two overlapping pieces
                        // moves once, together with its effect groups.
                        AddWithEffects(label, unit, seen);
                        if (unit.Count == 0) continue;
                        ShapeRange range = label.Application.CreateShapeRange();
                        foreach (Shape u in unit) range.Add(u);
                        // The item is moved onto the piece's layer, which also holds the migrated
                        // copies, so bringing it to the front places it above both.
                        if (label.Layer.Index != pieceLayer.Index) range.MoveToLayer(pieceLayer);
                        range.OrderToFront();
                        size.Labels++;
                    }
                    catch { }
                }
            }
        }

        private static bool SameArt(Shape a, Shape b)
        {
            try
            {
                // Size and position are not compared, only type, aspect within 8 percent and
                // colour. An earlier copy that was scaled uniformly by the width ratio keeps its
                // aspect and still matches.
                if (a.Type != b.Type) return false;
                double ratioA = a.SizeHeight > 0d ? a.SizeWidth / a.SizeHeight : 0d;
                double ratioB = b.SizeHeight > 0d ? b.SizeWidth / b.SizeHeight : 0d;
                if (!Near(ratioA, ratioB, 0.08)) return false;
                return SameColour(a, b);
            }
            catch { return false; }
        }

        private static bool IsEffectGroup(Shape s)
        {
            try
            {
                // A type that cannot be read gives false through the catch.
                switch (s.Type)
                {
                    case cdrShapeType.cdrBlendGroupShape:
                    case cdrShapeType.cdrExtrudeGroupShape:
                    case cdrShapeType.cdrContourGroupShape:
                    case cdrShapeType.cdrBevelGroupShape:
                    case cdrShapeType.cdrDropShadowGroupShape:
                    case cdrShapeType.cdrCustomEffectGroupShape:
                        return true;
                }
            }
            catch { }
            return false;
        }

        // A shape plus the groups its effects (contour, shadow, extrude, blend) created.
        private static void AddWithEffects(Shape s, List<Shape> unit, HashSet<int> seen)
        {
            // The walk is depth-first. seen stops repeats and cycles, such as a blend's start
            // shape that leads back to the same blend. Null groups returned by effect properties
            // stop at this check.
            if (s == null) return;
            int id;
            // A shape whose StaticID cannot be read is dropped. One whose Effects cannot be read
            // stays in unit without effect groups.
            try { id = s.StaticID; } catch { return; }
            if (!seen.Add(id)) return;
            unit.Add(s);
            int count = 0;
            try { count = s.Effects.Count; } catch { return; }
            for (int i = 1; i <= count; i++)
            {
                // Each effect is read in its own try, so one unreadable effect does not stop the
                // others.
                try
                {
                    Effect effect = s.Effects[i];
                    switch (effect.Type)
                    {
                        case cdrEffectType.cdrContour:
                            AddWithEffects(effect.Contour.ContourGroup, unit, seen);
                            break;
                        case cdrEffectType.cdrDropShadow:
                            AddWithEffects(effect.DropShadow.ShadowGroup, unit, seen);
                            break;
                        case cdrEffectType.cdrInnerShadow:
                            AddWithEffects(effect.InnerShadow.ShadowGroup, unit, seen);
                            break;
                        case cdrEffectType.cdrExtrude:
                            AddWithEffects(effect.Extrude.ExtrudeGroup, unit, seen);
                            // The bevel group is read in a separate try, so a failure there still
                            // keeps the extrude group added just above.
                            try { AddWithEffects(effect.Extrude.BevelGroup, unit, seen); } catch { }
                            break;
                        case cdrEffectType.cdrBlend:
                            AddWithEffects(effect.Blend.BlendGroup, unit, seen);
                            AddWithEffects(effect.Blend.StartShape, unit, seen);
                            AddWithEffects(effect.Blend.EndShape, unit, seen);
                            break;
                    }
                }
                catch { }
            }
        }

        // Copies a shape with its effect groups onto a layer; when duplicating leaves effects
        // behind, copy and paste is tried instead.
        private static ShapeRange CopyUnit(List<Shape> unit, Layer layer)
        {
            // unit must be non-empty. The callers return before reaching here when unit.Count is
            // 0.
            ShapeRange range = unit[0].Application.CreateShapeRange();
            foreach (Shape s in unit) range.Add(s);
            // This is the number of effect groups in the original unit, which is how many copied
            // effect groups should still belong to the copied shapes.
            int effects = unit.Count(x => IsEffectGroup(x));
            ShapeRange copy = range.Duplicate(0d, 0d);
            copy.MoveToLayer(layer);
            int belong;
            copy = Tidy(copy, out belong);
            // For example, a text with a contour has effects = 1. If the duplicated contour group
            // is still reachable from the copied text, belong is 1 and the duplicate is used. If
            // it is detached, Tidy deletes it, belong drops to 0, and copy and paste is tried.
            if (belong >= effects) return copy;
            try
            {
                // This fallback goes through the system clipboard and replaces its contents.
                range.Copy();
                Shape pasted = layer.Paste();
                ShapeRange selection = null;
                // The active selection is preferred because a paste can bring in several shapes.
                // Otherwise only the shape that Paste returned is used.
                try { selection = layer.Application.ActiveSelectionRange; } catch { }
                if ((selection == null || selection.Count == 0) && pasted != null)
                {
                    selection = layer.Application.CreateShapeRange();
                    selection.Add(pasted);
                }
                if (selection != null && selection.Count > 0)
                {
                    selection = Tidy(selection, out belong);
                    // The tidied paste replaces the duplicate, so the duplicate is deleted.
                    try { copy.Delete(); } catch { }
                    return selection;
                }
            }
            catch { }
            // If pasting throws or yields nothing, the already tidied duplicate is returned.
            return copy;
        }

        // Deletes copied effect groups that belong to no copied shape; counts the ones that do.
        private static ShapeRange Tidy(ShapeRange dup, out int belong)
        {
            belong = 0;
            List<Shape> all = new List<Shape>();
            for (int i = 1; i <= dup.Count; i++) all.Add(dup[i]);
            HashSet<int> seen = new HashSet<int>();
            List<Shape> attached = new List<Shape>();
            // attached collects each non-effect copy and every effect group reachable from its
            // Effects. seen then holds the IDs of all of them.
            foreach (Shape s in all)
                if (!IsEffectGroup(s)) AddWithEffects(s, attached, seen);
            ShapeRange result = dup.Application.CreateShapeRange();
            foreach (Shape s in all)
            {
                bool keep = true;
                if (IsEffectGroup(s))
                {
                    int id = -1;
                    try { id = s.StaticID; } catch { }
                    // An effect group whose ID is reachable is kept and counted. Any other effect
                    // group is deleted. Non-effect shapes are always kept.
                    if (seen.Contains(id)) belong++;
                    else
                    {
                        keep = false;
                        try { s.Delete(); } catch { }
                    }
                }
                if (keep) result.Add(s);
            }
            return result;
        }

        private static bool IsSizeLabel(Shape s)
        {
            if (s.Type != cdrShapeType.cdrTextShape) return false;
            try
            {
                // For example, "Size: XL" becomes ": XL" once SIZE is removed, and then "XL" after
                // trimming. Text left empty after trimming gives false.
                string text = (s.Text.Story.Text ?? "").Trim().ToUpperInvariant();
                if (text.StartsWith("SIZE", StringComparison.Ordinal)) text = text.Substring(4);
                text = text.Trim(':', '-', ' ', '.', '\r', '\n', '\t');
                return text.Length > 0 && CorelDesign.IsKnownSize(CorelDesign.CanonSize(text));
            }
            catch { return false; }
        }

        // A shape of the target page near the piece that looks like the source element.
        private static Shape AlreadyThere(Shape src, MigPiece to)
        {
            Page page;
            try { page = to.Shape.Page; } catch { return null; }
            // The target page's visible layers are scanned for an unmarked shape of the same type
            // whose centre lies within 0.5 inch of the piece's bounds. Where exactly it sits on
            // the piece is not compared.
            double w = src.SizeWidth, h = src.SizeHeight;
            for (int l = 1; l <= page.Layers.Count; l++)
            {
                Layer layer = page.Layers[l];
                if (layer.IsSpecialLayer || !layer.Visible) continue;
                for (int i = 1; i <= layer.Shapes.Count; i++)
                {
                    Shape s = layer.Shapes[i];
                    if (s.StaticID == to.Shape.StaticID) continue;
                    if ((s.Name ?? "").StartsWith(MarkPrefix, StringComparison.Ordinal) || s.Type != src.Type) continue;
                    double x = s.CenterX, y = s.CenterY;
                    if (x < to.Left - 0.5 || x > to.Right + 0.5 || y < to.Bottom - 0.5 || y > to.Top + 0.5) continue;
                    bool text = src.Type == cdrShapeType.cdrTextShape;
                    // Text is matched on height alone, with a wider 25 percent tolerance, so its
                    // width does not matter. Other shapes must match both width and height within
                    // 15 percent, and their colour must agree.
                    if (!text && !Near(s.SizeWidth, w, 0.15)) continue;
                    if (Near(s.SizeHeight, h, text ? 0.25 : 0.15) && SameColour(s, src)) return s;
                }
            }
            return null;
        }

        // NAME, NUMBER, DEP or REMARKS for such a text, from its object name or its content.
        private static string TextRole(Shape s)
        {
            try
            {
                // The object name is tested before the content, and the order of the tests
                // matters. "#PLAYER NUM" compacts to PLAYERNUM and gives NUMBER before the broader
                // PLAYER prefix could give NAME. A marked name has its prefix stripped, so
                // migrated copies keep their role.
                if (s.Type != cdrShapeType.cdrTextShape) return null;
                string name = (s.Name ?? "").Trim().ToUpperInvariant();
                if (name.StartsWith(MarkPrefix, StringComparison.Ordinal)) name = name.Substring(MarkPrefix.Length);
                name = name.Replace("#", "").Replace(" ", "");
                if (name.StartsWith("PLAYERNUM") || name == "PLAYERNO") return "NUMBER";
                if (name.StartsWith("PLAYERNAME") || name.StartsWith("PLAYER") || name.StartsWith("NAME")) return "NAME";
                if (name.StartsWith("NUMBER") || name == "NO" || name == "NUM") return "NUMBER";
                if (name.StartsWith("DEP")) return "DEP";
                if (name.StartsWith("REMARK")) return "REMARKS";
                string text = (s.Text.Story.Text ?? "").Trim().ToUpperInvariant();
                if (text == "NAME" || text == "PLAYER NAME" || text == "PLAYERNAME") return "NAME";
                // Content of one to three digits, such as "7" or "23", counts as NUMBER. "2024"
                // does not.
                if (text.Length > 0 && text.Length <= 3 && text.All(char.IsDigit)) return "NUMBER";
                if (text.StartsWith("DEP", StringComparison.Ordinal)) return "DEP";
                if (text == "REMARKS" || text == "REMARK") return "REMARKS";
            }
            catch { }
            return null;
        }

        private static int RemoveSameRole(MigPiece to, HashSet<string> roles, HashSet<int> keep)
        {
            Page page;
            try { page = to.Shape.Page; } catch { return 0; }
            List<Shape> old = new List<Shape>();
            for (int l = 1; l <= page.Layers.Count; l++)
            {
                Layer layer = page.Layers[l];
                if (layer.IsSpecialLayer || !layer.Visible) continue;
                for (int i = 1; i <= layer.Shapes.Count; i++)
                {
                    Shape s = layer.Shapes[i];
                    try
                    {
                        if (s.StaticID == to.Shape.StaticID || keep.Contains(s.StaticID)) continue;
                        if ((s.Name ?? "").StartsWith(MarkPrefix, StringComparison.Ordinal)) continue;
                        string role = TextRole(s);
                        if (role == null || !roles.Contains(role)) continue;
                        double x = s.CenterX, y = s.CenterY;
                        if (x < to.Left || x > to.Right || y < to.Bottom || y > to.Top) continue;
                        old.Add(s);
                    }
                    catch { }
                }
            }
            foreach (Shape s in old)
            {
                try { s.Delete(); } catch { }
            }
            // The count is added to size.Replaced by the caller.
            return old.Count;
        }

        private static bool Near(double a, double b, double tolerance)
        {
            // This is a relative difference measured against the larger magnitude. For example,
            // 2.0 and 2.25 give 0.25 / 2.25 ≈ 0.11, which is near at a 0.15 tolerance. When both
            // values are under 0.01 they count as near without dividing.
            double max = Math.Max(Math.Abs(a), Math.Abs(b));
            return max < 0.01 || Math.Abs(a - b) / max <= tolerance;
        }

        private static bool SameColour(Shape a, Shape b)
        {
            try
            {
                // Once the fill types match, any non-uniform fill counts as the same colour. An
                // unreadable fill gives true, so colour never blocks a match when it cannot be
                // read.
                if (a.Fill.Type != b.Fill.Type) return false;
                if (a.Fill.Type != cdrFillType.cdrUniformFill) return true;
                return a.Fill.UniformColor.IsSame(b.Fill.UniformColor);
            }
            catch { return true; }
        }

        // Removes what an earlier run added: marked shapes and copies of the source art inside
        // the target pieces, and marked shapes on the size pages. The pieces' own PowerClip
        // contents are kept aside in size.Own.
        private static void ClearEarlierRun(Document doc, MigSize size)
        {
            foreach (KeyValuePair<MigPiece, MigPiece> pair in size.Match)
            {
                MigPiece to = pair.Value;
                try
                {
                    // A target with an empty PowerClip has nothing to sort and gets no Own entry.
                    if (to.Shape.PowerClip == null || to.Shape.PowerClip.Shapes.Count == 0) continue;
                    List<Shape> sourceArt = new List<Shape>();
                    try
                    {
                        // The source piece's current art is read so SameArt can compare against
                        // it. If it cannot be read, only marked shapes are removed from the
                        // target.
                        Shapes inside = pair.Key.Shape.PowerClip.Shapes;
                        for (int i = 1; i <= inside.Count; i++) sourceArt.Add(inside[i]);
                    }
                    catch { }
                    // Extracting takes everything out of the frame. What is kept goes back only in
                    // MigratePiece, so this method must be followed by MigratePiece for the same
                    // size, as Run does.
                    ShapeRange extracted = to.Shape.PowerClip.ExtractShapes();
                    List<Shape> own = new List<Shape>();
                    for (int i = 1; i <= extracted.Count; i++)
                    {
                        Shape s = extracted[i];
                        if ((s.Name ?? "").StartsWith(MarkPrefix, StringComparison.Ordinal)
                            || sourceArt.Any(f => SameArt(s, f)))
                        {
                            try { s.Delete(); } catch { }
                            continue;
                        }
                        own.Add(s);
                    }
                    if (own.Count > 0) size.Own[to.Shape.StaticID] = own;
                }
                catch { }
            }
            // This pass skips only special layers, so, unlike the scans elsewhere, it also deletes
            // marked shapes on hidden layers.
            foreach (string pageName in size.Pages)
            {
                Page page = FindPage(doc, pageName);
                if (page == null) continue;
                for (int l = 1; l <= page.Layers.Count; l++)
                {
                    Layer layer = page.Layers[l];
                    if (layer.IsSpecialLayer) continue;
                    List<Shape> old = new List<Shape>();
                    for (int i = 1; i <= layer.Shapes.Count; i++)
                    {
                        Shape s = layer.Shapes[i];
                        if ((s.Name ?? "").StartsWith(MarkPrefix, StringComparison.Ordinal)) old.Add(s);
                    }
                    foreach (Shape s in old)
                    {
                        try { s.Delete(); } catch { }
                    }
                }
            }
        }

        // Pieces are closed shapes with PowerClip art; every other element goes with the
        // smallest piece its centre lies on.
        private static void ReadSource(Page page, MigPlan plan)
        {
            // Only top-level shapes on visible, non-special layers are read. A PowerClip shape
            // that is not closed, such as a group, is treated as a loose element.
            List<Shape> loose = new List<Shape>();
            for (int l = 1; l <= page.Layers.Count; l++)
            {
                Layer layer = page.Layers[l];
                if (layer.IsSpecialLayer || !layer.Visible) continue;
                for (int i = 1; i <= layer.Shapes.Count; i++)
                {
                    Shape s = layer.Shapes[i];
                    if (HasPowerClip(s) && IsClosed(s))
                    {
                        MigPiece piece = Measure(s, page);
                        if (piece != null) plan.Pieces.Add(piece);
                    }
                    else loose.Add(s);
                }
            }
            // SetRel must run before Label, which reads Rel.
            SetRel(plan.Pieces);
            Label(plan.Pieces);
            // A loose element goes to the smallest piece whose bounding box contains its centre. A
            // logo centred on a sleeve that also lies inside the body's box therefore goes to the
            // sleeve when the sleeve's box is smaller.
            foreach (Shape s in loose)
            {
                MigPiece best = null;
                double bestArea = double.MaxValue;
                double x = s.CenterX, y = s.CenterY;
                foreach (MigPiece piece in plan.Pieces)
                {
                    if (x < piece.Left || x > piece.Right || y < piece.Bottom || y > piece.Top) continue;
                    double area = piece.W * piece.H;
                    if (area < bestArea)
                    {
                        bestArea = area;
                        best = piece;
                    }
                }
                if (best != null) best.Externals.Add(s);
                else plan.Unplaced++;
            }
        }

        private static void ReadCandidates(Page page, List<MigPiece> into)
        {
            // Marked shapes are skipped. A top-level group is opened one level only; a group
            // nested inside it reaches AddCandidate and is rejected by IsClosed.
            for (int l = 1; l <= page.Layers.Count; l++)
            {
                Layer layer = page.Layers[l];
                if (layer.IsSpecialLayer || !layer.Visible) continue;
                for (int i = 1; i <= layer.Shapes.Count; i++)
                {
                    Shape s = layer.Shapes[i];
                    if ((s.Name ?? "").StartsWith(MarkPrefix, StringComparison.Ordinal)) continue;
                    if (s.Type == cdrShapeType.cdrGroupShape)
                    {
                        for (int j = 1; j <= s.Shapes.Count; j++)
                            AddCandidate(s.Shapes[j], page, into);
                    }
                    else AddCandidate(s, page, into);
                }
            }
        }

        private static void AddCandidate(Shape s, Page page, List<MigPiece> into)
        {
            // A candidate needs no PowerClip. Any closed shape at least 1 inch in each direction
            // qualifies.
            if (!IsClosed(s)) return;
            if (s.SizeWidth < 1d || s.SizeHeight < 1d) return;
            MigPiece piece = Measure(s, page);
            if (piece != null) into.Add(piece);
        }

        private static bool HasPowerClip(Shape s)
        {
            try { return s.PowerClip != null && s.PowerClip.Shapes.Count > 0; }
            catch { return false; }
        }

        private static bool IsClosed(Shape s)
        {
            switch (s.Type)
            {
                case cdrShapeType.cdrRectangleShape:
                case cdrShapeType.cdrEllipseShape:
                case cdrShapeType.cdrPolygonShape:
                    return true;
                case cdrShapeType.cdrCurveShape:
                    // A curve that cannot be read counts as open.
                    try { return s.DisplayCurve != null && s.DisplayCurve.Closed; }
                    catch { return false; }
                default:
                    return false;
            }
        }

        private static MigPiece Measure(Shape s, Page page)
        {
            MigPiece piece = new MigPiece
            {
                Shape = s,
                PageName = (page.Name ?? "").Trim(),
                PageIndex = page.Index,
                Left = s.LeftX,
                Right = s.RightX,
                Top = s.TopY,
                Bottom = s.BottomY
            };
            // Shapes of zero width or height yield null, and the callers skip them.
            if (piece.W <= 0d || piece.H <= 0d) return null;
            piece.CenterX = (piece.Left + piece.Right) / 2d;
            List<double[]> outline = Outline(s);
            // The area comes from node positions only, with straight chords between nodes, so
            // curve bulges are ignored. When there are fewer than three nodes, or the result is
            // zero, the bounding-box area is used instead.
            piece.Area = outline.Count >= 3 ? Math.Abs(PolygonArea(outline)) : piece.W * piece.H;
            if (piece.Area <= 0d) piece.Area = piece.W * piece.H;
            piece.NeckY = NeckFromOutline(piece, outline);
            return piece;
        }

        // Nodes of the largest subpath of the shape's curve.
        private static List<double[]> Outline(Shape s)
        {
            // On an exception the largest subpath found so far is returned, and that list may be
            // empty.
            List<double[]> best = new List<double[]>();
            try
            {
                Curve curve = s.DisplayCurve;
                if (curve == null) return best;
                double bestArea = -1d;
                for (int i = 1; i <= curve.SubPaths.Count; i++)
                {
                    SubPath path = curve.SubPaths[i];
                    List<double[]> points = new List<double[]>();
                    for (int j = 1; j <= path.Nodes.Count; j++)
                    {
                        Node node = path.Nodes[j];
                        points.Add(new[] { node.PositionX, node.PositionY });
                    }
                    double area = points.Count >= 3 ? Math.Abs(PolygonArea(points)) : 0d;
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = points;
                    }
                }
            }
            catch { }
            return best;
        }

        private static double PolygonArea(List<double[]> pts)
        {
            // This is the shoelace formula, giving positive values for counter-clockwise nodes.
            // For the unit square (0,0), (1,0), (1,1), (0,1) the terms are 0 + 1 + 1 + 0 = 2, and
            // 2 / 2 = 1.
            double sum = 0d;
            for (int i = 0; i < pts.Count; i++)
            {
                double[] a = pts[i];
                double[] b = pts[(i + 1) % pts.Count];
                sum += a[0] * b[1] - b[0] * a[1];
            }
            return sum / 2d;
        }

        // Exact neckline: top of the overlap between the piece and a hairline through its centre.
        private static void RefineNeck(MigPiece p)
        {
            if (p.NeckExact) return;
            // The flag is set before the attempt, so a failed cut is never retried and NeckY keeps
            // the outline estimate from Measure.
            p.NeckExact = true;
            Shape shape = p.Shape;
            try
            {
                // The temporary strip is 0.001 wide, centred on CenterX, and reaches 1 inch past
                // the piece at the bottom and top. It is created on the piece's layer. Run calls
                // this method, so the strip falls inside the undo group.
                Shape line = shape.Layer.CreateRectangle2(p.CenterX - 0.0005, p.Bottom - 1d, 0.001, p.H + 2d, 0d, 0d, 0d, 0d);
                try
                {
                    // The intersection follows the real curve, unlike the node chords used by
                    // NeckFromOutline. Both originals are kept; the cut is deleted once read, and
                    // the strip is deleted in the finally block.
                    Shape cut = line.Intersect(shape, true, true);
                    if (cut != null)
                    {
                        double top = cut.TopY;
                        cut.Delete();
                        // The result is accepted only between the piece's bottom and slightly
                        // above its top. Otherwise the outline estimate stays.
                        if (top > p.Bottom && top <= p.Top + 0.01) p.NeckY = top;
                    }
                }
                finally { line.Delete(); }
            }
            catch { }
        }

        // Highest point where the outline crosses the piece's centre line.
        private static double NeckFromOutline(MigPiece p, List<double[]> outline)
        {
            double top = double.MinValue;
            for (int i = 0; i < outline.Count; i++)
            {
                double[] a = outline[i];
                double[] b = outline[(i + 1) % outline.Count];
                // A product above 0 means both ends lie on the same side of the centre line. A
                // product of 0 means an end lies on the line, and that edge is included.
                if ((a[0] - p.CenterX) * (b[0] - p.CenterX) > 0d) continue;
                // A vertical edge takes its higher end. Any other edge is interpolated: for
                // example, a(4,10) to b(6,12) at CenterX 5 gives y = 10 + 2 × 0.5 = 11.
                double y = Math.Abs(b[0] - a[0]) < 1e-09
                    ? Math.Max(a[1], b[1])
                    : a[1] + (b[1] - a[1]) * (p.CenterX - a[0]) / (b[0] - a[0]);
                if (y > top) top = y;
            }
            // When no edge reaches the centre line, as with an empty outline, the top of the
            // bounding box is used.
            return top != double.MinValue ? top : p.Top;
        }

        // Size of each piece relative to the largest of the set.
        private static void SetRel(List<MigPiece> set)
        {
            double max = set.Count == 0 ? 1d : set.Max(x => x.Area);
            foreach (MigPiece piece in set)
                piece.Rel = max > 0d ? Math.Sqrt(piece.Area / max) : 1d;
        }

        // Names pieces by their object name, or else Front/Back/Body, Sleeve n, Shorts n, Piece n.
        private static void Label(List<MigPiece> pieces)
        {
            // Rel above 0.75 means more than 56.25 percent of the largest area. With two or more
            // such bodies, the one with the largest NeckDepth is labelled Front.
            List<MigPiece> bodies = pieces.OrderByDescending(p => p.Area).Where(p => p.Rel > 0.75).ToList();
            MigPiece front = bodies.Count >= 2 ? bodies.OrderByDescending(p => p.NeckDepth).First() : null;
            int sleeves = 0, shorts = 0, others = 0;
            // Pieces are visited from left to right, so the Sleeve, Shorts and Piece numbers rise
            // that way. A non-empty object name always wins.
            foreach (MigPiece piece in pieces.OrderBy(p => p.Left))
            {
                string name = (piece.Shape.Name ?? "").Trim();
                if (name.Length > 0) piece.Label = name;
                else if (ReferenceEquals(piece, front)) piece.Label = "Front";
                else if (bodies.Contains(piece)) piece.Label = bodies.Count >= 2 ? "Back" : "Body";
                else if (piece.Aspect >= 1d) piece.Label = "Sleeve " + (++sleeves);
                else if (piece.Aspect >= 0.55) piece.Label = "Shorts " + (++shorts);
                else piece.Label = "Piece " + (++others);
            }
        }

        private static double Cost(MigPiece a, MigPiece b)
        {
            // The log of the aspect ratio treats a candidate that is wider or narrower by the same
            // factor alike. For example, aspects 1.2 and 1.0 (0.365), a neck difference of 0.1
            // (0.3), a fill difference of 0.05 (0.15) and a Rel difference of 0.1 (0.15) total
            // 0.965, which is within MatchLimit.
            return 2d * Math.Abs(Math.Log(a.Aspect / b.Aspect))
                + 3d * Math.Abs(a.NeckDepth - b.NeckDepth)
                + 3d * Math.Abs(a.Fill - b.Fill)
                + 1.5 * Math.Abs(a.Rel - b.Rel);
        }

        // Cheapest assignment of source pieces to size-page candidates; a piece left without a
        // candidate costs 2.
        private static void MatchSize(List<MigPiece> pieces, List<MigPiece> candidates, MigSize size)
        {
            // pieces is never empty here, because Plan returns before matching when no piece was
            // found.
            double maxA = pieces.Max(p => p.Area);
            double minA = pieces.Min(p => p.Area);
            // For example, source areas from 40 to 200 keep candidates whose areas lie between 10
            // and 500.
            List<MigPiece> pool = candidates.Where(c => c.Area <= maxA * 2.5 && c.Area >= minA * 0.25).ToList();
            SetRel(pool);
            // The pool is capped at the 16 largest candidates to bound the exhaustive search.
            // SetRel ran on the same largest area, so the cap leaves Rel unchanged.
            pool = pool.OrderByDescending(c => c.Area).Take(16).ToList();

            int n = pieces.Count;
            double[,] cost = new double[n, pool.Count];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < pool.Count; j++)
                    cost[i, j] = Cost(pieces[i], pool[j]);

            int[] bestPick = new int[n];
            int[] pick = new int[n];
            bool[] used = new bool[pool.Count];
            double bestTotal = double.MaxValue;
            Action<int, double> search = null;
            // This is an exhaustive search with pruning. Each source piece in turn tries every
            // unused candidate within MatchLimit, and then also the choice of staying unmatched.
            search = (at, total) =>
            {
                // A branch stops as soon as its running total reaches the best so far. When totals
                // are equal, the first assignment found is kept.
                if (total >= bestTotal) return;
                if (at == n)
                {
                    bestTotal = total;
                    Array.Copy(pick, bestPick, n);
                    return;
                }
                for (int t = 0; t < pool.Count; t++)
                {
                    if (used[t] || cost[at, t] > MatchLimit) continue;
                    used[t] = true;
                    pick[at] = t;
                    search(at + 1, total + cost[at, t]);
                    used[t] = false;
                }
                pick[at] = -1;
                // Staying unmatched costs 2, more than any allowed pairing. A piece is left out
                // only when no allowed candidate remains or when taking one would cost the other
                // pieces more in total.
                search(at + 1, total + 2d);
            };
            search(0, 0d);

            List<int> matched = Enumerable.Range(0, n).Where(x => bestPick[x] >= 0).ToList();
            List<List<int>> groups = new List<List<int>>();
            foreach (int m in matched)
            {
                // Each matched piece joins the first group whose first member it matches below
                // SamePiece. Only that first member is compared.
                List<int> group = groups.FirstOrDefault(g => Cost(pieces[g[0]], pieces[m]) < SamePiece);
                if (group == null) groups.Add(new List<int> { m });
                else group.Add(m);
            }
            foreach (List<int> same in groups.Where(g => g.Count > 1))
            {
                // Inside a group, the targets are handed out again in order. For example, two
                // alike sleeves whose targets lie on pages 3 and 2: the left sleeve gets the page
                // 2 target.
                List<int> byX = same.OrderBy(x => pieces[x].CenterX).ToList();
                List<int> targets = same.Select(x => bestPick[x])
                    .OrderBy(j => pool[j].PageIndex).ThenBy(j => pool[j].CenterX).ToList();
                for (int r = 0; r < byX.Count; r++)
                    bestPick[byX[r]] = targets[r];
            }

            for (int k = 0; k < n; k++)
            {
                // Matched pieces go into Match. The label of each unmatched piece goes into
                // Missing.
                if (bestPick[k] >= 0) size.Match[pieces[k]] = pool[bestPick[k]];
                else size.Missing.Add(pieces[k].Label);
            }
        }

        private static void AddPattern(PatternPages pat, SortedDictionary<int, MigSize> sizes, string sourceName, int group)
        {
            AddPages(pat.Body, sizes, sourceName, false, pat.Name, group, false);
            AddPages(pat.Sleeve, sizes, sourceName, true, pat.Name, group, false);
            AddPages(pat.Shorts, sizes, sourceName, false, pat.Name, group, true);
        }

        private static void AddPages(Dictionary<string, string> pages, SortedDictionary<int, MigSize> sizes,
            string sourceName, bool sleevePages, string pattern, int group, bool shortsPages)
        {
            foreach (KeyValuePair<string, string> page in pages)
            {
                // The source page itself is never a target, even when a size map lists it.
                if (string.Equals(page.Value, sourceName, StringComparison.OrdinalIgnoreCase)) continue;
                // Sizes of the same group and size share a key, so the maps of the three kinds of
                // page merge into one MigSize. Each page is added to Pages only once.
                int key = group * 10000 + SizeOrder(page.Key);
                MigSize size;
                if (!sizes.TryGetValue(key, out size))
                {
                    size = new MigSize { Size = page.Key, Pattern = pattern };
                    sizes[key] = size;
                }
                if (!size.Pages.Contains(page.Value)) size.Pages.Add(page.Value);
                if (sleevePages) size.SleevePages.Add(page.Value);
                if (shortsPages) size.ShortsPages.Add(page.Value);
            }
        }

        private static int SizeOrder(string canon)
        {
            // For example, M gives 1002, K8 gives 8 and Y12 gives 12, so numbered sizes sort
            // before the named ones.
            int index = Array.IndexOf(Order, canon);
            if (index >= 0) return 1000 + index;
            int number;
            if (int.TryParse(canon.TrimStart('K', 'Y'), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number;
            // Any other label falls in 2000–2999 by its hash, after all others, in an order that
            // is not alphabetical.
            return 2000 + Math.Abs(canon.GetHashCode() % 1000);
        }

        // Number of sizes above XL.
        public static int GrowthStep(string canon)
        {
            // A size missing from Order, or at or below XL, gives 0. For example, 3XL gives 6 − 4
            // = 2.
            int index = Array.IndexOf(Order, canon);
            int xl = Array.IndexOf(Order, "XL");
            return index <= xl ? 0 : index - xl;
        }

        public static Page FindPage(Document doc, string name)
        {
            // Names are compared trimmed and without regard to case. The first match wins, and
            // null means no page has that name.
            for (int i = 1; i <= doc.Pages.Count; i++)
            {
                Page page = doc.Pages[i];
                if (string.Equals((page.Name ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return page;
            }
            return null;
        }

        // Pages to offer as the source: all FINAL pages (when there are two or more), then FINAL,
        // then the rest.
        public static List<string> SourceCandidates(Application app)
        {
            List<string> names = new List<string>();
            DesignInfo info = CorelDesign.Read(app);
            // When the document cannot be read, the list is empty.
            if (info == null) return names;
            if (FinalPages(info).Count >= 2) names.Add(AllFinals);
            foreach (string page in info.OtherPages)
            {
                // Only a page named exactly FINAL, ignoring case, is moved forward. It goes just
                // after AllFinals when that entry is present, otherwise to the front.
                if (string.Equals(page, "FINAL", StringComparison.OrdinalIgnoreCase))
                    names.Insert(names.Count > 0 && names[0] == AllFinals ? 1 : 0, page);
                else
                    names.Add(page);
            }
            return names;
        }

        /// <summary>
        /// Positions here drive SizeOrder's ranking and GrowthStep's count from XL at index 4.
        /// Inserting a size above XL changes the logo growth of every size after it.
        /// </summary>
        private static readonly string[] Order = { "XS", "S", "M", "L", "XL", "2XL", "3XL", "4XL", "5XL", "6XL", "7XL" };
    }
}
