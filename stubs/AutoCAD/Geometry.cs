// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry: points, vectors and matrices with real math.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class Tolerance
    {
        public static Tolerance Global { get; } = new Tolerance(1e-10, 1e-10);
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public Point2d Add(Vector2d v) => this + v;
        public double[] ToArray() => new[] { X, Y };
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        /// <summary>
        /// This operator compares coordinates exactly, with no tolerance, unlike AutoCAD, where ==
        /// on points compares within Tolerance.Global. Two points that differ only by rounding are
        /// therefore unequal here even though IsEqualTo calls them equal; Equals and GetHashCode
        /// follow the same exact rule.
        /// </summary>
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => o is Point2d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => $"({X},{Y})";
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSqrd => X * X + Y * Y;
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v) { double d = Length * v.Length; return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d))); }
        public Vector2d RotateBy(double a) => new Vector2d(X * Math.Cos(a) - Y * Math.Sin(a), X * Math.Sin(a) + Y * Math.Cos(a));
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public static Vector2d operator *(Vector2d v, double s) => new Vector2d(v.X * s, v.Y * s);
        public static Vector2d operator *(double s, Vector2d v) => v * s;
        public static Vector2d operator /(Vector2d v, double s) => new Vector2d(v.X / s, v.Y / s);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public override string ToString() => $"({X},{Y})";
    }


    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y) + (p.Z - Z) * (p.Z - Z));
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>
        /// Exact comparison again, unlike AutoCAD, whose == compares within Tolerance.Global. For
        /// example, (0,0,0) and (0,0,1e-12) are unequal here but equal under IsEqualTo.
        /// </summary>
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object o) => o is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 1e-12 && Math.Abs(Y) < 1e-12 ? XAxis : new Vector3d(-Y, X, 0);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) { double d = Length * v.Length; return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d))); }
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d RotateBy(double ang, Vector3d axis) => TransformBy(Matrix3d.Rotation(ang, axis, Point3d.Origin));
        public Vector3d TransformBy(Matrix3d m) => m.Apply(Point3d.Origin + this) - m.Apply(Point3d.Origin);
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => v * s;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }


    /// <summary>4x4 affine matrix, row-major.</summary>
    public struct Matrix3d
    {
        readonly double[] m;
        Matrix3d(double[] v) { m = v; }
        double[] M => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public double this[int r, int c] => M[r * 4 + c];
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double s, Point3d c) =>
            new Matrix3d(new double[] { s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s), 0, 0, 0, 1 });
        public static Matrix3d Rotation(double ang, Vector3d axis, Point3d c)
        {
            var u = axis.GetNormal();
            double cs = Math.Cos(ang), sn = Math.Sin(ang), t = 1 - cs;
            double[] r =
            {
                t * u.X * u.X + cs, t * u.X * u.Y - sn * u.Z, t * u.X * u.Z + sn * u.Y,
                t * u.X * u.Y + sn * u.Z, t * u.Y * u.Y + cs, t * u.Y * u.Z - sn * u.X,
                t * u.X * u.Z - sn * u.Y, t * u.Y * u.Z + sn * u.X, t * u.Z * u.Z + cs
            };
            double tx = c.X - (r[0] * c.X + r[1] * c.Y + r[2] * c.Z);
            double ty = c.Y - (r[3] * c.X + r[4] * c.Y + r[5] * c.Z);
            double tz = c.Z - (r[6] * c.X + r[7] * c.Y + r[8] * c.Z);
            return new Matrix3d(new[] { r[0], r[1], r[2], tx, r[3], r[4], r[5], ty, r[6], r[7], r[8], tz, 0, 0, 0, 1 });
        }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a.M[i * 4 + k] * b.M[k * 4 + j];
            return new Matrix3d(r);
        }
        public Matrix3d Inverse()
        {
            var a = M;
            // inverse of the 3x3 part, then of the translation
            double a00 = a[0], a01 = a[1], a02 = a[2], a10 = a[4], a11 = a[5], a12 = a[6], a20 = a[8], a21 = a[9], a22 = a[10];
            double det = a00 * (a11 * a22 - a12 * a21) - a01 * (a10 * a22 - a12 * a20) + a02 * (a10 * a21 - a11 * a20);
            if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("Matrix is singular");
            double[] r =
            {
                (a11 * a22 - a12 * a21) / det, (a02 * a21 - a01 * a22) / det, (a01 * a12 - a02 * a11) / det,
                (a12 * a20 - a10 * a22) / det, (a00 * a22 - a02 * a20) / det, (a02 * a10 - a00 * a12) / det,
                (a10 * a21 - a11 * a20) / det, (a01 * a20 - a00 * a21) / det, (a00 * a11 - a01 * a10) / det
            };
            double tx = a[3], ty = a[7], tz = a[11];
            return new Matrix3d(new[]
            {
                r[0], r[1], r[2], -(r[0] * tx + r[1] * ty + r[2] * tz),
                r[3], r[4], r[5], -(r[3] * tx + r[4] * ty + r[5] * tz),
                r[6], r[7], r[8], -(r[6] * tx + r[7] * ty + r[8] * tz),
                0, 0, 0, 1
            });
        }
        internal Point3d Apply(Point3d p)
        {
            var a = M;
            return new Point3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3],
                               a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7],
                               a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]);
        }
        /// <summary>Uniform scale factor of the matrix (length of the transformed X axis).</summary>
        internal double ScaleFactor => new Vector3d(M[0], M[4], M[8]).Length;
    }


    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] pts) : base(pts) { }
    }

    public class Point2dCollection : List<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] pts) : base(pts) { }
    }

    public class DoubleCollection : List<double>
    {
        public DoubleCollection() { }
    }
}
