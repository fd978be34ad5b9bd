/*
 * Builds print canvases from a layout plan inside the active drawing document, fills each copied
 * design with roster text, and exports each canvas as an image or PDF alongside a CSV job list and
 * an HTML job sheet. MakeFolder is called first to create a unique output folder; Build then
 * creates "PRINT nn" pages, copies each planned piece from its source page, fills name, number,
 * DEP and remarks text, and positions the piece. Text targets are found either by a text shape's
 * object name or by placeholder lines in its content, working per paragraph with a whole-text
 * fallback. Application optimization, event and unit settings are changed inside one command group
 * and restored in a finally block before the export pass. Per-canvas rows collected during
 * placement feed both the CSV and the job sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using Corel.Interop.VGCore;

namespace Ralnolia
{
    internal static class ExportJob
    {
        /// <summary>
        /// Root tokens {YYYY}, {MM} and {DD} are replaced with the case-sensitive string.Replace
        /// here, unlike the folder-name tokens, which go through the case-insensitive Replace
        /// below. The directory and any missing parents are created, and the final path is
        /// returned.
        /// </summary>
        public static string MakeFolder(ShopSettings s, string job)
        {
            // Read once, so every token in the root and the folder name uses the same moment.
            var now = DateTime.Now;
            var root = (s.ExportRoot ?? "")
                .Replace("{YYYY}", now.ToString("yyyy"))
                .Replace("{MM}", now.ToString("MM"))
                .Replace("{DD}", now.ToString("dd"));
            // A blank root falls back to "Ralnolia Exports" in the user's Documents folder.
            if (root.Trim().Length == 0)
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Ralnolia Exports");

            var name = FolderName(s.FolderPattern, job, now);
            var folder = Path.Combine(root, name);
            // On a clash the first free numbered name wins: if "X" and "X (2)" both exist, the
            // folder becomes "X (3)".
            if (Directory.Exists(folder))
            {
                var n = 2; while (Directory.Exists(folder + " (" + n + ")")) n++;
                folder = folder + " (" + n + ")";
            }
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Mode codes shared by FillText, FillLines, LineMatches and NewLine to say which kind of
        /// label is being filled.
        /// </summary>
        private const int TagName = 0, TagDep = 1, TagNum = 2, TagRemarks = 3;

        /// <summary>
        /// Expands the date and job tokens in the pattern and returns a folder name that has no
        /// characters Windows forbids, with the current date as the fallback when nothing usable is
        /// left.
        /// </summary>
        private static string FolderName(string pattern, string job, DateTime now)
        {
            job = SafeName(job);
            var name = string.IsNullOrWhiteSpace(pattern) ? "{DATE} - {JOB}" : pattern;
            name = Replace(name, "{DATE}", now.ToString("MM-dd-yyyy"));
            name = Replace(name, "{YYYY}", now.ToString("yyyy"));
            name = Replace(name, "{MM}", now.ToString("MM"));
            name = Replace(name, "{DD}", now.ToString("dd"));
            // The separator forms are removed before the bare token, so "{DATE} - {JOB}" with no
            // job becomes just the date rather than "date - ".
            if (job.Length == 0)
            {
                // No job name: lose the token and any " - " around it instead of
                // leaving a dangling separator in the folder name.
                foreach (var token in new[] { " - {JOB}", "{JOB} - ", " {JOB}", "{JOB} ", "_{JOB}", "{JOB}_", "{JOB}" })
                    name = Replace(name, token, "");
            }
            else
                name = Replace(name, "{JOB}", job);
            // SafeName runs again because the pattern text itself may contain forbidden
            // characters; trailing dashes, dots and spaces are trimmed so a removed token leaves
            // no stray ending.
            name = SafeName(name).TrimEnd('-', '.', ' ');
            if (name.Length > 120) name = name.Substring(0, 120).Trim();
            return name.Length == 0 ? now.ToString("MM-dd-yyyy") : name;
        }

        /// <summary>
        /// Case-insensitive replace of every occurrence, restarting the search from the start of
        /// the string after each substitution.
        /// </summary>
        private static string Replace(string s, string what, string with)
        {
            int i;
            while ((i = s.IndexOf(what, StringComparison.OrdinalIgnoreCase)) >= 0)
                s = s.Substring(0, i) + with + s.Substring(i + what.Length);
            return s;
        }

        /// <summary>
        /// Null becomes empty, the nine characters invalid in Windows file names are removed, and
        /// the result is cut to 60 characters unless it still holds a '{', which keeps a pattern's
        /// tokens whole before they are expanded.
        /// </summary>
        private static string SafeName(string s)
        {
            s = s ?? "";
            foreach (var c in "\\/:*?\"<>|") s = s.Replace(c.ToString(), "");
            s = s.Trim();
            return s.Length <= 60 || s.IndexOf('{') >= 0 ? s : s.Substring(0, 60).Trim();
        }

        private const double Tol = 0.001; // 1/1000 in

        /// <summary>
        /// Expects plan.CanvasLength to hold one length per canvas, piece.Canvas to be 1-based and
        /// piece.Owner to index plan.Rows. A missing source page throws after the finally block
        /// restores settings; export and file-write problems are collected in result.Errors
        /// instead.
        /// </summary>
        public static ExportResult Build(Application app, LayoutResult plan, ShopSettings settings,
            string job, string folder, bool clearOld)
        {
            var doc = app.ActiveDocument;
            var result = new ExportResult { Folder = folder, Canvases = plan.CanvasLength.Count, TotalLength = plan.CanvasLength.Sum(), Dpi = settings.Dpi };
            var fmt = (settings.Format ?? "JPG").ToUpperInvariant();
            // Raster formats are capped at 32,000 px across: a 24 in canvas at 1440 dpi would be
            // 34,560 px, so the dpi drops to floor(32000 / 24) = 1333.
            if (fmt != "PDF" && settings.Width * result.Dpi > 32000)
            {
                result.Dpi = (int)Math.Floor(32000 / settings.Width);
                result.Warnings.Add("Images can't be wider than 32,000 px, so this export uses " + result.Dpi + " dpi.");
            }
            // Only the ganged layout is built; any other setting just adds a warning.
            if ((settings.Layout ?? "GANG") != "GANG")
                result.Warnings.Add("Piece-by-piece export isn't in the panel yet: this job was exported as full print canvases.");
            if (plan.Pieces.Any(p => p.Kind == PieceKind.Sleeves))
                result.Warnings.Add("Sleeves are placed as one set per player (not interlocked yet), so the canvases are a little longer than the macro's.");

            var pages = new List<Page>();
            var csv = new StringBuilder("Canvas,No.,Name,Number,DEP NO.,Size,Piece,Rotated,Remarks\r\n");
            // Case-insensitive sorted sets list each page once, alphabetically, in the warnings.
            var missingName = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var missingDep = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keyed by 1-based canvas number; each list is created in the page loop below, and
            // JobSheet relies on an entry for every canvas.
            var canvasRows = new Dictionary<int, List<string[]>>();

            // Saved here so the finally block can put the user's settings back even if placement
            // throws.
            var prevOptimization = app.Optimization;
            var prevEvents = app.EventsEnabled;
            var prevUnit = doc.Unit;
            // Groups every page and shape change below into one undo step.
            doc.BeginCommandGroup("Ralnolia export");
            try
            {
                app.Optimization = true;
                app.EventsEnabled = false;
                doc.Unit = cdrUnit.cdrInch;

                // Deletes from the last page backward so the remaining indexes stay valid; any
                // page whose name starts with "PRINT " goes, including ones the user named that
                // way.
                if (clearOld)
                    for (int i = doc.Pages.Count; i >= 1; i--)
                        if (IsPrintPage(doc.Pages[i])) doc.Pages[i].Delete();

                for (int i = 1; i <= result.Canvases; i++)
                {
                    // Appends one page after the current last page; the height has a floor of 1
                    // inch so an empty canvas still gets a valid page size.
                    var cp = doc.InsertPages(1, false, doc.Pages.Count);
                    cp.SetSize(settings.Width, Math.Max(1, plan.CanvasLength[i - 1]));
                    // This "PRINT " prefix is what IsPrintPage and clearOld look for on later
                    // runs.
                    cp.Name = "PRINT " + i.ToString("00", CultureInfo.InvariantCulture);
                    pages.Add(cp);
                    canvasRows[i] = new List<string[]>();
                }

                for (int k = 0; k < plan.Pieces.Count; k++)
                {
                    var piece = plan.Pieces[k];
                    var row = plan.Rows[piece.Owner];
                    var src = LayoutMigration.FindPage(doc, piece.Page);
                    if (src == null)
                        throw new InvalidOperationException("Page \"" + piece.Page + "\" is gone. Preview the layout again.");
                    var dest = pages[piece.Canvas - 1];

                    var content = PageContent(app, src);
                    // A source page with nothing on visible, printable layers is skipped and gets
                    // no CSV row.
                    if (content.Count == 0) continue;

                    // Duplicates in place so the source page stays untouched; the copy is moved to
                    // the canvas before any text is changed.
                    var sr = content.Duplicate(0, 0);
                    sr.MoveToLayer(dest.ActiveLayer);
                    int nameLabels = FillPerson(sr, row, piece.Kind, settings);
                    int depLabels = FillText(sr, TagDep, (row.Dep ?? ""), false, settings);
                    FillText(sr, TagRemarks, (row.Remarks ?? "").Trim(), false, settings);
                    // Warnings come only from body pieces, when the roster has a name or DEP but
                    // no matching label was written.
                    if (piece.Kind == PieceKind.Body)
                    {
                        if (nameLabels == 0 && !row.NoName && !string.IsNullOrWhiteSpace(row.Name))
                            missingName.Add(piece.Page);
                        if (depLabels == 0 && !string.IsNullOrWhiteSpace(row.Dep))
                            missingDep.Add(piece.Page);
                    }

                    // Several shapes are grouped so the rotation and move below treat the piece as
                    // one unit.
                    var one = sr.Count > 1 ? sr.Group() : sr[1];
                    // Owner is 0-based, so the first roster row gets "001"; the same prefix
                    // appears in the object name, the CSV and the job sheet.
                    string prefix = (piece.Owner + 1).ToString("000", CultureInfo.InvariantCulture);
                    one.Name = prefix + " " + row.Name + " - " + piece.Page;
                    if (piece.Rotated) one.Rotate(90);
                    // Rotation happens first because it changes the bounds. The move puts the
                    // piece's top-left at X, Y measured from the canvas top-left with Y downward:
                    // with TopY 30 and Y 5, the piece's top lands at 25.
                    one.Move(dest.LeftX + piece.X - one.LeftX, dest.TopY - piece.Y - one.TopY);

                    var kind = piece.Kind == PieceKind.Body ? "Body" : (piece.Kind == PieceKind.Shorts ? "Shorts" : "Sleeves");
                    // Nine fields in the CSV header order; shorts take the shorts number, and the
                    // shorts size when one is set, and the size is upper-cased.
                    canvasRows[piece.Canvas].Add(new[] {
                        dest.Name, prefix, row.Name ?? "",
                        piece.Kind == PieceKind.Shorts ? (row.EffectiveShortsNumber ?? "") : (row.Number ?? ""),
                        row.Dep ?? "",
                        ((piece.Kind == PieceKind.Shorts && !string.IsNullOrWhiteSpace(row.ShortsSize)) ? row.ShortsSize : (row.Size ?? "")).ToUpperInvariant(),
                        kind,
                        piece.Rotated ? "Rotated" : "",
                        row.Remarks ?? ""
                    });
                }

                // The white areas are added only after all pieces are placed, and the CSV is
                // written canvas by canvas, keeping placement order within each canvas.
                for (int i = 1; i <= result.Canvases; i++)
                {
                    FinishCanvas(app, pages[i - 1], settings.Width, plan.CanvasLength[i - 1]);
                    foreach (var f in canvasRows[i])
                        csv.Append(string.Join(",", f.Select(Q))).Append("\r\n");
                }
            }
            finally
            {
                doc.Unit = prevUnit;
                app.EventsEnabled = prevEvents;
                app.Optimization = prevOptimization;
                doc.EndCommandGroup();
                // A failed refresh is ignored so it cannot hide the export result.
                try { if (app.ActiveWindow != null) app.ActiveWindow.Refresh(); } catch { }
            }

            if (missingName.Count > 0)
                result.Warnings.Add("No NAME, PLAYER or PLAYER NAME text found on: " + string.Join(", ", missingName) + ".");
            if (missingDep.Count > 0)
                result.Warnings.Add("No DEP. NO. 0000 text found on: " + string.Join(", ", missingDep) + " (it must be live text, not curves).");

            // Set again because the finally block above restored the user's unit.
            var prevDocUnit = doc.Unit;
            doc.Unit = cdrUnit.cdrInch;   // export bounds are INCHES regardless of the rest
            try
            {
            for (int i = 1; i <= pages.Count; i++)
            {
                var p = pages[i - 1];
                // A page "PRINT 02" among three pages exported as JPG becomes "PRINT 02 of
                // 03.jpg".
                string file = Path.Combine(folder, p.Name + " of " + pages.Count.ToString("00", CultureInfo.InvariantCulture) + Ext(fmt));
                // ExportPage returns null on success or the error message, so one failed canvas
                // does not stop the rest.
                string err = ExportPage(doc, p, file, fmt, result.Dpi, settings.Color);
                if (err == null) result.Files++;
                else result.Errors.Add(p.Name + ": " + err);
            }
            }
            finally { doc.Unit = prevDocUnit; }

            // Both files are written even when some canvases failed to export; write failures also
            // land in result.Errors.
            WriteText(Path.Combine(folder, "Job list.csv"), csv.ToString(), result);
            WriteText(Path.Combine(folder, "Job Sheet.html"), JobSheet(plan, settings, job, result, canvasRows, fmt), result);
            return result;
        }

        /// <summary>
        /// Case-insensitive test on the trimmed name, so it also matches pages the user created
        /// with that prefix.
        /// </summary>
        public static bool IsPrintPage(Page p)
        {
            var n = (p.Name ?? "").Trim();
            return n.StartsWith("PRINT ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns 0 when there is no application or no open document.
        /// </summary>
        public static int CountPrintPages(Application app)
        {
            if (app == null || app.ActiveDocument == null) return 0;
            int n = 0;
            for (int i = 1; i <= app.ActiveDocument.Pages.Count; i++)
                if (IsPrintPage(app.ActiveDocument.Pages[i])) n++;
            return n;
        }

        // Everything on the page's visible, printable, non-special layers.
        private static ShapeRange PageContent(Application app, Page page)
        {
            var sr = app.CreateShapeRange();
            for (int i = 1; i <= page.Layers.Count; i++)
            {
                Layer l = page.Layers[i];
                // Guide, grid and other special layers are skipped, as are hidden and non-printing
                // layers.
                if (l.IsSpecialLayer) continue;
                if (!l.Visible || !l.Printable) continue;
                // Empty layers are skipped before All() is called on them.
                if (l.Shapes.Count == 0) continue;
                sr.AddRange(l.Shapes.All());
            }
            return sr;
        }

        /// <summary>
        /// Draws nothing when the used length is zero or negative.
        /// </summary>
        private static void FinishCanvas(Application app, Page cp, double width, double used)
        {
            // White area behind the pieces, the full width and used length of the canvas.
            if (used <= 0) return;
            // Runs from the page's top-left down the used length; since the page height is at
            // least that length, the rectangle fills the page when the length is 1 inch or more.
            var fit = cp.ActiveLayer.CreateRectangle(cp.LeftX, cp.TopY,
                cp.LeftX + width, cp.TopY - used, 0, 0, 0, 0);
            fit.Fill.ApplyUniformFill(app.CreateRGBColor(255, 255, 255));
            fit.Outline.SetNoOutline();
            // A 22.5 in canvas gives "EXPORT AREA 22.5in".
            fit.Name = "EXPORT AREA " + width.ToString("0.##", CultureInfo.InvariantCulture) + "in";
            // Sent to the back so every placed piece stays on top of it.
            fit.OrderToBack();
        }

        // Fills the name and number text and returns how many name labels were written.
        // mode: 0 = name (and SHORTS NAME), 2 = number, (1 = DEP is handled by FillText)
        private static int FillPerson(ShapeRange sr, RosterRow row, PieceKind kind, ShopSettings settings)
        {
            string name = row.Name ?? "", number = row.Number ?? "";

            // NO NAME: no name line at all, the number on the body front
            if (row.NoName)
            {
                // rest is the range that later receives the regular number; only a body that
                // splits into exactly two pieces gets a separate front number.
                var rest = sr;
                if (kind == PieceKind.Body)
                {
                    var pcs = SplitRange(sr);
                    if (pcs != null && pcs.Count == 2)
                    {
                        int bi = BackIndex(pcs, settings);
                        // Told apart while the name and number lines are still there: the front
                        // piece is given the front number, the back the number below.
                        FillText(pcs[1 - bi], TagNum, row.EffectiveFrontNumber ?? "", false, settings);
                        rest = pcs[bi];
                    }
                }
                // Name labels are blanked across the whole range, front and back.
                FillText(sr, TagName, "", false, settings);
                FillText(rest, TagNum, kind == PieceKind.Shorts ? (row.EffectiveShortsNumber ?? "") : number, false, settings);
                // Returns 0 so Build raises no missing-name warning for a no-name player.
                return 0;
            }

            if (kind == PieceKind.Sleeves)
            {
                // A blank sleeve name falls back to the roster name.
                int h = FillText(sr, TagName, Or(row.SleeveName, name), false, settings);
                FillText(sr, TagNum, number, false, settings);
                return h;
            }

            if (kind == PieceKind.Shorts)
            {
                int h = FillText(sr, TagName, Or(row.ShortsName, name), false, settings);
                FillText(sr, TagNum, row.EffectiveShortsNumber ?? "", false, settings);
                return h;
            }

            // A body is split so the front and back can take different names and numbers.
            var pieces = SplitRange(sr);
            if (pieces == null || pieces.Count != 2)
            {
                // Anything other than two pieces is treated as one piece and gets the back name
                // and number.
                int h = FillText(sr, TagName, name, false, settings);
                FillText(sr, TagNum, number, false, settings);
                return h;
            }

            int back = BackIndex(pieces, settings);
            int count = 0;
            for (int i = 0; i < 2; i++)
            {
                bool isBack = (i == back);
                // The back takes the roster name; the front takes FrontName, or the roster name
                // when FrontName is blank.
                count += FillText(pieces[i], TagName, isBack ? name : Or(row.FrontName, name), false, settings);
                FillText(pieces[i], TagNum, isBack ? number : (row.EffectiveFrontNumber ?? ""), false, settings);
            }
            return count;
        }

        /// <summary>
        /// Whitespace-only counts as empty, so the fallback is used.
        /// </summary>
        private static string Or(string a, string b) { return string.IsNullOrWhiteSpace(a) ? b : a; }

        // Which of the two body pieces is the back: its own shape label first,
        // then whichever one carries the name text, then the one with the taller number
        private static int BackIndex(List<ShapeRange> pcs, ShopSettings settings)
        {
            for (int i = 0; i < 2; i++)
            {
                // An object label is only read when the piece is a single shape, such as one
                // group.
                var n = pcs[i].Count == 1 ? ObjName(pcs[i][1]).ToUpperInvariant() : "";
                if (n.Contains("BACK")) return i;
                // A FRONT label on piece i makes the other piece the back.
                if (n.Contains("FRONT")) return 1 - i;
            }
            // Dry runs only count name labels, so nothing is changed while deciding.
            bool a = FillText(pcs[0], TagName, "", true, settings) > 0;
            bool b = FillText(pcs[1], TagName, "", true, settings) > 0;
            if (a && !b) return 0;
            if (b && !a) return 1;
            double ha = NumHeight(pcs[0]), hb = NumHeight(pcs[1]);
            // Needs a 10% margin to pick the left piece: heights 12 and 10 give 12 > 11, so piece
            // 0; 10.5 and 10 give piece 1.
            return ha > hb * 1.1 ? 0 : 1;
        }

        // Splits the range into separate pieces, ordered left to right;
        // null unless that gives between 2 and 6 pieces.
        private static List<ShapeRange> SplitRange(ShapeRange sr)
        {
            int n = sr.Count;
            var shapes = new List<Shape>();
            for (int i = 1; i <= n; i++) shapes.Add(sr[i]);

            // Grouped or power-clipped ones were put together on purpose
            if (n >= 2 && n <= 4 && shapes.All(s => s.Type == cdrShapeType.cdrGroupShape || HasPowerClip(s)))
                return shapes.OrderBy(s => s.LeftX).Select(s => One(sr, s)).ToList();
            // A single shape cannot be split.
            if (n < 2) return null;

            // Otherwise split by touching/overlapping bounding boxes
            var par = Enumerable.Range(0, n).ToArray();
            // Union-find with path halving joins shapes whose boxes touch into one piece.
            Func<int, int> find = null;
            find = i => { while (par[i] != i) { par[i] = par[par[i]]; i = par[i]; } return i; };
            var box = shapes.Select(s => new[] { s.LeftX, s.RightX, s.TopY, s.BottomY }).ToList();
            for (int i = 0; i < n - 1; i++)
                for (int j = i + 1; j < n; j++)
                    if (box[i][0] <= box[j][1] + 0.01 && box[j][0] <= box[i][1] + 0.01 &&
                        box[i][3] <= box[j][2] + 0.01 && box[j][3] <= box[i][2] + 0.01)
                        par[find(i)] = find(j);
            var byRoot = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                List<int> g; if (!byRoot.TryGetValue(r, out g)) { g = new List<int>(); byRoot[r] = g; }
                g.Add(i);
            }
            // Fewer than two or more than six clusters count as not splittable.
            if (byRoot.Count < 2 || byRoot.Count > 6) return null;
            var result = new List<ShapeRange>();
            // Pieces are ordered by their leftmost edge, so index 0 is the leftmost piece.
            foreach (var g in byRoot.Values.OrderBy(g => g.Min(i => box[i][0])))
            {
                var one = sr.Application.CreateShapeRange();
                foreach (var i in g) one.Add(shapes[i]);
                result.Add(one);
            }
            return result;
        }

        private static ShapeRange One(ShapeRange sr, Shape s)
        {
            var one = sr.Application.CreateShapeRange();
            one.Add(s);
            return one;
        }

        private static bool HasPowerClip(Shape s)
        {
            // Reading PowerClip can throw for some shapes, which counts as none.
            try { return s.PowerClip != null; } catch { return false; }
        }

        /// <summary>
        /// Returns the tallest height among text shapes holding a number placeholder line,
        /// searching groups and PowerClip contents, or 0 if there are none; a shape that throws is
        /// skipped.
        /// </summary>
        private static double NumHeight(ShapeRange sr)
        {
            double h = 0;
            for (int i = 1; i <= sr.Count; i++)
            {
                var s = sr[i];
                try
                {
                    if (s.Type == cdrShapeType.cdrGroupShape) h = Math.Max(h, NumHeight(s.Shapes.All()));
                    else if (s.Type == cdrShapeType.cdrTextShape)
                    {
                        var story = s.Text.Story;
                        for (int p = 1; p <= story.Paragraphs.Count; p++)
                            if (LineMatches(Strip(story.Paragraphs[p, 1].Text), TagNum)) { h = Math.Max(h, s.SizeHeight); break; }
                    }
                    if (HasPowerClip(s)) h = Math.Max(h, NumHeight(s.PowerClip.Shapes.All()));
                }
                catch { }
            }
            return h;
        }

        private static string ObjName(Shape s)
        {
            var n = (s.Name ?? "").Trim();
            // Removes LayoutMigration.MarkPrefix (case-sensitive) so the remaining text is the
            // user's label.
            return n.StartsWith(LayoutMigration.MarkPrefix, StringComparison.Ordinal) ? n.Substring(LayoutMigration.MarkPrefix.Length).Trim() : n;
        }

        // mode: 0 = name (and SHORTS NAME), 1 = DEP, 2 = number, 3 = remarks
        // Recurses into groups INSIDE groups, so designs that group the number and
        // its shapes together are filled like everything else. dry = just count.
        private static int FillText(ShapeRange sr, int mode, string value, bool dry, ShopSettings settings)
        {
            int count = 0;
            for (int i = 1; i <= sr.Count; i++)
            {
                Shape s = sr[i];
                if (s.Type == cdrShapeType.cdrGroupShape)
                {
                    count += FillText(s.Shapes.All(), mode, value, dry, settings);
                }
                else if (s.Type == cdrShapeType.cdrTextShape)
                {
                    // "# NUMBER" becomes "NUMBER" and "Player Name" becomes "PLAYERNAME" before
                    // matching.
                    string nm = ObjName(s).Replace("#", "").Replace(" ", "").ToUpperInvariant();
                    bool named;
                    // The center is taken before the text changes so FinishText can move the shape
                    // back onto it.
                    double cx = s.CenterX;
                    // A shape named DEP keeps its label text and only its trailing digits are
                    // swapped for the value.
                    if (mode == TagDep && nm == "DEP") { if (!dry) { Center(s.Text.Story); s.Text.Story.Text = SwapTrailingNumber(s.Text.Story.Text, value); } named = true; }
                    else if (mode == TagName && (nm == "NAME" || nm == "PLAYER" || nm == "PLAYERNAME") ||
                        (mode == TagNum && nm == "NUMBER") || (mode == TagRemarks && (nm == "REMARKS" || nm == "REMARK"))) { if (!dry) { Center(s.Text.Story); s.Text.Story.Text = value; } named = true; }
                    else named = FillLines(s, mode, value, dry) > 0;
                    // Each filled text shape counts once, however many lines in it were replaced.
                    if (named && !dry) FinishText(s, mode, cx, settings);
                    if (named) count++;
                }
                if (HasPowerClip(s))
                {
                    // PowerClip contents are searched too, and errors inside them are ignored.
                    try { count += FillText(s.PowerClip.Shapes.All(), mode, value, dry, settings); } catch { }
                }
            }
            return count;
        }

        // Replaces the matching LINE(s) of a text shape instead of the whole thing.
        private static int FillLines(Shape s, int mode, string value, bool dry)
        {
            int done = FillParagraphs(s, mode, value, dry);
            // A -1 from FillParagraphs means paragraph access failed, so the whole-text scan is
            // used instead.
            return done >= 0 ? done : FillWholeText(s, mode, value, dry);
        }

        private static int FillParagraphs(Shape s, int mode, string value, bool dry)
        {
            try
            {
                int count = 0;
                var story = s.Text.Story;
                for (int p = 1; p <= story.Paragraphs.Count; p++)
                {
                    var para = story.Paragraphs[p, 1];
                    var body = para.Text;
                    string tail;
                    // "NAME\r" splits into "NAME" and "\r", so the replaced line keeps its break
                    // and the next paragraph stays separate.
                    SplitTail(ref body, out tail);   // the line break stays put
                    if (!LineMatches(body, mode)) continue;
                    if (!dry) { Center(para); para.Text = NewLine(body, mode, value) + tail; }
                    count++;
                }
                return count;
            }
            catch { return -1; }
        }

        private static int FillWholeText(Shape s, int mode, string value, bool dry)
        {
            var text = s.Text.Story.Text ?? "";
            var outText = new StringBuilder();
            var line = new StringBuilder();
            int count = 0;
            // The loop runs one past the end with a '\0' sentinel so the last line is checked; CR,
            // LF and vertical-tab separators are copied back unchanged.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = (i < text.Length) ? text[i] : '\0';
                if (c == '\r' || c == '\n' || c == 11 || c == 0)
                {
                    var l = line.ToString();
                    if (LineMatches(l, mode)) { l = NewLine(l, mode, value); count++; }
                    outText.Append(l);
                    if (c != 0) outText.Append(c);
                    line.Clear();
                }
                else line.Append(c);
            }
            // The story is rewritten only when a line matched and this is not a dry run.
            if (count > 0 && !dry) { Center(s.Text.Story); s.Text.Story.Text = outText.ToString(); }
            return count;
        }

        private static void Center(TextRange t)
        {
            // Alignment can fail on some text; that is ignored.
            try { t.Alignment = cdrAlignment.cdrCenterAlignment; } catch { }
        }

        // After the new text is in: keep the same middle line, and fit the width if
        // this one is a name/remark
        private static void FinishText(Shape s, int mode, double cx, ShopSettings settings)
        {
            try
            {
                if (mode == TagName)
                {
                    var max = NameMaxWidth(s, settings);
                    // Only single-paragraph artistic text wider than the limit by more than Tol is
                    // narrowed; the height is kept, so the lettering gets condensed.
                    if (max > 0 && s.Text.Type == cdrTextType.cdrArtisticText &&
                        s.Text.Story.Paragraphs.Count == 1 && s.SizeWidth > max + Tol)
                        s.SetSize(max, s.SizeHeight);
                }
                else if (mode == TagRemarks)
                {
                    var max = RemarksMaxWidth(s, settings);
                    // Any artistic remarks text over the limit is narrowed, whatever its paragraph
                    // count.
                    if (max > 0 && s.Text.Type == cdrTextType.cdrArtisticText && s.SizeWidth > max + Tol)
                        s.SetSize(max, s.SizeHeight);
                }
                // Horizontal move only, back to the center recorded before the text changed.
                s.Move(cx - s.CenterX, 0);
            }
            catch { }
        }

        // A shape can carry its own limit: a shape named "NAME 2.25" is kept to
        // 2.25 in wide, so it doesn't have to be one size for the whole job.
        private static double NameMaxWidth(Shape s, ShopSettings settings)
        {
            // "PLAYER NAME 2,5" becomes "NAME 2,5" and parses as 2.5; a comma is accepted as the
            // decimal mark.
            var n = ObjName(s).ToUpperInvariant().Replace("PLAYER NAME", "NAME").Replace("PLAYER", "NAME");
            double w;
            if (n.StartsWith("NAME", StringComparison.Ordinal) &&
                double.TryParse(n.Substring(4).Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w > 0)
                return w;
            // Missing, unparsable or non-positive shape limits fall back to the shop setting.
            return settings.NameMax;
        }

        private static double RemarksMaxWidth(Shape s, ShopSettings settings)
        {
            var n = ObjName(s).ToUpperInvariant().Replace("REMARKS", "REMARK");
            double w;
            if (n.StartsWith("REMARK", StringComparison.Ordinal) &&
                double.TryParse(n.Substring(6).Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w > 0)
                return w;
            // Without a shape limit, remarks get 1 in more than the name limit, for example 10
            // gives 11, or 11 in when NameMax is not set.
            return settings.NameMax > 0 ? settings.NameMax + 1.0 : 11.0;
        }

        private static string Strip(string t)
        {
            // Removes CR, LF and vertical tab so a paragraph's line break does not stop it
            // matching.
            return (t ?? "").Replace("\r", "").Replace("\n", "").Replace("\x0B", "");
        }

        private static bool LineMatches(string ln, int mode)
        {
            // Spaces, non-breaking spaces, tabs and vertical tabs are dropped and the line
            // upper-cased, so "# #" matches as "##" and "DEP. NO. 0000" becomes "DEP.NO.0000".
            var l = (ln ?? "").ToUpperInvariant().Replace(" ", "").Replace("\u00A0", "").Replace("\t", "").Replace("\x0B", "");
            // A DEP line must be longer than "DEP", start with it and end in a digit.
            if (mode == TagDep) return l.Length > 3 && l.StartsWith("DEP", StringComparison.Ordinal) && char.IsDigit(l[l.Length - 1]);
            if (mode == TagNum) return l == "##" || l == "00" || l == "NUMBER";
            if (mode == TagRemarks) return l == "REMARKS" || l == "REMARK";
            return l == "NAME" || l == "PLAYER" || l == "PLAYERNAME";
        }

        private static string NewLine(string ln, int mode, string value)
        {
            // Only DEP lines keep part of the original text; every other mode replaces the whole
            // line.
            if (mode != TagDep) return value;
            return SwapTrailingNumber(ln, value);
        }

        // "DEP.NO. 3010" -> "DEP.NO. 013": everything before the trailing number, kept
        private static string SwapTrailingNumber(string template, string num)
        {
            // Trailing whitespace and line breaks are removed first; with no trailing digits the
            // number is appended to the whole text, so "DEP" and "12" give "DEP12".
            string t = (template ?? "").TrimEnd(' ', '\u00A0', '\t', '\r', '\n', '\x0B');
            int i = t.Length;
            while (i > 0 && char.IsDigit(t[i - 1])) i--;
            return t.Substring(0, i) + num;
        }

        private static void SplitTail(ref string s, out string tail)
        {
            int e = s.Length;
            while (e > 0 && (s[e - 1] == '\r' || s[e - 1] == '\n' || s[e - 1] == (char)11)) e--;
            tail = s.Substring(e);
            s = s.Substring(0, e);
        }

        private static string Ext(string fmt)
        {
            switch (fmt)
            {
                case "PNG": return ".png";
                case "TIF": return ".tif";
                case "PDF": return ".pdf";
                // Unknown formats fall back to JPG, matching FormatName and the JPEG filter used
                // in ExportPage.
                default: return ".jpg";
            }
        }

        private static string FormatName(string fmt)
        {
            switch (fmt)
            {
                case "PNG": return "PNG";
                case "TIF": return "TIFF";
                case "PDF": return "PDF";
                default: return "JPEG";
            }
        }

        private static string ExportPage(Document doc, Page p, string file, string fmt, int dpi, string color)
        {
            try
            {
                // The page is activated because the bitmap export uses the current-page range.
                p.Activate();
                var cmyk = string.Equals(color, "CMYK", StringComparison.OrdinalIgnoreCase);
                if (fmt == "PDF")
                {
                    var pdf = doc.PDFSettings;
                    pdf.PublishRange = pdfExportRange.pdfPageRange;
                    // Publishes just this page by its index in the document.
                    pdf.PageRange = p.Index.ToString(CultureInfo.InvariantCulture);
                    // Settings the installed version rejects are ignored so the PDF is still
                    // published.
                    try { pdf.DownsampleColor = false; pdf.DownsampleGray = false; pdf.DownsampleMono = false; } catch { }
                    try { pdf.ColorMode = cmyk ? pdfColorMode.pdfCMYK : pdfColorMode.pdfRGB; } catch { }
                    doc.PublishToPDF(file);
                    return null;
                }

                // PNG is exported as RGB even when CMYK is chosen.
                var type = (cmyk && fmt != "PNG") ? cdrImageType.cdrCMYKColorImage : cdrImageType.cdrRGBColorImage;
                var filter = fmt == "PNG" ? cdrFilter.cdrPNG : (fmt == "TIF" ? cdrFilter.cdrTIFF : cdrFilter.cdrJPEG);
                if (fmt == "TIF")
                {
                    // Try LZW first, and fall back to the plain export if that fails
                    try
                    {
                        // Finish() runs the export; if the LZW attempt throws, the uncompressed
                        // export below is tried.
                        doc.ExportBitmap(file, filter, cdrExportRange.cdrCurrentPage, type,
                            0, 0, dpi, dpi, cdrAntiAliasingType.cdrNormalAntiAliasing,
                            false, false, true, false, cdrCompressionType.cdrCompressionLZW, null, null).Finish();
                        return null;
                    }
                    catch { }
                }
                doc.ExportBitmap(file, filter, cdrExportRange.cdrCurrentPage, type,
                    0, 0, dpi, dpi, cdrAntiAliasingType.cdrNormalAntiAliasing,
                    false, false, true, false, cdrCompressionType.cdrCompressionNone, null, null).Finish();
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static void WriteText(string path, string text, ExportResult result)
        {
            // Written as UTF-8 with a byte-order mark; a failure is recorded instead of thrown.
            try { File.WriteAllText(path, text, new UTF8Encoding(true)); }
            catch (Exception ex) { result.Errors.Add(Path.GetFileName(path) + ": " + ex.Message); }
        }

        /// <summary>
        /// Every field is quoted and inner quotes doubled: He said "Hi" becomes "He said ""Hi""".
        /// </summary>
        private static string Q(string s) { s = s ?? ""; return "\"" + s.Replace("\"", "\"\"") + "\""; }

        private static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        private static string JobSheet(LayoutResult plan, ShopSettings s, string job, ExportResult result,
            Dictionary<int, List<string[]>> rows, string fmt)
        {
            // A blank job name gets a default title.
            job = string.IsNullOrWhiteSpace(job) ? "Ralnolia job" : job;
            var b = new StringBuilder();
            b.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            b.Append("<title>").Append(H(job)).Append(" - Job Sheet</title><style>");
            b.Append(":root{--navy:#0e1a2b;--gold:#d4af37;--ink:#0e1a2b;--mute:#4a5468;--line:#d9d1bc;--ivory:#f5f1e6}");
            b.Append("body{margin:0;font:14px/1.45 'Segoe UI',Arial,sans-serif;color:var(--ink);background:#fff}");
            b.Append(".bar{background:var(--navy);color:var(--ivory);padding:14px 28px;display:flex;justify-content:space-between;align-items:center}");
            b.Append(".mark{font-weight:700;letter-spacing:.32em;font-size:18px}.mark b{color:var(--gold)}.bar small{letter-spacing:.2em;font-size:11px;color:#b7becb}");
            b.Append(".wrap{max-width:1040px;margin:0 auto;padding:24px 28px 48px}h1{font-size:26px;margin:0 0 4px}.meta{color:var(--mute);margin-bottom:20px}");
            b.Append("h2{font-size:15px;margin:28px 0 8px;display:flex;justify-content:space-between;border-bottom:2px solid var(--navy);padding-bottom:6px}h2 small{font-weight:400;color:var(--mute)}");
            b.Append(".checks{display:flex;gap:18px;margin:6px 0 10px;color:var(--mute);font-size:12px}.box{display:inline-block;width:13px;height:13px;border:1.5px solid var(--ink);border-radius:3px;vertical-align:-2px;margin-right:5px}");
            b.Append("table{width:100%;border-collapse:collapse}th{text-align:left;font-size:11px;text-transform:uppercase;letter-spacing:.06em;color:var(--mute);border-bottom:1px solid var(--line);padding:6px 8px}");
            b.Append("td{padding:6px 8px;border-bottom:1px solid var(--line)}@media print{.bar{-webkit-print-color-adjust:exact;print-color-adjust:exact}section{break-inside:avoid}}</style></head><body>");
            b.Append("<div class=\"bar\"><div class=\"mark\">KRE<b>&#923;</b>THEN<b>&#923;</b></div><small>JOB SHEET</small></div><div class=\"wrap\">");
            b.Append("<h1>").Append(H(job)).Append("</h1><div class=\"meta\">");
            if (!string.IsNullOrWhiteSpace(s.Shop)) b.Append(H(s.Shop)).Append(" &middot; ");
            // Length in metres uses 0.0254 per inch: 100 in shows as 2.54 m.
            b.Append(H(DateTime.Now.ToString("MMMM d, yyyy h:mm tt", CultureInfo.InvariantCulture))).Append(" &middot; ")
             .Append(plan.People).Append(" players &middot; ").Append(result.Canvases).Append(" canvas(es), ")
             .Append(result.TotalLength.ToString("0.0", CultureInfo.InvariantCulture)).Append(" in (")
             .Append((result.TotalLength * 0.0254).ToString("0.00", CultureInfo.InvariantCulture)).Append(" m) &middot; ")
             .Append(s.Width.ToString("0.##", CultureInfo.InvariantCulture)).Append(" in wide &middot; ")
             .Append(result.Dpi).Append(" dpi &middot; ").Append(FormatName(fmt)).Append(" ").Append(H(s.Color)).Append("</div>");

            // One section per canvas with five tick boxes for the shop steps.
            for (int i = 1; i <= result.Canvases; i++)
            {
                b.Append("<section><h2>PRINT ").Append(i.ToString("00", CultureInfo.InvariantCulture)).Append("<small>")
                 .Append(plan.CanvasLength[i - 1].ToString("0.0", CultureInfo.InvariantCulture)).Append(" in long &middot; ")
                 .Append(rows[i].Count).Append(" piece(s)</small></h2>");
                b.Append("<div class=\"checks\"><span><span class=\"box\"></span>Printed</span><span><span class=\"box\"></span>Pressed</span><span><span class=\"box\"></span>Cut</span><span><span class=\"box\"></span>Sorted</span><span><span class=\"box\"></span>Sewn</span></div>");
                b.Append("<table><tr><th>No.</th><th>Name</th><th>Number</th><th>DEP</th><th>Size</th><th>Piece</th><th>Remarks</th></tr>");
                // Uses fields 1 to 8 and skips field 0, the canvas name already in the heading; a
                // non-empty rotated field adds " (turned)" after the piece kind.
                foreach (var f in rows[i])
                    b.Append("<tr><td>").Append(H(f[1])).Append("</td><td><b>").Append(H(f[2])).Append("</b></td><td>").Append(H(f[3]))
                     .Append("</td><td>").Append(H(f[4])).Append("</td><td>").Append(H(f[5])).Append("</td><td>").Append(H(f[6]))
                     .Append(f[7].Length > 0 ? " (turned)" : "").Append("</td><td>").Append(H(f[8])).Append("</td></tr>");
                b.Append("</table></section>");
            }
            b.Append("</div></body></html>");
            return b.ToString();
        }
    }
}
