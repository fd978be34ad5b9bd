// Stand-in for CorelDRAW: the application, its documents, pages and layers, kept in memory.
// Lengths are inches; each page's origin is its bottom-left corner, Y grows upward. It does not
// render: an export writes a plain file that lists the exported page's shapes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Corel.Interop.VGCore;

namespace CorelDraw
{
    public sealed class CorelApplication : Application, Documents, Window
    {
        public readonly List<CorelDocument> Docs = new List<CorelDocument>();
        internal CorelDocument Active;
        internal List<CorelShape> Clipboard = new List<CorelShape>();
        private int nextId = 1;

        public CorelDocument OpenDocument(string name)
        {
            Active = new CorelDocument(this, name);
            Docs.Add(Active);
            return Active;
        }

        internal int NewId() { return nextId++; }

        public Documents Documents { get { return this; } }
        int Documents.Count { get { return Docs.Count; } }
        public Document ActiveDocument { get { return Active; } }
        public Window ActiveWindow { get { return Active == null ? null : this; } }
        public ShapeRange ActiveSelectionRange { get; internal set; }
        /// <summary>
        /// Optimization and EventsEnabled only store their values here. In CorelDRAW, turning
        /// Optimization on suppresses screen redraws and turning EventsEnabled off stops events
        /// from firing.
        /// </summary>
        public bool Optimization { get; set; }
        public bool EventsEnabled { get; set; } = true;
        public Color CreateRGBColor(int Red, int Green, int Blue) { return new CorelColor(Red, Green, Blue); }
        public ShapeRange CreateShapeRange() { return new CorelShapeRange(this); }
        /// <summary>
        /// Refresh does nothing here, while in CorelDRAW it redraws the active window.
        /// </summary>
        public void Refresh() { }
    }

    public sealed class CorelDocument : Document, Pages, PDFVBASettings
    {
        public readonly CorelApplication App;
        public readonly List<CorelPage> PageList = new List<CorelPage>();
        internal CorelPage ActivePageValue;
        public int CommandGroups;

        internal CorelDocument(CorelApplication app, string name) { App = app; Name = name; }

        public CorelPage AddPage(string name, double width = 8.5, double height = 11)
        {
            CorelPage page = new CorelPage(this, name, width, height);
            PageList.Add(page);
            if (ActivePageValue == null) ActivePageValue = page;
            return page;
        }

        public string Name { get; set; }
        public Pages Pages { get { return this; } }
        Page Pages.this[int Index] { get { return PageList[Index - 1]; } }
        int Pages.Count { get { return PageList.Count; } }
        /// <summary>
        /// Setting Unit changes nothing here, and all lengths stay in inches. In CorelDRAW, Unit
        /// sets the unit that the document's methods take and return lengths in.
        /// </summary>
        public cdrUnit Unit { get; set; } = cdrUnit.cdrInch;

        public Page InsertPages(int NumberOfPages, bool BeforePage, int Page)
        {
            int at = BeforePage ? Page - 1 : Page;
            CorelPage first = null;
            for (int i = 0; i < NumberOfPages; i++)
            {
                CorelPage added = new CorelPage(this, "Page " + (PageList.Count + 1), 8.5, 11);
                PageList.Insert(at + i, added);
                if (first == null) first = added;
            }
            return first;
        }

        /// <summary>
        /// Command groups are only counted here. In CorelDRAW, the commands between Begin and End
        /// become one undo step.
        /// </summary>
        public void BeginCommandGroup(string CommandName = null) { CommandGroups++; }
        public void EndCommandGroup() { CommandGroups--; }

        public ExportFilter ExportBitmap(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage,
            cdrImageType ImageType = cdrImageType.cdrRGBColorImage, int Width = 0, int Height = 0, int ResolutionX = 72,
            int ResolutionY = 72, cdrAntiAliasingType AntiAliasingType = cdrAntiAliasingType.cdrNormalAntiAliasing,
            bool Dithered = false, bool Transparent = false, bool UseColorProfile = true, bool MaintainLayers = false,
            cdrCompressionType Compression = cdrCompressionType.cdrCompressionNone, StructPaletteOptions PaletteOptions = null,
            Rect ExportArea = null)
        {
            // Width, Height, anti-aliasing, dithering, transparency, palette and export area are
            // all ignored here, though CorelDRAW applies them to the bitmap it writes.
            string head = Filter + " " + ImageType + " " + ResolutionX + "x" + ResolutionY + " dpi " + Compression;
            return new CorelExport(FileName, head, new[] { ActivePageValue });
        }

