using System.Collections.Generic;

namespace Ralnolia
{
    // What kind of decoration a placed page gets in each printed square.
    internal enum PieceKind { Body, Shorts, Sleeves }

    // One printed square's decoration: which design page to paint into it and its size.
    internal sealed class Piece
    {
        public int Owner;            // which roster row this belongs to
        public PieceKind Kind;
        public string Page;          // design page name
        public double W;
        public double H;
        /// <summary>
        /// Canvas, X, Y and Rotated keep their defaults until LayoutPlan.Plan copies the server's
        /// placement in. If a placement omits a field, Plan uses canvas 1 and corner 0,0.
        /// </summary>
        public int Canvas;           // 1-based canvas this square was placed on
        public double X;             // square's top-left corner on that canvas, inches
        public double Y;
        public bool Rotated;         // true = placed turned 90 degrees
    }

    // What building the layout produced — the exact squares to lay out, and the
    // advisory messages for things that would print blank (no page, empty page).
    internal sealed class LayoutResult
    {
        public readonly List<Piece> Pieces = new List<Piece>();
        /// <summary>
        /// Filled only from the server's "used" list, one entry per canvas in reply order. It stays
        /// empty when the reply has no such list.
        /// </summary>
        public readonly List<double> CanvasLength = new List<double>();  // inches used per canvas
        public readonly List<string> Problems = new List<string>();
        public double Width;                 // sheet width, inches
        public int People;                   // rows that actually got a front
        /// <summary>
        /// The list passed to LayoutPlan.Pieces; Piece.Owner is an index into it.
        /// </summary>
        public IList<RosterRow> Rows;
    }

    // What ExportJob.Build wrote: the job folder, the canvases and their total length, the dpi
    // used, how many print files were written, and what to tell the user.
    internal sealed class ExportResult
    {
        public string Folder;
        public int Canvases;
        public double TotalLength;           // inches, all canvases
        public int Dpi;
        public int Files;                    // print files written
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Errors = new List<string>();
    }
}
