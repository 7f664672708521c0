/*
 * Builds TIN surfaces in AutoCAD from selected points or from a LandXML file, draws and exports
 * them, and derives contour lines from the active surface. CreateTINFromPoints and
 * ImportTINFromLandXML each fill a TinSurface, register it with CurrentSurfaceManager and pass it
 * to DibujarTIN, which draws the triangles and a convex-hull outline. GenerateContours reads
 * CurrentSurfaceManager.ActiveTinSurface and slices every triangle at each interval level. It then
 * links the pieces into chains, joins chains that share ends, and writes splines or polylines with
 * midpoint labels. Drawing settings come from SettingsManager, and the cut boundary comes from
 * _manualBoundaries when it holds one for the TIN's name, otherwise from the vertices' convex
 * hull.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NetTopologySuite.Geometries;

// ALIAS PARA EVITAR AMBIGÜEDAD DE TIPOS
using AcadPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using AcadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;
using AcadPoint2d = Autodesk.AutoCAD.Geometry.Point2d;
using NtsLineString = NetTopologySuite.Geometries.LineString; // Alias para NTS
using NtsGeometry = NetTopologySuite.Geometries.Geometry;     // Alias para NTS

namespace ALNOTRO
{
    /// <summary>
    /// Holds no instance state; the only mutable state here is _manualBoundaries, and the commands
    /// work on the active document and on the surfaces held by CurrentSurfaceManager.
    /// </summary>
    public static class CivilActions
    {
        /// <summary>
        /// Base name for a TIN built from points, and the fallback name when an imported Surface
        /// has no name attribute; NombreTINUnico adds a numeric suffix when the name is taken.
        /// </summary>
        private const string tinLayerName = "TIN_SURFACE";
        /// <summary>
        /// Layer for every contour spline or polyline that GenerateContours writes; it is created
        /// with the default colour 7 when missing.
        /// </summary>
        private static readonly string contourLayerName = "C3D_Contours";
        /// <summary>
        /// Layer for contour labels from both GenerateContours and
        /// EtiquetarCurvasDeNivelExistentes, created with colour 3 when missing.
        /// </summary>
        private static readonly string contourLabelLayerName = "C3D_Contour_Labels";
        /// <summary>
        /// Point tolerance of 1e-4 drawing units, used by Iguales and by every endpoint comparison
        /// while chaining, merging and labelling contours; two ends 0.00005 apart count as one
        /// point.
        /// </summary>
        private static readonly Autodesk.AutoCAD.Geometry.Tolerance defaultTolerance = new Autodesk.AutoCAD.Geometry.Tolerance(0.0001, 0.0001);
        /// <summary>
        /// Small slack used for the X tie when ordering segment ends, for reaching the last contour
        /// level, and for deciding whether an elevation is an index contour.
        /// </summary>
        private static readonly double epsilon = 1e-6;
        // Diccionario de fronteras manuales por TIN (clave = nombre TIN)
        private static Dictionary<string, List<AcadPoint2d>> _manualBoundaries =
            new Dictionary<string, List<AcadPoint2d>>();
        // FUNCIONES DE VISIBILIDAD DE FRONTERA
        static double DistPointToSeg(AcadPoint3d P, AcadPoint2d A, AcadPoint2d B)
        {
            // Projects P onto segment AB in plan, ignoring Z, with t clamped to [0,1] so the
            // nearest point never leaves the segment. Example: A=(0,0), B=(10,0), P=(4,3) gives
            // t=0.4, projection (4,0) and distance 3; P=(12,1) gives t=1.2, clamped to 1, so the
            // distance to (10,0) is about 2.236.
            var AB = B - A;
            double abLen2 = AB.LengthSqrd;
            // A segment whose squared length is under 1e-12 is treated as a point, which also
            // avoids dividing by zero below; a boundary whose last point repeats its first
            // produces such a segment on the closing edge.
            if (abLen2 < 1e-12)
                return new AcadPoint2d(P.X, P.Y).GetDistanceTo(A);
            double t = ((P.X - A.X) * AB.X + (P.Y - A.Y) * AB.Y) / abLen2;
            t = Math.Max(0, Math.Min(1, t));
            var proj = A + AB * t;
            return new AcadPoint2d(P.X, P.Y).GetDistanceTo(proj);
        }
        static bool IsOnBoundary(AcadPoint3d pt, IReadOnlyList<AcadPoint2d> frontera2D, double tol)
        {
            // Checks every edge, including the closing edge from the last vertex back to the
            // first, and returns at the first edge within tol; an empty list has no edges and
            // gives false.
            for (int i = 0; i < frontera2D.Count; i++)
            {
                var a = frontera2D[i];
                var b = frontera2D[(i + 1) % frontera2D.Count];
                if (DistPointToSeg(pt, a, b) < tol)
                    return true;
            }
            return false;
        }
        static bool InsidePolygon2D(AcadPoint3d p, IReadOnlyList<AcadPoint2d> poly)
        {
            // Even-odd ray casting towards +X in plan, with the Z of p ignored. Only edges whose
            // ends lie on opposite sides of p.Y are tested, so the xInt division never has a zero
            // denominator. Example: square (0,0),(4,0),(4,4),(0,4) with p=(1,2): only the edges at
            // x=4 and x=0 straddle y=2, only x=4 lies to the right of p, and the single toggle
            // gives inside. A point exactly on an edge can fall either way.
            if (poly == null || poly.Count < 3) return false;
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y))
                {
                    double xInt = (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X;
                    if (p.X < xInt) inside = !inside;
                }
            }
            return inside;
        }

        // Helper de validación de coordenadas Point3d
        private static bool IsValidPoint3dCoordinate(AcadPoint3d pt)
        {
            // Rejects NaN or infinite values on any axis; the LandXML export uses it to write
            // "unknown" elevations instead of such values.
            return !(double.IsNaN(pt.X) || double.IsNaN(pt.Y) || double.IsNaN(pt.Z) ||
                     double.IsInfinity(pt.X) || double.IsInfinity(pt.Y) || double.IsInfinity(pt.Z));
        }

        /// <summary>
        /// Opens the layer table for read and upgrades it only when a layer must be added, then
        /// downgrades it again; the new layer exists only if the caller's transaction commits. An
        /// existing layer keeps its colour whatever colorIndex is passed.
        /// </summary>
        public static void CreateLayerIfNotExists(Database db, Transaction tr, string layerName, short colorIndex = 7)
        {
            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                LayerTableRecord ltr = new LayerTableRecord { Name = layerName, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex) };
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
                lt.DowngradeOpen();
            }
        }

        // =============================================================
        //  CÁLCULO DE ENVOLVENTE CONVEXA (2D) PARA USAR COMO BORDE
        //  DE CORTE DE CURVAS DE NIVEL.
        // =============================================================
        private static List<AcadPoint2d> ComputeConvexHull2D(List<AcadPoint3d> puntos3d)
        {
            // Andrew's monotone chain: plan points are deduplicated and sorted by X, then Y, and a
            // lower and an upper chain are built from them. A Cross value <= 0 pops points that
            // turn clockwise or are collinear, so the hull comes out counter-clockwise with no
            // collinear vertices.
            var puntos2d = puntos3d
                .Select(p => new AcadPoint2d(p.X, p.Y))
                .Distinct()
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .ToList();

            // Fewer than three distinct plan points are returned as they are, in sorted order.
            if (puntos2d.Count < 3)
                return puntos2d;

            var lower = new List<AcadPoint2d>();
            foreach (var p in puntos2d)
            {
                while (lower.Count >= 2 &&
                       Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                {
                    lower.RemoveAt(lower.Count - 1);
                }
                lower.Add(p);
            }

            var upper = new List<AcadPoint2d>();
            for (int i = puntos2d.Count - 1; i >= 0; i--)
            {
                var p = puntos2d[i];
                while (upper.Count >= 2 &&
                       Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                {
                    upper.RemoveAt(upper.Count - 1);
                }
                upper.Add(p);
            }

            // Each chain ends on the point where the other one begins, so dropping the last point
            // of both before joining keeps the two extreme points from repeating. Example:
            // collinear (0,0),(1,0),(2,0) gives lower [(0,0),(2,0)] and upper [(2,0),(0,0)], so
            // the result holds only the two ends.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        private static double Cross(AcadPoint2d O, AcadPoint2d A, AcadPoint2d B)
        {
            // Z of the cross product of OA and OB: positive for a counter-clockwise turn O→A→B,
            // negative for clockwise, zero when collinear. Example: O=(0,0), A=(1,0), B=(1,1)
            // gives 1.
            return (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);
        }

        // =============================================================
        //  INSERTAR NODOS INTERMEDIOS — evita que curvas queden en líneas
        //  rectas visibles cuando las fronteras tienen pocos puntos.
        // =============================================================
        public static List<AcadPoint2d> Densify2d(List<AcadPoint2d> src, double maxSeg)
        {
            // A null list yields a new empty list; fewer than two points, or maxSeg <= 0, yields a
            // copy, so the result is never the caller's own list instance.
            if (src == null || src.Count < 2 || maxSeg <= 0)
                return src?.ToList() ?? new List<AcadPoint2d>();
            var res = new List<AcadPoint2d> { src[0] };
            for (int i = 0; i < src.Count - 1; i++)
            {
                var a = src[i];
                var b = src[i + 1];
                double d = a.GetDistanceTo(b);
                if (d > maxSeg)
                {
                    // Splits a long edge into ceil(d/maxSeg) equal pieces by adding steps-1
                    // interior points. Example: d=10 and maxSeg=3 give steps=4 and points at
                    // t=0.25, 0.5 and 0.75, so each piece is 2.5 long; edges of length <= maxSeg
                    // get no extra points.
                    int steps = (int)Math.Ceiling(d / maxSeg);
                    for (int s = 1; s < steps; s++)
                    {
                        double t = (double)s / steps;
                        res.Add(new AcadPoint2d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)));
                    }
                }
                res.Add(b);
            }
            return res;
        }

        static IEnumerable<AcadPoint3d> ExtraerPuntos(DBObject obj)
        {
            // Yields at most one point per object: a DBPoint's position, or Easting, Northing and
            // Elevation for an object whose DXF class name is AECC_COGO_POINT. Any other object
            // yields nothing.
            if (obj is DBPoint dbPoint)
            {
                yield return dbPoint.Position;
                yield break;
            }
            if (string.Equals(obj.GetRXClass().DxfName, "AECC_COGO_POINT", StringComparison.OrdinalIgnoreCase))
            {
                // These property lookups are resolved by the runtime binder, so a missing or
                // non-numeric property throws here and not at compile time.
                dynamic cogoPoint = obj;
                double easting = (double)cogoPoint.Easting;
                double northing = (double)cogoPoint.Northing;
                double elevation = (double)cogoPoint.Elevation;
                yield return new AcadPoint3d(easting, northing, elevation);
                yield break;
            }
        }

        /// <summary>
        /// Point equality within defaultTolerance; used to drop zero-length crossings and
        /// consecutive duplicates.
        /// </summary>
        static bool Iguales(AcadPoint3d a, AcadPoint3d b) => a.IsEqualTo(b, defaultTolerance);

        private static bool AddUniqueSegment(AcadPoint3d a, AcadPoint3d b, HashSet<Tuple<long, long, long, long>> segHash)
        {
            // Ordena los extremos para que (A,B) sea igual a (B,A) en el hash
            var pt1 = (a.X < b.X || (Math.Abs(a.X - b.X) < epsilon && a.Y <= b.Y)) ? a : b;
            // pt2 is whichever end was not chosen as pt1. The keys snap X and Y to a 1e-5 grid, so
            // 1.234567 becomes 123457, and a segment whose rounded ends match an earlier one in
            // either order is a duplicate. Z is not part of the key.
            var pt2 = Iguales(pt1, a) ? b : a;
            long k1 = (long)Math.Round(pt1.X * 1e5);
            long k2 = (long)Math.Round(pt1.Y * 1e5);
            long k3 = (long)Math.Round(pt2.X * 1e5);
            long k4 = (long)Math.Round(pt2.Y * 1e5);
            // HashSet.Add returns false for a key already present, which tells AddContourSegment
            // to skip the segment.
            return segHash.Add(Tuple.Create(k1, k2, k3, k4));
        }

        /// <summary>
        /// One contour piece inside one triangle. IsVisited is set while GenerateContours walks
        /// chains, so each segment goes into at most one chain.
        /// </summary>
        private class ContourSegment
        {
            public AcadPoint3d P1 { get; }
            public AcadPoint3d P2 { get; }
            public bool IsVisited { get; set; }

            public ContourSegment(AcadPoint3d p1, AcadPoint3d p2)
            {
                P1 = p1;
                P2 = p2;
            }
        }

        private static void AddContourSegment(AcadPoint3d p1, AcadPoint3d p2,
                                      List<ContourSegment> segments,
                                      HashSet<Tuple<long, long, long, long>> segHash)
        {
            if (AddUniqueSegment(p1, p2, segHash))
            {
                segments.Add(new ContourSegment(p1, p2));
            }
        }

        static List<ContourSegment> GetSegmentsForElevation(TinSurface tin, double elev,
                                               HashSet<Tuple<long, long, long, long>> segHash)
        {
            // Cuts each triangle with the horizontal plane at elev by linear interpolation along
            // the edges whose ends straddle that plane.
            var segments = new List<ContourSegment>();
            foreach (var tri in tin.Triangles)
            {
                var pts = new AcadPoint3d[] { tri.V1.Coordinates, tri.V2.Coordinates, tri.V3.Coordinates };
                var intersecciones = new List<AcadPoint3d>(2);
                for (int i = 0; i < 3; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % 3];
                    // The test is strictly above on one side and at-or-below on the other. A
                    // vertex lying exactly at elev therefore counts as below, so a triangle yields
                    // 0 or 2 hits; when the other two vertices are both above, both hits are that
                    // vertex.
                    if ((a.Z > elev && b.Z <= elev) || (b.Z > elev && a.Z <= elev))
                    {
                        // Example: a.Z=100, b.Z=102 and elev=101 give t=0.5, the edge midpoint;
                        // the new point takes exactly Z=elev.
                        var t = (b.Z - a.Z == 0) ? 0.5 : (elev - a.Z) / (b.Z - a.Z);
                        var pInterp = new AcadPoint3d(a.X + t * (b.X - a.X),
                                                      a.Y + t * (b.Y - a.Y),
                                                      elev);
                        intersecciones.Add(pInterp);
                    }
                }
                // Only a crossing with exactly two distinct hits forms a segment; two hits on one
                // vertex would be a zero-length segment.
                if (intersecciones.Count == 2 && !Iguales(intersecciones[0], intersecciones[1]))
                {
                    AddContourSegment(intersecciones[0], intersecciones[1], segments, segHash);
                }
            }
            return segments;
        }

        private static List<Point3d> Densificar(List<Point3d> src, double maxSeg)
        {
            // 3D counterpart of Densify2d that also interpolates Z; with fewer than two points it
            // returns the same list instance, and maxSeg <= 0 leaves every edge unchanged.
            if (src.Count < 2) return src;
            var res = new List<Point3d> { src[0] };
            for (int i = 0; i < src.Count - 1; i++)
            {
                var a = src[i]; var b = src[i + 1];
                double d = a.DistanceTo(b);
                if (d > maxSeg && maxSeg > 0)
                {
                    int steps = (int)Math.Ceiling(d / maxSeg);
                    for (int s = 1; s < steps; s++)
                    {
                        double t = (double)s / steps;
                        res.Add(new Point3d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z)));
                    }
                }
                res.Add(b);
            }
            return res;
        }
        private static List<Point3d> SmoothRobusto(List<Point3d> pts, int preserveEnds, int iteraciones)
        {
            // Keeps preserveEnds points untouched at each end and smooths only the middle, so it
            // needs at least 2*preserveEnds+3 points. Example: preserveEnds=2 on 10 points keeps 2
            // at each end and smooths 6. The smoothed middle is then thinned so consecutive points
            // are more than 0.05 apart.
            if (pts.Count < preserveEnds * 2 + 3 || iteraciones <= 0) return pts;
            var start = pts.Take(preserveEnds).ToList();
            var end = pts.Skip(pts.Count - preserveEnds).ToList();
            var middle = pts.Skip(preserveEnds).Take(pts.Count - preserveEnds * 2).ToList();
            if (middle.Count < 3) return pts;
            var smoothedMiddle = ChaikinSmooth(middle, iteraciones);
            smoothedMiddle = EliminarSegmentosCortos(smoothedMiddle, 0.05);
            return start.Concat(smoothedMiddle).Concat(end).ToList();
        }
        private static List<Point3d> ChaikinSmooth(List<Point3d> pts, int iter)
        {
            // Corner cutting: each pass replaces every segment by its 1/4 and 3/4 points and keeps
            // the first and last points, so n points become 2n. Example: 3 points give 6 after one
            // pass and 12 after two. Z is not interpolated: the 1/4 point takes a.Z and the 3/4
            // point takes b.Z.
            if (pts.Count < 3 || iter <= 0) return pts;
            List<Point3d> tempPoints = new List<Point3d>(pts);
            for (int i = 0; i < iter; i++)
            {
                var smoothed = new List<Point3d> { tempPoints[0] };
                for (int j = 0; j < tempPoints.Count - 1; j++)
                {
                    var a = tempPoints[j];
                    var b = tempPoints[j + 1];
                    var p1 = new Point3d(0.75 * a.X + 0.25 * b.X, 0.75 * a.Y + 0.25 * b.Y, a.Z);
                    var p2 = new Point3d(0.25 * a.X + 0.75 * b.X, 0.25 * a.Y + 0.75 * b.Y, b.Z);
                    smoothed.Add(p1);
                    smoothed.Add(p2);
                }
                smoothed.Add(tempPoints.Last());
                tempPoints = smoothed;
            }
            return tempPoints;
        }
        private static List<Point3d> EliminarSegmentosCortos(List<Point3d> puntos, double longitudMinima)
        {
            // Each point is compared with the last kept point, not with its input neighbour, so a
            // run of close points collapses to its first. The first point always stays; the
            // input's last point is dropped if it lies within longitudMinima of the last kept
            // point.
            if (puntos.Count == 0) return puntos;
            var filtrados = new List<Point3d> { puntos[0] };
            for (int i = 1; i < puntos.Count; i++)
                if (filtrados.Last().DistanceTo(puntos[i]) > longitudMinima)
                    filtrados.Add(puntos[i]);
            return filtrados;
        }

        private static List<Point3d> QuitarDuplicados(List<Point3d> src)
        {
            // Removes only consecutive repeats within defaultTolerance, so a point that recurs
            // later, such as the closing point of a ring, is kept. A null input gives an empty
            // list.
            var dst = new List<Point3d>();
            if (src != null)
            {
                foreach (var p in src)
                {
                    if (dst.Count == 0 || !Iguales(p, dst.Last())) dst.Add(p);
                }
            }
            return dst;
        }

        /// <summary>
        /// Command entry point: checks that a document and an active TIN exist, then hands over to
        /// GenerateContours, which prompts for the interval.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("ALNOTRO_GenerarCurvas")]
        public static void GenerarCurvasCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (CurrentSurfaceManager.ActiveTinSurface == null)
            {
                doc.Editor.WriteMessage("\nNo hay una superficie TIN activa. Por favor, cree o cargue una primero.");
                return;
            }
            GenerateContours();
        }

        private static List<List<Point3d>> MergeChains(List<List<Point3d>> chains)
        {
            // Joins chains end to end until no pair shares an endpoint, changing and returning the
            // same list. After each join both loops stop and the scan restarts from the first
            // chain, because indices shift once chains[j] is removed.
            if (chains == null || chains.Count < 2) return chains;
            bool merged;
            do
            {
                merged = false;
                for (int i = 0; i < chains.Count && !merged; i++)
                {
                    for (int j = i + 1; j < chains.Count && !merged; j++)
                    {
                        var ci = chains[i];
                        var cj = chains[j];
                        if (ci.Count == 0 || cj.Count == 0) continue;

                        var startI = ci.First();
                        var endI = ci.Last();
                        var startJ = cj.First();
                        var endJ = cj.Last();

                        // The four cases cover every pairing of ends, and the shared point is
                        // added only once. Example: ci=[A,B] and cj=[C,B] meet end to end, so cj
                        // is reversed to [B,C] and ci becomes [A,B,C]. Reversing cj in place does
                        // not matter because cj is removed next. A chain is never paired with
                        // itself, so a closed ring stays as one chain.
                        if (endI.IsEqualTo(startJ, defaultTolerance)) { ci.AddRange(cj.Skip(1)); }
                        else if (endI.IsEqualTo(endJ, defaultTolerance)) { cj.Reverse(); ci.AddRange(cj.Skip(1)); }
                        else if (startI.IsEqualTo(endJ, defaultTolerance)) { ci.InsertRange(0, cj.Take(cj.Count - 1)); }
                        else if (startI.IsEqualTo(startJ, defaultTolerance)) { cj.Reverse(); ci.InsertRange(0, cj.Take(cj.Count - 1)); }
                        else { continue; }

                        chains.RemoveAt(j);
                        merged = true;
                    }
                }
            } while (merged);
            return chains;
        }

        public static void GenerateContours()
        {
            // Runs the whole contour pipeline in one transaction: prompt, layers, level loop, then
            // commit. Nothing reaches the drawing unless Commit runs, since disposing an
            // uncommitted transaction aborts it.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            TinSurface activeTin = CurrentSurfaceManager.ActiveTinSurface;
            if (activeTin == null || !activeTin.Vertices.Any() || !activeTin.Triangles.Any())
            {
                ed.WriteMessage("\nERROR: La superficie activa es inválida o no contiene datos.");
                return;
            }

            // AllowZero and AllowNegative set to false keep interval positive, which the division
            // for startElev and the level loop rely on.
            var intervalResult = ed.GetDouble(new PromptDoubleOptions("\nIngrese el intervalo de curvas de nivel:") { AllowNegative = false, AllowZero = false, DefaultValue = 1.0 });
            if (intervalResult.Status != PromptStatus.OK) return;
            double interval = intervalResult.Value;

            // Carga de parámetros
            double mainInterval = SettingsManager.IntervaloEtiquetaColor;
            double textHeight = SettingsManager.TamanoTextoEtiqueta;
            short labelColor = SettingsManager.ColorTextoEtiqueta;
            // Any level above zero draws splines through densified points; zero or below draws
            // straight polylines.
            int smoothLevel = SettingsManager.NivelSuavizadoCurvas;
            ed.WriteMessage($"\n[Nivel suavizado] {smoothLevel}.");

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                CreateLayerIfNotExists(db, tr, contourLayerName);
                CreateLayerIfNotExists(db, tr, contourLabelLayerName, 3);

                double minElev = activeTin.Extents.MinPoint.Z;
                double maxElev = activeTin.Extents.MaxPoint.Z;
                // The first level is the lowest multiple of interval at or above the surface
                // minimum. Example: minElev=97.3 and interval=2 give ceil(48.65)=49, so
                // startElev=98.
                double startElev = Math.Ceiling(minElev / interval) * interval;
                int generatedCount = 0;

                // Usar la frontera manual del TIN, si existe;
                // si no, se usa la envolvente convexa de los vértices
                List<AcadPoint2d> frontera2D;
                // A manual boundary counts only when it has at least three points; otherwise the
                // hull of the TIN vertices is the cut boundary.
                if (!_manualBoundaries.TryGetValue(activeTin.Name, out frontera2D) || frontera2D == null || frontera2D.Count < 3)
                {
                    frontera2D = ComputeConvexHull2D(activeTin.Vertices.Select(v => v.Coordinates).ToList());
                }

                // Levels come from repeatedly adding interval, so they can drift slightly from
                // exact multiples; the +epsilon lets a level that lands on maxElev still run.
                for (double elev = startElev; elev <= maxElev + epsilon; elev += interval)
                {
                    // A fresh segHash for each level: the key has no Z, so one shared set could
                    // drop segments of different levels that lie at the same plan position.
                    var segHash = new HashSet<Tuple<long, long, long, long>>();
                    var segments = GetSegmentsForElevation(activeTin, elev, segHash);
                    // Tolerancia para considerar que un segmento está sobre la frontera
                    double tolBorde = 0.01;

                    // Filtra solo los segmentos que están dentro (no sobre) la frontera
                    segments = segments.Where(s =>
                    {
                        // Si por alguna razón no hay hull disponible, acepta todo sin filtrar
                        if (frontera2D == null || frontera2D.Count < 3)
                            return true;
                        // Acepta si el punto medio del segmento está dentro de la frontera
                        double mx = (s.P1.X + s.P2.X) * 0.5;
                        double my = (s.P1.Y + s.P2.Y) * 0.5;
                        bool midInside = InsidePolygon2D(new AcadPoint3d(mx, my, 0), frontera2D);
                        if (!midInside) return false;
                        // Segments with both ends and the midpoint on the boundary run along its
                        // edge. Those are dropped so the boundary itself is not drawn as a contour;
                        // a segment across a corner triangle has its midpoint inside and stays.
                        if (IsOnBoundary(s.P1, frontera2D, tolBorde) && IsOnBoundary(s.P2, frontera2D, tolBorde)
                            && IsOnBoundary(new AcadPoint3d(mx, my, 0), frontera2D, tolBorde))
                            return false;
                        return true;
                    }).ToList();

                    if (!segments.Any()) continue;

                    // Maps each segment end to the segments touching it, keyed through
                    // Point3dComparer; a point shared by two neighbouring triangles maps to both
                    // of their segments.
                    var adj = new Dictionary<AcadPoint3d, List<ContourSegment>>(new Point3dComparer());
                    foreach (var seg in segments)
                    {
                        if (!adj.ContainsKey(seg.P1)) adj[seg.P1] = new List<ContourSegment>();
                        if (!adj.ContainsKey(seg.P2)) adj[seg.P2] = new List<ContourSegment>();
                        adj[seg.P1].Add(seg);
                        adj[seg.P2].Add(seg);
                    }

                    var allChains = new List<List<AcadPoint3d>>();
                    // segments.Where is evaluated lazily during this foreach, so segments already
                    // marked visited by an earlier walk are skipped as start points.
                    foreach (var startSeg in segments.Where(s => !s.IsVisited))
                    {
                        var chain = new List<AcadPoint3d>();
                        var seg = startSeg;
                        // The walk moves forward from P1 only; any part of the line behind P1
                        // becomes a separate chain started later, and MergeChains joins the two.
                        var current = seg.P1;
                        var dir = (seg.P2 - seg.P1).GetNormal();

                        while (seg != null)
                        {
                            seg.IsVisited = true;
                            chain.Add(current);
                            // Steps to the far end of the current segment and looks for unvisited
                            // segments there: none ends the chain, and one continues it directly.
                            current = seg.P1.IsEqualTo(current, defaultTolerance) ? seg.P2 : seg.P1;
                            var neighbors = adj.ContainsKey(current) ? adj[current].Where(s => !s.IsVisited).ToList() : new List<ContourSegment>();
                            if (neighbors.Count == 0)
                            {
                                seg = null;
                            }
                            else if (neighbors.Count == 1)
                            {
                                seg = neighbors[0];
                                dir = ((seg.P1.IsEqualTo(current, defaultTolerance) ? seg.P2 : seg.P1) - current).GetNormal();
                            }
                            else
                            {
                                // Where several unvisited segments meet, the one whose direction
                                // makes the smallest angle with the incoming direction wins, so
                                // the walk takes the straightest continuation.
                                seg = neighbors
                                    .Select(s => new { seg = s, angle = dir.GetAngleTo(((s.P1.IsEqualTo(current, defaultTolerance) ? s.P2 : s.P1) - current).GetNormal()) })
                                    .OrderBy(x => Math.Abs(x.angle))
                                    .First().seg;
                                dir = ((seg.P1.IsEqualTo(current, defaultTolerance) ? seg.P2 : seg.P1) - current).GetNormal();
                            }
                        }
                        // Adds the last point reached; a chain that returns to its start therefore
                        // ends with that start point repeated, which the polyline branch reads as
                        // closed.
                        chain.Add(current);
                        allChains.Add(chain);
                    }

                    allChains = MergeChains(allChains);
                    // Chains shorter than half an interval are skipped. Example: interval=2 drops
                    // chains under 1 unit long; all points share Z=elev, so this is plan length.
                    double minLengthOfChain = interval * 0.5;
                    foreach (var vertices in allChains)
                    {
                        double chainLength = 0;
                        for (int k = 0; k < vertices.Count - 1; k++) chainLength += vertices[k].DistanceTo(vertices[k + 1]);
                        if (chainLength < minLengthOfChain) continue;

                        if (smoothLevel > 0)
                        {
                            // Inserta nodos intermedios antes del Spline
                            // para evitar esquinas/"V" cuando los triángulos TIN
                            // son grandes. Con maxSeg = interval * 0.1, el Spline
                            // obtiene suficientes puntos para trazar una curva
                            // continua sin discontinuidades visibles.
                            var densePts = Densificar(vertices, interval * 0.1);
                            if (densePts.Count < 2) continue;

                            using (var spline = new Spline(new Point3dCollection(densePts.ToArray()), 3, 0.0))
                            {
                                spline.SetDatabaseDefaults(db);
                                spline.Layer = contourLayerName;
                                spline.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                                    Math.Abs(Math.IEEERemainder(elev, mainInterval)) < epsilon ? SettingsManager.ColorCurvaNivel : (short)7);
                                btr.AppendEntity(spline);
                                tr.AddNewlyCreatedDBObject(spline, true);
                            }
                        }
                        else
                        {
                            if (vertices.Count < 2) continue;
                            using (var pline = new Autodesk.AutoCAD.DatabaseServices.Polyline())
                            {
                                pline.SetDatabaseDefaults(db);
                                pline.Layer = contourLayerName;
                                pline.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                                    Math.Abs(Math.IEEERemainder(elev, mainInterval)) < epsilon ? SettingsManager.ColorCurvaNivel : (short)7);
                                // The lightweight polyline is planar: its vertices are 2D and the
                                // level is carried by Elevation.
                                pline.Elevation = elev;
                                // A closed chain repeats its first point at the end; Closed is set
                                // here, and the duplicate last vertex is removed after the
                                // vertices are added, so the ring has no zero-length closing edge.
                                pline.Closed = vertices.First().IsEqualTo(vertices.Last(), defaultTolerance);
                                for (int k = 0; k < vertices.Count; k++)
                                {
                                    var pt = new Autodesk.AutoCAD.Geometry.Point2d(vertices[k].X, vertices[k].Y);
                                    pline.AddVertexAt(k, pt, 0.0, 0.0, 0.0);
                                }
                                if (pline.Closed && pline.NumberOfVertices > 1) pline.RemoveVertexAt(pline.NumberOfVertices - 1);
                                btr.AppendEntity(pline);
                                tr.AddNewlyCreatedDBObject(pline, true);
                            }
                        }

                        // Labels are placed on the raw chain vertices, not on the densified
                        // points. The remainder is taken to the nearest multiple, so a level that
                        // drifted just below one (104.99999…) is still an index contour.
                        if (Math.Abs(Math.IEEERemainder(elev, mainInterval)) < epsilon)
                            PlaceContourLabel(db, tr, btr, vertices, elev, interval, textHeight, labelColor);
                        // Counts drawn chains over all levels, not levels.
                        generatedCount++;
                    }
                }
                tr.Commit();
                ed.Regen();
                ed.WriteMessage($"\nProceso completado. {generatedCount} curvas generadas para '{activeTin.Name}'.");
            }
        }

        private static void PlaceContourLabel(Database db, Transaction tr, BlockTableRecord btr, List<Point3d> verts, double elevation, double mainInterval, double height, short color)
        {
            // Places one label at the arc-length midpoint of verts, turned to the direction of the
            // segment there; curves shorter than four text heights get no label.
            if (verts == null || verts.Count < 2) return;
            double totalLength = 0.0;
            for (int i = 0; i < verts.Count - 1; i++) totalLength += verts[i].DistanceTo(verts[i + 1]);
            if (totalLength < height * 4) return;
            double target = totalLength / 2.0;
            double acc = 0.0;
            // If the target is never reached, the label stays at the first vertex with rotation 0.
            Point3d labelLocation = verts[0];
            double labelRotation = 0.0;
            // Adds up segment lengths, skipping zero-length segments, until the running total
            // reaches half the total length. Example: (0,0),(6,0),(6,8) has length 14 and target
            // 7; the first segment ends at 6, so the label goes 1 unit along the second segment,
            // at (6,1), with rotation atan2(1,0)=90 degrees.
            for (int i = 0; i < verts.Count - 1; i++)
            {
                var a = verts[i];
                var b = verts[i + 1];
                if (a.IsEqualTo(b, defaultTolerance)) continue;
                double segLength = a.DistanceTo(b);
                if (acc + segLength >= target)
                {
                    double overshoot = target - acc;
                    var vector = (b - a).GetNormal();
                    labelLocation = a + vector * overshoot;
                    labelRotation = Math.Atan2(vector.Y, vector.X);
                    break;
                }
                acc += segLength;
            }
            using (var mtext = new MText())
            {
                mtext.SetDatabaseDefaults(db);
                // The text is the level with two decimals and a dot separator, so 105 prints as
                // 105.00 whatever the system culture.
                mtext.Contents = elevation.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                mtext.TextHeight = height;
                mtext.Layer = contourLabelLayerName;
                mtext.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color);
                mtext.Location = labelLocation;
                double angleDeg = labelRotation * 180.0 / Math.PI;
                // Angles beyond ±90° are turned by 180° so the text never reads upside down.
                // Example: -120° becomes 60°, and exactly 90° is left as it is.
                if (angleDeg > 90.0 || angleDeg < -90.0) labelRotation += Math.PI;
                mtext.Rotation = labelRotation;
                mtext.Attachment = AttachmentPoint.MiddleCenter;
                mtext.BackgroundFill = true;
                mtext.BackgroundScaleFactor = 1.15;
                btr.AppendEntity(mtext);
                tr.AddNewlyCreatedDBObject(mtext, true);
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("ALNOTRO_ExportarLandXML")]
        public static void ExportSurfaceToLandXML()
        {
            // Writes the active TIN as one LandXML surface: one P per vertex with its Id and X Y
            // Z, and one F per triangle with three vertex Ids, the layout ImportTINFromLandXML
            // reads back.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            var activeTin = CurrentSurfaceManager.ActiveTinSurface;
            if (activeTin == null || activeTin.Vertices == null || !activeTin.Vertices.Any() || activeTin.Triangles == null || !activeTin.Triangles.Any())
            {
                ed.WriteMessage("\nNo hay TIN activa o válida para exportar.");
                System.Windows.Forms.MessageBox.Show("No hay superficie TIN activa o válida para exportar.", "Exportar LandXML", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            // The default file name replaces every character other than word characters, dot and
            // hyphen with an underscore. Example: "TIN 1/a" becomes "TIN_1_a.xml".
            var sfd = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "LandXML files (*.xml)|*.xml|All files (*.*)|*.*",
                Title = "Exportar Superficie a LandXML",
                AddExtension = true,
                DefaultExt = "xml",
                FileName = Regex.Replace(activeTin.Name, @"[^\w\.-]", "_") + ".xml"
            };
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string filePath = sfd.FileName;
                try
                {
                    // The whole document is built in memory and written with a single
                    // WriteAllText, so an exception while building it leaves any existing file
                    // untouched. Numbers use the invariant culture, so the decimal separator is
                    // always a dot.
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    sb.AppendLine($"<LandXML version=\"1.2\" date=\"{DateTime.Now.ToString("yyyy-MM-dd")}\" time=\"{DateTime.Now.ToString("HH:mm:ss")}\" xmlns=\"http://www.landxml.org/schema/LandXML-1.2\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.landxml.org/schema/LandXML-1.2 http://www.landxml.org/schema/LandXML-1.2/LandXML-1.2.xsd\">");
                    sb.AppendLine("  <Units><Metric areaUnit=\"squareMeter\" linearUnit=\"meter\" volumeUnit=\"cubicMeter\" temperatureUnit=\"celsius\" pressureUnit=\"HPA\"/></Units>");
                    // SecurityElement.Escape turns characters such as < and & in the TIN name into
                    // XML entities inside the attribute values.
                    sb.AppendLine($"  <Project name=\"Exportado_{SecurityElement.Escape(activeTin.Name)}\" />");
                    sb.AppendLine("  <Application name=\"ALNOTRO_CivilToolsPlugin\" version=\"1.0\" />");
                    sb.AppendLine("  <Surfaces>");
                    string surfaceName = SecurityElement.Escape(activeTin.Name);
                    sb.AppendLine($"    <Surface name=\"{surfaceName}\" desc=\"Exportado desde plugin ALNOTRO\">");
                    var ext = activeTin.Extents;
                    string elevMin = "unknown";
                    string elevMax = "unknown";
                    // Extents with NaN or infinite coordinates are written as "unknown" rather
                    // than as numbers.
                    if (IsValidPoint3dCoordinate(ext.MinPoint) && IsValidPoint3dCoordinate(ext.MaxPoint))
                    {
                        elevMin = ext.MinPoint.Z.ToString(CultureInfo.InvariantCulture);
                        elevMax = ext.MaxPoint.Z.ToString(CultureInfo.InvariantCulture);
                    }
                    sb.AppendLine($"      <Definition surfType=\"TIN\" elevMin=\"{elevMin}\" elevMax=\"{elevMax}\">");
                    sb.AppendLine("        <Pnts>");
                    foreach (var v in activeTin.Vertices.Where(v => v != null))
                    {
                        sb.AppendLine($"          <P id=\"{v.Id}\">{v.Coordinates.X.ToString(CultureInfo.InvariantCulture)} {v.Coordinates.Y.ToString(CultureInfo.InvariantCulture)} {v.Coordinates.Z.ToString(CultureInfo.InvariantCulture)}</P>");
                    }
                    sb.AppendLine("        </Pnts>");
                    sb.AppendLine("        <Faces>");
                    foreach (var tri in activeTin.Triangles.Where(tri => tri != null))
                    {
                        // Faces refer to vertices by V1_Id, V2_Id and V3_Id, which have to match
                        // the id attributes written for P above for the file to read back.
                        sb.AppendLine($"          <F>{tri.V1_Id} {tri.V2_Id} {tri.V3_Id}</F>");
                    }
                    sb.AppendLine("        </Faces>");
                    sb.AppendLine("      </Definition>");
                    sb.AppendLine("    </Surface>");
                    sb.AppendLine("  </Surfaces>");
                    sb.AppendLine("</LandXML>");
                    File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                    ed.WriteMessage($"\nSuperficie '{activeTin.Name}' exportada a '{filePath}'");
                    System.Windows.Forms.MessageBox.Show($"Superficie '{activeTin.Name}' exportada a:\n{filePath}", "Exportación Completa", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                catch (System.Exception thisEx)
                {
                    // A failure is reported both on the command line, with the stack trace, and in
                    // a message box; nothing is rethrown.
                    ed.WriteMessage($"\nError exportando LandXML: {thisEx.Message}\n{thisEx.StackTrace}");
                    System.Windows.Forms.MessageBox.Show($"Error exportando LandXML: {thisEx.Message}", "Error Exportación", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }


        [Autodesk.AutoCAD.Runtime.CommandMethod("ALNOTRO_EtiquetarCurvasExistentes")]
        public static void EtiquetarCurvasDeNivelExistentes()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            try
            {
                var selOpts = new PromptSelectionOptions { MessageForAdding = "\nSeleccione curvas de nivel (polilíneas): " };
                // Selection is limited by DXF type name to LWPOLYLINE, POLYLINE and POLYLINE3D.
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,POLYLINE3D") });
                var selResult = ed.GetSelection(selOpts, filter);
                if (selResult.Status != PromptStatus.OK) return;
                // Carga de parámetros
                double textHeight = SettingsManager.TamanoTextoEtiqueta;
                short labelColor = SettingsManager.ColorTextoEtiqueta;
                double mainInterval = SettingsManager.IntervaloEtiquetaColor;
                short curveColor = SettingsManager.ColorCurvaNivel;
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        CreateLayerIfNotExists(db, tr, contourLabelLayerName, 3);
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        int count = 0;
                        foreach (SelectedObject so in selResult.Value)
                        {
                            // Opened for write because index contours have their colour changed.
                            Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForWrite) as Entity;
                            if (ent == null) continue;
                            double elevation = 0.0;
                            bool yaProcesado = false;
                            // Lightweight polylines take their level from Elevation; an entity
                            // that is neither this class nor Polyline3d matches neither branch and
                            // is passed over.
                            if (ent is Autodesk.AutoCAD.DatabaseServices.Polyline pline)
                            {
                                elevation = pline.Elevation;
                                yaProcesado = true;
                                var verts = new List<Point3d>();
                                for (int i = 0; i < pline.NumberOfVertices; i++)
                                    verts.Add(pline.GetPoint3dAt(i));
                                // Colorea la curva y coloca la etiqueta
                                if (yaProcesado && Math.Abs(Math.IEEERemainder(elevation, mainInterval)) < epsilon)
                                {
                                    // Only curves whose level is within epsilon of a multiple of
                                    // mainInterval are recoloured and labelled; count rises for
                                    // each such curve, even when PlaceContourLabel finds it too
                                    // short for text.
                                    ent.ColorIndex = curveColor;
                                    PlaceContourLabel(db, tr, btr, verts, elevation, mainInterval, textHeight, labelColor);
                                    count++;
                                }
                            }
                            else if (ent is Polyline3d pline3d)
                            {
                                var verts = new List<Point3d>();
                                // Enumerating a Polyline3d yields vertex ObjectIds, each opened to
                                // read its position; the level is taken from the first vertex's Z
                                // only, and an empty polyline gets no label.
                                foreach (ObjectId vertexId in pline3d)
                                {
                                    var vertex = tr.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                                    verts.Add(vertex.Position);
                                }
                                if (verts.Count > 0)
                                {
                                    elevation = verts[0].Z;
                                    yaProcesado = true;
                                }
                                // Colorea la curva y coloca la etiqueta
                                if (yaProcesado && Math.Abs(Math.IEEERemainder(elevation, mainInterval)) < epsilon)
                                {
                                    ent.ColorIndex = curveColor;
                                    PlaceContourLabel(db, tr, btr, verts, elevation, mainInterval, textHeight, labelColor);
                                    count++;
                                }
                            }
                        }
                        // All recolouring and labels commit together; an exception before this
                        // point aborts the transaction and is reported in the catch below.
                        tr.Commit();
                        MessageBox.Show($"{count} etiquetas colocadas.", "Etiquetar Curvas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (System.Exception thisEx)
            {
                ed.WriteMessage("\nError etiquetando curvas: " + thisEx.Message + "\n" + thisEx.StackTrace);
            }
        }

        public static void RefineActiveSurface(double borderSpacing)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var tin = CurrentSurfaceManager.ActiveTinSurface;
            if (tin == null) { ed.WriteMessage("\n[Refinar] No hay superficie activa."); return; }
            // Busca frontera manual del TIN activo en BoundaryManager
            var boundary = BoundaryManager.Boundaries.FirstOrDefault(b => b.TinName == tin.Name && b.Points != null && b.Points.Count >= 3);
            if (boundary == null) { ed.WriteMessage("\n[Refinar] No hay frontera manual definida."); return; }
            var pts = boundary.Points;
            // Asegura cierre
            if (!pts.First().IsEqualTo(pts.Last(), defaultTolerance)) pts.Add(pts.First());
            // Densificado
            var refined = Densify2d(pts, borderSpacing);
            // Actualiza la frontera
            pts.Clear();
            // Densify2d returns a new list here, so clearing pts first does not empty refined; the
            // boundary keeps the same list object, now holding the densified points.
            pts.AddRange(refined);
            ed.WriteMessage($"\n[Refinar] Frontera densificada: {refined.Count} puntos.");
        }

        /// <summary>
        /// Triangula (Delaunay, NetTopologySuite) los puntos seleccionados, POINT o puntos COGO,
        /// crea la TIN activa y la dibuja. Los vértices llevan Id 1..N en el orden de la lista.
        /// </summary>
        public static void CreateTINFromPoints()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            var selOpts = new PromptSelectionOptions { MessageForAdding = "\nSeleccione los puntos (POINT o puntos COGO): " };
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,AECC_COGO_POINT") });
            var selResult = ed.GetSelection(selOpts, filter);
            if (selResult.Status != PromptStatus.OK) return;

            // Un punto repetido en planta se toma una sola vez: el primero de la selección.
            var vertices = new Dictionary<Tuple<double, double>, TinVertex>();
            var tin = new TinSurface(NombreTINUnico(tinLayerName));
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject so in selResult.Value)
                    foreach (var p in ExtraerPuntos(tr.GetObject(so.ObjectId, OpenMode.ForRead)))
                    {
                        // The key is the exact X,Y pair, so two points a tiny distance apart are
                        // both kept. Ids run 1..N in the order the points are first seen.
                        var clave = Tuple.Create(p.X, p.Y);
                        if (vertices.ContainsKey(clave)) continue;
                        vertices[clave] = new TinVertex(tin.Vertices.Count + 1, p);
                        tin.Vertices.Add(vertices[clave]);
                    }
                // The transaction only reads; Commit simply ends it.
                tr.Commit();
            }
            if (tin.Vertices.Count < 3)
            {
                ed.WriteMessage("\nSe necesitan al menos 3 puntos distintos para crear una TIN.");
                MessageBox.Show("Se necesitan al menos 3 puntos distintos para crear una TIN.", "Crear TIN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var builder = new NetTopologySuite.Triangulate.DelaunayTriangulationBuilder();
            // Only X and Y go to the Delaunay builder; Z stays on each TinVertex.
            builder.SetSites(tin.Vertices.Select(v => new Coordinate(v.Coordinates.X, v.Coordinates.Y)).ToList());
            foreach (var tri in builder.GetTriangles(new GeometryFactory()).Geometries)
            {
                var c = tri.Coordinates;
                // Each triangle comes back as a closed ring whose first three coordinates are its
                // corners, mapped back to TinVertex objects by exact X,Y lookup; a corner without
                // a matching key throws KeyNotFoundException.
                tin.AddTriangle(vertices[Tuple.Create(c[0].X, c[0].Y)], vertices[Tuple.Create(c[1].X, c[1].Y)], vertices[Tuple.Create(c[2].X, c[2].Y)]);
            }
            // Collinear input gives no triangles; returning here leaves the TIN neither registered
            // nor drawn.
            if (tin.Triangles.Count == 0)
            {
                ed.WriteMessage("\nLos puntos están alineados: no forman triángulos.");
                MessageBox.Show("Los puntos están alineados: no forman triángulos.", "Crear TIN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            CurrentSurfaceManager.AddSurface(tin);
            DibujarTIN(doc, tin);
            // Refinement runs after AddSurface and acts on whatever
            // CurrentSurfaceManager.ActiveTinSurface holds at that moment.
            if (SettingsManager.EnableRefineSurface)
                RefineActiveSurface(SettingsManager.RefineBorderSpacing);
        }

        /// <summary>
        /// Nombre libre para una TIN: el dado, o el dado con "_2", "_3"... si ya está en uso.
        /// </summary>
        private static string NombreTINUnico(string nombre)
        {
            string candidato = nombre;
            // The loop condition re-reads the captured candidato on each pass, and names compare
            // exactly. Example: if TIN_SURFACE and TIN_SURFACE_2 exist, the result is
            // TIN_SURFACE_3.
            for (int k = 2; CurrentSurfaceManager.AllSurfaces.Any(s => s.Name == candidato); k++)
                candidato = nombre + "_" + k;
            return candidato;
        }

        /// <summary>
        /// Dibuja los triángulos en la capa con el nombre de la TIN y su contorno en "TIN_Boundary",
        /// las capas que borra "Eliminar TIN".
        /// </summary>
        private static void DibujarTIN(Document doc, TinSurface tin)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The triangle layer is named after the TIN and uses colour 8; the outline layer
                // uses colour 1.
                CreateLayerIfNotExists(db, tr, tin.Name, 8);
                CreateLayerIfNotExists(db, tr, "TIN_Boundary", 1);
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Each triangle becomes a closed three-vertex 3D polyline carrying the real Z of
                // its corners.
                var entidades = tin.Triangles.Select(t => new Polyline3d(Poly3dType.SimplePoly,
                    new Point3dCollection(new[] { t.V1.Coordinates, t.V2.Coordinates, t.V3.Coordinates }), true) { Layer = tin.Name }).ToList();
                // El contorno sigue la envolvente convexa; cada vértice toma la Z de su vértice TIN.
                var contorno = ComputeConvexHull2D(tin.Vertices.Select(v => v.Coordinates).ToList())
                    .Select(p => tin.Vertices.First(v => v.Coordinates.X == p.X && v.Coordinates.Y == p.Y).Coordinates).ToArray();
                entidades.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(contorno), true) { Layer = "TIN_Boundary" });
                foreach (var ent in entidades)
                {
                    btr.AppendEntity(ent);
                    tr.AddNewlyCreatedDBObject(ent, true);
                }
                // The outline is appended last, so Last() is its entity; its ObjectId is set once
                // AppendEntity has run.
                tin.BoundaryId = entidades.Last().ObjectId;
                tr.Commit();
            }
            doc.Editor.WriteMessage($"\nTIN '{tin.Name}' activa: {tin.Vertices.Count} vértices, {tin.Triangles.Count} triángulos.");
        }

        /// <summary>
        /// Lee una superficie LandXML tal como la escribe ALNOTRO_ExportarLandXML (P = "X Y Z",
        /// F = tres Id de P), la añade como TIN activa y la dibuja. Los Id se renumeran 1..N.
        /// </summary>
        public static void ImportTINFromLandXML()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ofd = new OpenFileDialog { Filter = "LandXML files (*.xml)|*.xml|All files (*.*)|*.*", Title = "Importar Superficie LandXML" };
            if (ofd.ShowDialog() != DialogResult.OK) return;
            try
            {
                var xml = System.Xml.Linq.XDocument.Load(ofd.FileName);
                // Element names are matched by LocalName, so the namespace the file declares does
                // not matter; only the first Surface in the file is read.
                var surface = xml.Descendants().First(e => e.Name.LocalName == "Surface");
                // A missing name attribute falls back to tinLayerName, and the result is made
                // unique either way.
                var tin = new TinSurface(NombreTINUnico((string)surface.Attribute("name") ?? tinLayerName));
                var porId = new Dictionary<string, TinVertex>();
                foreach (var p in surface.Descendants().Where(e => e.Name.LocalName == "P"))
                {
                    // A null separator array splits on any whitespace; the first three numbers are
                    // X, Y and Z, parsed with a dot decimal. Fewer than three numbers, or a
                    // non-number, throws, and the catch below reports it.
                    var xyz = p.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                    // porId maps the file's id string to the new vertex, whose own Id is
                    // renumbered from 1 in file order.
                    porId[(string)p.Attribute("id")] = new TinVertex(tin.Vertices.Count + 1, new AcadPoint3d(xyz[0], xyz[1], xyz[2]));
                    tin.Vertices.Add(porId[(string)p.Attribute("id")]);
                }
                foreach (var f in surface.Descendants().Where(e => e.Name.LocalName == "F"))
                {
                    var ids = f.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Faces must name ids already read from P; an unknown id throws
                    // KeyNotFoundException before AddSurface, so a bad file is neither registered
                    // nor drawn.
                    tin.AddTriangle(porId[ids[0]], porId[ids[1]], porId[ids[2]]);
                }
                CurrentSurfaceManager.AddSurface(tin);
                DibujarTIN(doc, tin);
            }
            catch (System.Exception thisEx)
            {
                doc.Editor.WriteMessage($"\nError importando LandXML: {thisEx.Message}");
                MessageBox.Show($"Error importando LandXML: {thisEx.Message}", "Importar LandXML", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// Permite eliminar la frontera manual asociada a un nombre de TIN
        public static void RemoveManualBoundary(string tinName)
        {
            // Removing a name that has no entry does nothing; a null name throws
            // ArgumentNullException from the dictionary.
            _manualBoundaries.Remove(tinName);
        }
    }
}
