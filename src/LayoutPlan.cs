using System;
using System.Collections;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Ralnolia
{
    // Turn the roster into the exact pieces to print — pairing each kind's size with
    // its DESIGN PAGE — then ask the server to pack them tight. A piece with no valid
    // size or no page is skipped and reported, never guessed at.
    internal static class LayoutPlan
    {
        /// <summary>
        /// Walks rows in order and resets each row's Check. A row with no body page gets no shorts
        /// or sleeves either. Throws before touching rows when no design can be read.
        /// </summary>
        public static LayoutResult Pieces(Application app, IList<RosterRow> rows,
                                          bool sleeves, bool shorts)
        {
            LayoutResult result = new LayoutResult();
            result.Rows = rows;

            DesignInfo info = CorelDesign.Read(app);
            if (info == null)
                throw new InvalidOperationException("Open your master file (one page per size) first.");

            // Keyed by page name: [0] is width, [1] is height. AddPiece treats a missing page or a
            // non-positive side as an empty page.
            Dictionary<string, double[]> sizes = CorelDesign.MeasurePages(app.ActiveDocument);

            // How a size on the roster maps to a page, with patterns:
            //   - no pattern tag = classic mode (one master, one roster),
            //   - a tagged size with no page of ITS OWN is reported with a precise
            //     message — it does NOT grab another pattern's page.
            SortedDictionary<string, int> jerseyTotals = new SortedDictionary<string, int>();
            SortedDictionary<string, int> shortsTotals = new SortedDictionary<string, int>();
            int unsized = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                RosterRow row = rows[i];
                // Only the last problem found for a row survives, because a shorts problem
                // overwrites this.
                row.Check = "";

                string size = (row.Size ?? "").Trim();
                if (size.Length == 0)
                {
                    unsized++;
                    row.Check = "No size";
                    continue;
                }

                PatternPages pagesIn = CorelDesign.PatternFor(info, row.Remarks);
                // Body and sleeve lookups share this canonical size; shorts canonicalize their own
                // size.
                string key = CorelDesign.CanonSize(size);

                // Classic one-master roster: a pattern tag the master doesn't have
                // means the whole file is the one pattern. A two-pattern master always
                // carries matching tags, so this never fires where there are two.
                if (pagesIn == null && !info.BodyPage.ContainsKey(key) && info.Patterns.Count == 1)
                    foreach (PatternPages only in info.Patterns.Values) pagesIn = only;

                Dictionary<string, string> bodySet  = pagesIn != null ? pagesIn.Body : info.BodyPage;
                string page;
                if (!bodySet.TryGetValue(key, out page))
                {
                    // Rows with the same pattern and size collapse into one problem line with a
                    // count, e.g. three rows give "(3 name(s))".
                    string label = pagesIn != null ? (pagesIn.Name + " " + size.ToUpperInvariant())
                                                   : size.ToUpperInvariant();
                    Count(jerseyTotals, label);
                    row.Check = pagesIn != null
                        ? "No page \"" + pagesIn.Name + " " + size + "\""
                        : "No page for size " + size;
                    continue;
                }

                // Counts rows that found a body page, even when AddPiece then skips that page as
                // empty.
                result.People++;
                AddPiece(result, sizes, i, PieceKind.Body, page);

                string ssize = (row.ShortsSize ?? "").Trim();
                if (shorts && row.WantsShorts && ssize.Length > 0)
                {
                    // A pattern with no shorts pages of its own falls back to the master's shorts
                    // set. Body and sleeves never fall back.
                    Dictionary<string, string> shortsSet = pagesIn != null && pagesIn.Shorts.Count > 0
                                                         ? pagesIn.Shorts : info.ShortsPage;
                    string sp;
                    if (shortsSet.TryGetValue(CorelDesign.CanonSize(ssize), out sp))
                        AddPiece(result, sizes, i, PieceKind.Shorts, sp);
                    else
                    {
                        Count(shortsTotals, ssize.ToUpperInvariant());
                        row.Check = "No SHORTS page for " + ssize;
                    }
                }

                if (sleeves && row.WantsSleeves)
                {
                    Dictionary<string, string> sleeveSet = pagesIn != null ? pagesIn.Sleeve : info.SleevePage;
                    string slv;
                    // A missing sleeve page is skipped silently, with no Check text and no problem
                    // line.
                    if (sleeveSet.TryGetValue(key, out slv))
                        AddPiece(result, sizes, i, PieceKind.Sleeves, slv);
                }
            }

            // Sorted dictionaries make the problem lines come out in key order on every run.
            foreach (KeyValuePair<string, int> kv in jerseyTotals)
                result.Problems.Add("\"" + kv.Key + "\" (" + kv.Value + " name(s)) has no matching page");
            foreach (KeyValuePair<string, int> kv in shortsTotals)
                result.Problems.Add("Shorts size \"" + kv.Key + "\" (" + kv.Value + " name(s)) has no SHORTS page");
            if (unsized > 0)
                result.Problems.Add(unsized + " row(s) have no size");
            return result;
        }

        private static void Count(IDictionary<string, int> d, string key)
        {
            int c;
            d[key] = d.TryGetValue(key, out c) ? c + 1 : 1;
        }

        // A design page with no measured size is an empty page — skip it, say so.
        private static void AddPiece(LayoutResult result, Dictionary<string, double[]> sizes,
                                     int owner, PieceKind kind, string page)
        {
            double[] size;
            if (!sizes.TryGetValue(page, out size) || size[0] <= 0 || size[1] <= 0)
            {
                string message = "Page \"" + page + "\" is empty";
                // One message per empty page, however many pieces point at it.
                if (!result.Problems.Contains(message)) result.Problems.Add(message);
                return;
            }

            Piece p = new Piece();
            p.Owner = owner;
            p.Kind = kind;
            p.Page = page;
            p.W = size[0];
            p.H = size[1];
            result.Pieces.Add(p);
        }

        // Ask the server to pack the squares onto the fewest canvases.
        public static void Plan(Session session, LayoutResult result, ShopSettings settings,
                                double gap, bool upright)
        {
            result.Width = settings.Width;
            // Width is set even when there is nothing to pack, so callers always see the sheet
            // width.
            if (result.Pieces.Count == 0) return;

            List<Dictionary<string, object>> sq = new List<Dictionary<string, object>>();
            foreach (Piece p in result.Pieces)
            {
                Dictionary<string, object> entry = new Dictionary<string, object>();
                // The key only has to tell two squares apart inside this one request.
                entry["key"] = Truncate(p.Kind + ":" + p.Page, 60);
                // Four decimals, e.g. 12.345678 is sent as 12.3457.
                entry["w"] = Round(p.W);
                entry["h"] = Round(p.H);
                sq.Add(entry);
            }

            Dictionary<string, object> opts = new Dictionary<string, object>();
            opts["canvasW"] = settings.Width;
            opts["canvasH"] = settings.Length;
            opts["gap"] = gap;
            opts["upright"] = upright;

            Dictionary<string, object> reply = RalnoliaApi.Layout(session, sq, opts);

            IList placed = reply.ContainsKey("placements") ? reply["placements"] as IList : null;
            // Placements are matched to pieces by position. A count mismatch throws rather than
            // putting a square on the wrong piece.
            if (placed == null || placed.Count != result.Pieces.Count)
                throw new ApiException("bad_plan", 0,
                    "The server's layout didn't match the pieces sent. Try again.", null);

            for (int i = 0; i < placed.Count; i++)
            {
                Dictionary<string, object> p = placed[i] as Dictionary<string, object>;
                Piece piece = result.Pieces[i];
                piece.Canvas = Json.Int(p, "canvas") ?? 1;
                piece.X = Json.Num(p, "x") ?? 0;
                piece.Y = Json.Num(p, "y") ?? 0;
                piece.Rotated = Json.Bool(p, "rotated");
            }

            result.CanvasLength.Clear();
            IList used = reply.ContainsKey("used") ? reply["used"] as IList : null;
            if (used != null)
                foreach (object u in used)
                    result.CanvasLength.Add(Convert.ToDouble(u, System.Globalization.CultureInfo.InvariantCulture));
        }

        private static double Round(double v) { return Math.Round(v, 4); }
        private static string Truncate(string s, int max) { return s.Length <= max ? s : s.Substring(0, max); }
    }
}
