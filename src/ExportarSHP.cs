/*
 * Writes the lightweight polylines the user selects to shapefiles, after asking for a target path.
 * Closed polylines with at least three vertices become polygons and all others become line
 * strings, each with the polyline's layer name in the CAPA attribute. Features are built inside a
 * read-only transaction and written after it ends, into at most two files whose names come from
 * the chosen path: choosing C:\datos\Polilineas.shp produces C:\datos\Polilineas_poligonos.shp and
 * C:\datos\Polilineas_lineas.shp, while the chosen name itself is never written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;

namespace ALNOTRO
{
    public class ExportarSHP
    {
        /// <summary>
        /// Exporta las polilíneas seleccionadas a Shapefile: las cerradas como polígonos y las abiertas
        /// como líneas, un archivo por tipo de geometría, con el campo CAPA.
        /// </summary>
        [CommandMethod("ExportarSHP")]
        public void EjecutarExportarSHP()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var pso = new PromptSelectionOptions { MessageForAdding = "\nSeleccione las polilíneas a exportar:" };
            // The DXF start-code filter limits the selection to LWPOLYLINE entities, which is why
            // the cast to Polyline below normally succeeds.
            var filtro = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") });
            var sel = ed.GetSelection(pso, filtro);
            if (sel.Status != PromptStatus.OK) return;

            string ruta;
            using (var sfd = new SaveFileDialog { Title = "Guardar Shapefile", Filter = "Shapefile (*.shp)|*.shp", FileName = "Polilineas.shp" })
            {
                // Cancelling the save dialog ends the command before any geometry is read or
                // written.
                if (sfd.ShowDialog() != DialogResult.OK) return;
                ruta = sfd.FileName;
            }

            var fabrica = new GeometryFactory();
            var poligonos = new List<IFeature>();
            var lineas = new List<IFeature>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject so in sel.Value)
                {
                    // Polylines with fewer than two vertices are skipped, because a line string
                    // needs at least two points.
                    if (!(tr.GetObject(so.ObjectId, OpenMode.ForRead) is Polyline pl) || pl.NumberOfVertices < 2) continue;
                    // Only X and Y are kept, so elevation is dropped and vertices are joined by
                    // straight segments whatever their bulge.
                    var coords = Enumerable.Range(0, pl.NumberOfVertices)
                        .Select(i => new Coordinate(pl.GetPoint3dAt(i).X, pl.GetPoint3dAt(i).Y)).ToList();
                    var atributos = new AttributesTable { { "CAPA", pl.Layer } };
                    // Un polígono necesita al menos tres vértices; su anillo se cierra repitiendo el primero.
                    if (pl.Closed && coords.Count >= 3)
                        poligonos.Add(new Feature(fabrica.CreatePolygon(coords.Append(coords[0]).ToArray()), atributos));
                    else
                        lineas.Add(new Feature(fabrica.CreateLineString(coords.ToArray()), atributos));
                }
                // Nothing was modified, so the commit only closes the read.
                tr.Commit();
            }

            string baseRuta = Path.Combine(Path.GetDirectoryName(ruta), Path.GetFileNameWithoutExtension(ruta));
            // Each file is written only when it has features, so a selection of open polylines
            // produces just the _lineas file and its message.
            if (poligonos.Count > 0)
            {
                NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(poligonos, baseRuta + "_poligonos.shp");
                ed.WriteMessage($"\n{poligonos.Count} polígono(s) exportado(s) a {baseRuta}_poligonos.shp");
            }
            if (lineas.Count > 0)
            {
                NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(lineas, baseRuta + "_lineas.shp");
                ed.WriteMessage($"\n{lineas.Count} línea(s) exportada(s) a {baseRuta}_lineas.shp");
            }
        }
    }
}
