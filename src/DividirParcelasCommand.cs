using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

namespace ALNOTRO
{
    public class DividirParcelasCommand
    {
        [CommandMethod("DividirParcelas")]
        public void EjecutarDividirParcelas()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            PromptEntityOptions opts = new PromptEntityOptions("\nSeleccione una polilínea cerrada para dividir:");
            opts.SetRejectMessage("\nDebe seleccionar una polilínea cerrada.");
            opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), false);
            PromptEntityResult per = ed.GetEntity(opts);
            if (per.Status != PromptStatus.OK)
                return;

            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.TransactionManager.StartTransaction())
            {
                var pline = tr.GetObject(per.ObjectId, OpenMode.ForRead)
                                    as Autodesk.AutoCAD.DatabaseServices.Polyline;
                if (pline == null || !pline.Closed)
                {
                    ed.WriteMessage("\nLa entidad seleccionada no es una polilínea cerrada.");
                    return;
                }

                // Abs keeps the area handed to the dialog non-negative.
                double areaTotal = Math.Abs(pline.Area);

                using (var dlg = new DividirParcelasForm(pline.ObjectId, ed, doc, areaTotal))
                {
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK)
                        return;
                    // Preview geometry from the dialog is removed before drawing the final result.
                    // Regen refreshes the screen.
                    dlg.ClearPreviewEntities();
                    doc.Editor.Regen(); // fuerza redibujo

                    int parcels = dlg.TotalParcels;
                    bool separate = dlg.Separate;
                    var factors = dlg.Factors;
                    double universalFactor = dlg.UniversalFactor;
                    double dividerRotation = dlg.DividerRotation;
                    bool equalParts = dlg.EqualParts;
                    var overrides = dlg.OverrideAreas;


                    // A fixed area counts only if the dialog applied it and it is positive.
                    bool hasFixedArea = dlg.AreaApplied && dlg.AreaObjetivo > 0;
                    double areaObjetivo = dlg.AreaObjetivo;
                    // Prepara transformación para que información sea relativa al ángulo de corte
                    Matrix3d rotForward = Matrix3d.Rotation(-dividerRotation * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin);
                    Matrix3d rotBack = rotForward.Inverse();
                    // Rotar la polilínea inversamente (alineada al corte)
                    using Polyline plineRot = (Polyline)pline.GetTransformedCopy(rotForward);

                    // Obtener el espacio de modelo como BlockTableRecord
                    BlockTableRecord currentSpace = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                    Extents3d ext = plineRot.GeometricExtents;
                    double minX = ext.MinPoint.X;
                    double maxX = ext.MaxPoint.X;
                    double width = maxX - minX;

                    List<double> divisorX;
                    // 1) Posiciones de corte (divisores)
                    if (equalParts)
                    {
            
                        // Divisores equal-area global
                        divisorX = EqualAreaDivisionPositions(plineRot, parcels, Math.Abs(plineRot.Area));
                    }
                    else if (hasFixedArea)
                    {
                        // With two parcels, the single cut leaves the target area on the left, and
                        // the rest forms the second parcel.
                        if (parcels == 2)
                        {
                            double x = FindXForTargetArea(plineRot, minX, maxX, areaObjetivo);
                            divisorX = new List<double> { x };
                        }
                        else
                        {
                            // Divisores empiezan con el área fija, luego va acumulando el sobrante
                            divisorX = DivideByFixedArea(plineRot, minX, maxX, areaObjetivo, out parcels);
                        }

                    }
                    
                    else if (separate)
                    {
                        // Factors are fractions of the rotated width, not of the area. For
                        // example, 0.25 over a width of 40 cuts at minX + 10.
                        divisorX = factors.Select(f => minX + f * width).ToList();
                    }
                    else if (parcels > 2)
                    {
                        // Equal widths, not equal areas.
                        divisorX = Enumerable.Range(1, parcels - 1).Select(i => minX + i * width / parcels).ToList();
                    }
                    else
                    {
                        divisorX = new List<double> { minX + universalFactor * width };
                    }

                    // Si hay overrides, ajusta el/los divisores para cumplir área manual
                    foreach (var kvp in overrides.OrderBy(o => o.Key))
                    {
                        int idx = kvp.Key;
                        double areaTarget = kvp.Value;
                        // Parcel i is closed by divider i. The last parcel has no divider of its
                        // own, so its override moves the last divider instead.
                        int divIdx = (idx < parcels - 1) ? idx : parcels - 2;
                        if (divIdx < 0 || divIdx >= divisorX.Count) continue;
                        double leftBoundary = (divIdx == 0) ? minX : divisorX[divIdx - 1];
                        // Ajusta el divisor para cumplir el área fija (manteniendo los izquierdos anteriores)
                        double newDivisor = FindXForTargetArea(plineRot, leftBoundary, maxX, areaTarget);
                        divisorX[divIdx] = newDivisor;
                    }

                    // Overrides can push a cut out of order or onto another cut. Sorting keeps the
                    // strips ascending, and Distinct drops repeated cuts so no empty strip is
                    // produced.
                    divisorX = divisorX.OrderBy(x => x).Distinct().ToList();
                    // 3) Construye el array de bordes (incluye extremos)
                    var boundaries = new List<double> { minX };
                    boundaries.AddRange(divisorX);
                    boundaries.Add(maxX);
                    // 5) Para cada franja, calcula el área y el baricentro (se hace para guardar resultados)
                    for (int i = 1; i < boundaries.Count; i++)
                    {
                        double x_left = boundaries[i - 1];
                        double x_right = boundaries[i];
                        // Calcula la información de la franja
                        StripInfo info = ComputeStripInfo(plineRot, x_left, x_right);

                        // The last strip ends at maxX, which is the outer edge, so no line is
                        // drawn there.
                        if (i < boundaries.Count - 1)
                        {
                            var pts = IntersectPolylineAtX(plineRot, x_right);
                            // Fewer than two crossings cannot form a dividing segment.
                            if (pts.Count >= 2)
                            {
                                // Transforma los puntos de intersección de vuelta a coordenadas originales
                                Point3d p1 = pts.First().TransformBy(rotBack);
                                Point3d p2 = pts.Last().TransformBy(rotBack);
                                // Dibuja la línea divisoria verde en la polilínea original
                                var line = new Autodesk.AutoCAD.DatabaseServices.Line(p1, p2);
                                // ACI 3 is green.
                                line.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);
                                currentSpace.AppendEntity(line);
                                tr.AddNewlyCreatedDBObject(line, true);
                            }
                        }

                        // Prioridad al área manual si existe
                        double areaToShow = overrides.ContainsKey(i - 1) ? overrides[i - 1] : info.Area;
                        // Calcula el centroide relativo a la rotación
                        Point3d centroidRot = new Point3d(info.Centroid.X, info.Centroid.Y, 0);
                        Point3d centroidOriginal = centroidRot.TransformBy(rotBack);

                        MText mtext = new MText();
                        mtext.Location = centroidOriginal;
                        mtext.TextHeight = 2.5;
                        mtext.Attachment = AttachmentPoint.MiddleCenter;
                        mtext.Contents = $"{areaToShow:F2} m²";
                        // ACI 1 is red.
                        mtext.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);

                        currentSpace.AppendEntity(mtext);
                        tr.AddNewlyCreatedDBObject(mtext, true);
                    }

                    tr.Commit();
                    // This reports the parcel count from the dialog, or the count from
                    // DivideByFixedArea. It is not the number of strips drawn.
                    ed.WriteMessage($"\nSe han creado {parcels} parcelas.");
                }
            }
        }
        /// <summary>
        /// Returns every point where the boundary crosses the vertical line at x, sorted by Y so
        /// First and Last are the lowest and highest crossings. Only straight segments between
        /// vertices are used.
        /// </summary>
        public static List<Point3d> IntersectPolylineAtX(Polyline pline, double x)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i < pline.NumberOfVertices; i++)
            {
                Point3d p0 = pline.GetPoint3dAt(i);
                // The modulo wraps the last vertex to the first, so the closing segment is tested
                // too.
                Point3d p1 = pline.GetPoint3dAt((i + 1) % pline.NumberOfVertices);
                if ((p0.X <= x && x <= p1.X) || (p1.X <= x && x <= p0.X))
                {
                    // A vertical segment lying on x has no single crossing point, and dividing by
                    // its zero width would fail, so it is skipped.
                    if (Math.Abs(p1.X - p0.X) < 1e-9)
                        continue;
                    double t = (x - p0.X) / (p1.X - p0.X);
                    double y = p0.Y + t * (p1.Y - p0.Y);
                    pts.Add(new Point3d(x, y, p0.Z));
                }
            }
            return pts.OrderBy(p => p.Y).ToList();
        }

        // Calcula el área de la franja y su centroide (de un polígono cerrado)
        public static StripInfo ComputeStripInfo(Polyline pline, double x0, double x1)
        {
            // The strip polygon is the polyline's ring clipped to x0 <= x <= x1 (Sutherland-Hodgman
            // against each cut line), so its points stay in boundary order even where the strip
            // is not convex.
            var verts = new List<Point2d>();
            for (int i = 0; i < pline.NumberOfVertices; i++)
                verts.Add(pline.GetPoint2dAt(i));
            foreach (double lado in new[] { 1.0, -1.0 })
            {
                double xline = lado > 0 ? x0 : x1;
                var recortado = new List<Point2d>();
                for (int i = 0; i < verts.Count; i++)
                {
                    Point2d a = verts[i], b = verts[(i + 1) % verts.Count];
                    bool aDentro = lado * (a.X - xline) >= 0, bDentro = lado * (b.X - xline) >= 0;
                    if (aDentro) recortado.Add(a);
                    if (aDentro != bDentro)
                        recortado.Add(new Point2d(xline, a.Y + (xline - a.X) / (b.X - a.X) * (b.Y - a.Y)));
                }
                verts = recortado;
            }

            StripInfo info = new StripInfo { Area = 0, Centroid = Point2d.Origin };
            // Fewer than three points enclose no area, so the strip reports area 0 at the origin.
            if (verts.Count < 3) return info;
            double A = 0, Cx = 0, Cy = 0;
            for (int i = 0; i < verts.Count; i++)
            {
                var p1 = verts[i];
                var p2 = verts[(i + 1) % verts.Count];
                // Shoelace sums. Area is |A|/2 and the centroid is (Cx, Cy)/(3A). For the unit
                // square, A = 2, which gives area 1 and centroid (0.5, 0.5).
                double cross = p1.X * p2.Y - p2.X * p1.Y;
                A += cross;
                Cx += (p1.X + p2.X) * cross;
                Cy += (p1.Y + p2.Y) * cross;
            }
            double areaAbs = Math.Abs(A) / 2.0;
            // Asigna el área a la estructura
            info.Area = areaAbs;
            // With a near-zero area, dividing by 3A would blow up, so the plain mean of the points
            // is used instead.
            if (Math.Abs(A) > 1e-9)
                info.Centroid = new Point2d(Cx / (3 * A), Cy / (3 * A));
            else if (verts.Any())
                info.Centroid = new Point2d(verts.Average(p => p.X), verts.Average(p => p.Y));
            return info;
        }


        /// <summary>
        /// Bisection on the right edge of the strip that starts at x0. This relies on the strip
        /// area growing as mid moves right. It accepts a relative error below 0.5%, so a target of
        /// 500 returns for any area from 497.5 to 502.5. Otherwise it stops after maxIter halvings
        /// of the interval. tol is not read.
        /// </summary>
        public static double FindXForTargetArea(Polyline pline, double x0, double xMax, double target, double tol = 1e-6, int maxIter = 40)
        {
            double left = x0, right = xMax;
            for (int iter = 0; iter < maxIter; ++iter)
            {
                double mid = (left + right) / 2.0;
                double area = ComputeStripInfo(pline, x0, mid).Area;
                // A target at or near zero skips the relative test, because it would divide by
                // zero.
                if (target > 1e-9 && Math.Abs(area - target) / target < 0.005)
                    return mid;
                if (area < target)
                    left = mid;
                else
                    right = mid;
            }
            return (left + right) / 2.0;
        }

        public static List<double> EqualAreaDivisionPositions(Polyline pline, int parts, double totalArea)
        {
            List<double> divisions = new List<double>();
            double maxX = pline.GeometricExtents.MaxPoint.X;

            // Each cut is measured from the left edge using cumulative areas. For 1200 m² in 3
            // parts, the cuts close 400 and then 800 m².
            double targetArea = parts > 0 ? totalArea / parts : 0;
            double accumulatedArea = 0;
            for (int i = 1; i < parts; i++)
            {
                accumulatedArea += targetArea;
                double x = FindXForTargetArea(pline, pline.GeometricExtents.MinPoint.X, maxX, accumulatedArea);
                divisions.Add(x);
            }
            return divisions;
        }
        /// <summary>
        /// Divide en parcelas de área fija hasta agotar la polilínea o alcanzar la última posible.
        /// Devuelve la lista de posiciones X de los divisores y actualiza parcels.
        /// </summary>
        public static List<double> DivideByFixedArea(Polyline pline, double minX, double maxX, double objetivo, out int realParts)
        {
            var divisors = new List<double>();
            double x0 = minX;
            int countDiv = 0;

            while (true)
            {
                // Calcula área del resto actual
                double restArea = ComputeStripInfo(pline, x0, maxX).Area;
                // Si ya no queda suficiente área, termina. A rest within the bisection's 0.5% of the
                // target is the last parcel itself, not room for one more cut and a sliver.
                if (objetivo < 1e-9 || restArea < objetivo * 1.005) break;

                // Busca el siguiente divisor para área fija
                double nextX = FindXForTargetArea(pline, x0, maxX, objetivo);

                divisors.Add(nextX);
                x0 = nextX;
                countDiv++;
            }
            // The parcel count is the number of divisors plus one, whether or not the remainder is
            // small.
            realParts = countDiv + 1; // Ojo: el resto de la última división queda para otra parcela extra
            return divisors;
        }

    }
}
