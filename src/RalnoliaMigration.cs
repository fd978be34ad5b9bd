/*
 * Holds what a layout migration run gathers: the garment pieces found on source pages with their
 * bounds and shape measures, per-size results, and the plan that collects both along with problems
 * and notes. A plan can hold further plans in Parts. The classes only hold data, apart from the
 * shape measures a piece derives from its bounds and area.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Ralnolia
{
    // Data of a layout migration run.

    // One garment piece found on a source page.
    internal sealed class MigPiece
    {
        public Shape Shape;
        public readonly List<Shape> Externals = new List<Shape>();
        public string PageName;
        public int PageIndex;
        public string Label;
        /// <summary>
        /// Top is above Bottom, since H is Top minus Bottom, so y grows upward.
        /// </summary>
        public double Left, Right, Top, Bottom;
        public double CenterX, NeckY;
        public bool NeckExact;
        public double Area;
        public double Rel;
        public double W { get { return Right - Left; } }
        public double H { get { return Top - Bottom; } }
        /// <summary>
        /// Falls back to 1 when height is zero or negative, so no division by zero; width 40 and
        /// height 20 give 2.
        /// </summary>
        public double Aspect { get { return H > 0 ? W / H : 1; } }
        /// <summary>
        /// Fraction of the height from the top down to NeckY; Top 100, NeckY 90 and height 50 give
        /// 0.2.
        /// </summary>
        public double NeckDepth { get { return H > 0 ? (Top - NeckY) / H : 0; } }
        /// <summary>
        /// Share of the bounding box the area covers; Area 600 in a 40 by 20 box gives 0.75, and an
        /// empty box gives 1.
        /// </summary>
        public double Fill { get { return W * H > 0 ? Area / (W * H) : 1; } }
    }

    // One size's regions and what the migration found for it.
    internal sealed class MigSize
    {
        public string Size;
        public string Pattern = "";
        /// <summary>
        /// Pattern starts empty, so Label is just Size until a pattern is set; pattern "A" with
        /// size "M" gives "A M".
        /// </summary>
        public string Label { get { return Pattern.Length > 0 ? Pattern + " " + Size : Size; } }
        public readonly List<string> Pages = new List<string>();
        public int Kept, SizeLabels, Replaced, Labels, OwnInside;
        public readonly Dictionary<int, List<Shape>> Own = new Dictionary<int, List<Shape>>();
        public readonly Dictionary<MigPiece, MigPiece> Match = new Dictionary<MigPiece, MigPiece>();
        public readonly List<string> Missing = new List<string>();
        public double LogoScale = 1;
        /// <summary>
        /// Page names here are matched without regard to case.
        /// </summary>
        public readonly HashSet<string> SleevePages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> ShortsPages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    // Everything one run of the tool finds about the source kit.
    internal sealed class MigPlan
    {
        public string SourcePage;
        public readonly List<MigPiece> Pieces = new List<MigPiece>();
        public readonly List<MigSize> Sizes = new List<MigSize>();
        public readonly List<string> Problems = new List<string>();
        public int Unplaced;
        public readonly List<MigPlan> Parts = new List<MigPlan>();
        public readonly List<string> Notes = new List<string>();
    }
}
