/*
 * Colours every triangle of the active TIN surface by its slope class with a solid hatch on the
 * TIN_Pendientes layer, then draws a legend to the right of the surface extents giving each
 * class's triangle count, which is also echoed on the command line. All entities are written in a
 * single transaction while the document is locked. It warns and returns when there is no active
 * surface or the surface has no triangles. The layer is created before any entity so that the
 * hatches and texts can be assigned to it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ALNOTRO
{
    /// <summary>
    /// Mapa de pendientes de la TIN activa: cada triángulo se rellena con el color de su clase de
    /// pendiente, en su propia capa, con una leyenda a la derecha de la superficie.
    /// </summary>
    public static class SlopeMapGenerator
    {
        private const string capaPendientes = "TIN_Pendientes";

        /// <summary>
        /// Clases de pendiente (%) de la metodología de capacidad de uso de las tierras de Costa
        /// Rica; el límite superior no entra en la clase.
        /// </summary>
        private static readonly (double desde, double hasta, short color)[] clases =
        {
            (0, 3, 3), (3, 8, 4), (8, 15, 2), (15, 30, 40), (30, 50, 30), (50, 75, 1), (75, double.PositiveInfinity, 6)
        };

        public static void GenerarMapaPendientes()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var tin = CurrentSurfaceManager.ActiveTinSurface;
            if (tin == null || tin.Triangles.Count == 0)
            {
                doc.Editor.WriteMessage("\nNo hay una superficie TIN activa.");
                MessageBox.Show("No hay una superficie TIN activa.", "Mapa de Pendientes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Database db = doc.Database;
            // One counter per entry of clases, at the same index, filled during the triangle loop
            // and read back by the legend.
            var cuenta = new int[clases.Length];
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CivilActions.CreateLayerIfNotExists(db, tr, capaPendientes);
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var t in tin.Triangles)
                {
                    // Pendiente = |gradiente| = componente horizontal de la normal / vertical.
                    var n = (t.V2.Coordinates - t.V1.Coordinates).CrossProduct(t.V3.Coordinates - t.V1.Coordinates);
                    // Slope in percent is the horizontal length of the normal over its vertical
                    // part; squares and Abs drop the sign, so vertex order does not matter.
                    // Example: a plane rising 0.5 in Y per unit gives a normal proportional to (0,
                    // -0.5, 1) and a slope of 50 %.
                    double pendiente = 100.0 * Math.Sqrt(n.X * n.X + n.Y * n.Y) / Math.Abs(n.Z);
                    // The first class whose upper bound exceeds the slope wins, so 50 % skips (30,
                    // 50) and lands in (50, 75) at index 5.
                    int c = Array.FindIndex(clases, k => pendiente < k.hasta);
                    // The last class ends at infinity, so only a slope that fails every
                    // comparison, such as NaN, gets here and is counted in the last class.
                    if (c < 0) c = clases.Length - 1;
                    cuenta[c]++;
                    Rellenar(btr, tr, clases[c].color, new[] { t.V1, t.V2, t.V3 }.Select(v => new Point2d(v.Coordinates.X, v.Coordinates.Y)).ToArray());
                }

                // Leyenda: un cuadro relleno y su texto por clase, de arriba abajo.
                var ext = tin.Extents;
                // The legend square side is one twentieth of the larger surface extent: a 400 by
                // 200 surface gives 20, and the legend starts 40 units right of the maximum X.
                double lado = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y) / 20.0;
                double x = ext.MaxPoint.X + 2 * lado, y = ext.MaxPoint.Y;
                AgregarTexto(btr, tr, new Point3d(x, y + lado, 0), lado * 0.8, "MAPA DE PENDIENTES");
                // Each row sits 1.5 sides below the previous one; its square spans from y minus
                // one side up to y, and its label starts half a side to the right of the square.
                for (int i = 0; i < clases.Length; i++, y -= 1.5 * lado)
                {
                    Rellenar(btr, tr, clases[i].color, new[] { new Point2d(x, y - lado), new Point2d(x + lado, y - lado), new Point2d(x + lado, y), new Point2d(x, y) });
                    // The infinite upper bound is shown as "> 75 %", and the invariant culture
                    // keeps a period as the decimal separator.
                    string rango = double.IsPositiveInfinity(clases[i].hasta)
                        ? string.Format(CultureInfo.InvariantCulture, "> {0} %", clases[i].desde)
                        : string.Format(CultureInfo.InvariantCulture, "{0} - {1} %", clases[i].desde, clases[i].hasta);
                    AgregarTexto(btr, tr, new Point3d(x + 1.5 * lado, y - lado, 0), lado * 0.6, $"{rango} ({cuenta[i]} triángulos)");
                    doc.Editor.WriteMessage($"\nPendiente {rango}: {cuenta[i]} triángulos.");
                }
                tr.Commit();
            }
            MessageBox.Show($"Mapa de pendientes generado en la capa '{capaPendientes}'.", "Mapa de Pendientes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void Rellenar(BlockTableRecord btr, Transaction tr, short color, Point2d[] contorno)
        {
            // The hatch is added to the space and the transaction before its pattern and boundary
            // are set, and EvaluateHatch then builds the fill from the loop.
            var hatch = new Hatch { Layer = capaPendientes, ColorIndex = color };
            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            var abultamientos = new DoubleCollection();
            // One zero bulge per boundary point keeps every edge of the loop straight.
            foreach (var _ in contorno) abultamientos.Add(0);
            hatch.AppendLoop(HatchLoopTypes.Polyline, new Point2dCollection(contorno), abultamientos);
            hatch.EvaluateHatch(true);
        }

        private static void AgregarTexto(BlockTableRecord btr, Transaction tr, Point3d posicion, double altura, string texto)
        {
            // Text is placed by Position alone, with no alignment set, on the same layer as the
            // hatches.
            var txt = new DBText { Position = posicion, Height = altura, TextString = texto, Layer = capaPendientes };
            btr.AppendEntity(txt);
            tr.AddNewlyCreatedDBObject(txt, true);
        }
    }
}
