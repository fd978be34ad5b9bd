using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Ralnolia;
using Xunit;

// Paste a roster (RosterReader.Read) and import a roster file (RosterFiles.Read).
public class RosterTests
{
    static string First(RosterResult r) => r.Rows[0].Name + "|" + r.Rows[0].Number + "|" + r.Rows[0].Size;

    [Fact]
    public void PastedSheetGivesPlayersAndDropsTotals()
    {
        RosterResult r = RosterReader.Read("Name\tNo.\tSize\tRemarks\r\nDela Cruz\t7\tL\tNo shorts\r\nAnn\t10\tM\t\r\nTOTAL\t\t2\t\r\n");

        Assert.False(r.Guessed);
        Assert.Equal(new[] { "Dela Cruz|7|L|No shorts", "Ann|10|M|" },
                     r.Rows.Select(p => p.Name + "|" + p.Number + "|" + p.Size + "|" + p.Remarks));
        // No front-name or shorts-size column: they copy the main name and size.
        Assert.Equal("Dela Cruz", r.Rows[0].FrontName);
        Assert.Equal("L", r.Rows[0].ShortsSize);
    }

    [Theory]
    [InlineData("Name,Number,Size\n\"Dela Cruz, Juan \"\"JC\"\"\",7,L", "Dela Cruz, Juan \"JC\"|7|L")]
    [InlineData("Name;No;Size\nAnn;10;M", "Ann|10|M")]
    [InlineData("Player's Name\tJersey #\tSz\n\"Ann\"\t10\tM", "Ann|10|M")]
    // A bare "No." column is a row counter: a real number column further right wins.
    [InlineData("No.\tName\tNumber\tSize\n1\tAnn\t10\tM", "Ann|10|M")]
    public void HeaderedListsOfEachFormReadTheirColumns(string raw, string first)
    {
        RosterResult r = RosterReader.Read(raw);
        Assert.False(r.Guessed);
        Assert.Equal(first, First(r));
    }

    [Theory]
    // The counting first column is not taken for the numbers.
    [InlineData("1,Ann,10,M\n2,Ben,7,L\n3,Cy,23,XL\n4,Di,5,S", "Ann|10|M", null)]
    // A first row that is neither size nor number is taken as an unknown header.
    [InlineData("Player,Shirt,Jersey\nAnn,10,M\nBen,7,L\nCy,23,XL", "Ann|10|M", "Player")]
    // A full-width digit is not counted as a number.
    [InlineData("Ann,10,M\nBen,７,L\nCy,23,XL\nDi,5,S", "Ann|10|M", null)]
    public void ListWithoutHeaderHasItsColumnsGuessed(string raw, string first, string header)
    {
        RosterResult r = RosterReader.Read(raw);
        Assert.True(r.Guessed);
        Assert.Equal(first, First(r));
        Assert.Equal(header, r.HeaderCells?[0]);
        Assert.Equal(raw.Split('\n').Length - (header == null ? 0 : 1), r.Rows.Count);
    }

    [Theory]
    [InlineData("Sub Total:\t\t\t", 1)]
    [InlineData("Total\t3\t\t", 2)]          // a totals line with a number is kept
    [InlineData("NAME\tNO\tSIZE\tREMARKS", 1)] // a repeated header
    [InlineData("\t\t\tsleeveless", 1)]       // remarks alone are no player
    public void RowsThatAreNoPlayerAreDropped(string line, int rows)
    {
        Assert.Equal(rows, RosterReader.Read("Name\tNo\tSize\tRemarks\nAnn\t7\tM\t\n" + line).Rows.Count);
    }