        public PDFVBASettings PDFSettings { get { return this; } }
        public pdfExportRange PublishRange { get; set; }
        public string PageRange { get; set; } = "";
        public pdfColorMode ColorMode { get; set; }
        public bool DownsampleColor { get; set; } = true;
        public bool DownsampleGray { get; set; } = true;
        public bool DownsampleMono { get; set; } = true;

        public void PublishToPDF(string FileName)
        {
            // Only the page range is read: "3", "1-2,5".
            List<CorelPage> pages = new List<CorelPage>();
            foreach (string part in (PageRange ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ends = part.Split('-');
                int from = int.Parse(ends[0].Trim(), CultureInfo.InvariantCulture);
                int to = int.Parse(ends[ends.Length - 1].Trim(), CultureInfo.InvariantCulture);
                for (int i = from; i <= to; i++) pages.Add(PageList[i - 1]);
            }
            new CorelExport(FileName, "PDF " + ColorMode, pages).Finish();
        }
    }

    // A finished export: a text file with a line per page and per shape (type, name, box, text).
    internal sealed class CorelExport : ExportFilter
    {
        private readonly string file, head;
        private readonly IList<CorelPage> pages;

        public CorelExport(string file, string head, IList<CorelPage> pages) { this.file = file; this.head = head; this.pages = pages; }

        public void Finish()
        {
            StringBuilder sb = new StringBuilder("Stand-in export: " + head + "\n");
            foreach (CorelPage page in pages)
            {
                sb.Append("Page ").Append(page.Name).Append(' ').Append(CorelShape.N(page.Width)).Append(" x ")
                  .Append(CorelShape.N(page.Height)).Append('\n');
                foreach (CorelLayer layer in page.LayerList)
                    if (!layer.IsSpecialLayer && layer.Visible && layer.Printable)
                        foreach (CorelShape s in layer.Items) s.List(sb, 1);
            }
            File.WriteAllText(file, sb.ToString());
        }
    }

    public sealed class CorelPage : Page, Layers
    {
        public readonly CorelDocument Doc;
        public readonly List<CorelLayer> LayerList = new List<CorelLayer>();
        public double Width, Height;

        internal CorelPage(CorelDocument doc, string name, double width, double height)
        {
            Doc = doc; Name = name; Width = width; Height = height;
            AddLayer("Layer 1");
        }

        public CorelLayer AddLayer(string name, bool special = false)
        {
            CorelLayer layer = new CorelLayer(this, name, special);
            LayerList.Add(layer);
            return layer;
        }

        public CorelLayer Layer1 { get { return LayerList[0]; } }

        public string Name { get; set; }
        public int Index { get { return Doc.PageList.IndexOf(this) + 1; } }
        public Layers Layers { get { return this; } }
        Layer Layers.this[int Index] { get { return LayerList[Index - 1]; } }
        int Layers.Count { get { return LayerList.Count; } }
        public Layer ActiveLayer { get { return LayerList.First(l => !l.IsSpecialLayer); } }
        public double LeftX { get { return 0; } }
        public double TopY { get { return Height; } }
        public void Activate() { Doc.ActivePageValue = this; }
        public void Delete() { Doc.PageList.Remove(this); if (Doc.ActivePageValue == this) Doc.ActivePageValue = Doc.PageList.FirstOrDefault(); }
        public void SetSize(double Width, double Height) { this.Width = Width; this.Height = Height; }
    }

    public sealed class CorelLayer : Layer
    {
        public readonly CorelPage Owner;
        public readonly string Name;
        // Front first: Shapes[1] is the top shape, as in CorelDRAW.
        public readonly List<CorelShape> Items = new List<CorelShape>();
        private readonly bool special;

