using Autodesk.AutoCAD.Geometry;

namespace ALNOTRO
{
    /// <summary>
    /// Estructura con información de la franja
    /// </summary>
    public struct StripInfo
    {
        /// <summary>
        /// Area and centroid are filled in together for one strip.
        /// </summary>
        public double Area;
        public Point2d Centroid;
    }
}
