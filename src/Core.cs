using System;
using System.Collections.Generic;
using System.Text;

namespace Ralnolia {
    // The pages of one design document, sorted by kind, size and pattern.
    internal sealed class DesignInfo {
        public string DocumentName;
        public int PageCount;
        public bool HasBodyPages { get { return SizePages.Count > 0 || Patterns.Count > 0; } }

        // One pattern's own pages, created on first sight of its name.
        public PatternPages Pattern(string name) {
            // Keys are compacted, so "Big Logo" and "BIG-LOGO" share one entry; Name keeps the
            // first spelling seen.
            string key = CorelDesign.Compact(name);
            PatternPages pp;
            if (!Patterns.TryGetValue(key, out pp)) {
                pp = new PatternPages() { Name = name, Key = key };
                Patterns[key] = pp;
            }
            return pp;
        }
        public readonly List<string> SizePages = new List<string>();
        public readonly List<string> SleevePages = new List<string>();
        public readonly List<string> ShortsPages = new List<string>();
        public readonly List<string> OtherPages = new List<string>();

        // Base size -> its page, overall (not per pattern).
        public readonly Dictionary<string, string> BodyPage = new Dictionary<string, string>();
        public readonly Dictionary<string, string> SleevePage = new Dictionary<string, string>();
        public readonly Dictionary<string, string> ShortsPage = new Dictionary<string, string>();

        // Pattern name -> that pattern's own pages. Each pattern carries its own set of
        // sizes, so a pattern only ever matches the pages that actually belong to it.
        public readonly Dictionary<string, PatternPages> Patterns = new Dictionary<string, PatternPages>();
    }

    // One design pattern: its sizes, kept separate from every other pattern so that a
    // pattern never inherits pages it does not have art for.
    internal sealed class PatternPages {
        public string Name;
        public string Key;
        public string Label { get { return Name + " (" + Body.Count + " size" + (Body.Count == 1 ? "" : "s") + ")"; } }
        public readonly List<string> Pages = new List<string>();
        public readonly Dictionary<string, string> Body = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Sleeve = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Shorts = new Dictionary<string, string>();
    }

    // Corel VGCore adapter: live access to the running CorelDRAW, with no PDF round-trip.
    // Pages are read as authored (real dimensions); geometry comes from the page's
    // printable shapes.
    internal static class CorelDesign {
        private static readonly char[] Separators = " -_()[]/:,.".ToCharArray();

        // Every spelling that means each size; the first one is the canonical name.
        private static readonly string[][] SizeNames = {
            new[] {"XS", "XSMALL", "EXTRASMALL"}, new[] {"S", "SM", "SMALL"}, new[] {"M", "MD", "MED", "MEDIUM"},
            new[] {"L", "LG", "LRG", "LARGE"}, new[] {"XL", "1XL", "XLARGE", "EXTRALARGE"},
            new[] {"2XL", "XXL", "2X", "XXLARGE", "2XLARGE"}, new[] {"3XL", "XXXL", "3X", "XXXLARGE", "3XLARGE"},
            new[] {"4XL", "XXXXL", "4X", "4XLARGE"}, new[] {"5XL", "XXXXXL", "5X", "5XLARGE"}
        };

