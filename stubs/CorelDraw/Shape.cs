// Stand-in for CorelDRAW: shapes and shape ranges. Every shape keeps its own outline (points in
// its own frame) and a transform onto the page, so moving, sizing and turning work on any kind;
// groups and PowerClip contents follow their shape. Text is measured, not rendered: a line is
// 0.6 of its size wide per character.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Corel.Interop.VGCore;

namespace CorelDraw
{
    public sealed class CorelShape : Shape, PowerClip, Fill, Outline, Curve, SubPaths, SubPath, Nodes, Effects
    {
        private readonly CorelApplication app;
        private int id;
        private cdrShapeType type;
        private double[] local;                         // x1, y1, x2, y2 ... in the shape's own frame
        private double a = 1, b, c, d = 1, e, f;        // page = (a x + c y + e, b x + d y + f)
        internal CorelText TextBody;
        internal bool Closed = true;
        internal List<CorelShape> Children = new List<CorelShape>();    // a group's shapes
        public List<CorelShape> Contents = new List<CorelShape>();    // PowerClip contents, front first
        internal List<Effect> EffectList = new List<Effect>();

        private CorelLayer layer;                       // set on a layer's top-level shapes
        private CorelShape up;                          // the group or PowerClip frame holding this one
        private List<CorelShape> holder;

        private CorelShape(CorelApplication app, cdrShapeType type) { this.app = app; this.type = type; id = app.NewId(); }

        internal static CorelShape Polygon(CorelApplication app, cdrShapeType type, double[] xy)
        {
            return new CorelShape(app, type) { local = (double[])xy.Clone() };
        }

        internal static CorelShape NewText(CorelApplication app, cdrTextType kind, double x, double y, string text, double size, double w, double h)
        {
            CorelShape s = new CorelShape(app, cdrShapeType.cdrTextShape) { e = x, f = y };
            s.TextBody = new CorelText(s, kind, text, size, w, h);
            return s;
        }

        public static CorelShape Group(IList<CorelShape> shapes)
        {
            CorelShape first = shapes[0];
            CorelShape g = new CorelShape(first.app, cdrShapeType.cdrGroupShape);
            first.holder.Insert(first.holder.IndexOf(first), g);
            g.layer = first.layer; g.up = first.up; g.holder = first.holder;
            foreach (CorelShape s in shapes) s.Place(null, g, g.Children, g.Children.Count);
            return g;
        }

        // Gives the shape an effect, with the group it makes standing right behind it.
        public CorelShape AddEffect(cdrEffectType type, cdrShapeType groupType)
        {
            double[] o = Box();
            CorelShape g = Polygon(app, groupType, Corners(new[] { o[0] + 0.1, o[1] - 0.1, o[2] + 0.1, o[3] - 0.1 }));
            g.Place(layer, up, holder, holder.IndexOf(this) + 1);
            EffectList.Add(new CorelEffect(type, g));
            return g;
        }

        // Copies made together keep their effects: an effect whose group was copied too points at
        // that group's copy.
        internal static void Relink(IList<CorelShape> from, IList<CorelShape> to)
        {
            for (int i = 0; i < from.Count; i++)
                foreach (CorelEffect fx in from[i].EffectList)
                {
                    int j = from.IndexOf((CorelShape)fx.Group);
                    if (j >= 0) to[i].EffectList.Add(new CorelEffect(fx.Type, to[j]));
                }
        }

        // Puts this shape into a list (taking it out of its old one) at the given position.
        internal void Place(CorelLayer onLayer, CorelShape inside, List<CorelShape> list, int at)
        {
            if (holder != null) holder.Remove(this);
            layer = onLayer; up = inside; holder = list;
            list.Insert(Math.Min(at, list.Count), this);
        }

        internal CorelShape Clone()
        {
            CorelShape s = (CorelShape)MemberwiseClone();
            s.id = app.NewId();
            s.layer = null; s.up = null; s.holder = null;
            if (TextBody != null) s.TextBody = new CorelText(s, TextBody);
            s.Children = new List<CorelShape>(); s.Contents = new List<CorelShape>(); s.EffectList = new List<Effect>();
            foreach (CorelShape child in Children) child.Clone().Place(null, s, s.Children, s.Children.Count);
            foreach (CorelShape item in Contents) item.Clone().Place(null, s, s.Contents, s.Contents.Count);
            return s;
        }

