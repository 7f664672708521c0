/*
 * Runs the AzimuthPut command, which draws survey data in model space from a modal dialog's
 * output: traverse legs (an azimuth in decimal degrees plus a distance) and/or loose coordinate
 * points. With legs, it checks whether they close and may append a closing leg. It then lets the
 * user place the start point through a drag jig, draws one line per leg and zooms to the result.
 * Each point becomes a circle, a cross and an N/E (and Z when non-zero) label. Layers are created
 * before anything is drawn on them, each drawing step commits its own transaction, and the zoom is
 * sent to the command line last.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Colors;
using ALNOTRO.Jigs;

namespace ALNOTRO
{
    public class AzimuthPut
    {
        [CommandMethod("AzimuthPut")]
        public void AzimuthPutCommand()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;

            if (doc == null)
            {
                return;
            }

            var ed = doc.Editor;

            // The dialog is disposed when this block ends, so its Tramos and PuntosCoordenadas
            // lists are read while it is still alive; a null list is treated as empty.
            using (var frm = new AzimuthForm())
            {
                if (AcadApp.ShowModalDialog(frm) != DialogResult.OK)
                {
                    ed.WriteMessage("\nOperación cancelada.");
                    return;
                }

                var tramos = frm.Tramos ?? new List<TramoAzimut>();
                var pts    = frm.PuntosCoordenadas ?? new List<Point3d>();

                if (tramos.Count == 0 && pts.Count == 0)
                {
                    ed.WriteMessage("\nNo hay datos para dibujar.");
                    return;
                }

                //  Caso A: Dibujo de polilínea con Azimuth  //
                if (tramos.Count > 0)
                {
                    // A failed closure check has three outcomes: Cancel ends the command, Yes
                    // appends a computed closing leg that is drawn and counted like any other, and
                    // No keeps the traverse open.
                    if (!AzimutCierra(tramos, out double eL, out double eA))
                    {
                        var res = MessageBox.Show(
                            $"Polígono no cierra:\r\n" +
                            $"  Error lineal : {eL:F3} m\r\n" +
                            $"  Error angular: {eA:F5}°\r\n" +
                            $"¿Autocerrar?",
                            "Polígono abierto",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Question);
                        if (res == DialogResult.Cancel)
                            return;
                        if (res == DialogResult.Yes)
                            tramos.Add(CrearTramoCierre(tramos));
                    }

                    // The jig only supplies the base point; the lines committed below are
                    // recomputed from the same legs, starting at BasePointActual.
                    var jig = new PolylineAzimuthJig(tramos);
                    var pr = ed.Drag(jig);

                    if (pr.Status != PromptStatus.OK)
                    {
                        ed.WriteMessage("\nComando cancelado.");
                        return;
                    }

                    var basePt = jig.BasePointActual;
                    var puntosGraficos = new List<Point3d> { basePt };

                    // The layers are created in the same transaction as the lines, before any line
                    // refers to them by name.
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        CrearOCapa(doc.Database, tr, "DerroteroAzimut",
                            Color.FromColorIndex(ColorMethod.ByAci, 3));
                        CrearOCapa(doc.Database, tr, "PuntosAzimut",
                            Color.FromColorIndex(ColorMethod.ByAci, 4));
                        CrearOCapa(doc.Database, tr, "EtiquetasAzimut",
                            Color.FromColorIndex(ColorMethod.ByAci, 7));

                        var bt  = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                        var btr = (BlockTableRecord)tr.GetObject(
                            bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        var prev = basePt;
                        foreach (var t in tramos)
                        {
                            // Azimuths run clockwise from north, so east (X) uses the sine and
                            // north (Y) the cosine: a 10-unit leg at 90° moves +10 in X, and at
                            // 180° it moves −10 in Y; Z is carried over from the base point.
                            double    azRad  = t.AzimutDecimal * Math.PI / 180.0;
                            Point3d next = new Point3d(
                                prev.X + t.Distancia * Math.Sin(azRad),
                                prev.Y + t.Distancia * Math.Cos(azRad),
                                prev.Z);

                            var line = new Line(prev, next)
                            {
                                Layer = "DerroteroAzimut",
                                Color = Color.FromColorIndex(ColorMethod.ByAci, 3)
                            };
                            btr.AppendEntity(line);
                            tr.AddNewlyCreatedDBObject(line, true);
                            // Each leg starts where the previous one ended, and every vertex is
                            // kept so the zoom window covers the whole traverse.
                            prev = next;
                            puntosGraficos.Add(next);
                        }
                        tr.Commit();
                    }

                    ed.WriteMessage($"\nDerrotero con {tramos.Count} tramos creado.");

                    //   Insertar puntos auxiliares del archivo (si existen)  //
                    if (pts.Count > 0)
                    {
                        // The points are drawn in a separate transaction after the lines are
                        // committed; their two layers already exist from the transaction above.
                        var zoomAux = InsertarSimboloYTextoEnPuntos(pts, "PuntosAzimut", "EtiquetasAzimut");
                        // The zoom window covers the traverse as well as the points.
                        if (zoomAux != null)
                        {
                            puntosGraficos.Add(zoomAux.Item1);
                            puntosGraficos.Add(zoomAux.Item2);
                            ZoomAExtents(ed, CalcularMinimo(puntosGraficos), CalcularMaximo(puntosGraficos));
                        }
                        ed.WriteMessage($"\nInsertados {pts.Count} puntos.");
                    }
                    else
                    {
                        //   Retornamos zoom rápido  //
                        ZoomAExtents(ed, CalcularMinimo(puntosGraficos), CalcularMaximo(puntosGraficos));
                    }
                }

                //  Caso B: Solo puntos (sin tramos)  //
                else
                {
                    // InsertarSimboloYTextoEnPuntos opens its own transaction and does not create
                    // layers, so this transaction creates both layers and is committed before that
                    // call.
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        CrearOCapa(doc.Database, tr, "PuntosAzimut",
                            Color.FromColorIndex(ColorMethod.ByAci, 4));
                        CrearOCapa(doc.Database, tr, "EtiquetasAzimut",
                            Color.FromColorIndex(ColorMethod.ByAci, 7));
                        tr.Commit();
                    }

                    var zoomPts = InsertarSimboloYTextoEnPuntos(pts, "PuntosAzimut", "EtiquetasAzimut");
                    if (zoomPts != null)
                        ZoomAExtents(ed, zoomPts.Item1, zoomPts.Item2);

                    ed.WriteMessage($"\nInsertados {pts.Count} puntos.");
                }
            }
        }

        //  Helpers  //

        TramoAzimut CrearTramoCierre(List<TramoAzimut> tramos)
        {
            // The closing leg runs from the traverse's end back to its start, the reverse of the
            // summed displacement: sums E=3, N=4 give d=5, and Atan2(−3,−4) is −143.13°, shifted
            // to 216.87°.
            double sumN = 0, sumE = 0;
            foreach (var t in tramos)
            {
                double r = t.AzimutDecimal * Math.PI / 180.0;
                sumE += t.Distancia * Math.Sin(r);
                sumN += t.Distancia * Math.Cos(r);
            }
            double d  = Math.Sqrt(sumE * sumE + sumN * sumN);
            // Adding 360 and taking % 360 maps Atan2's −180..180 degree range onto 0..360.
            double az = ((Math.Atan2(-sumE, -sumN) * 180.0 / Math.PI) + 360.0) % 360.0;
            return new TramoAzimut { AzimutDecimal = az, Distancia = d };
        }

        /// <summary>
        /// Only adds a missing layer; an existing layer with that name keeps its own color. The
        /// table is upgraded to write only when a record is added, then downgraded again.
        /// </summary>
        void CrearOCapa(Database db, Transaction tr, string name, Color color)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = name, Color = color };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                lt.DowngradeOpen();
            }
        }

        /// <summary>
        /// Draws a circle, a cross and a label at each point in one transaction. Returns the
        /// lower-left and upper-right XY corners of the points, or null when there is no active
        /// document or the list is empty. It does not create the named layers, so callers must have
        /// committed them first.
        /// </summary>
        public static Tuple<Point3d, Point3d> InsertarSimboloYTextoEnPuntos(List<Point3d> pts, string layerPuntos, string layerEtiquetas)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;

            var db = doc.Database;
            var puntosColocados = new List<Point3d>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt  = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var btr = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // Tamaño fijo del punto (convertido a metros de unidad)
                const double TAM_METROS = 0.8;     // 80 cm
                double radio = TAM_METROS;
                // The cross arms reach 1.2 × 0.8 = 0.96 on each side, so they extend past the
                // 0.8-radius circle.
                double aspa = TAM_METROS * 1.2;
                double textH = TAM_METROS; // Texto del mismo tamaño que el punto

                int offsetIdx = 1; // Alternar lado izquierdo vs derecho para textos

                foreach (var pt in pts)
                {
                    // Círculo
                    var circle = new Circle(pt, Vector3d.ZAxis, radio)
                    {
                        Layer = layerPuntos,
                        Color = Color.FromColorIndex(ColorMethod.ByAci, 4)
                    };
                    btr.AppendEntity(circle);
                    tr.AddNewlyCreatedDBObject(circle, true);

                    // Aspa
                    var h = new Line(pt + new Vector3d(-aspa, 0, 0), pt + new Vector3d(aspa, 0, 0))
                    {
                        Layer = layerPuntos,
                        Color = circle.Color
                    };
                    var v = new Line(pt + new Vector3d(0, -aspa, 0), pt + new Vector3d(0, aspa, 0))
                    {
                        Layer = layerPuntos,
                        Color = circle.Color
                    };
                    btr.AppendEntity(h);
                    tr.AddNewlyCreatedDBObject(h, true);
                    btr.AppendEntity(v);
                    tr.AddNewlyCreatedDBObject(v, true);

                    puntosColocados.Add(pt);

                    // Texto
                    string label = $"N:{pt.Y:F3}  E:{pt.X:F3}";
                    // Z is added only when it is a number and its magnitude exceeds 1e-7, so flat
                    // points get a two-value label.
                    if (!double.IsNaN(pt.Z) && Math.Abs(pt.Z) > 1e-7)
                        label += $"\nZ:{pt.Z:F3}";

                    // With a radius of 0.8 the offset is 1.2: the first label sits at (+1.2, +1.2)
                    // from its point, the next at (−1.2, −1.2), and so on.
                    double textOffset = radio * 1.5 * offsetIdx; // Uno y medio radios en diagonal, alternando el sentido
                    offsetIdx *= -1;

                    var mtxt = new MText
                    {
                        Contents = label,
                        Location = pt + new Vector3d(textOffset, textOffset, 0),
                        TextHeight = textH,
                        Layer = layerEtiquetas,
                        Color = Color.FromColorIndex(ColorMethod.ByAci, 7)
                    };
                    btr.AppendEntity(mtxt);
                    tr.AddNewlyCreatedDBObject(mtxt, true);
                }
                tr.Commit();
            }

            // Corners are computed only when at least one point was placed, because
            // CalcularMinimo/CalcularMaximo would give ±MaxValue corners for an empty list.
            if (puntosColocados.Count == 0) return null;
            return Tuple.Create(CalcularMinimo(puntosColocados), CalcularMaximo(puntosColocados));
        }

        /// <summary>
        /// Returns the lower-left XY corner with Z set to 0; Z never affects the zoom window.
        /// </summary>
        static Point3d CalcularMinimo(List<Point3d> pts)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            foreach(var p in pts)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
            }
            return new Point3d(minX, minY, 0);
        }

        static Point3d CalcularMaximo(List<Point3d> pts)
        {
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach(var p in pts)
            {
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            return new Point3d(maxX, maxY, 0);
        }

        /// <summary>
        /// Pads the box by 10% of its width and height, at least 1 unit per side: a box 50 wide
        /// gets 5 on each side, while a single point gets a 2 × 2 window centred on it.
        /// </summary>
        public static void ZoomAExtents(Editor ed, Point3d minP, Point3d maxP)
        {
            double marginX = (maxP.X - minP.X) * 0.1;
            if (marginX < 1.0) marginX = 1.0;
            double marginY = (maxP.Y - minP.Y) * 0.1;
            if (marginY < 1.0) marginY = 1.0;

            Point3d zoomMin = new Point3d(minP.X - marginX, minP.Y - marginY, 0);
            Point3d zoomMax = new Point3d(maxP.X + marginX, maxP.Y + marginY, 0);

            // The invariant culture keeps '.' as the decimal separator, since ',' separates X from
            // Y in the command input; the trailing space ends the last entry.
            string zoomCmd = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "_zoom w {0},{1} {2},{3} ",
                zoomMin.X, zoomMin.Y, zoomMax.X, zoomMax.Y);

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            // The string goes to the document's command line, so the zoom runs as a separate
            // command rather than inside the calling code.
            doc.SendStringToExecute(zoomCmd, true, false, false);
        }

        /// <summary>
        /// Sums each leg's east and north components; the distance from the traverse's end back to
        /// its start is the linear misclosure, and under 0.01 drawing units counts as closed. Null
        /// or empty input counts as closed with zero error.
        /// </summary>
        public static bool AzimutCierra(List<TramoAzimut> tramos, out double errorLineal, out double errorAngular)
        {
            errorLineal  = errorAngular = 0;
            if (tramos == null || tramos.Count == 0) return true;

            double sumaN = 0, sumaE = 0;
            foreach (var t in tramos)
            {
                double rad = t.AzimutDecimal * Math.PI / 180.0;
                sumaE += t.Distancia * Math.Sin(rad);
                sumaN += t.Distancia * Math.Cos(rad);
            }
            errorLineal = Math.Sqrt(sumaE * sumaE + sumaN * sumaN);
            return errorLineal < 0.01;
        }
    }
}