        // Sorts the active document's pages by name: "PRINT " pages go to the other pages,
        // sleeve and shorts pages by their base, plain size pages to the overall set, and
        // anything else is split into pattern name and size.
        public static DesignInfo Read(Corel.Interop.VGCore.Application app) {
            // Null when there is no application, no open document or no active document.
            if (app == null || app.Documents.Count == 0) return null;
            Corel.Interop.VGCore.Document doc = app.ActiveDocument;
            if (doc == null) return null;
            DesignInfo info = new DesignInfo() { DocumentName = doc.Name, PageCount = doc.Pages.Count };
            // VGCore page collections are 1-based.
            for (int n = 1; n <= info.PageCount; n++) {
                string name = (doc.Pages[n].Name ?? "").Trim();
                string sleeve = PageBase(name, new[] { "SLEEVES", "SLEEVE" });
                string shorts = PageBase(name, new[] { "SHORTS" });
                // Tested before the sleeve and shorts bases are used, so "PRINT M SLEEVE" still
                // goes to the other pages.
                if (name.StartsWith("PRINT ", StringComparison.OrdinalIgnoreCase)) {
                    info.OtherPages.Add(name); continue;
                }
                if (sleeve.Length > 0) {
                    info.SleevePages.Add(name);
                    // A base that is a size, or one that does not split into pattern and size,
                    // lands in the overall set under its canonical form. The first page seen for a
                    // base wins.
                    string p, s; if (!IsKnownSize(CanonSize(sleeve)) && SplitPattern(sleeve, out p, out s)) AddPattern(info, p, s, name, 1); else if (!info.SleevePage.ContainsKey(CanonSize(sleeve))) info.SleevePage[CanonSize(sleeve)] = name;
                    continue;
                }
                if (shorts.Length > 0) {
                    info.ShortsPages.Add(name);
                    string p, s; if (!IsKnownSize(CanonSize(shorts)) && SplitPattern(shorts, out p, out s)) AddPattern(info, p, s, name, 2); else if (!info.ShortsPage.ContainsKey(CanonSize(shorts))) info.ShortsPage[CanonSize(shorts)] = name;
                    continue;
                }
                // A whole matching size word is the base, so it lands straight in the overall
                // set. Anything else is split into pattern name and size.
                if (IsKnownSize(CanonSize(name))) {
                    info.SizePages.Add(name);
                    if (!info.BodyPage.ContainsKey(CanonSize(name))) info.BodyPage[CanonSize(name)] = name;
                    continue;
                }
                string pattern, size;
                if (SplitPattern(name, out pattern, out size)) AddPattern(info, pattern, size, name, 0); else info.OtherPages.Add(name);
            }
            return info;
        }

        // Width and height in inches of each page's visible, printable shapes, ignoring
        // special layers.
        public static Dictionary<string, double[]> MeasurePages(Corel.Interop.VGCore.Document doc) {
            Dictionary<string, double[]> pages = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // The unit is switched to inches for the readings and restored in finally, so the
            // document keeps its unit even if a read throws.
            Corel.Interop.VGCore.cdrUnit oldUnit = doc.Unit;
            doc.Unit = Corel.Interop.VGCore.cdrUnit.cdrInch;
            try {
                for (int n = 1; n <= doc.Pages.Count; n++) {
                    Corel.Interop.VGCore.Page page = doc.Pages[n];
                    string name = (page.Name ?? "").Trim();
                    // With duplicate page names only the first page is measured.
                    if (pages.ContainsKey(name)) continue;
                    // Sentinels: if no layer contributes, left stays at MaxValue and the page gets
                    // {0, 0}.
                    double left = double.MaxValue, bottom = double.MaxValue;
                    double right = double.MinValue, top = double.MinValue;
                    for (int li = 1; li <= page.Layers.Count; li++) {
                        Corel.Interop.VGCore.Layer layer = page.Layers[li];
                        if (layer.IsSpecialLayer || !layer.Visible || !layer.Printable || layer.Shapes.Count == 0) continue;
                        Corel.Interop.VGCore.ShapeRange range = layer.Shapes.All();
                        left = Math.Min(left, range.LeftX); right = Math.Max(right, range.RightX);
                        bottom = Math.Min(bottom, range.BottomY); top = Math.Max(top, range.TopY);
                    }
                    // Shapes spanning X 1 to 13.5 and Y 2 to 18 give {12.5, 16}.
                    pages[name] = left == double.MaxValue ? new double[2] : new[] { right - left, top - bottom };
                }
            } finally {
                doc.Unit = oldUnit;
            }
            return pages;
        }

        private static void AddPattern(DesignInfo info, string pattern, string size, string page, int kind) {
            PatternPages pp = info.Pattern(pattern);
            pp.Pages.Add(page);
            // Kind 0 is body, 1 is sleeve, and any other value is shorts.
            Dictionary<string, string> bag = (kind == 1 ? pp.Sleeve : (kind == 0 ? pp.Body : pp.Shorts));
            // The first page seen for a size keeps the slot.
            if (!bag.ContainsKey(size)) bag[size] = page;
        }