        internal CorelLayer(CorelPage page, string name, bool special) { Owner = page; Name = name; this.special = special; }

        internal CorelShape Add(CorelShape s) { s.Place(this, null, Items, 0); return s; }

        public Application Application { get { return Owner.Doc.App; } }
        public Shapes Shapes { get { return new CorelShapes(Items, Owner.Doc.App); } }
        public bool Visible { get; set; } = true;
        public bool Printable { get; set; } = true;
        public int Index { get { return Owner.LayerList.IndexOf(this) + 1; } }
        public bool IsSpecialLayer { get { return special; } }

        public Shape CreateRectangle(double Left, double Top, double Right, double Bottom, int CornerUL = 0, int CornerUR = 0, int CornerLR = 0, int CornerLL = 0)
        {
            // The corner roundness arguments are ignored here, so every rectangle gets square
            // corners, unlike in CorelDRAW.
            return CreateRectangle2(Math.Min(Left, Right), Math.Min(Top, Bottom), Math.Abs(Right - Left), Math.Abs(Top - Bottom));
        }

        public Shape CreateRectangle2(double x, double y, double Width, double Height, double RadiusUL = 0.0, double RadiusUR = 0.0, double RadiusLR = 0.0, double RadiusLL = 0.0)
        {
            // RadiusUL through RadiusLL are ignored as well, so these corners also stay square.
            return Add(CorelShape.Polygon(Owner.Doc.App, cdrShapeType.cdrRectangleShape,
                new[] { x, y, x + Width, y, x + Width, y + Height, x, y + Height }));
        }

        public CorelShape CreateEllipse(double left, double bottom, double width, double height)
        {
            double[] xy = new double[32];
            for (int i = 0; i < 16; i++)
            {
                double a = i * Math.PI / 8;
                xy[2 * i] = left + width / 2 * (1 + Math.Cos(a));
                xy[2 * i + 1] = bottom + height / 2 * (1 + Math.Sin(a));
            }
            return Add(CorelShape.Polygon(Owner.Doc.App, cdrShapeType.cdrEllipseShape, xy));
        }

        // A curve of one subpath through the nodes x1, y1, x2, y2 ...
        public CorelShape CreateCurve(bool closed, params double[] xy)
        {
            CorelShape s = CorelShape.Polygon(Owner.Doc.App, cdrShapeType.cdrCurveShape, xy);
            s.Closed = closed;
            return Add(s);
        }

        // Artistic text with its bottom-left corner at x, y; size is the line height in inches.
        public CorelShape CreateArtisticText(double x, double y, string text, double size = 1)
        {
            return Add(CorelShape.NewText(Owner.Doc.App, cdrTextType.cdrArtisticText, x, y, text, size, 0, 0));
        }

        public CorelShape CreateParagraphText(double left, double bottom, double width, double height, string text)
        {
            return Add(CorelShape.NewText(Owner.Doc.App, cdrTextType.cdrParagraphText, left, bottom, text, 0, width, height));
        }

        public Shape Paste()
        {
            CorelApplication app = Owner.Doc.App;
            CorelShapeRange pasted = new CorelShapeRange(app);
            // Shapes are pasted from the application's own list, which ShapeRange.Copy fills, not
            // from the system clipboard that CorelDRAW reads.
            for (int i = app.Clipboard.Count - 1; i >= 0; i--) pasted.Items.Insert(0, Add(app.Clipboard[i].Clone()));
            CorelShape.Relink(app.Clipboard, pasted.Items);
            app.ActiveSelectionRange = pasted;
            return pasted.Items.FirstOrDefault();
        }
    }

    internal sealed class CorelShapes : Shapes
    {
        private readonly List<CorelShape> items;
        private readonly CorelApplication app;

        public CorelShapes(List<CorelShape> items, CorelApplication app) { this.items = items; this.app = app; }

        public Shape this[int Index] { get { return items[Index - 1]; } }
        public int Count { get { return items.Count; } }
        public ShapeRange All()
        {
            CorelShapeRange r = new CorelShapeRange(app);
            r.Items.AddRange(items);
            return r;
        }
    }
}