        // ---- geometry

        private double[] Points()
        {
            double[] l = TextBody != null ? TextBody.Box() : local;
            double[] p = new double[l.Length];
            for (int i = 0; i < l.Length; i += 2)
            {
                p[i] = a * l[i] + c * l[i + 1] + e;
                p[i + 1] = b * l[i] + d * l[i + 1] + f;
            }
            return p;
        }

        // Left, bottom, right, top of the shape (a group: of its shapes; a frame: of itself only).
        internal double[] Box()
        {
            if (type == cdrShapeType.cdrGroupShape) return Union(Children);
            double[] p = Points();
            double[] box = { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            for (int i = 0; i < p.Length; i += 2)
            {
                box[0] = Math.Min(box[0], p[i]); box[1] = Math.Min(box[1], p[i + 1]);
                box[2] = Math.Max(box[2], p[i]); box[3] = Math.Max(box[3], p[i + 1]);
            }
            return box;
        }

        internal static double[] Union(IEnumerable<CorelShape> shapes)
        {
            double[] box = { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (CorelShape s in shapes)
            {
                double[] o = s.Box();
                box[0] = Math.Min(box[0], o[0]); box[1] = Math.Min(box[1], o[1]);
                box[2] = Math.Max(box[2], o[2]); box[3] = Math.Max(box[3], o[3]);
            }
            return box[0] == double.MaxValue ? new double[4] : box;
        }

        // Applies x' = m0 x + m2 y + m4, y' = m1 x + m3 y + m5 to the shape and all it holds.
        internal void Transform(double m0, double m1, double m2, double m3, double m4, double m5)
        {
            double na = m0 * a + m2 * b, nb = m1 * a + m3 * b;
            double nc = m0 * c + m2 * d, nd = m1 * c + m3 * d;
            double ne = m0 * e + m2 * f + m4, nf = m1 * e + m3 * f + m5;
            a = na; b = nb; c = nc; d = nd; e = ne; f = nf;
            foreach (CorelShape s in Children.Concat(Contents)) s.Transform(m0, m1, m2, m3, m4, m5);
        }

        internal static void Scale(IEnumerable<CorelShape> shapes, double[] box, double cx, double cy, double w, double h)
        {
            double sx = box[2] - box[0] > 0 ? w / (box[2] - box[0]) : 1;
            double sy = box[3] - box[1] > 0 ? h / (box[3] - box[1]) : 1;
            foreach (CorelShape s in shapes) s.Transform(sx, 0, 0, sy, cx - sx * cx, cy - sy * cy);
        }

        // The part of target that this shape's box cuts, as a closed curve; null when none.
        private CorelShape Cut(CorelShape target)
        {
            double[] box = Box();
            List<double[]> poly = new List<double[]>();
            double[] p = target.type == cdrShapeType.cdrGroupShape || target.TextBody != null ? Corners(target.Box()) : target.Points();
            for (int i = 0; i < p.Length; i += 2) poly.Add(new[] { p[i], p[i + 1] });
            // Sutherland-Hodgman against each edge of the box.
            for (int edge = 0; edge < 4 && poly.Count > 0; edge++)
            {
                Func<double[], bool> inside = q => edge == 0 ? q[0] >= box[0] : edge == 1 ? q[1] >= box[1] : edge == 2 ? q[0] <= box[2] : q[1] <= box[3];
                int axis = edge % 2;
                List<double[]> next = new List<double[]>();
                for (int i = 0; i < poly.Count; i++)
                {
                    double[] cur = poly[i], prev = poly[(i + poly.Count - 1) % poly.Count];
                    if (inside(cur) != inside(prev))
                    {
                        double t = (box[edge] - prev[axis]) / (cur[axis] - prev[axis]);
                        next.Add(new[] { prev[0] + t * (cur[0] - prev[0]), prev[1] + t * (cur[1] - prev[1]) });
                    }
                    if (inside(cur)) next.Add(cur);
                }
                poly = next;
            }
            if (poly.Count < 3) return null;
            return layer.Add(Polygon(app, cdrShapeType.cdrCurveShape, poly.SelectMany(q => q).ToArray()));
        }

        private static double[] Corners(double[] box) { return new[] { box[0], box[1], box[2], box[1], box[2], box[3], box[0], box[3] }; }

        internal static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        internal void List(StringBuilder sb, int depth)
        {
            double[] box = Box();
            sb.Append(new string(' ', 2 * depth)).Append(type).Append('\t').Append(Name).Append('\t')
              .Append(N(box[0])).Append(',').Append(N(box[3])).Append(',').Append(N(box[2])).Append(',').Append(N(box[1]))
              .Append('\t').Append(TextBody != null ? TextBody.Value.Replace("\r", "\\r") : "").Append('\n');
            foreach (CorelShape s in Children.Concat(Contents)) s.List(sb, depth + 1);
        }

        public CorelLayer OnLayer { get { return layer ?? up.OnLayer; } }

        // ---- Shape

        public Application Application { get { return app; } }
        public string Name { get; set; } = "";
        public int StaticID { get { return id; } }
        public cdrShapeType Type { get { return type; } }
        public Page Page { get { return OnLayer.Owner; } }
        public Layer Layer { get { return OnLayer; } }
        public double LeftX { get { return Box()[0]; } }
        public double RightX { get { return Box()[2]; } }
        public double TopY { get { return Box()[3]; } }
        public double BottomY { get { return Box()[1]; } }
        public double CenterX { get { double[] o = Box(); return (o[0] + o[2]) / 2; } }
        public double CenterY { get { double[] o = Box(); return (o[1] + o[3]) / 2; } }
        public double SizeWidth { get { double[] o = Box(); return o[2] - o[0]; } }
        public double SizeHeight { get { double[] o = Box(); return o[3] - o[1]; } }
        public Shapes Shapes { get { return new CorelShapes(Children, app); } }
        public PowerClip PowerClip { get { return Contents.Count > 0 ? this : null; } }
        public Text Text { get { return TextBody; } }
        public Fill Fill { get { return this; } }
        public Outline Outline { get { return this; } }
        public Effects Effects { get { return this; } }
        public Curve DisplayCurve { get { return local != null ? this : null; } }

        public void Delete() { if (holder != null) holder.Remove(this); holder = null; }

        public Shape Duplicate(double OffsetX, double OffsetY)
        {
            CorelShape copy = Clone();
            copy.Place(layer, up, holder, holder.IndexOf(this));
            copy.Move(OffsetX, OffsetY);
            return copy;
        }

        public void Move(double DeltaX, double DeltaY) { Transform(1, 0, 0, 1, DeltaX, DeltaY); }
        public void MoveToLayer(Layer Layer) { ((CorelLayer)Layer).Add(this); }
        public void OrderToFront() { Place(layer, up, holder, 0); }
        public void OrderToBack() { Place(layer, up, holder, int.MaxValue); }
        public void SetSize(double Width, double Height) { SetSizeEx(CenterX, CenterY, Width, Height); }
        public void SetSizeEx(double CenterX, double CenterY, double Width, double Height) { Scale(new[] { this }, Box(), CenterX, CenterY, Width, Height); }

        public void Rotate(double Angle)
        {
            double r = Angle * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r), cx = CenterX, cy = CenterY;
            Transform(cos, sin, -sin, cos, cx - cos * cx + sin * cy, cy - sin * cx - cos * cy);
        }

        public Shape Intersect(Shape TargetShape, bool LeaveSource, bool LeaveTarget)
        {
            // Only the source's bounding box is used, and for a group or text target only its box
            // too. CorelDRAW intersects the true outlines of both shapes.
            CorelShape cut = Cut((CorelShape)TargetShape);
            if (!LeaveSource) Delete();
            if (!LeaveTarget) TargetShape.Delete();
            return cut;
        }

        // ---- PowerClip

        ShapeRange PowerClip.ExtractShapes()
        {
            CorelShapeRange r = new CorelShapeRange(app);
            int at = holder.IndexOf(this);
            foreach (CorelShape s in Contents.ToList())
            {
                s.Place(layer, up, holder, at++);
                r.Items.Add(s);
            }
            return r;
        }

        Shapes PowerClip.Shapes { get { return new CorelShapes(Contents, app); } }

        // ---- Fill and Outline: none until given

        public cdrFillType FillType = cdrFillType.cdrNoFill;
        public CorelColor FillColor;
        public cdrOutlineType OutlineType = cdrOutlineType.cdrNoOutline;
        public double OutlineWidth;

        cdrFillType Fill.Type { get { return FillType; } }
        Color Fill.UniformColor { get { return FillColor; } }
        void Fill.ApplyUniformFill(Color Color) { FillType = cdrFillType.cdrUniformFill; FillColor = (CorelColor)Color; }
        void Fill.CopyAssign(Fill Source) { CorelShape s = (CorelShape)Source; FillType = s.FillType; FillColor = s.FillColor; }
        cdrOutlineType Outline.Type { get { return OutlineType; } }
        double Outline.Width { get { return OutlineWidth; } }
        void Outline.SetNoOutline() { OutlineType = cdrOutlineType.cdrNoOutline; OutlineWidth = 0; }
        void Outline.CopyAssign(Outline Source) { CorelShape s = (CorelShape)Source; OutlineType = s.OutlineType; OutlineWidth = s.OutlineWidth; }

        // ---- the curve: one subpath of its nodes

        bool Curve.Closed { get { return Closed; } }
        SubPaths Curve.SubPaths { get { return this; } }
        /// <summary>
        /// Every curve has exactly one subpath here and the index is ignored, while a CorelDRAW
        /// curve can hold several subpaths.
        /// </summary>
        SubPath SubPaths.this[int Index] { get { return this; } }
        int SubPaths.Count { get { return 1; } }
        Nodes SubPath.Nodes { get { return this; } }
        Node Nodes.this[int Index] { get { double[] p = Points(); return new CorelNode(p[2 * Index - 2], p[2 * Index - 1]); } }
        int Nodes.Count { get { return local.Length / 2; } }

        Effect Effects.this[int Index] { get { return EffectList[Index - 1]; } }
        int Effects.Count { get { return EffectList.Count; } }
    }

