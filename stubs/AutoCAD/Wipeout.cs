// Stand-in for AutoCAD's Wipeout entity (Autodesk.AutoCAD.DatabaseServices): a closed polygonal frame
// that masks what lies beneath it. It keeps its frame and answers extents, moves and LIST from it.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Wipeout : Entity
    {
        internal List<Point3d> Frame = new List<Point3d>();
        protected override void CloneDeep() { Frame = new List<Point3d>(Frame); }

        /// <summary>Sets the frame from a closed list of points (the last repeats the first).</summary>
        public void SetFrom(Point2dCollection points, Vector3d normal) => Frame = points.Select(p => new Point3d(p.X, p.Y, 0)).ToList();

        internal override IEnumerable<Point3d> BoundPoints() => Frame;
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < Frame.Count; i++) Frame[i] = Frame[i].TransformBy(m); }
        internal override void List(StringBuilder sb)
        {
            var e = GeometricExtents;
            sb.Append($" contorno de {Frame.Count} puntos, centro {F(e.MinPoint + (e.MaxPoint - e.MinPoint) * 0.5)} ancho={F(e.MaxPoint.X - e.MinPoint.X)}");
        }
    }
}
