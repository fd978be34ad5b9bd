/*
 * Reads a pasted roster (tab, comma or semicolon separated) into RosterRow objects. Read splits
 * the text into cell arrays, looks for a header row among the first filled lines, and, when none
 * is found, guesses the name, number, size and remarks columns from the kind of values each column
 * holds. Rows are then built through the resulting field-to-column map, skipping blank lines,
 * repeated headers and totals lines. RosterRow works out per-player choices (sleeves, shorts, no
 * name, DEP number) from its Remarks text each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralnolia
{
    /// <summary>
    /// One roster line. Check starts empty and is later filled with a message such as "No size"
    /// when LayoutPlan.Pieces cannot place the row.
    /// </summary>
    public sealed class RosterRow
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public string Size { get; set; }
        public string Remarks { get; set; }

        public string FrontName { get; set; }
        public string SleeveName { get; set; }
        public string FrontNumber { get; set; }
        public string ShortsNumber { get; set; }
        public string ShortsName { get; set; }
        public string ShortsSize { get; set; }

        public string Check { get; set; }

        /// <summary>
        /// A blank or whitespace-only FrontNumber falls back to the back Number.
        /// EffectiveShortsNumber below works the same way.
        /// </summary>
        public string EffectiveFrontNumber
        {
            get { return string.IsNullOrWhiteSpace(FrontNumber) ? Number : FrontNumber; }
        }

        public string EffectiveShortsNumber
        {
            get { return string.IsNullOrWhiteSpace(ShortsNumber) ? Number : ShortsNumber; }
        }

        /// <summary>
        /// Remarks are uppercased and stripped of spaces before matching, so "No Sleeve", "no
        /// sleeves" and "sleeve less" all turn sleeves off; empty or null Remarks means sleeves are
        /// wanted.
        /// </summary>
        public bool WantsSleeves
        {
            get
            {
                string r = (Remarks ?? "").ToUpperInvariant().Replace(" ", "");
                return r.IndexOf("SLEEVELESS", StringComparison.Ordinal) < 0
                    && r.IndexOf("NOSLEEVE", StringComparison.Ordinal) < 0;
            }
        }

        /// <summary>
        /// Same matching as WantsSleeves, so "Jersey only" becomes "JERSEYONLY" and turns shorts
        /// off.
        /// </summary>
        public bool WantsShorts
        {
            get
            {
                string r = (Remarks ?? "").ToUpperInvariant().Replace(" ", "");
                return r.IndexOf("NOSHORTS", StringComparison.Ordinal) < 0
                    && r.IndexOf("JERSEYONLY", StringComparison.Ordinal) < 0;
            }
        }

        /// <summary>
        /// True when the compacted Name is exactly "NONAME", or the compacted Remarks contain any
        /// of the four no-name markers.
        /// </summary>
        public bool NoName
        {
            get
            {
                string n = CorelDesign.Compact(Remarks);
                return CorelDesign.Compact(Name) == "NONAME"
                    || n.Contains("NONAME") || n.Contains("WITHOUTNAME")
                    || n.Contains("BLANKNAME") || n.Contains("NAMELESS");
            }
        }

        public string DepNumber { get; set; }
        /// <summary>
        /// Tries three sources in order. First, the digits of DepNumber, or DepNumber as typed when
        /// it has no digits. Second, the first run of digits after "DEP" in Remarks: "Dep #12 left"
        /// skips " #" and gives "12", and a "DEP" with no digits after it gives "". Third, Remarks
        /// used whole only when it is all digits, such as "45".
        /// </summary>
        public string Dep
        {
            get
            {
                string n = (DepNumber ?? "").Trim();
                if (n.Length > 0)
                {
                    System.Text.StringBuilder digits = new System.Text.StringBuilder();
                    foreach (char c in n) if (char.IsDigit(c)) digits.Append(c);
                    return digits.Length > 0 ? digits.ToString() : n;
                }
                string r = (Remarks ?? "").Trim();
                int p = r.ToUpperInvariant().IndexOf("DEP", StringComparison.Ordinal);
                if (p >= 0)
                {
                    p += 3;
                    while (p < r.Length && !char.IsDigit(r[p])) p++;
                    System.Text.StringBuilder digits = new System.Text.StringBuilder();
                    while (p < r.Length && char.IsDigit(r[p])) digits.Append(r[p++]);
                    return digits.ToString();
                }
                return r.Length > 0 && r.All(char.IsDigit) ? r : "";
            }
        }
    }

    /// <summary>
    /// Columns maps each recognised field to its column index. Guessed is set when no header row
    /// was found and the columns were inferred from the data.
    /// </summary>
    internal sealed class RosterResult
    {
        public readonly List<RosterRow> Rows = new List<RosterRow>();
        public readonly Dictionary<Field, int> Columns = new Dictionary<Field, int>();

        public string[] HeaderCells;
        public bool Guessed;

        /// <summary>
        /// A field counts as present only when it is mapped to a non-negative index.
        /// </summary>
        public bool HasColumn(Field f)
        {
            int c;
            return Columns.TryGetValue(f, out c) && c >= 0;
        }
    }

    internal static class RosterReader
    {
        /// <summary>
        /// MaxRows caps how many lines are read. MaxCols caps the width scanned when guessing and
        /// the header length that is tried for a "remarks" substring match.
        /// </summary>
        private const int MaxRows = 3000;
        private const int MaxCols = 40;

        /// <summary>
        /// Stops at the first row that HeaderMap accepts. Otherwise it gives up once it is 25 rows
        /// past the first filled row, so at most 26 filled-or-blank rows are tried. With no filled
        /// row at all, the result is empty and has no columns.
        /// </summary>
        public static RosterResult Read(string raw)
        {
            List<string[]> rows = ToRows(raw);
            RosterResult result = new RosterResult();

            int firstFilled = -1, headerRow = -1;
            Dictionary<Field, int> cols = null;
            for (int i = 0; i < rows.Count; i++)
            {
                if (Blank(rows[i])) continue;
                if (firstFilled < 0) firstFilled = i;

                Dictionary<Field, int> map;
                if (HeaderMap(rows[i], out map))
                {
                    headerRow = i;
                    cols = map;
                    break;
                }
                if (i - firstFilled >= 25) break;
            }
            if (firstFilled < 0) return result;

            int first;
            if (headerRow >= 0)
            {
                result.HeaderCells = rows[headerRow];
                first = headerRow + 1;
            }
            else
            {
                result.Guessed = true;
                // GuessColumns returns the index of the first data row. That is one past the first
                // filled row when the first row looks like a header, and in that case the row is
                // kept as HeaderCells.
                first = GuessColumns(rows, firstFilled, out cols);
                if (first > 0) result.HeaderCells = rows[first - 1];
            }
            foreach (KeyValuePair<Field, int> column in cols) result.Columns[column.Key] = column.Value;

            // When an optional column is absent, the row falls back to its main values. FrontName,
            // SleeveName and ShortsName copy the name, and ShortsSize copies the size.
            bool frontOn  = result.HasColumn(Field.FrontName);
            bool sleeveOn = result.HasColumn(Field.SleeveName);
            bool shortsOn = result.HasColumn(Field.ShortsName);
            bool sSizeOn  = result.HasColumn(Field.ShortsSize);

            for (int k = first; k < rows.Count; k++)
            {
                string[] cells = rows[k];
                if (Blank(cells)) continue;

                Dictionary<Field, int> repeat;
                // A header repeated further down, as when several sheets are pasted together, is
                // dropped. This only happens when a real header was found.
                if (headerRow >= 0 && HeaderMap(cells, out repeat)) continue;

                string name   = Cell(cells, cols, Field.Name);
                string number = Cell(cells, cols, Field.Number);
                string size   = Cell(cells, cols, Field.Size);

                // A line whose name, number, size and front name are all empty, such as a
                // remarks-only line, is not a player.
                if ((name + number + size + Cell(cells, cols, Field.FrontName)).Length == 0) continue;

                // A totals line without a number is not a player.
                if (IsTotalRow(cells) && number.Length == 0) continue;

                result.Rows.Add(new RosterRow
                {
                    Name       = name,
                    Number     = number,
                    Size       = size,
                    Remarks    = Cell(cells, cols, Field.Remarks),
                    DepNumber  = Cell(cells, cols, Field.DepNo),

                    FrontName    = frontOn  ? Cell(cells, cols, Field.FrontName)   : name,
                    SleeveName   = sleeveOn ? Cell(cells, cols, Field.SleeveName)  : name,
                    FrontNumber  = Cell(cells, cols, Field.FrontNumber),
                    ShortsNumber = Cell(cells, cols, Field.ShortsNumber),
                    ShortsName   = shortsOn ? Cell(cells, cols, Field.ShortsName)  : name,
                    ShortsSize   = sSizeOn  ? Cell(cells, cols, Field.ShortsSize)  : size,

                    Check = ""
                });
            }

            return result;
        }

        /// <summary>
        /// CRLF and lone CR are both turned into LF first. A trailing newline yields one empty row,
        /// and Read skips it as blank.
        /// </summary>
        public static List<string[]> ToRows(string raw)
        {
            List<string[]> rows = new List<string[]>();
            string text = (raw ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (string line in text.Split('\n'))
            {
                if (rows.Count >= MaxRows) break;
                rows.Add(SplitCells(line));
            }
            return rows;
        }

        /// <summary>
        /// Any tab makes the line tab-separated. Each tab cell is trimmed and loses its surrounding
        /// quotes, with doubled quotes undone inside them. Otherwise a character-by-character
        /// quote-aware split is used.
        /// </summary>
        public static string[] SplitCells(string ln)
        {
            if (ln.IndexOf('\t') >= 0)
            {
                string[] tabbed = ln.Split('\t');
                for (int i = 0; i < tabbed.Length; i++)
                {
                    string t = tabbed[i].Trim();
                    if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"')
                        t = t.Substring(1, t.Length - 2).Replace("\"\"", "\"");
                    tabbed[i] = t;
                }
                return tabbed;
            }

            // Semicolon is the separator only when the line has no comma at all, so "Ana;10;M"
            // splits on ';' but "Cruz, Ana;10" splits on ','.
            char sep = ln.IndexOf(',') < 0 && ln.IndexOf(';') >= 0 ? ';' : ',';
            List<string> cells = new List<string>();
            System.Text.StringBuilder cur = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < ln.Length; i++)
            {
                char c = ln[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote is a literal quote. A single quote closes
                        // the quoted span, and the quote characters themselves are never kept.
                        if (i + 1 < ln.Length && ln[i + 1] == '"') { cur.Append('"'); i++; }
                        else quoted = false;
                    }
                    else cur.Append(c);
                    continue;
                }
                if (c == '"') quoted = true;
                else if (c == sep) { cells.Add(cur.ToString().Trim()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last cell is always added, so "a," gives two cells, "a" and "".
            cells.Add(cur.ToString().Trim());
            return cells.ToArray();
        }

        private static bool Blank(string[] r)
        {
            foreach (string c in r) if (!string.IsNullOrWhiteSpace(c)) return false;
            return true;
        }

        /// <summary>
        /// Gives "" for an unmapped field, a negative index, or a row too short to reach the
        /// column.
        /// </summary>
        private static string Cell(string[] r, Dictionary<Field, int> cols, Field f)
        {
            int at;
            return cols.TryGetValue(f, out at) && at >= 0 && at < r.Length
                ? (r[at] ?? "").Trim() : "";
        }

        /// <summary>
        /// Maps each header spelling, already in the normalised form HeaderField produces
        /// (uppercase, no spaces or punctuation), to its field.
        /// </summary>
        private static Dictionary<string, Field> BuildWords()
        {
            Dictionary<string, Field> w = new Dictionary<string, Field>();
            Action<Field, string> add = (f, list) =>
            {
                foreach (string t in list.Split(' ')) w[t] = f;
            };

            add(Field.Name,      "NAME NAMES PLAYER PLAYERS PLAYERNAME PLAYERSNAME FULLNAME SURNAME " +
                                 "LASTNAME JERSEYNAME NAMEONJERSEY NAMEONBACK NAMEONTHEBACK BACKNAME " +
                                 "NAMEBACK PANGALAN");
            add(Field.Number,    "NUMBER NO NUM NOS NUMBERS JERSEYNO JERSEYNUMBER PLAYERNO PLAYERNUMBER " +
                                 "BACKNUMBER BACKNO NUMBERBACK NUMBERONBACK NUMERO");
            add(Field.FrontName,    "FRONTNAME NAMEONFRONT NAMEFRONT");
            add(Field.SleeveName,   "SLEEVENAME SLEEVESNAME NAMEONSLEEVE");
            add(Field.FrontNumber,  "FRONTNUMBER FRONTNO NUMBERFRONT NUMBERONFRONT");
            add(Field.ShortsNumber, "SHORTSNUMBER SHORTSNO SHORTNUMBER SHORTNO NUMBERONSHORTS");
            add(Field.ShortsName,   "SHORTSNAME SHORTNAME NAMEONSHORTS");
            add(Field.ShortsSize,   "SHORTSSIZE SHORTSIZE SHORTSSZ BOTTOMSIZE SIZESHORTS");
            add(Field.Size,      "SIZE SIZES SZ JERSEYSIZE SHIRTSIZE TOPSIZE UPPERSIZE SIZEJERSEY SUKAT");
            add(Field.Remarks,   "REMARKS REMARK NOTES NOTE COMMENTS COMMENT DETAILS INSTRUCTIONS MEMO");
            add(Field.DepNo,     "DEP DEPNO DEPNUMBER DEPUTIZEDNO DEPUTIZEDNUMBER");
            return w;
        }
        private static readonly Dictionary<string, Field> Words = BuildWords();

        /// <summary>
        /// "#" is turned into "NO" and then spaces and punctuation are removed, so "Jersey #"
        /// becomes "JERSEYNO" (Number) and "Player's Name" becomes "PLAYERSNAME" (Name). Unknown
        /// headers up to MaxCols long that contain REMARK, NOTE, COMMENT or INSTRUCTION map to
        /// Remarks. Any header starting with DEP, up to 20 characters, maps to DepNo.
        /// </summary>
        public static Field? HeaderField(string cell)
        {
            string text = (cell ?? "").Trim().ToUpperInvariant().Replace("#", "NO");
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in text)
                if (" ._:-()/'\"\t".IndexOf(c) < 0) sb.Append(c);
            string t = sb.ToString();

            Field field;
            if (Words.TryGetValue(t, out field)) return field;

            if (t.Length > 0 && t.Length <= MaxCols)
            {
                if (t.Contains("REMARK") || t.Contains("NOTE") ||
                    t.Contains("COMMENT") || t.Contains("INSTRUCTION"))
                    return Field.Remarks;
            }
            if (t.StartsWith("DEP", StringComparison.Ordinal) && t.Length <= 20) return Field.DepNo;
            return null;
        }

        /// <summary>
        /// The first column found for each field wins. The one exception is a bare "No"/"No."
        /// number header (raw text starting with NO and at most 3 characters without dots and
        /// spaces): a later number header that isn't bare takes its place. For example, "No., Name,
        /// Jersey No, Size" maps Number to column 2. A row is a header only with two or more
        /// fields, one of them Name, Size or FrontName.
        /// </summary>
        private static bool HeaderMap(string[] r, out Dictionary<Field, int> cols)
        {
            cols = new Dictionary<Field, int>();
            bool bareNo = false;
            for (int i = 0; i < r.Length; i++)
            {
                Field? f = HeaderField(r[i]);
                if (f == null) continue;

                string raw = (r[i] ?? "").Trim();
                bool noSign = raw.ToUpperInvariant().StartsWith("NO", StringComparison.Ordinal)
                              && raw.Replace(".", "").Replace(" ", "").Length <= 3;

                if (!cols.ContainsKey(f.Value))
                {
                    cols[f.Value] = i;
                    if (f.Value == Field.Number) bareNo = noSign;
                }
                else if (f.Value == Field.Number && bareNo && !noSign)
                {
                    cols[f.Value] = i;   // a bare "No" header: a real number column wins
                    bareNo = false;
                }
            }
            return cols.Count >= 2 && (cols.ContainsKey(Field.Name) || cols.ContainsKey(Field.Size)
                                       || cols.ContainsKey(Field.FrontName));
        }

        /// <summary>
        /// Requires a letter in the canonical form, so a plain "10" is never taken as a size. This
        /// keeps size columns apart from number columns when guessing.
        /// </summary>
        public static bool LooksLikeSize(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length > 12) return false;
            string c = CorelDesign.CanonSize(v);
            return c.Any(char.IsLetter) && CorelDesign.IsKnownSize(c);
        }

        /// <summary>
        /// Only one to three ASCII digits count, so "007" passes but "1000", "-5" and "12A" do not.
        /// </summary>
        public static bool LooksLikeNumber(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length > 3) return false;
            foreach (char c in v) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Spaces and colons are removed before matching, so "Grand Total:" is caught. SUBTOTAL and
        /// GRANDTOTAL need their own checks because they don't start with TOTAL.
        /// </summary>
        private static bool IsTotalRow(string[] r)
        {
            foreach (string cell in r)
            {
                string t = (cell ?? "").Trim().Replace(" ", "").Replace(":", "").ToUpperInvariant();
                if (t.StartsWith("TOTAL", StringComparison.Ordinal) ||
                    t.StartsWith("SUBTOTAL", StringComparison.Ordinal) ||
                    t.StartsWith("GRANDTOTAL", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Samples at most 301 rows from firstRow and at most MaxCols columns. For each column it
        /// counts filled cells, size-like, number-like and other lettered cells, consecutive
        /// numbers, and total text length.
        /// </summary>
        private static int GuessColumns(List<string[]> rows, int firstRow, out Dictionary<Field, int> cols)
        {
            cols = new Dictionary<Field, int>();

            int last = Math.Min(rows.Count - 1, firstRow + 300);
            int width = 0;
            for (int i = firstRow; i <= last; i++) width = Math.Max(width, rows[i].Length);
            width = Math.Min(width, MaxCols);
            if (width == 0) return firstRow;

            int[] filled = new int[width];
            int[] nSize = new int[width], nNum = new int[width], nOther = new int[width];
            int[] nSeq = new int[width], lenSum = new int[width];
            int[] lastNumber = new int[width];
            // Starting at -99 means the first number in a column can never count as a step,
            // because LooksLikeNumber only accepts non-negative values.
            for (int c = 0; c < width; c++) lastNumber[c] = -99;

            for (int i = firstRow; i <= last; i++)
            {
                string[] r = rows[i];
                for (int c = 0; c < width; c++)
                {
                    string v = c < r.Length ? (r[c] ?? "").Trim() : "";
                    if (v.Length == 0) continue;
                    filled[c]++;
                    lenSum[c] += v.Length;
                    if (LooksLikeSize(v)) nSize[c]++;
                    else if (LooksLikeNumber(v))
                    {
                        nNum[c]++;
                        int n = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
                        // Counts numbers that are exactly one more than the previous number in the
                        // same column. For example, 1, 2, 3 gives 2.
                        if (n == lastNumber[c] + 1) nSeq[c]++;
                        lastNumber[c] = n;
                    }
                    else if (v.Any(char.IsLetter)) nOther[c]++;
                }
            }

            // The size column must have more than half of its filled cells size-like, and the
            // highest such share wins.
            int sizeCol = -1;
            double best = 0.5;
            for (int c = 0; c < width; c++)
                if (filled[c] > 0 && (double)nSize[c] / filled[c] > best)
                { best = (double)nSize[c] / filled[c]; sizeCol = c; }

            int numCol = -1;
            best = 0.5;
            for (int c = 0; c < width; c++)
            {
                if (filled[c] == 0 || c == sizeCol) continue;
                double frac = (double)nNum[c] / filled[c];
                // A column of four or more values that are all consecutive except at most one step
                // looks like a row counter, so it loses 0.45. For example, 1..10 gives a score of
                // 1.0 − 0.45 = 0.55, which loses to a column of scattered jersey numbers scoring
                // 1.0.
                if (filled[c] >= 4 && nSeq[c] >= filled[c] - 1) frac -= 0.45;
                if (frac > best) { best = frac; numCol = c; }
            }
            // If no column clears 0.5 after the penalty (for example a counter at 0.9 − 0.45 =
            // 0.45), the first column with a raw number share above half is taken anyway.
            if (numCol < 0)
                for (int c = 0; c < width; c++)
                    if (filled[c] > 0 && c != sizeCol && (double)nNum[c] / filled[c] > 0.5)
                    { numCol = c; break; }

            // The name column needs more than half of its cells lettered but neither size- nor
            // number-like. The score is that count minus the average cell length over 100, so
            // length mostly breaks ties. For example, 20 cells averaging 8 characters score 19.92
            // against 19.7 for 20 cells averaging 30, so short names beat long remarks.
            int nameCol = -1;
            double bestScore = 0;
            for (int c = 0; c < width; c++)
            {
                if (c == sizeCol || c == numCol || filled[c] == 0) continue;
                double prose = (double)nOther[c] / filled[c];
                if (prose <= 0.5) continue;
                double score = nOther[c] - (double)lenSum[c] / filled[c] / 100.0;
                if (score > bestScore) { bestScore = score; nameCol = c; }
            }

            // Remarks go to the most-filled column left over, skipping a column that looks like a
            // sequential numeric row counter.
            int noteCol = -1;
            bestScore = 0;
            for (int c = 0; c < width; c++)
            {
                if (c == sizeCol || c == numCol || c == nameCol || filled[c] == 0) continue;
                bool numericID = (double)nNum[c] / filled[c] > 0.5 && nSeq[c] >= filled[c] - 1;
                if (numericID) continue;
                if (filled[c] > bestScore) { bestScore = filled[c]; noteCol = c; }
            }

            if (nameCol >= 0) cols[Field.Name] = nameCol;
            if (numCol >= 0)  cols[Field.Number] = numCol;
            if (sizeCol >= 0) cols[Field.Size] = sizeCol;
            if (noteCol >= 0) cols[Field.Remarks] = noteCol;

            // If the first row's size cell is not size-like, and its number cell (when there is a
            // number column) is not number-like, the first row is read as a header, such as "Size"
            // above the sizes. Data then starts one row later.
            if (sizeCol >= 0)
            {
                string[] firstCells = rows[firstRow];
                string firstSize = sizeCol < firstCells.Length ? firstCells[sizeCol].Trim() : "";
                string firstNumber = numCol >= 0 && numCol < firstCells.Length ? firstCells[numCol].Trim() : "";
                if (firstSize.Length > 0 && !LooksLikeSize(firstSize)
                    && (numCol < 0 || !LooksLikeNumber(firstNumber))) return firstRow + 1;
            }
            return firstRow;
        }
    }
}