    internal sealed class CorelNode : Node
    {
        public CorelNode(double x, double y) { PositionX = x; PositionY = y; }
        public double PositionX { get; }
        public double PositionY { get; }
    }

    public sealed class CorelColor : Color
    {
        public readonly int R, G, B;
        public CorelColor(int r, int g, int b) { R = r; G = g; B = b; }
        public bool IsSame(Color Color) { CorelColor o = Color as CorelColor; return o != null && o.R == R && o.G == G && o.B == B; }
    }

    // A text story: paragraphs end in "\r". Artistic text is as wide as its longest paragraph;
    // paragraph text keeps its frame.
    internal sealed class CorelText : Text, TextRange, TextRanges
    {
        private readonly CorelShape shape;
        private readonly cdrTextType kind;
        private readonly double size, width, height;
        internal string Value;

        public CorelText(CorelShape shape, cdrTextType kind, string text, double size, double width, double height)
        {
            this.shape = shape; this.kind = kind; Value = text ?? ""; this.size = size; this.width = width; this.height = height;
        }

        public CorelText(CorelShape shape, CorelText from) : this(shape, from.kind, from.Value, from.size, from.width, from.height)
        {
            Alignment = from.Alignment;
        }

        internal string[] Paragraphs()
        {
            List<string> list = new List<string>();
            int start = 0;
            for (int i = 0; i < Value.Length; i++)
                if (Value[i] == '\r') { list.Add(Value.Substring(start, i + 1 - start)); start = i + 1; }
            if (start < Value.Length || list.Count == 0) list.Add(Value.Substring(start));
            return list.ToArray();
        }

