/*
 * Turns a roster upload into tab-separated, newline-terminated text, whatever the file type. Text
 * files are decoded as a whole. For a workbook, the file is unpacked from memory and the
 * shared-string table, number styles, sheet list and one chosen sheet are read from their XML
 * parts. That sheet is then flattened row by row. The shared strings, format map and style list
 * are read once and passed down to every cell conversion. Choosing a sheet may flatten several
 * sheets in turn and probe each with RosterReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace Ralnolia
{
    /// <summary>
    /// Opens roster uploads without needing Microsoft Excel: CSV/TXT as text plus .xlsx/.xlsm (OpenXML worksheets). Other Excel binaries still require Save As.
    /// </summary>
    internal static class RosterFiles
    {
        /// <summary>OpenXML spreadsheet extensions plus CSV/TXT text files.</summary>
        public const string OpenFilter =
            "Rosters (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|All files (*.*)|*.*";

        const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string PkgNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Caps on rows read and columns kept per sheet; anything past them is dropped without an
        /// error.
        /// </summary>
        const int MaxRows = 3000;
        const int MaxCols = 40;

        /// <summary>
        /// Returns the spreadsheet as tab/newline text regardless of extension.
        /// </summary>
        public static string Read(string path)
        {
            // The extension alone picks the reader, lower-cased so ".XLSX" and ".xlsx" match. A
            // ".tsv" file also goes to the text reader, and a missing or unknown extension lands
            // in the default error.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".csv":
                case ".txt":
                case ".tsv":
                    return ReadText(path);
                case ".xlsx":
                case ".xlsm":
                    return ReadXlsx(path);
                case ".xls":
                    throw new InvalidOperationException("Old .xls files can't be read. In Excel, choose File > Save As > Excel Workbook (.xlsx) and import that file.");
                default:
                    throw new InvalidOperationException("Choose an Excel file (.xlsx) or a CSV file.");
            }
        }

        static string ReadText(string path)
        {
            // The whole file is read into memory first, so it can be decoded twice if the strict
            // UTF-8 attempt throws.
            byte[] bytes = ReadShared(path);
            string text;
            try
            {
                // strict UTF-8 first (it covers plain ASCII); many legacy CSV exports are Windows-1252
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                text = Encoding.GetEncoding(1252).GetString(bytes);
            }
            // The UTF-8 decoder leaves a leading byte-order mark in the string as U+FEFF, so it is
            // stripped here before it can become part of the first header cell.
            return text.TrimStart('\uFEFF');
        }

        /// <summary>
        /// The whole file is copied into a byte array, and the stream is closed before any parsing
        /// starts.
        /// </summary>
        static byte[] ReadShared(string path)
        {
            // share read + write so an Excel workbook can still be open
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MemoryStream ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static string ReadXlsx(string path)
        {
            // The zip is opened over an in-memory copy, so the file on disk is not held open while
            // the sheets are parsed.
            using (MemoryStream ms = new MemoryStream(ReadShared(path)))
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                // A missing part makes Load return null, and each helper then returns an empty
                // result. A workbook with no shared strings or no styles still reads, with those
                // lookups simply finding nothing.
                List<string> shared = SharedStrings(Load(zip, "xl/sharedStrings.xml"));
                Dictionary<string, string> numFmts;
                List<string> xfs;
                Styles(Load(zip, "xl/styles.xml"), out numFmts, out xfs);
                List<KeyValuePair<string, string>> sheets = Sheets(Load(zip, "xl/workbook.xml"), Load(zip, "xl/_rels/workbook.xml.rels"));
                if (sheets.Count == 0) throw new InvalidOperationException("This Excel file has no sheets Ralnolia can read.");

                // Prefer a tab literally called "Order List"; otherwise the first tab that actually
                // parses as a roster, falling back to the first tab with any content.
                foreach (KeyValuePair<string, string> s in sheets)
                {
                    if (string.Equals(s.Key.Trim(), "Order List", StringComparison.OrdinalIgnoreCase))
                        return SheetText(Load(zip, s.Value), shared, numFmts, xfs);
                }
                // Sheets are tried in workbook order. The first one whose probe is not a guess and
                // yields at least one row wins at once.
                string firstNonEmpty = null;
                foreach (KeyValuePair<string, string> s in sheets)
                {
                    string text = SheetText(Load(zip, s.Value), shared, numFmts, xfs);
                    RosterResult probe = RosterReader.Read(text);
                    if (!probe.Guessed && probe.Rows.Count > 0) return text;
                    // A sheet counts as non-empty only if something other than tabs, newlines and
                    // whitespace remains, so a sheet of blank rows is never the fallback.
                    if (firstNonEmpty == null && text.Replace("\t", "").Replace("\n", "").Trim().Length > 0) firstNonEmpty = text;
                }
                // With no usable sheet at all, an empty string comes back instead of an error.
                return firstNonEmpty ?? "";
            }
        }

        /// <summary>Parses a zip entry as XML without resolving DTDs / external resources (XXE guard).</summary>
        static XmlDocument Load(ZipArchive zip, string entryName)
        {
            // A null return for a missing entry is the signal every caller checks before using the
            // document.
            ZipArchiveEntry entry = zip.GetEntry(entryName);
            if (entry == null) return null;
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (Stream s = entry.Open())
            using (XmlReader r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                doc.Load(r);
            }
            return doc;
        }

        /// <summary>
        /// Registers the prefixes used by every XPath query in this class. The queries match the
        /// namespace URIs, not whatever prefixes the file itself declares.
        /// </summary>
        static XmlNamespaceManager Ns(XmlDocument d)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(d.NameTable);
            nsm.AddNamespace("x", MainNs);
            nsm.AddNamespace("r", RelNs);
            nsm.AddNamespace("p", PkgNs);
            return nsm;
        }

        static List<string> SharedStrings(XmlDocument d)
        {
            List<string> list = new List<string>();
            if (d == null) return list;
            XmlNamespaceManager nsm = Ns(d);
            // List position equals the index a cell with t="s" stores, so entries are added in
            // document order and an empty entry is still added.
            foreach (XmlNode si in d.SelectNodes("/x:sst/x:si", nsm))
            {
                StringBuilder sb = new StringBuilder();
                // The plain and rich-text runs' t nodes are concatenated into a single cell string;
                // phonetic readings (rPh) are left out.
                foreach (XmlNode t in si.SelectNodes("x:t | x:r/x:t", nsm)) sb.Append(t.InnerText);
                list.Add(sb.ToString());
            }
            return list;
        }

        static void Styles(XmlDocument d, out Dictionary<string, string> fmts, out List<string> xfs)
        {
            fmts = new Dictionary<string, string>();
            xfs = new List<string>();
            if (d == null) return;
            XmlNamespaceManager nsm = Ns(d);
            // Only custom formats declared in numFmts go into this map, keyed by their id.
            // Built-in format ids are never found here, so cells using them skip zero-padding.
            foreach (XmlElement nf in d.SelectNodes("/x:styleSheet/x:numFmts/x:numFmt", nsm))
                fmts[nf.GetAttribute("numFmtId")] = nf.GetAttribute("formatCode");
            // The position in this list is the value of a cell's s attribute, and each entry holds
            // that style's numFmtId. The two lookups chain from cell to style to format code.
            foreach (XmlElement xf in d.SelectNodes("/x:styleSheet/x:cellXfs/x:xf", nsm))
                xfs.Add(xf.GetAttribute("numFmtId"));
        }

        static List<KeyValuePair<string, string>> Sheets(XmlDocument wb, XmlDocument rels)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            if (wb == null) return list;
            XmlNamespaceManager nsm = Ns(wb);
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (rels != null)
            {
                XmlNamespaceManager rnsm = Ns(rels);
                foreach (XmlElement rel in rels.SelectNodes("/p:Relationships/p:Relationship", rnsm))
                    map[rel.GetAttribute("Id")] = rel.GetAttribute("Target");
            }
            foreach (XmlElement sheet in wb.SelectNodes("/x:workbook/x:sheets/x:sheet", nsm))
            {
                // The sheet's r:id attribute is matched against the relationship Ids. A sheet with
                // no matching relationship is left out of the list.
                string rid = sheet.GetAttribute("id", RelNs);
                string target;
                if (!map.TryGetValue(rid, out target)) continue;
                // Relationship targets are relative to the xl folder unless they start with "/".
                // For example, "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
                // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
                target = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "xl/" + target;
                list.Add(new KeyValuePair<string, string>(sheet.GetAttribute("name"), target));
            }
            return list;
        }

        static string SheetText(XmlDocument d, List<string> shared, Dictionary<string, string> fmts, List<string> xfs)
        {
            if (d == null) return "";
            XmlNamespaceManager nsm = Ns(d);
            StringBuilder sb = new StringBuilder();
            int rows = 0;
            // Each row element gives exactly one output line, and its own row number is ignored.
            // Rows absent from sheetData therefore leave no blank line, and a row element with no
            // cells gives an empty line.
            foreach (XmlNode rowNode in d.SelectNodes("/x:worksheet/x:sheetData/x:row", nsm))
            {
                if (++rows > MaxRows) break;
                string[] cells = new string[MaxCols];
                int last = -1;
                foreach (XmlElement c in rowNode.SelectNodes("x:c", nsm))
                {
                    // Cells are placed by the column letters of their reference. A cell without a
                    // usable reference goes right after the last column seen.
                    int col = ColumnIndex(c.GetAttribute("r"));
                    if (col < 0) col = last + 1;
                    if (col >= MaxCols) continue;
                    cells[col] = Clean(CellValue(c, nsm, shared, fmts, xfs));
                    if (col > last) last = col;
                }
                // Only columns up to the highest one filled are joined, and skipped columns become
                // empty fields. For example, cells at A and C give "a", "", "c" joined by tabs.
                if (last >= 0)
                    sb.Append(string.Join("\t", cells.Take(last + 1).Select(v => v ?? "")));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        static string CellValue(XmlElement c, XmlNamespaceManager ns, List<string> shared, Dictionary<string, string> fmts, List<string> xfs)
        {
            string t = c.GetAttribute("t");
            if (t == "inlineStr")
            {
                StringBuilder sb = new StringBuilder();
                // Inline strings keep their text in the cell itself, and the plain and rich-text
                // runs are joined just as for shared strings.
                foreach (XmlNode n in c.SelectNodes("x:is/x:t | x:is/x:r/x:t", ns)) sb.Append(n.InnerText);
                return sb.ToString();
            }
            XmlNode v = c.SelectSingleNode("x:v", ns);
            if (v == null) return "";
            string raw = v.InnerText;
            if (t == "s")
            {
                int idx;
                // A shared-string index that does not parse or falls outside the table yields an
                // empty cell, not an exception.
                return (int.TryParse(raw, out idx) && idx >= 0 && idx < shared.Count) ? shared[idx] : "";
            }
            if (t == "" || t == "n")
            {
                int s;
                string fmt;
                // Padding applies only when the style's custom format is made entirely of zeros
                // and the raw value is all digits. For example, format "000" with stored value
                // "30" gives "030", while "30.5" is left as it is.
                if (int.TryParse(c.GetAttribute("s"), out s) && s >= 0 && s < xfs.Count && fmts.TryGetValue(xfs[s], out fmt))
                {
                    // keeps vendors' deliberately zero-padded codes ("030") alive when Excel stored them as numbers
                    if (fmt.Length > 0 && fmt.All(ch => ch == '0') && raw.All(char.IsDigit) && raw.Length < fmt.Length)
                        raw = new string('0', fmt.Length - raw.Length) + raw;
                }
            }
            // Other cell types, such as booleans, formula strings and errors, come back as their
            // raw stored text.
            return raw;
        }

        /// <summary>
        /// Only leading upper-case letters are read, in base 26 with A as 1. So "A1" gives 0, "C5"
        /// gives 2 and "AA3" gives 26. A reference with no letters gives -1.
        /// </summary>
        static int ColumnIndex(string reference)
        {
            int value = 0, i = 0;
            while (i < reference.Length && reference[i] >= 'A' && reference[i] <= 'Z')
            {
                value = value * 26 + (reference[i] - 'A' + 1);
                i++;
            }
            return value - 1;
        }

        static string Clean(string s)
        {
            // Tabs and line breaks inside a cell become spaces, so they cannot split a field or a
            // row in the flattened text.
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
