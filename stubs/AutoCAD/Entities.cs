// Stand-in for AutoCAD's entity classes (Autodesk.AutoCAD.DatabaseServices): each keeps its data and
// answers geometric queries from it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void TransformBy(Matrix3d m)
        {
            var pts = new[] { MinPoint, MaxPoint, new Point3d(MinPoint.X, MaxPoint.Y, MinPoint.Z), new Point3d(MaxPoint.X, MinPoint.Y, MaxPoint.Z) }
                .Select(p => p.TransformBy(m)).ToList();
            MinPoint = MaxPoint = pts[0];
            foreach (var p in pts) AddPoint(p);
        }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) throw new InvalidOperationException("eNullExtents");
            var e = new Extents3d(l[0], l[0]);
            foreach (var p in l) e.AddPoint(p);
            return e;
        }
        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    public struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY) { MinPoint = new Point2d(minX, minY); MaxPoint = new Point2d(maxX, maxY); }
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public abstract class Entity : DBObject
    {
        string layer = "0";
        public string Layer { get => layer; set => layer = value; }
        public ObjectId LayerId
        {
            get { var db = Database; if (db == null) return ObjectId.Null; var lt = (LayerTable)db.LayerTableId.Target; return lt.Has(layer) ? lt[layer] : ObjectId.Null; }
            set { if (value.Target is LayerTableRecord l) layer = l.Name; }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectId BlockId { get; internal set; }
        internal override bool OnLockedLayer => LayerId.Target is LayerTableRecord l && l.IsLocked;

        public void SetDatabaseDefaults() => SetDatabaseDefaults(null);
        public void SetDatabaseDefaults(Database db)
        {
            db = db ?? HostApplicationServices.WorkingDatabase;
            if (db?.Clayer.Target is LayerTableRecord l) layer = l.Name;
        }

        /// <summary>The points that bound the entity, in world coordinates.</summary>
        internal abstract IEnumerable<Point3d> BoundPoints();
        /// <summary>Applies a transformation to the entity's own data.</summary>
        public abstract void TransformBy(Matrix3d m);
        /// <summary>Writes the entity's data for LIST.</summary>
        internal abstract void List(StringBuilder sb);

        public virtual Extents3d GeometricExtents => Extents3d.Of(BoundPoints());
        public Extents3d? Bounds { get { try { return GeometricExtents; } catch (InvalidOperationException) { return null; } } }
        /// <summary>
        /// The copy comes from Clone, so how much it shares with the source depends on each
        /// subclass's CloneDeep; in AutoCAD the same call returns a separate, transformed entity.
        /// </summary>
        public Entity GetTransformedCopy(Matrix3d m) { var c = (Entity)Clone(); c.TransformBy(m); return c; }
        /// <summary>
        /// This draws nothing in this stub, whereas AutoCAD's Entity.Draw redraws the entity's
        /// graphics.
        /// </summary>
        public void Draw() { }

        internal static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        internal static string F(Point3d p) => $"X={F(p.X)} Y={F(p.Y)} Z={F(p.Z)}";
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set { } }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set { } }
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public virtual bool Closed { get => false; set { } }
        public virtual double Area => 0;
        public abstract Point3d GetPointAtParameter(double param);
        public abstract double GetDistanceAtParameter(double param);
        public abstract double GetParameterAtDistance(double dist);
        public Point3d GetPointAtDist(double d)
        {
            if (d < -1e-9 || d > GetDistanceAtParameter(EndParam) + 1e-9) throw new ArgumentOutOfRangeException(nameof(d), "eInvalidInput");
            return GetPointAtParameter(GetParameterAtDistance(d));
        }
        /// <summary>
        /// This returns the parameter of the nearest of 2001 samples even when the point lies off
        /// the curve, unlike AutoCAD, which throws eInvalidInput for a point not on the curve.
        /// </summary>
        public virtual double GetParameterAtPoint(Point3d p)
        {
            // by sampling the curve: the parameter whose point is closest
            double best = StartParam, bestD = double.MaxValue;
            int n = 2000;
            for (int i = 0; i <= n; i++)
            {
                double t = StartParam + (EndParam - StartParam) * i / n;
                double d = GetPointAtParameter(t).DistanceTo(p);
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d a, Point3d b) { StartPoint = a; EndPoint = b; }
        Point3d s, e;
        public override Point3d StartPoint { get => s; set => s = value; }
        public override Point3d EndPoint { get => e; set => e = value; }
        public double Length => s.DistanceTo(e);
        public double Angle { get { double a = Math.Atan2(e.Y - s.Y, e.X - s.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double t) => Length == 0 ? s : s + (e - s) * (t / Length);
        public override double GetDistanceAtParameter(double t) => t;
        public override double GetParameterAtDistance(double d) => d;
        /// <summary>
        /// This projects the point onto the segment and clamps it to 0..Length rather than throwing
        /// for an off-curve point as AutoCAD does; for example, with s=(0,0), e=(10,0) and
        /// p=(12,5), the result is 10.
        /// </summary>
        public override double GetParameterAtPoint(Point3d p) { var d = e - s; double l = d.Length; return l == 0 ? 0 : Math.Max(0, Math.Min(l, (p - s).DotProduct(d) / l)); }
        internal override IEnumerable<Point3d> BoundPoints() => new[] { s, e };
        public override void TransformBy(Matrix3d m) { s = s.TransformBy(m); e = e.TransformBy(m); }
        internal override void List(StringBuilder sb) => sb.Append($" desde {F(s)} hasta {F(e)} Longitud={F(Length)} Ángulo={F(Angle * 180 / Math.PI)}");
    }

    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override bool Closed => true;
        public override double Area => Math.PI * Radius * Radius;
        public override double EndParam => 2 * Math.PI;
        /// <summary>
        /// The normal is ignored, so the circle is always traced in a plane parallel to XY. In
        /// AutoCAD the circle lies in the plane set by its Normal.
        /// </summary>
        public override Point3d GetPointAtParameter(double t) => Center + new Vector3d(Math.Cos(t), Math.Sin(t), 0) * Radius;
        public override double GetDistanceAtParameter(double t) => t * Radius;
        public override double GetParameterAtDistance(double d) => Radius == 0 ? 0 : d / Radius;
        internal override IEnumerable<Point3d> BoundPoints() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
        public override void TransformBy(Matrix3d m) { Radius *= m.ScaleFactor; Center = Center.TransformBy(m); }
        internal override void List(StringBuilder sb) => sb.Append($" centro {F(Center)} radio={F(Radius)} Área={F(Area)}");
    }


    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> BoundPoints() => new[] { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override void List(StringBuilder sb) => sb.Append($" en {F(Position)}");
    }

    public class Polyline : Curve
    {
        internal struct V { public Point2d P; public double Bulge, Sw, Ew; }
        internal List<V> Vs = new List<V>();
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => Vs.Count;
        bool closed;
        public override bool Closed { get => closed; set => closed = value; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double ConstantWidth
        {
            get => Vs.Count > 0 ? Vs[0].Sw : 0;
            set { for (int i = 0; i < Vs.Count; i++) { var v = Vs[i]; v.Sw = v.Ew = value; Vs[i] = v; } }
        }
        public bool HasBulges => Vs.Any(v => v.Bulge != 0);
        protected override void CloneDeep() { Vs = new List<V>(Vs); }

        public void AddVertexAt(int index, Point2d p, double bulge, double startWidth, double endWidth) =>
            Vs.Insert(index, new V { P = p, Bulge = bulge, Sw = startWidth, Ew = endWidth });
        public void RemoveVertexAt(int index) => Vs.RemoveAt(index);
        public Point2d GetPoint2dAt(int i) => Vs[i].P;
        public Point3d GetPoint3dAt(int i) => new Point3d(Vs[i].P.X, Vs[i].P.Y, Elevation);
        public double GetStartWidthAt(int i) => Vs[i].Sw;
        public double GetEndWidthAt(int i) => Vs[i].Ew;

        int Segments => Vs.Count < 2 ? 0 : closed ? Vs.Count : Vs.Count - 1;
        double SegLength(int i)
        {
            var a = Vs[i].P; var b = Vs[(i + 1) % Vs.Count].P; double c = a.GetDistanceTo(b), bu = Vs[i].Bulge;
            if (bu == 0 || c == 0) return c;
            double th = 4 * Math.Atan(Math.Abs(bu));
            return c / (2 * Math.Sin(th / 2)) * th;
        }
        Point2d SegPoint(int i, double f)
        {
            var a = Vs[i].P; var b = Vs[(i + 1) % Vs.Count].P; double bu = Vs[i].Bulge;
            if (bu == 0) return new Point2d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
            // the centre lies on the chord's left normal for a counter-clockwise arc (positive bulge)
            double th = 4 * Math.Atan(bu), c = a.GetDistanceTo(b), radius = Math.Abs(c / (2 * Math.Sin(th / 2)));
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var center = mid + a.GetVectorTo(b).GetNormal().GetPerpendicularVector() * (c / 2 / Math.Tan(th / 2));
            double ang = Math.Atan2(a.Y - center.Y, a.X - center.X) + th * f;
            return new Point2d(center.X + radius * Math.Cos(ang), center.Y + radius * Math.Sin(ang));
        }

        public double Length { get { double l = 0; for (int i = 0; i < Segments; i++) l += SegLength(i); return l; } }
        public override double EndParam => Segments;
        public override Point3d GetPointAtParameter(double t)
        {
            if (Vs.Count == 0) throw new InvalidOperationException("eDegenerateGeometry");
            if (Segments == 0) return GetPoint3dAt(0);
            int i = Math.Min((int)Math.Floor(t), Segments - 1); i = Math.Max(0, i);
            var p = SegPoint(i, t - i);
            return new Point3d(p.X, p.Y, Elevation);
        }
        public override double GetDistanceAtParameter(double t)
        {
            double d = 0; int i = 0;
            for (; i < Segments && i + 1 <= t; i++) d += SegLength(i);
            if (i < Segments && t > i) d += SegLength(i) * (t - i);
            return d;
        }
        public override double GetParameterAtDistance(double dist)
        {
            for (int i = 0; i < Segments; i++)
            {
                double l = SegLength(i);
                if (dist <= l || i == Segments - 1) return l == 0 ? i : i + Math.Min(1, dist / l);
                dist -= l;
            }
            return 0;
        }
        public override double GetParameterAtPoint(Point3d p)
        {
            if (HasBulges) return base.GetParameterAtPoint(p);
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i < Segments; i++)
            {
                var a = Vs[i].P; var b = Vs[(i + 1) % Vs.Count].P; var ab = a.GetVectorTo(b);
                double l2 = ab.DotProduct(ab), f = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, a.GetVectorTo(new Point2d(p.X, p.Y)).DotProduct(ab) / l2));
                double d = (a + ab * f).GetDistanceTo(new Point2d(p.X, p.Y));
                if (d < bestD) { bestD = d; best = i + f; }
            }
            return best;
        }
        public override Point3d StartPoint { get => Vs.Count > 0 ? GetPoint3dAt(0) : Point3d.Origin; set { } }
        public override Point3d EndPoint { get => Vs.Count == 0 ? Point3d.Origin : closed ? GetPoint3dAt(0) : GetPoint3dAt(Vs.Count - 1); set { } }

        /// <summary>Area enclosed by the polyline (as if closed), arcs included.</summary>
        public override double Area
        {
            get
            {
                if (Vs.Count < 3 && !HasBulges) return 0;
                double a = 0;
                for (int i = 0; i < Vs.Count; i++)
                {
                    var p = Vs[i].P; var q = Vs[(i + 1) % Vs.Count].P;
                    a += p.X * q.Y - q.X * p.Y;
                    double bu = Vs[i].Bulge;
                    if (bu != 0 && (closed || i < Vs.Count - 1))
                    {
                        double th = 4 * Math.Atan(bu), c = p.GetDistanceTo(q), r = c / (2 * Math.Sin(th / 2));
                        a += r * r * (th - Math.Sin(th));
                    }
                }
                return Math.Abs(a / 2);
            }
        }
        internal override IEnumerable<Point3d> BoundPoints()
        {
            for (int i = 0; i < Vs.Count; i++)
            {
                yield return GetPoint3dAt(i);
                if (Vs[i].Bulge != 0 && i < Segments)
                    for (int k = 1; k < 16; k++) { var p = SegPoint(i, k / 16.0); yield return new Point3d(p.X, p.Y, Elevation); }
            }
        }
        /// <summary>
        /// This moves only the vertex points and the elevation: bulges keep their sign and widths
        /// are not scaled. AutoCAD flips arcs under a mirror and scales widths with the polyline.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            for (int i = 0; i < Vs.Count; i++)
            {
                var p = new Point3d(Vs[i].P.X, Vs[i].P.Y, Elevation).TransformBy(m);
                var v = Vs[i]; v.P = new Point2d(p.X, p.Y); Vs[i] = v;
            }
            if (Vs.Count > 0) Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
        }
        internal override void List(StringBuilder sb)
        {
            sb.Append($" {(closed ? "cerrada" : "abierta")} vértices={Vs.Count} Área={F(Area)} Longitud={F(Length)}");
            for (int i = 0; i < Vs.Count; i++)
                sb.Append($"\n    vértice {i}: X={F(Vs[i].P.X)} Y={F(Vs[i].P.Y)}" + (Vs[i].Bulge != 0 ? $" bulge={F(Vs[i].Bulge)}" : ""));
        }
    }




    /// <summary>Common part of the vertex-list polylines (2D and 3D): straight segments through their vertices.</summary>
    public abstract class VertexPolyline : Curve, IEnumerable<ObjectId>
    {
        internal List<Point3d> Pts = new List<Point3d>();
        bool closed;
        public override bool Closed { get => closed; set => closed = value; }
        protected override void CloneDeep() { Pts = new List<Point3d>(Pts); }
        int Segments => Pts.Count < 2 ? 0 : closed ? Pts.Count : Pts.Count - 1;
        public double Length { get { double l = 0; for (int i = 0; i < Segments; i++) l += Pts[i].DistanceTo(Pts[(i + 1) % Pts.Count]); return l; } }
        public override double EndParam => Segments;
        public override Point3d GetPointAtParameter(double t)
        {
            if (Segments == 0) return Pts.Count > 0 ? Pts[0] : Point3d.Origin;
            int i = Math.Max(0, Math.Min((int)Math.Floor(t), Segments - 1));
            var a = Pts[i]; var b = Pts[(i + 1) % Pts.Count];
            return a + (b - a) * (t - i);
        }
        public override double GetDistanceAtParameter(double t)
        {
            double d = 0; int i = 0;
            for (; i < Segments && i + 1 <= t; i++) d += Pts[i].DistanceTo(Pts[(i + 1) % Pts.Count]);
            if (i < Segments && t > i) d += Pts[i].DistanceTo(Pts[(i + 1) % Pts.Count]) * (t - i);
            return d;
        }
        public override double GetParameterAtDistance(double dist)
        {
            for (int i = 0; i < Segments; i++)
            {
                double l = Pts[i].DistanceTo(Pts[(i + 1) % Pts.Count]);
                if (dist <= l || i == Segments - 1) return l == 0 ? i : i + Math.Min(1, dist / l);
                dist -= l;
            }
            return 0;
        }
        public override double Area
        {
            get { double a = 0; for (int i = 0; i < Pts.Count; i++) { var p = Pts[i]; var q = Pts[(i + 1) % Pts.Count]; a += p.X * q.Y - q.X * p.Y; } return Math.Abs(a / 2); }
        }
        internal override IEnumerable<Point3d> BoundPoints() => Pts;
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < Pts.Count; i++) Pts[i] = Pts[i].TransformBy(m); }
        /// <summary>The vertices as vertex objects, as AutoCAD iterates a heavy polyline.</summary>
        public IEnumerator<ObjectId> GetEnumerator()
        {
            var db = Database;
            var ids = new List<ObjectId>();
            foreach (var p in Pts) { var v = MakeVertex(p); ids.Add(db != null ? db.Add(v) : ObjectId.Null); }
            return ids.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal abstract DBObject MakeVertex(Point3d p);
        internal override void List(StringBuilder sb)
        {
            sb.Append($" {(closed ? "cerrada" : "abierta")} vértices={Pts.Count} Área={F(Area)} Longitud={F(Length)}");
            for (int i = 0; i < Pts.Count; i++) sb.Append($"\n    vértice {i}: {F(Pts[i])}");
        }
    }

    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    public class Polyline2d : VertexPolyline
    {
        public Polyline2d() { }
        public double Elevation { get; set; }
        /// <summary>
        /// This keeps only the position, dropping bulge and widths, and returns ObjectId.Null.
        /// AutoCAD's AppendVertex adds the vertex to the database and returns its id.
        /// </summary>
        public ObjectId AppendVertex(Vertex2d v) { Pts.Add(v.Position); return ObjectId.Null; }
        internal override DBObject MakeVertex(Point3d p) => new Vertex2d(p, 0, 0, 0, 0);
    }

    public class Polyline3d : VertexPolyline
    {
        public Polyline3d() { }
        /// <summary>
        /// The type argument is ignored, so a spline-fit type still gives straight segments between
        /// the vertices.
        /// </summary>
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { Pts.AddRange(vertices); Closed = closed; }
        public ObjectId AppendVertex(PolylineVertex3d v) { Pts.Add(v.Position); return ObjectId.Null; }
        internal override DBObject MakeVertex(Point3d p) => new PolylineVertex3d(p);
    }

    public class Vertex2d : Entity
    {
        public Vertex2d() { }
        /// <summary>
        /// The widths and tangent arguments are ignored here; only the position and bulge are kept.
        /// </summary>
        public Vertex2d(Point3d p, double bulge, double sw, double ew, double tangent) { Position = p; Bulge = bulge; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        internal override IEnumerable<Point3d> BoundPoints() => new[] { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override void List(StringBuilder sb) => sb.Append($" en {F(Position)}");
    }

    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> BoundPoints() => new[] { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override void List(StringBuilder sb) => sb.Append($" en {F(Position)}");
    }

    public class Spline : Curve
    {
        internal List<Point3d> Fit = new List<Point3d>();
        public Spline() { }
        /// <summary>
        /// The order and fit tolerance are ignored; the curve runs as straight segments through the
        /// fit points, with parameters 0 to count-1, rather than as AutoCAD's smooth fitted spline.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { Fit.AddRange(fitPoints); }
        /// <summary>
        /// The tangents, order and tolerance are ignored here too.
        /// </summary>
        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance) { Fit.AddRange(fitPoints); }
        protected override void CloneDeep() { Fit = new List<Point3d>(Fit); }
        // the spline is followed through its fit points
        Polyline3d Path => new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(Fit.ToArray()), false);
        public override double EndParam => Math.Max(0, Fit.Count - 1);
        public override Point3d GetPointAtParameter(double t) => Path.GetPointAtParameter(t);
        public override double GetDistanceAtParameter(double t) => Path.GetDistanceAtParameter(t);
        public override double GetParameterAtDistance(double d) => Path.GetParameterAtDistance(d);
        internal override IEnumerable<Point3d> BoundPoints() => Fit;
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < Fit.Count; i++) Fit[i] = Fit[i].TransformBy(m); }
        internal override void List(StringBuilder sb) { sb.Append($" puntos de ajuste={Fit.Count}"); foreach (var p in Fit) sb.Append($"\n    {F(p)}"); }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
        BaseLeft = 10, BaseCenter = 11, BaseRight = 12, BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18, MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public string TextString { get; set; } = "";
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => TextStyleId.Target is TextStyleTableRecord t ? t.Name : "Standard";
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public AttachmentPoint Justify
        {
            // The getter always returns BaseLeft in this stub, whatever the modes are, whereas
            // AutoCAD reports the current justification.
            get => AttachmentPoint.BaseLeft;
            set
            {
                // Only seven justifications are mapped; any other, such as TopRight or
                // BottomRight, falls to left/base here instead of the mode AutoCAD would set.
                switch (value)
                {
                    case AttachmentPoint.MiddleCenter: HorizontalMode = TextHorizontalMode.TextMid; VerticalMode = TextVerticalMode.TextVerticalMid; break;
                    case AttachmentPoint.MiddleLeft: HorizontalMode = TextHorizontalMode.TextLeft; VerticalMode = TextVerticalMode.TextVerticalMid; break;
                    case AttachmentPoint.MiddleRight: HorizontalMode = TextHorizontalMode.TextRight; VerticalMode = TextVerticalMode.TextVerticalMid; break;
                    case AttachmentPoint.BottomLeft: HorizontalMode = TextHorizontalMode.TextLeft; VerticalMode = TextVerticalMode.TextBottom; break;
                    case AttachmentPoint.BottomCenter: HorizontalMode = TextHorizontalMode.TextCenter; VerticalMode = TextVerticalMode.TextBottom; break;
                    case AttachmentPoint.TopLeft: HorizontalMode = TextHorizontalMode.TextLeft; VerticalMode = TextVerticalMode.TextTop; break;
                    case AttachmentPoint.TopCenter: HorizontalMode = TextHorizontalMode.TextCenter; VerticalMode = TextVerticalMode.TextTop; break;
                    default: HorizontalMode = TextHorizontalMode.TextLeft; VerticalMode = TextVerticalMode.TextBase; break;
                }
            }
        }
        bool IsAligned => HorizontalMode != TextHorizontalMode.TextLeft || VerticalMode != TextVerticalMode.TextBase;
        /// <summary>The point the text hangs on: the alignment point when it is justified, else the position.</summary>
        internal Point3d Anchor => IsAligned ? AlignmentPoint : Position;
        /// <summary>
        /// The width is estimated as 0.9 × height per character (for example, "ABC" at height 2.5
        /// gives 6.75) rather than measured from the font's glyphs.
        /// </summary>
        internal double TextWidth => Height * WidthFactor * 0.9 * (TextString ?? "").Length;
        internal override IEnumerable<Point3d> BoundPoints()
        {
            double w = TextWidth, h = Height;
            double dx = HorizontalMode == TextHorizontalMode.TextLeft ? 0 : HorizontalMode == TextHorizontalMode.TextRight ? -w : -w / 2;
            double dy = VerticalMode == TextVerticalMode.TextTop ? -h : VerticalMode == TextVerticalMode.TextVerticalMid ? -h / 2 : 0;
            var m = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Anchor);
            return new[] { new Point3d(Anchor.X + dx, Anchor.Y + dy, Anchor.Z), new Point3d(Anchor.X + dx + w, Anchor.Y + dy + h, Anchor.Z) }
                .Select(p => p.TransformBy(m));
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            Height *= m.ScaleFactor; Rotation = Math.Atan2(dir.Y, dir.X);
        }
        internal override void List(StringBuilder sb) =>
            sb.Append($" en {F(Anchor)} altura={F(Height)} rotación={F(Rotation * 180 / Math.PI)} texto=\"{TextString}\"");
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        internal override void List(StringBuilder sb) { sb.Append($" etiqueta={Tag}"); base.List(sb); }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; TextString = def.TextString; Invisible = def.Invisible;
            Position = def.Position.TransformBy(blockTransform); AlignmentPoint = def.AlignmentPoint.TransformBy(blockTransform);
            Height = def.Height * blockTransform.ScaleFactor; HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode;
            TextStyleId = def.TextStyleId; Layer = def.Layer; Color = def.Color;
            var dir = new Vector3d(Math.Cos(def.Rotation), Math.Sin(def.Rotation), 0).TransformBy(blockTransform);
            Rotation = Math.Atan2(dir.Y, dir.X);
        }
        internal override void List(StringBuilder sb) { sb.Append($" etiqueta={Tag}"); base.List(sb); }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference owner;
        internal List<ObjectId> Ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference b) { owner = b; }
        public ObjectId this[int i] => Ids[i];
        public ObjectId AppendAttribute(AttributeReference a)
        {
            var db = owner.Database ?? throw new InvalidOperationException("eNoDatabase");
            if (a.ObjectId.IsNull) db.Add(a);
            a.OwnerId = owner.ObjectId;
            Ids.Add(a.ObjectId);
            return a.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(i => i.Target != null && !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Height { get; set; }
        public double Width { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>Contents without the formatting codes.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(Contents ?? "", @"\\[A-Za-z][^;\\]*;|\\P|[{}]", m => m.Value == "\\P" ? "\n" : "");
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => TextStyleId.Target is TextStyleTableRecord t ? t.Name : "Standard";
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double LineSpacingFactor { get; set; } = 1;
        public bool BackgroundFill { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;
        internal string[] Lines => Text.Split('\n');
        /// <summary>
        /// This estimates the width from the longest line at 0.9 × TextHeight per character instead
        /// of measuring the rendered text.
        /// </summary>
        public double ActualWidth => TextHeight * 0.9 * Lines.Max(l => l.Length);
        public double ActualHeight => TextHeight * (1 + 1.6667 * LineSpacingFactor * (Lines.Length - 1));
        internal override IEnumerable<Point3d> BoundPoints()
        {
            double w = Width > 0 ? Math.Max(Width, ActualWidth) : ActualWidth, h = ActualHeight;
            int a = (int)Attachment;
            int col = (a - 1) % 3, row = (a - 1) / 3; // 0 left/top, 1 center/middle, 2 right/bottom
            double dx = -w * col / 2.0, dy = h * row / 2.0 - h;
            var m = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Location);
            return new[] { new Point3d(Location.X + dx, Location.Y + dy, Location.Z), new Point3d(Location.X + dx + w, Location.Y + dy + h, Location.Z) }
                .Select(p => p.TransformBy(m));
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Location = Location.TransformBy(m); TextHeight *= m.ScaleFactor; Width *= m.ScaleFactor; Rotation = Math.Atan2(dir.Y, dir.X);
        }
        internal override void List(StringBuilder sb) =>
            sb.Append($" en {F(Location)} altura={F(TextHeight)} anclaje={Attachment} texto=\"{Contents}\"");
    }


    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; Attributes = new AttributeCollection(this); }
        internal AttributeCollection Attributes;
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }
        /// <summary>
        /// This always returns BlockTableRecord, and IsDynamicBlock is always false, so no
        /// reference is treated as dynamic; in AutoCAD a dynamic block reference can point at an
        /// anonymous record that differs from its dynamic definition.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public bool IsDynamicBlock => false;
        public string Name => BlockTableRecord.Target is BlockTableRecord b ? b.Name : "";
        public AttributeCollection AttributeCollection => Attributes;
        protected override void CloneDeep() { Attributes = new AttributeCollection(this); }
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = BlockTableRecord.Target is BlockTableRecord b ? b.Origin : Point3d.Origin;
                // Only ScaleFactors.X is applied, as a uniform scale, and Normal is ignored.
                // AutoCAD's BlockTransform uses all three scale factors and the reference's
                // normal.
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }
        internal override IEnumerable<Point3d> BoundPoints()
        {
            var pts = new List<Point3d>();
            if (BlockTableRecord.Target is BlockTableRecord b)
            {
                var m = BlockTransform;
                foreach (var e in b.Entities().Where(e => !(e is AttributeDefinition)))
                {
                    var x = e.Bounds; if (x == null) continue;
                    var ext = x.Value; ext.TransformBy(m); pts.Add(ext.MinPoint); pts.Add(ext.MaxPoint);
                }
            }
            foreach (var id in Attributes) if (id.Target is AttributeReference a && a.Bounds is Extents3d ae) { pts.Add(ae.MinPoint); pts.Add(ae.MaxPoint); }
            if (pts.Count == 0) pts.Add(Position);
            return pts;
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            double s = m.ScaleFactor;
            Position = Position.TransformBy(m); Rotation = Math.Atan2(dir.Y, dir.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            foreach (var id in Attributes) (id.Target as AttributeReference)?.TransformBy(m);
        }
        internal override void List(StringBuilder sb)
        {
            sb.Append($" bloque=\"{Name}\" en {F(Position)} rotación={F(Rotation * 180 / Math.PI)} escala={F(ScaleFactors.X)}");
            foreach (var id in Attributes)
                if (id.Target is AttributeReference a) sb.Append($"\n    atributo {a.Tag}=\"{a.TextString}\"");
        }
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }

    public class Hatch : Entity
    {
        internal List<List<Point3d>> Loops = new List<List<Point3d>>();
        public string PatternName { get; private set; } = "";
        public HatchPatternType PatternType { get; private set; }
        public bool Associative { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        protected override void CloneDeep() { Loops = Loops.Select(l => new List<Point3d>(l)).ToList(); }
        public void SetHatchPattern(HatchPatternType t, string name) { PatternType = t; PatternName = name; }
        /// <summary>
        /// The loop type is ignored, and each curve is sampled into points (64 for a circle, one or
        /// 16 per segment otherwise), so arcs in the boundary become straight chords.
        /// </summary>
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids)
        {
            var loop = new List<Point3d>();
            foreach (var id in ids)
                if (id.Target is Curve c) { int n = c is Circle ? 64 : Math.Max(1, (int)Math.Ceiling(c.EndParam - c.StartParam) * (c is Polyline pl && pl.HasBulges ? 16 : 1)); for (int i = 0; i < n; i++) loop.Add(c.GetPointAtParameter(c.StartParam + (c.EndParam - c.StartParam) * i / n)); if (!c.Closed) loop.Add(c.EndPoint); }
            Loops.Add(loop);
        }
        /// <summary>
        /// The bulges are ignored, so every edge of this loop is straight.
        /// </summary>
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges) =>
            Loops.Add(vertices.Select(p => new Point3d(p.X, p.Y, Elevation)).ToList());
        /// <summary>
        /// This has an empty body here: no hatch lines are computed, although AutoCAD generates
        /// them from the pattern and loops.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        public double Area
        {
            get
            {
                double t = 0;
                foreach (var l in Loops) { double a = 0; for (int i = 0; i < l.Count; i++) { var p = l[i]; var q = l[(i + 1) % l.Count]; a += p.X * q.Y - q.X * p.Y; } t += Math.Abs(a / 2); }
                return t;
            }
        }
        internal override IEnumerable<Point3d> BoundPoints() => Loops.SelectMany(l => l);
        public override void TransformBy(Matrix3d m) { foreach (var l in Loops) for (int i = 0; i < l.Count; i++) l[i] = l[i].TransformBy(m); }
        internal override void List(StringBuilder sb) => sb.Append($" patrón={PatternName} contornos={Loops.Count} Área={F(Area)}");
    }
}