    [Fact]
    public void XlsxImportReadsTheOrderListSheet()
    {
        string path = Path.Combine(Path.GetTempPath(), "ralnolia-roster-" + Guid.NewGuid().ToString("N") + ".xlsx");
        string[] shared = { "Name", "No", "Size", "<r><t>An</t></r><r><t>n</t></r><rPh sb='0' eb='3'><t>アン</t></rPh>", "M", "Ben", "L", "Cy", "XL", "Zed", "S" };
        try
        {
            // The first tab is a roster too, but a tab called "Order List" is preferred.
            WriteXlsx(path, shared,
                "Summary", Row("<c r='A1' t='s'><v>0</v></c><c r='B1' t='s'><v>2</v></c>")
                         + Row("<c r='A2' t='s'><v>9</v></c><c r='B2' t='s'><v>10</v></c>"),
                "Order List", Row("<c r='A1' t='s'><v>0</v></c><c r='B1' t='s'><v>1</v></c><c r='C1' t='s'><v>2</v></c>")
                            + Row("<c r='A2' t='s'><v>3</v></c><c r='B2' s='1'><v>7</v></c><c r='C2' t='s'><v>4</v></c>")
                            + Row("<c r='A3' t='s'><v>5</v></c><c r='B3' s='1'><v>1234</v></c><c r='C3' t='s'><v>6</v></c>")
                            + Row("<c r='A4' t='s'><v>7</v></c><c r='B4'><v>12</v></c><c r='D4' t='s'><v>8</v></c>"));

            // Format "000" pads 7 to 007; longer numbers and unformatted cells stay as stored.
            Assert.Equal("Name\tNo\tSize\nAnn\t007\tM\nBen\t1234\tL\nCy\t12\t\tXL\n", RosterFiles.Read(path));
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData(65001)] // UTF-8, written with a byte-order mark
    [InlineData(1252)]
    public void CsvImportDecodesItsEncoding(int codePage)
    {
        string path = Path.Combine(Path.GetTempPath(), "ralnolia-roster-" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            File.WriteAllText(path, "Name,Size\r\nJosé Muñoz,XL\r\n", Encoding.GetEncoding(codePage));
            Assert.Equal("Name,Size\r\nJosé Muñoz,XL\r\n", RosterFiles.Read(path));
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("team.XLS", "Old .xls files can't be read. In Excel, choose File > Save As > Excel Workbook (.xlsx) and import that file.")]
    [InlineData("team.ods", "Choose an Excel file (.xlsx) or a CSV file.")]
    [InlineData("team", "Choose an Excel file (.xlsx) or a CSV file.")]
    public void OtherFileKindsAreRefused(string path, string message)
    {
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => RosterFiles.Read(path)).Message);
    }

    static string Row(string cells) => "<row>" + cells + "</row>";

    // A minimal workbook: shared strings, one custom all-zero number format (style 1), and the sheets in order.
    static void WriteXlsx(string path, string[] shared, params string[] sheets)
    {
        const string ns = " xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'";
        const string r = " xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'";
        StringBuilder wb = new StringBuilder(), rels = new StringBuilder();
        using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            Action<string, string> put = (name, xml) =>
            {
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
            };
            for (int i = 0; i < sheets.Length; i += 2)
            {
                wb.Append("<sheet name='" + sheets[i] + "' sheetId='" + (i + 1) + "' r:id='rId" + i + "'/>");
                rels.Append("<Relationship Id='rId" + i + "' Target='worksheets/sheet" + i + ".xml'/>");
                put("xl/worksheets/sheet" + i + ".xml", "<worksheet" + ns + "><sheetData>" + sheets[i + 1] + "</sheetData></worksheet>");
            }
            put("xl/workbook.xml", "<workbook" + ns + r + "><sheets>" + wb + "</sheets></workbook>");
            put("xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>" + rels + "</Relationships>");
            put("xl/sharedStrings.xml", "<sst" + ns + ">" + string.Concat(shared.Select(s => "<si>" + (s.StartsWith("<") ? s : "<t>" + s + "</t>") + "</si>")) + "</sst>");
            put("xl/styles.xml", "<styleSheet" + ns + "><numFmts><numFmt numFmtId='164' formatCode='000'/></numFmts>"
                               + "<cellXfs><xf numFmtId='0'/><xf numFmtId='164'/></cellXfs></styleSheet>");
        }
    }
}
