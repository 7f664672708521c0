/*
 * Supplies equality rules for hash-keyed collections. A comparer treats 3D points as equal when
 * they lie within 1e-6 of each other, and hashes them on a grid rounded to 1e-6. An undirected
 * edge key is built from two integer indices.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace ALNOTRO
{
    // Custom Comparer
    public class Point3dComparer : IEqualityComparer<Point3d>
    {
        private readonly Tolerance _tolerance = new Tolerance(1e-06, 1e-06);

        public bool Equals(Point3d p1, Point3d p2)
        {
            return p1.IsEqualTo(p2, _tolerance);
        }

        public int GetHashCode(Point3d p)
        {
            // Scales each coordinate by 1e6 and rounds it, so X=1.2345674 becomes 1234567 before
            // being mixed into the hash.
            long x = (long)Math.Round(p.X * 1000000);
            long y = (long)Math.Round(p.Y * 1000000);
            long z = (long)Math.Round(p.Z * 1000000);
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + x.GetHashCode();
                hash = hash * 31 + y.GetHashCode();
                hash = hash * 31 + z.GetHashCode();
                return hash;
            }
        }
    }

    internal struct EdgeKey : IEquatable<EdgeKey>
    {
        public int A;
        public int B;
        public EdgeKey(int v1, int v2)
        {
            // Keeps the smaller index in A, so EdgeKey(5,3) and EdgeKey(3,5) both hold A=3, B=5
            // and compare equal.
            if (v1 < v2) { A = v1; B = v2; } else { A = v2; B = v1; }
        }
        public bool Equals(EdgeKey other) { return A == other.A && B == other.B; }
        public override int GetHashCode()
        {
            unchecked { return A * 397 ^ B; }
        }
    }
}
