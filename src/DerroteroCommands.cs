/*
 * Geometry helpers for the derrotero: bearings and lengths of each side of a closed vertex ring, a
 * degrees-minutes-seconds formatter, and placement of vertex labels outside a polyline.
 * PosicionTexto uses GetExteriorDirection and IsPointInsidePolygon to push a label box outward
 * from its vertex. The box must clear the vertex symbol, the polygon interior and boxes already
 * placed, which are kept in a list the caller shares across vertices. GenerarDerroteroAzimut runs
 * GenerarDerrotero with azimut mode forced on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace ALNOTRO
{
    public partial class DerroteroCommands
    {
        // ======================================== CONSTANTES DE GEOMETRIA (FACTORES RELATIVOS) ========================================
        // TODOS los valores geometricos del derrotero se calculan RELATIVOS A LA ESCALA EN VISTA.
        // Esto permite modificar la escala en DerroteroSettings.ini sin tener que editar codigo C#.

        // === FACTORES RELATIVOS (unidades base sin "CM" deben multiplicarse por EscalaDerrotero) ===

        private const double RADIO_SIMBOLO_VERTICE_FACTOR  = 1.0;   // wipeout interno del derrotero

        // Otros offsets y alturas relativos a la escala
        private const double ALTURA_TEXTO_VERTICE_FACTOR   = 2.0;
        private const double OFFSET_X_TEXTO_VERTICE_FACTOR = 1.4;
        private const double OFFSET_Y_TEXTO_VERTICE_FACTOR = 1.4;
        private const double TOLERANCIA_BUSQUEDA_LINEA_CM  = 0.2;   // Tolerancia legacy

        // Fallback: si no se encuentra la linea del marco, usa DISTANCIA_VERTICAL_MARCO_FALLBACK_CM * escala
        private const double DISTANCIA_VERTICAL_MARCO_FALLBACK_CM = 1.0;

        // ======================================== CONSTANTES REALES EN CM (NO RELATIVAS) ========================================
        // Medidas base del cajetin.

        private const double ANCHO_BASE_CAJETIN_CM = 21.477;
        /// <summary>
        /// These and the proportion pair below are absolute centimetre sizes, not multiplied by the
        /// scale.
        /// </summary>
        private const double ALTO_BASE_CAJETIN_CM  = 4.528;
        private const double anchoCajetinOriginalProporcionesCm = 21.554;
        private const double altoCajetinOriginalProporcionesCm  = 4.6;    // altura fija del bloque

        private const double SEPARACION_TABLAS_H_CM   = 0.0;  // espaciado 0cm = BORDES ADYACENTES

        private static string DecimalToDMS(double decimalDegrees)
        {
            // Only one 360 is added, so -30 becomes 330.
            if (decimalDegrees < 0)
                decimalDegrees += 360.0;

            int degrees = (int)Math.Floor(decimalDegrees);
            double minutesDecimal = (decimalDegrees - degrees) * 60.0;
            int minutes = (int)Math.Floor(minutesDecimal);
            // Example: 45.5 gives 45 degrees, 30 minutes and 0 seconds, printed as 45°30'00".
            // Rounding can reach 60: for 10.99999, 59.96 seconds rounds to 60 and carries through
            // minutes to 11°00'00". A carry up to 360 is then wrapped back to 0.
            int seconds = (int)Math.Round((minutesDecimal - minutes) * 60);

            // Manejo de acarreo por redondeo
            if (seconds == 60)
            {
                seconds = 0;
                minutes++;
            }
            if (minutes == 60)
            {
                minutes = 0;
                degrees++;
            }

            // Mantener degrees en rango 0..359
            degrees = degrees % 360;

            return $"{degrees}°{minutes:D2}'{seconds:D2}\"";
        }

        private static List<double> CalcularAzimuts(List<Point3d> vertices, int idx0 = 0)
        {
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            if (vertices.Count < 2) throw new ArgumentException("Se requieren >1 vértice.", nameof(vertices));

            int n = vertices.Count;
            var azimuts = new List<double>(n);

            // Side k runs from vertex idx0+k to the next one, and % n closes the last side back to
            // the start, so n vertices give n azimuths.
            for (int k = 0; k < n; k++)
            {
                var pi = vertices[(idx0 + k) % n];
                var pj = vertices[(idx0 + k + 1) % n];

                double dx = pj.X - pi.X;
                double dy = pj.Y - pi.Y;
                // Passing (dx, dy) measures the angle clockwise from +Y. A step of (1,0) gives 90,
                // (0,-1) gives 180, and (-1,0) gives -90, which is shifted to 270, so results fall
                // in [0, 360).
                double rad = Math.Atan2(dx, dy);
                if (rad < 0) rad += 2 * Math.PI;

                azimuts.Add(rad * 180.0 / Math.PI);
            }

            return azimuts;
        }

        private static List<double> CalcularDistancias(List<Point3d> vertices, int idx0 = 0)
        {
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            if (vertices.Count < 2) throw new ArgumentException("Se requieren >1 vértice.", nameof(vertices));

            int n = vertices.Count;
            var distancias = new List<double>(n);

            // Uses the same pairing and idx0 rotation as CalcularAzimuts, so entry k of both lists
            // describes the same side.
            for (int k = 0; k < n; k++)
            {
                var pi = vertices[(idx0 + k) % n];
                var pj = vertices[(idx0 + k + 1) % n];
                double dist = Math.Sqrt(Math.Pow(pj.X - pi.X, 2) + Math.Pow(pj.Y - pi.Y, 2));
                distancias.Add(dist);
            }

            return distancias;
        }

        private static Vector3d GetExteriorDirection(Polyline poly,
                                                     int i,
                                                     bool sentidoHorario)
        {
            int n = poly.NumberOfVertices;
            Point3d v = poly.GetPoint3dAt(i);
            Point3d vPrev = poly.GetPoint3dAt((i - 1 + n) % n);
            Point3d vNext = poly.GetPoint3dAt((i + 1) % n);

            Vector3d e1 = (vPrev - v).GetNormal();
            Vector3d e2 = (vNext - v).GetNormal();

            // The incoming side is rotated by -90 or +90 degrees according to the winding flag;
            // the result serves only to choose which way the bisector of e1 and e2 points.
            Vector3d perpFuera = (sentidoHorario
                                   ? e1.RotateBy(-Math.PI / 2, Vector3d.ZAxis)
                                   : e1.RotateBy(Math.PI / 2, Vector3d.ZAxis)).GetNormal();

            Vector3d bisectriz = e1 + e2;
            // Collinear neighbours cancel out, so the side normal replaces the empty bisector.
            if (bisectriz.Length < Tolerance.Global.EqualVector) bisectriz = perpFuera;
            bisectriz = bisectriz.GetNormal();

            Vector3d exterior = (bisectriz.DotProduct(perpFuera) > 0) ? bisectriz : -bisectriz;

            // The probe steps 5% of the shorter adjacent side, or 1.0 at a degenerate vertex. If
            // the probe lands inside the polygon the direction is flipped, so this test overrides
            // the winding guess.
            double delta = Math.Min((vPrev - v).Length, (vNext - v).Length) * 0.05;
            if (delta < Tolerance.Global.EqualPoint) delta = 1.0;
            Point3d probe = v + exterior * delta;
            if (IsPointInsidePolygon(poly, new Point2d(probe.X, probe.Y)))
                exterior = -exterior;
            return exterior;
        }

        private static bool TocaWipeout(in Extents3d r,
                                        Point3d c,
                                        double radio)
        {
            // The circle centre is clamped into the box to find its nearest point, so a centre
            // inside the box counts as touching for any positive radius.
            double xCercano = Math.Max(r.MinPoint.X, Math.Min(c.X, r.MaxPoint.X));
            double yCercano = Math.Max(r.MinPoint.Y, Math.Min(c.Y, r.MaxPoint.Y));
            return c.DistanceTo(new Point3d(xCercano, yCercano, 0)) < radio;
        }

        private static Point3d PosicionTexto(Polyline poly,
                                     int idxVert,
                                     string texto,
                                     double h,
                                     double rW,
                                     double margen,
                                     List<Extents3d> ocupados,
                                     bool sentidoHorario)
        {
            Point3d pV = poly.GetPoint3dAt(idxVert);
            Vector3d dir = GetExteriorDirection(poly, idxVert, sentidoHorario);

            // Width is estimated at 0.6 of the height per character. With h=2, rW=1 and
            // margen=0.5, candidates run from 2.5 to 7.5 in steps of 0.5.
            double wEst = h * 0.6 * texto.Length;
            double d0 = rW + margen + h * 0.5;
            double dMax = d0 + h * 2.5;
            double paso = h * 0.25;

            // If no candidate passes, the label goes to dMax and is not recorded in ocupados.
            for (double d = d0; d <= dMax; d += paso)
            {
                Point3d pos = pV + dir * d;

                Extents3d ext = new Extents3d(
                                    new Point3d(pos.X - wEst / 2, pos.Y - h / 2, 0),
                                    new Point3d(pos.X + wEst / 2, pos.Y + h / 2, 0));

                if (TocaWipeout(ext, pV, rW + margen))
                    continue;

                // Only the lower-left and upper-right corners are tested against the polygon.
                if (IsPointInsidePolygon(poly, new Point2d(ext.MinPoint.X, ext.MinPoint.Y)) ||
                    IsPointInsidePolygon(poly, new Point2d(ext.MaxPoint.X, ext.MaxPoint.Y)))
                    continue;

                if (ocupados.Any(e => e.IsOverlapping(ext)))
                    continue;

                // Recording the box makes it block later labels, so call order decides which
                // vertex gets the nearer spots.
                ocupados.Add(ext);
                return pos;
            }

            // Fallback
            return pV + dir * dMax;
        }

        /// <summary>
        /// Even-odd ray cast toward +X. Horizontal edges are skipped, and the half-open Y test
        /// stops a ray through a shared vertex from being counted twice.
        /// </summary>
        private static bool IsPointInsidePolygon(Polyline poly, Point2d pt)
        {
            int cruces = 0;
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                Point2d p1 = poly.GetPoint2dAt(i);
                Point2d p2 = poly.GetPoint2dAt((i + 1) % poly.NumberOfVertices);
                if (p1.Y == p2.Y) continue;
                if (pt.Y < Math.Min(p1.Y, p2.Y) || pt.Y >= Math.Max(p1.Y, p2.Y)) continue;
                // x is where the side crosses the horizontal line through pt; sides are straight
                // segments between consecutive vertices, and the last side wraps back to vertex 0.
                double x = (pt.Y - p1.Y) * (p2.X - p1.X) / (p2.Y - p1.Y) + p1.X;
                if (x > pt.X) cruces++;
            }
            return (cruces % 2) == 1;
        }



        // ----------------------------------------------------------------------------------
        // Comando GenerarDerroteroAzimut: genera el derrotero con el campo "MEDIDAS" en azimut
        // ----------------------------------------------------------------------------------
        [CommandMethod("GenerarDerroteroAzimut")]
        public void GenerarDerroteroAzimut()
        {
            // The command only switches on azimut mode for this one run. Each assignment is also
            // written to the ini file; the finally puts the previous value back even if
            // GenerarDerrotero throws.
            bool enAzimut = DerroteroSettings.DerroteroEnAzimuth;
            DerroteroSettings.DerroteroEnAzimuth = true;
            try { GenerarDerrotero(); }
            finally { DerroteroSettings.DerroteroEnAzimuth = enAzimut; }
        }
    }
}
