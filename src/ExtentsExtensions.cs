/*
 * Tests whether two axis-aligned boxes overlap; touching edges count as overlapping because only
 * strict gaps return false.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ALNOTRO
{
    internal static class ExtentsExtensions
    {
        public static bool IsOverlapping(this Extents3d a, Extents3d b)
            => !(a.MaxPoint.X < b.MinPoint.X ||
                 a.MinPoint.X > b.MaxPoint.X ||
                 a.MaxPoint.Y < b.MinPoint.Y ||
                 a.MinPoint.Y > b.MaxPoint.Y);
    }
}
