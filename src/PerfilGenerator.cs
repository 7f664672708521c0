/*
 * Samples ground elevations from the active TIN surface along a polyline and draws them as a
 * longitudinal profile in the current space, then optionally exports the samples to CSV. Three
 * commands only open option forms, while GenerarPerfilesDesdeTinConEje does the work: it samples
 * stations inside one transaction and passes the station and elevation lists to
 * DibujarPerfilConEstilo and ExportarCSV. Each elevation comes from InterpolarZTin, and stations
 * outside every triangle get NaN, which the drawing, labelling and export all skip. The static
 * Default fields act as shared settings that are read at draw time, and the last export folder is
 * kept through SettingsManager between runs.
 */
using ALNOTRO;
    using System;
    using System.IO;
    using System.Collections.Generic;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Colors;
    using System.Windows.Forms;
    using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ALNOTRO
{
    public static class PerfilGenerator
    {

        /// <summary>
        /// Spacing in metres between stations, used only when DefaultSamplesCount is 1 or less.
        /// </summary>
        public static double DefaultIntervaloLong = 5.0;
        /// <summary>
        /// Values above 1 switch to a fixed number of evenly spaced stations that include both
        /// ends; for example, 5 samples on a 100 m axis give stations 0, 25, 50, 75 and 100.
        /// </summary>
        public static int DefaultSamplesCount = 0;
        /// <summary>
        /// Station spacing for the chainage labels under the lower axis.
        /// </summary>
        public static double DefaultEtiquetaIntervalo = 100.0;
        public static string DefaultLabelStyle = "";
        public static string DefaultLabelPosition = "Perpendicular con Tick";
        public static bool DefaultGridEnabled = true;
        /// <summary>
        /// The grid spacings also round the vertical limits of the frame, so every grid line falls
        /// on a whole multiple.
        /// </summary>
        public static double DefaultGridX = 5.0;   // cada 5 m
        public static double DefaultGridY = 5.0;    // cada 5 m
        public static double DefaultTextoAltura = 2.5;
        public static short DefaultColorCurva = 4;  // Cyan
        public static short DefaultColorGrid = 8;    // Gris
        public static short DefaultColorEjes = 7;    // Blanco/Negro
        public static string DefaultProfileLayer = "PerfilLongitudinal";
        /// <summary>
        /// Starts from the stored setting, or from the user's Documents folder when none exists.
        /// ExportarCSV updates it and each generation writes it back.
        /// </summary>
        private static string ultimaCarpetaExportacion = SettingsManager.GetSetting("LastExportFolder") ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);


        /// <summary>
        /// This command and ConfigurarPerfilLongitudinal both open the same options form.
        /// </summary>
        [CommandMethod("GenerarPerfilesDesdeTIN")]
        public static void GenerarPerfilesDesdeTIN()
        {
            PerfilOptionsForm.ShowForm();
        }

        [CommandMethod("ConfigurarPerfilLongitudinal")]
        public static void ConfigurarPerfil()
        { 
            PerfilOptionsForm.ShowForm();
        }
        [CommandMethod("ConfigurarPerfilViewStyle")]
        public static void ConfigurarViewStyle()
        {
            PerfilViewStyleForm.ShowForm();
        }
        /// <summary>
        /// ejeId must refer to a Polyline; any other entity, or one of zero length, gets an error
        /// box and nothing is drawn.
        /// </summary>
        public static void GenerarPerfilesDesdeTinConEje(ObjectId ejeId)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            var tinActiva = CurrentSurfaceManager.ActiveTinSurface;
            if (tinActiva == null)
            {
                MessageBox.Show("No hay superficie TIN activa.", "Perfil Longitudinal");
                return;
            }

            Polyline poly;
            double longitudTotal;
            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            using (var tr0 = doc.Database.TransactionManager.StartTransaction())
            {
                // The polyline is read and sampled while its transaction is open; the transaction
                // ends before the profile is drawn.
                poly = tr0.GetObject(ejeId, OpenMode.ForRead) as Polyline;

                if (poly == null) { MessageBox.Show("Entidad no válida.", "Error"); return; }
                if (poly.Length <= 0) { MessageBox.Show("Entidad no válida.", "Error"); return; }

                // The distance at the end parameter is the full length measured along the curve,
                // arcs included.
                longitudTotal = poly.GetDistanceAtParameter(poly.EndParam);

                // Número de muestras fijo
                if (DefaultSamplesCount > 1)
                {
                    for (int i = 0; i < DefaultSamplesCount; i++)
                    {
                        // Dividing by count minus one puts the first station at 0 and the last
                        // exactly at the full length.
                        double dist = longitudTotal * i / (DefaultSamplesCount - 1);
                        Point3d pt = poly.GetPointAtDist(dist);
                        xs.Add(dist);
                        ys.Add(InterpolarZTin(tinActiva, pt.X, pt.Y));
                    }
                }
                else
                {
                    // Muestrear cada DefaultIntervaloLong metros
                    for (double dist = 0.0; dist <= longitudTotal + 1e-6; dist += DefaultIntervaloLong)
                    {
                        // With spacing sampling, the 1e-6 tolerance keeps the end station when
                        // repeated additions land just past the length; a 100 m axis at 5 m gives
                        // 21 stations, but a 102 m axis stops at 100 and leaves the last 2 m
                        // unsampled.
                        Point3d pt = poly.GetPointAtDist(dist);
                        xs.Add(dist);
                        ys.Add(InterpolarZTin(tinActiva, pt.X, pt.Y));
                    }
                }
                // The transaction only reads; committing simply closes it before any drawing
                // starts.
                tr0.Commit();
            }
            // When no station falls inside the TIN, the method returns early, so there is no
            // export, no folder save and no success message.
            if (!DibujarPerfilConEstilo(xs, ys, longitudTotal)) return;

            if (MessageBox.Show("¿Exportar perfil a CSV?", "Exportar", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                ExportarCSV(xs, ys, "PerfilLongitudinal");
            }
            // The folder is saved even if the user declined the export, so the value stored is
            // whatever the field last held.
            SettingsManager.SetSetting("LastExportFolder", ultimaCarpetaExportacion);

        MessageBox.Show("Perfil generado.", "Perfil TIN");
        }

        /// <summary>False when no station falls inside the TIN and nothing is drawn.</summary>
        private static bool DibujarPerfilConEstilo(List<double> xs, List<double> ys, double maxX)
        {
            // NaN stations lie outside the TIN and are left out of the vertical range.
            var validas = ys.Where(y => !double.IsNaN(y));
            if (!validas.Any())
            {
                MessageBox.Show("Ningún punto cae dentro del TIN.", "Error");
                return false;
            }

            // For example, elevations from 101.3 to 117.8 with a 5 m grid give a frame from 100 to
            // 120.
            double minY = Math.Floor(validas.Min() / DefaultGridY) * DefaultGridY;
            double maxY = Math.Ceiling(validas.Max() / DefaultGridY) * DefaultGridY;

            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            // The document lock lets the database be written when this runs from a form rather
            // than inside the command itself.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Drawing coordinates are station as X and elevation as Y at 1:1, in whichever
                // space is current.
                var ms = (BlockTableRecord)tr.GetObject(
                             db.CurrentSpaceId, OpenMode.ForWrite);

                // AsegurarCapa relies on the top transaction, so it must run inside this one.
                AsegurarCapa(db, DefaultProfileLayer, DefaultColorCurva);
                AsegurarCapa(db, "RejillaPerfil", DefaultColorGrid);
                AsegurarCapa(db, "EjesPerfil", DefaultColorEjes);
                AsegurarCapa(db, "EtiquetasPerfil", DefaultColorEjes);
                AsegurarCapa(db, "BordePerfil", DefaultColorEjes);

                // Rejilla configurable
                if (DefaultGridEnabled)
                {
                    // Líneas verticales
                    for (double x = 0; x <= maxX; x += DefaultGridX)
                        AñadirLinea(ms, tr,
                                    new Point3d(x, minY, 0), new Point3d(x, maxY, 0),
                                    "RejillaPerfil",LineWeight.LineWeight013);

                    // Líneas horizontales
                    for (double y = minY; y <= maxY; y += DefaultGridY)
                        AñadirLinea(ms, tr,
                                    new Point3d(0, y, 0), new Point3d(maxX, y, 0),
                                    "RejillaPerfil", LineWeight.LineWeight013);
                }

                // Ejes principales
                AñadirLinea(ms, tr, new Point3d(0, minY, 0), new Point3d(maxX, minY, 0), "EjesPerfil", LineWeight.LineWeight030);
                AñadirLinea(ms, tr, new Point3d(0, minY, 0), new Point3d(0, maxY, 0), "EjesPerfil", LineWeight.LineWeight030);

                // Borde cerrado
                var borde = new Polyline();
                // The frame spans station 0 to maxX and the rounded elevation limits.
                borde.AddVertexAt(0, new Point2d(0, minY), 0, 0, 0);
                borde.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
                borde.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
                borde.AddVertexAt(3, new Point2d(0, maxY), 0, 0, 0);
                borde.Closed = true;
                borde.Layer = "BordePerfil";
                ms.AppendEntity(borde); tr.AddNewlyCreatedDBObject(borde, true);

                var poly = new Polyline();
                // idx counts only the vertices actually added, so NaN stations leave no gap in the
                // vertex indices; the curve runs straight across stretches outside the TIN.
                int idx = 0;
                for (int i = 0; i < xs.Count; i++)
                {
                    if (!double.IsNaN(ys[i]))
                    {
                        poly.AddVertexAt(idx++, new Point2d(xs[i], ys[i]), 0, 0.2, 0.2);
                    }
                }
                poly.Layer = DefaultProfileLayer;
                ms.AppendEntity(poly);
                tr.AddNewlyCreatedDBObject(poly, true);

                // Etiquetas cada DefaultEtiquetaIntervalo metros, más inicio y fin
                for (int i = 0; i < xs.Count; i++)
                {
                    if (double.IsNaN(ys[i])) continue;
                    double dist = xs[i];
                    // Labels fall on stations within 1e-6 of a multiple of the label spacing, on
                    // either side (summed stations such as 9.99999… count), so they appear only
                    // when the sampling interval divides it; the first and last drawn stations may
                    // be skipped if they are NaN.
                    if (i == 0 || i == xs.Count - 1 || Math.Abs(Math.IEEERemainder(dist, DefaultEtiquetaIntervalo)) < 1e-6)
                    {
                        // The "0+000.00" format writes chainage as kilometres and metres, so
                        // 1234.5 becomes "1+234.50" and 50 becomes "0+050.00". AlignmentPoint is
                        // set because centred text is placed by it, 1.2 text heights below the
                        // lower axis.
                        DBText txt = new DBText
                        {
                            Position = new Point3d(dist, minY - DefaultTextoAltura * 1.2, 0),
                            Height = DefaultTextoAltura,
                            TextString = dist.ToString("0+000.00",
                                     System.Globalization.CultureInfo.InvariantCulture),
                            Layer = "EtiquetasPerfil",
                            HorizontalMode = TextHorizontalMode.TextCenter,
                            AlignmentPoint = new Point3d(dist, minY - DefaultTextoAltura * 1.2, 0)
                        };
                        ms.AppendEntity(txt); tr.AddNewlyCreatedDBObject(txt, true);
                    }
                }

                // Título
                MText title = new MText
                {
                     Location = new Point3d(maxX / 2.0,
                                             maxY + DefaultTextoAltura * 1.5,
                                             0),
                    TextHeight = DefaultTextoAltura * 1.2,
                    Contents = "PERFIL LONGITUDINAL",
                    Layer = "EtiquetasPerfil",
                    Attachment = AttachmentPoint.BottomCenter
                };
                // The title is centred over the frame, 1.5 text heights above maxY, anchored at
                // its bottom centre.
                ms.AppendEntity(title); tr.AddNewlyCreatedDBObject(title, true);
                tr.Commit();

            }
            return true;
        }

        /// <summary>
        /// Creates the layer with the given ACI colour only when it is missing, so existing layers
        /// keep their colour. Opening through the ObjectId uses the active top transaction.
        /// </summary>
        private static void AsegurarCapa(Database db, string name, short colorAci)
        {
            var lt = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                LayerTableRecord ltr = new LayerTableRecord
                {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorAci)
                };
                lt.Add(ltr);
                db.TransactionManager.TopTransaction.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        /// <summary>
        /// Lines default to a weight of 0.13 mm; the axes pass 0.30 mm.
        /// </summary>
        private static void AñadirLinea(BlockTableRecord ms, Transaction tr, Point3d p1, Point3d p2, string layer, LineWeight weight = LineWeight.LineWeight013)
        {
            Line ln = new Line { StartPoint = p1, EndPoint = p2, Layer = layer, LineWeight = weight };
            ms.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
        }
        private static void ExportarCSV(List<double> xs, List<double> ys, string baseName)
        {
            // The suggested file name carries a timestamp, so repeated exports don't collide by
            // default.
            var sfd = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                Title = "Guardar " + baseName,
                InitialDirectory = ultimaCarpetaExportacion,
                FileName = baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv"
            };
            // Cancelling leaves the remembered folder unchanged.
            if (sfd.ShowDialog() != DialogResult.OK) return;

            // Guarda la carpeta elegida
            ultimaCarpetaExportacion = Path.GetDirectoryName(sfd.FileName);

            // Any existing file is overwritten. Values are separated by semicolons, and F2 and F3
            // format with the current culture, so the decimal mark may be a comma.
            using (var sw = new StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8))
            {
                sw.WriteLine("Estacion(m);Elevacion(m)");
                for (int i = 0; i < xs.Count; ++i)
                {
                    if (!double.IsNaN(ys[i]))
                        sw.WriteLine(string.Format("{0:F2};{1:F3}", xs[i], ys[i]));
                }
            }
        }


        /* ------------------  Interpolación manual de Z en el TIN  ------------------ */
        private static double InterpolarZTin(TinSurface tin, double x, double y)
        {
            // Every triangle is scanned in order, and the first that contains the point wins; a
            // point on a shared edge takes the first such triangle.
            foreach (TinTriangle tri in tin.Triangles)
            {
                // Coordenadas 3-D de los vértices
                Point3d A = tri.V1.Coordinates;
                Point3d B = tri.V2.Coordinates;
                Point3d C = tri.V3.Coordinates;

                // ¿Está (x,y) dentro del triángulo en planta?
                if (PuntoEnTriangulo2D(x, y, A, B, C))
                {
                    // -------- Interpolación lineal con pesos baricéntricos --------
                    double denom = (B.Y - C.Y) * (A.X - C.X) + (C.X - B.X) * (A.Y - C.Y);
                    // A near-degenerate containing triangle yields NaN at once, and no later
                    // triangle is tried.
                    if (Math.Abs(denom) < 1e-12) return double.NaN;      // triángulo casi degenerado

                    // These are barycentric weights; at vertex A, w1 is 1 and w2 is 0, so the
                    // result is exactly A.Z.
                    double w1 = ((B.Y - C.Y) * (x - C.X) + (C.X - B.X) * (y - C.Y)) / denom;
                    double w2 = ((C.Y - A.Y) * (x - C.X) + (A.X - C.X) * (y - C.Y)) / denom;
                    double w3 = 1.0 - w1 - w2;

                    return w1 * A.Z + w2 * B.Z + w3 * C.Z;
                }
            }
            return double.NaN;   // no se halló un triángulo que contenga (x,y)
        }


        // ───── Prueba punto-en-triángulo usando la fórmula “signo de área”.
        // Devuelve true si (x,y) está dentro o en el borde del triángulo A-B-C (2-D).
        private static bool PuntoEnTriangulo2D(double x, double y,
                                                            Point3d A, Point3d B, Point3d C)
        {
            // Fórmulas de “signo de área” (cruz) suficientemente independientes
            double s1 = A.Y * C.X - A.X * C.Y + (C.Y - A.Y) * x + (A.X - C.X) * y;
            // s1 and s2 are proportional to the signed areas on either side of edges CA and AB as
            // seen from (x, y); a point on an edge gives zero, which passes the sign check.
            double s2 = A.X * B.Y - A.Y * B.X + (A.Y - B.Y) * x + (B.X - A.X) * y;

            // Hay dentro si ambos signos coinciden o se anulan…
            if ((s1 < 0) != (s2 < 0)) return false;

            // This is twice the signed area of A-B-C; it is negative when the vertices run
            // clockwise.
            double area = (-B.Y * C.X + A.Y * (C.X - B.X) + A.X * (B.Y - C.Y) + B.X * C.Y);
            // Usar area en vez de 0.5·area mantiene la proporcionalidad
            if (area < 0) { s1 = -s1; s2 = -s2; area = -area; }

            // After the signs are flipped for clockwise triangles, s1 + s2 not exceeding the area
            // means the point is also on the inner side of edge BC, and the 1e-9 tolerance counts
            // that edge as inside.
            return (s1 >= 0) && (s2 >= 0) && (s1 + s2 <= area + 1e-9);
        }
    }
}
