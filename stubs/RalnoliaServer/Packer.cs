using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoliaStandIn
{
    // Part of the Ralnolia account server stand-in: packs squares onto as few canvases as it can
    // with a bottom-left skyline. Canvases are Width across and at most Length long; x runs across,
    // y along the length, both from the top-left corner in inches. Each square keeps Gap from every
    // other (it is packed as if Gap longer on its right and bottom edges, which may hang past the
    // canvas edge), and is turned 90 degrees only when that helps and Upright is false.
    internal sealed class Packer
    {
        public sealed class Square
        {
            public double W, H, X, Y;
            public int Canvas;          // from 1; 0 = fits on no canvas
            public bool Rotated;
        }

        // One step of a canvas's skyline: from X, Width across, filled down to Y.
        private struct Step { public double X, Width, Y; }

        public readonly double Width, Length, Gap;
        public readonly bool Upright;
        public readonly List<double> Used = new List<double>();      // length used on each canvas
        private readonly List<List<Step>> canvases = new List<List<Step>>();

        public Packer(double width, double length, double gap, bool upright)
        {
            Width = width; Length = length; Gap = gap; Upright = upright;
        }

        // Places the squares, tallest first; each goes on the first canvas it fits, else a new one.
        public void Pack(IList<Square> squares)
        {
            foreach (Square s in squares.OrderByDescending(q => Math.Max(q.W, q.H)).ThenByDescending(q => q.W * q.H))
            {
                if (s.W <= 0 || s.H <= 0) continue;
                for (int c = 0; c <= canvases.Count && s.Canvas == 0; c++)
                {
                    if (c == canvases.Count)
                    {
                        // A square that doesn't fit an empty canvas fits no canvas.
                        if (!Fits(s.W, s.H) && (Upright || !Fits(s.H, s.W))) break;
                        canvases.Add(new List<Step> { new Step { X = 0, Width = Width + Gap, Y = 0 } });
                        Used.Add(0);
                    }
                    Place(s, c);
                }
            }
        }

        private bool Fits(double w, double h) { return w <= Width && h <= Length; }

        private void Place(Square s, int c)
        {
            double x, y, bestX = 0, bestY = double.MaxValue, bestBottom = double.MaxValue;
            bool rotated = false;
            for (int turn = 0; turn < (Upright ? 1 : 2); turn++)
            {
                double w = turn == 0 ? s.W : s.H, h = turn == 0 ? s.H : s.W;
                if (!Lowest(canvases[c], w + Gap, out x, out y) || y + h > Length) continue;
                if (y + h < bestBottom || (y + h == bestBottom && x < bestX))
                {
                    bestX = x; bestY = y; bestBottom = y + h; rotated = turn == 1;
                }
            }
            if (bestBottom == double.MaxValue) return;
            s.Canvas = c + 1; s.X = bestX; s.Y = bestY; s.Rotated = rotated;
            Raise(canvases[c], bestX, (rotated ? s.H : s.W) + Gap, bestBottom + Gap);
            Used[c] = Math.Max(Used[c], bestBottom);
        }

        // The lowest spot (then leftmost) where a square w across (gap included) rests on the skyline.
        private bool Lowest(List<Step> sky, double w, out double x, out double y)
        {
            x = 0; y = double.MaxValue;
            for (int i = 0; i < sky.Count; i++)
            {
                if (sky[i].X + w > Width + Gap + 1e-9) break;
                double top = 0;
                for (int j = i; j < sky.Count && sky[j].X < sky[i].X + w - 1e-9; j++) top = Math.Max(top, sky[j].Y);
                if (top < y) { x = sky[i].X; y = top; }
            }
            return y != double.MaxValue;
        }

        // Fills the skyline down to y from x, w across.
        private static void Raise(List<Step> sky, double x, double w, double y)
        {
            List<Step> next = new List<Step>();
            foreach (Step s in sky)
            {
                if (s.X < x) next.Add(new Step { X = s.X, Width = Math.Min(s.Width, x - s.X), Y = s.Y });
                if (s.X + s.Width > x + w)
                {
                    double from = Math.Max(s.X, x + w);
                    next.Add(new Step { X = from, Width = s.X + s.Width - from, Y = s.Y });
                }
            }
            next.Add(new Step { X = x, Width = w, Y = y });
            sky.Clear();
            foreach (Step s in next.OrderBy(s => s.X))
                if (sky.Count > 0 && sky[sky.Count - 1].Y == s.Y)
                    sky[sky.Count - 1] = new Step { X = sky[sky.Count - 1].X, Width = sky[sky.Count - 1].Width + s.Width, Y = s.Y };
                else sky.Add(s);
        }
    }
}