        // A page name is a pattern name and a size, the size being any spelling of 2XL,
        // 5X or the like, at either end. The pattern name is whatever else is there.
        public static bool SplitPattern(string pageName, out string pattern, out string size) {
            pattern = ""; size = "";
            string[] tokens = (pageName ?? "").Trim().Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            // At least two tokens are needed: one for the size and one or more for the pattern.
            if (tokens.Length < 2) return false;
            string end = CanonSize(tokens[tokens.Length - 1]);
            string start = CanonSize(tokens[0]);
            // The end is tried first, so "S LOGO M" gives size "M" and pattern "S LOGO". Pattern
            // tokens are rejoined with single spaces.
            if (IsKnownSize(end)) { size = end; pattern = string.Join(" ", tokens, 0, tokens.Length - 1); }
            else if (IsKnownSize(start)) { size = start; pattern = string.Join(" ", tokens, 1, tokens.Length - 1); }
            else return false;
            string compact = Compact(pattern); int letters = 0;
            foreach (char c in compact) if (char.IsLetter(c)) letters++;
            // Patterns with fewer than three letters, or the words SIZE, PRINT or FINAL, are
            // rejected and both outputs reset to "".
            if (letters < 3 || compact == "SIZE" || compact == "PRINT" || compact == "FINAL") { pattern = ""; size = ""; return false; }
            return true;
        }

        public static string Compact(string s) {
            StringBuilder sb = new StringBuilder();
            // Keeps only letters and digits, in upper case: "Big-Logo 2" becomes "BIGLOGO2".
            foreach (char c in (s ?? "").ToUpperInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        // The pattern a job's design name belongs to. The pattern found furthest along the
        // name wins; at the same position the longer pattern name wins.
        public static PatternPages PatternFor(DesignInfo design, string remarks) {
            string hay = Compact(remarks);
            if (hay.Length == 0 || design.Patterns.Count == 0) return null;
            PatternPages best = null; int bestPos = -1;
            foreach (PatternPages pp in design.Patterns.Values) {
                int pos = hay.LastIndexOf(pp.Key, StringComparison.Ordinal);
                // When pos equals bestPos, bestPos is at least 0, so best is already set. With
                // "Team Logo Stripes", key STRIPES at 8 beats LOGO at 4.
                if (pos >= 0 && (pos > bestPos || (pos == bestPos && pp.Key.Length > best.Key.Length))) { best = pp; bestPos = pos; }
            }
            return best;
        }

        // What a kind-specific page name carries besides its kind word (at either end);
        // "" when there is none. A leading kind word followed by "LESS" does not count.
        public static string PageBase(string pageName, string[] suffixes) {
            // SLEEVES is listed before SLEEVE, so "SLEEVES M" yields "M" instead of "S M".
            string u = pageName.Trim().ToUpperInvariant();
            foreach (string suffix in suffixes) {
                string rest = "";
                // A name that is only the kind word gives "". The end match ignores word
                // boundaries, so "LONGSLEEVE" gives "LONG".
                if (u.Length > suffix.Length && u.EndsWith(suffix, StringComparison.Ordinal)) rest = u.Substring(0, u.Length - suffix.Length).Trim();
                else if (u.Length > suffix.Length && u.StartsWith(suffix, StringComparison.Ordinal)) { rest = u.Substring(suffix.Length).Trim(); if (rest.StartsWith("LESS", StringComparison.Ordinal)) rest = ""; }
                rest = rest.Trim(new[] { '-', '_', '(', ')', ' ' });
                if (rest.Length > 0) return rest;
            }
            return "";
        }

        public static string CanonSize(string s) {
            // Drops spaces, hyphens, dots and underscores before matching: "x-large" becomes
            // "XLARGE", then "XL". Unmatched input comes back in this stripped, upper-case form.
            string u = (s ?? "").Trim().Replace(" ", "").Replace("-", "").Replace(".", "").Replace("_", "").ToUpperInvariant();
            for (int i = 0; i < SizeNames.Length; i++)
                foreach (string name in SizeNames[i]) if (u == name) return SizeNames[i][0];
            return u;
        }

        // Standard sizes plus numeric, youth and K sizes.
        public static bool IsKnownSize(string code) {
            switch (code) {
                // 6XL and 7XL count as sizes but have no other spellings, so "6X" is not
                // recognised.
                case "XS": case "XL": case "2XL": case "3XL": case "4XL": case "5XL": case "6XL": case "7XL":
                case "L": case "M": case "S": return true;
            }
            // One or two digits, such as "8" or "12"; "100" is not a size. YS, YM and YL are youth
            // sizes; K plus one or two digits, such as "K4" or "K10", is a K size.
            if ((code.Length == 1 || code.Length == 2) && AllDigits(code)) return true;
            if (code.Length == 2 && code[0] == 'Y' && "SML".IndexOf(code[1]) >= 0) return true;
            if ((code.Length == 2 || code.Length == 3) && code[0] == 'K' && AllDigits(code.Substring(1))) return true;
            return false;
        }

        private static bool AllDigits(string s) {
            // An empty string returns false, so a bare "K" is not a size.
            if (s.Length == 0) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