        internal double[] Box()
        {
            if (kind == cdrTextType.cdrParagraphText) return new[] { 0, 0, width, 0, width, height, 0, height };
            string[] lines = Paragraphs();
            double w = lines.Max(l => l.TrimEnd('\r').Length) * size * 0.6, h = lines.Length * size;
            return new[] { 0, 0, w, 0, w, h, 0, h };
        }

        public cdrTextType Type { get { return kind; } }
        public TextRange Story { get { return this; } }
        public string Text { get { return Value; } set { Value = value ?? ""; } }
        public cdrAlignment Alignment { get; set; }
        TextRanges TextRange.Paragraphs { get { return this; } }
        /// <summary>
        /// Count is ignored and a single paragraph is returned. CorelDRAW returns Count paragraphs
        /// starting at Index.
        /// </summary>
        TextRange TextRanges.this[int Index, int Count] { get { return new CorelParagraph(this, Index); } }
        int TextRanges.Count { get { return Paragraphs().Length; } }
    }

    internal sealed class CorelParagraph : TextRange
    {
        private readonly CorelText story;
        private readonly int index;

        public CorelParagraph(CorelText story, int index) { this.story = story; this.index = index; }

        public string Text
        {
            get { return story.Paragraphs()[index - 1]; }
            set
            {
                string[] all = story.Paragraphs();
                all[index - 1] = value ?? "";
                story.Value = string.Concat(all);
            }
        }

