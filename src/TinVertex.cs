/*
 * Holds TIN mesh data. A vertex pairs an integer id with a 3D point, and a triangle keeps its
 * three vertex ids, plus the vertex objects when it is built from them.
 */
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using NetTopologySuite.Geometries;

namespace ALNOTRO
{
    public class TinVertex
    {
        public int Id { get; }
        public Point3d Coordinates { get; }
        public TinVertex(int id, Point3d coordinates)
        {
            Id = id;
            Coordinates = coordinates;
        }
    }

    public class TinTriangle
    {
        public TinVertex V1 { get; }
        public TinVertex V2 { get; }
        public TinVertex V3 { get; }
        public int V1_Id { get; }
        public int V2_Id { get; }
        public int V3_Id { get; }

        public TinTriangle(TinVertex v1, TinVertex v2, TinVertex v3)
        {
            if (v1 == null || v2 == null || v3 == null)
            {
                throw new ArgumentNullException("Los vértices de un TinTriangle no pueden ser nulos.");
            }
            V1 = v1;
            V2 = v2;
            V3 = v3;
            V1_Id = v1.Id;
            V2_Id = v2.Id;
            V3_Id = v3.Id;
        }
        /// <summary>
        /// This constructor leaves V1–V3 null, so code that reads them must know which constructor
        /// built the triangle.
        /// </summary>
        public TinTriangle(int v1Id, int v2Id, int v3Id)
        {
            V1_Id = v1Id;
            V2_Id = v2Id;
            V3_Id = v3Id;
        }
    }
}
