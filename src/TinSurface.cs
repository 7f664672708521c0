/*
 * Keeps TIN surfaces in memory. TinSurface owns vertex and triangle lists that are fixed at
 * construction and filled in place, and it builds triangles either from vertex objects or by
 * looking up vertex ids. CurrentSurfaceManager holds a shared static list. A surface must be in
 * that list before it can become active, original ground or design, and removing it clears or
 * reassigns those roles. TinBoundary pairs a plan-view polygon with a TIN by name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace ALNOTRO
{
    /// <summary>
    /// Representa una superficie de Red Irregular de Triángulos (TIN).
    /// </summary>
    public class TinSurface
    {
        public string Name { get; set; }
        public List<TinVertex> Vertices { get; }
        public List<TinTriangle> Triangles { get; }
        /// <summary>
        /// El contorno que DibujarTIN dibuja en la capa "TIN_Boundary", que comparten todas las
        /// superficies; "Eliminar TIN" borra solo este.
        /// </summary>
        public ObjectId BoundaryId { get; set; }

        /// <summary>
        /// Returns the bounding box of all non-null vertices. If there is no non-null vertex, it
        /// returns a default-constructed Extents3d.
        /// </summary>
        public Extents3d Extents
        {
            get
            {
                if (Vertices == null || !Vertices.Any(vtx => vtx != null)) return new Extents3d();

                TinVertex firstValidVertex = Vertices.FirstOrDefault(vtx => vtx != null);
                if (firstValidVertex == null) return new Extents3d();

                // Starts from the first vertex as a zero-size box, then grows it by each vertex.
                // The first vertex is added again, which leaves the box unchanged.
                Extents3d ext = new Extents3d(firstValidVertex.Coordinates, firstValidVertex.Coordinates);
                foreach (var v in Vertices.Where(vtx => vtx != null)) ext.AddPoint(v.Coordinates);
                return ext;
            }
        }

        public TinSurface(string name = "DefaultTIN")
        {
            Name = name;
            Vertices = new List<TinVertex>();
            Triangles = new List<TinTriangle>();
        }

        public void AddTriangle(TinVertex v1, TinVertex v2, TinVertex v3)
        {
            // A null vertex silently skips the triangle, whereas AddTriangleByIds reports the
            // missing vertex.
            if (v1 == null || v2 == null || v3 == null) return;
            Triangles.Add(new TinTriangle(v1, v2, v3));
        }

        public void AddTriangleByIds(int v1Id, int v2Id, int v3Id)
        {
            // Each lookup scans the whole vertex list, so building n triangles this way costs
            // about n times the vertex count. If ids repeat, the first match wins.
            var v1 = Vertices.FirstOrDefault(v => v != null && v.Id == v1Id);
            var v2 = Vertices.FirstOrDefault(v => v != null && v.Id == v2Id);
            var v3 = Vertices.FirstOrDefault(v => v != null && v.Id == v3Id);

            if (v1 != null && v2 != null && v3 != null)
            {
                Triangles.Add(new TinTriangle(v1, v2, v3));
            }
            else
            {
                // The warning goes only to the active document's command line. With no document
                // open, the triangle is dropped without any message.
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage($"\nAdvertencia AddTriangleByIds: No se encontraron todos los vértices ({v1Id},{v2Id},{v3Id}). Triángulo no añadido.");
            }
        }

        public void Clear()
        {
            Vertices.Clear();
            Triangles.Clear();
            Name = "DefaultTIN";
        }

        public override string ToString()
        {
            return $"{Name} ({Vertices.Count}V, {Triangles.Count}T)";
        }
    }

    /// <summary>
    /// Administrador global para las superficies TIN (original, diseño, activa).
    /// </summary>
    public static class CurrentSurfaceManager
    {
        public static List<TinSurface> AllSurfaces { get; } = new List<TinSurface>();
        public static TinSurface ActiveTinSurface { get; private set; } = null;
        public static TinSurface OriginalGroundSurface { get; private set; } = null;
        public static TinSurface DesignSurface { get; private set; } = null;

        public static void AddSurface(TinSurface surface)
        {
            if (surface == null) return;
            AllSurfaces.Add(surface);
            // Adding always makes the new surface active. Adding the same surface twice stores it
            // twice.
            SetActiveSurface(surface); // Activar la nueva superficie añadida
        }

        public static void SetActiveSurface(TinSurface surface)
        {
            if (surface == null || !AllSurfaces.Contains(surface)) return; // Solo activar superficies existentes
            ActiveTinSurface = surface;
        }

        public static void SetOriginalSurface(TinSurface surface)
        {
            if (surface == null || !AllSurfaces.Contains(surface)) return;
            OriginalGroundSurface = surface;
        }

        public static void SetDesignSurface(TinSurface surface)
        {
            if (surface == null || !AllSurfaces.Contains(surface)) return;
            DesignSurface = surface;
        }

        public static void RemoveSurface(TinSurface surface)
        {
            if (surface == null) return;
            AllSurfaces.Remove(surface);
            // Removing the active surface falls back to the first remaining one, or to null once
            // the list is empty. The original and design roles are simply cleared.
            if (ActiveTinSurface == surface) ActiveTinSurface = AllSurfaces.FirstOrDefault();
            if (OriginalGroundSurface == surface) OriginalGroundSurface = null;
            if (DesignSurface == surface) DesignSurface = null;
        }

        public static void ClearAll()
        {
            // Drops only the in-memory references. Drawing entities such as the one referenced by
            // BoundaryId are not erased here.
            AllSurfaces.Clear();
            ActiveTinSurface = null;
            OriginalGroundSurface = null;
            DesignSurface = null;
        }
    }

    /// <summary>
    /// Representa un polígono de contorno que delimita un área de acción sobre un TinSurface.
    /// </summary>
    public class TinBoundary
    {
        public string Name { get; set; }
        /// <summary>
        /// Assigned by reference, so later changes to the caller's list also appear here.
        /// </summary>
        public List<Point2d> Points { get; set; } // Vértices del polígono (Planta)
        public string TinName { get; set; } // Nombre del TIN asociado

        public TinBoundary(string name, string tinName, List<Point2d> points)
        {
            Name = name;
            TinName = tinName;
            Points = points;
        }
        public override string ToString() => Name;
    }
}