        public cdrAlignment Alignment { get { return story.Alignment; } set { story.Alignment = value; } }
        public TextRanges Paragraphs { get { return (TextRanges)story; } }
    }

    // One effect of a shape: its kind and the group it made.
    internal sealed class CorelEffect : Effect, EffectContour, EffectDropShadow, EffectInnerShadow, EffectExtrude, EffectBlend
    {
        public CorelEffect(cdrEffectType type, Shape group) { Type = type; Group = group; }

        public cdrEffectType Type { get; }
        public Shape Group;
        public EffectContour Contour { get { return this; } }
        public EffectDropShadow DropShadow { get { return this; } }
        public EffectInnerShadow InnerShadow { get { return this; } }
        public EffectExtrude Extrude { get { return this; } }
        public EffectBlend Blend { get { return this; } }
        public Shape ContourGroup { get { return Group; } }
        public Shape ShadowGroup { get { return Group; } }
        public Shape ExtrudeGroup { get { return Group; } }
        public Shape BevelGroup { get { return null; } }
        public Shape BlendGroup { get { return Group; } }
        /// <summary>
        /// StartShape and EndShape always give null here, while CorelDRAW gives the blend's start
        /// and end control shapes.
        /// </summary>
        public Shape StartShape { get { return null; } }
        public Shape EndShape { get { return null; } }
    }

    public sealed class CorelShapeRange : ShapeRange
    {
        private readonly CorelApplication app;
        public readonly List<CorelShape> Items = new List<CorelShape>();

        public CorelShapeRange(CorelApplication app) { this.app = app; }

        private double[] Box() { return CorelShape.Union(Items); }

        public Shape this[int Index] { get { return Items[Index - 1]; } }
        public int Count { get { return Items.Count; } }
        public Application Application { get { return app; } }
        public double LeftX { get { return Box()[0]; } }
        public double RightX { get { return Box()[2]; } }
        public double TopY { get { return Box()[3]; } }
        public double BottomY { get { return Box()[1]; } }
        public double SizeWidth { get { double[] o = Box(); return o[2] - o[0]; } }
        public double SizeHeight { get { double[] o = Box(); return o[3] - o[1]; } }
        public int Add(Shape Shape) { Items.Add((CorelShape)Shape); return Items.Count; }
        public void AddRange(ShapeRange ShapeRange) { Items.AddRange(((CorelShapeRange)ShapeRange).Items); }

        public void AddToPowerClip(Shape PowerClipContainer, cdrTriState CenterInContainer)
        {
            CorelShape frame = (CorelShape)PowerClipContainer;
            // CenterInContainer is ignored, so the contents always keep their positions. CorelDRAW
            // centers them in the frame unless told not to.
            for (int i = Items.Count - 1; i >= 0; i--) Items[i].Place(null, frame, frame.Contents, 0);
        }

        public void Copy()
        {
            // Copies go to an in-memory list on the application, not to the system clipboard that
            // CorelDRAW uses.
            app.Clipboard = Items.Select(s => s.Clone()).ToList();
            CorelShape.Relink(Items, app.Clipboard);
        }
        public void Delete() { foreach (CorelShape s in Items) s.Delete(); }

        public ShapeRange Duplicate(double OffsetX, double OffsetY)
        {
            CorelShapeRange r = new CorelShapeRange(app);
            foreach (CorelShape s in Items) r.Items.Add((CorelShape)s.Duplicate(OffsetX, OffsetY));
            CorelShape.Relink(Items, r.Items);
            return r;
        }

        public void Move(double DeltaX, double DeltaY) { foreach (CorelShape s in Items) s.Move(DeltaX, DeltaY); }
        public void MoveToLayer(Layer Layer) { for (int i = Items.Count - 1; i >= 0; i--) Items[i].MoveToLayer(Layer); }
        public void OrderToFront() { for (int i = Items.Count - 1; i >= 0; i--) Items[i].OrderToFront(); }
        public void SetSizeEx(double CenterX, double CenterY, double Width, double Height) { CorelShape.Scale(Items, Box(), CenterX, CenterY, Width, Height); }
        public Shape Group() { return CorelShape.Group(Items); }
    }
}
