/*
 * Runs the CSV import, polyline CSV export and shapefile export commands through the host's
 * command line. Handler functions answer each window the commands open, and the tests then check
 * the printed LIST output, the written files and the drawing's entities. Archivo gives each file
 * its own fresh folder under Cad.Home. Dialogo types a path into a file dialog and presses Open or
 * Save. Con queues steps against one window type and keeps the first failure in the static fallo,
 * which Correr clears before Cad.Run and rethrows after it. Estado folds the import dialog's
 * options, mapping grid and first preview row into one string, so a single assertion covers them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace ALNOTRO.Tests
{
    /// <summary>ImportarCSV, ExportarPolCSV, ExportarSHP and the Importar / Exportar menu.</summary>
    public class ImportarExportarTests
    {
        /// <summary>
        /// {0} is the field separator, so string.Format gives the same four points comma- or
        /// semicolon-separated. Each row is label, east, north, altitude, description, and each row
        /// ends with a newline.
        /// </summary>
        const string Puntos = "P1{0}491234.567{0}1101234.890{0}1150.25{0}LINDERO\nP2{0}491300{0}1101300{0}1152.5{0}CERCA\n" +
                              "P3{0}491350.125{0}1101250.75{0}1149{0}POSTE\nP4{0}491280.5{0}1101200.25{0}1151.75{0}ESQUINA\n";

        /// <summary>
        /// A new GUID folder per call keeps tests and repeated runs from seeing each other's files.
        /// With texto null only the folder is created, and the path is left free for a save dialog
        /// to write into.
        /// </summary>
        static string Archivo(string nombre, string texto = null)
        {
            var ruta = Path.Combine(Cad.Home, Guid.NewGuid().ToString("N"), nombre);
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            if (texto != null) File.WriteAllText(ruta, texto);
            return ruta;
        }

        /// <summary>Answers Mono's open or save dialog with the path.</summary>
        static Func<Form, bool> Dialogo(string ruta) => f =>
        {
            // Any other window returns false so another handler can claim it. The editable path
            // box is the combo box whose style is DropDown.
            if (f.GetType().Name != "DialogForm") return false;
            Cad.All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = ruta;
            var b = Cad.All(f).OfType<Button>().First(x => x.Text == "Open" || x.Text == "Save");
            // BeginInvoke defers the click until this handler has returned and the dialog is fully
            // shown.
            f.BeginInvoke(new Action(b.PerformClick));
            return true;
        };

        /// <summary>
        /// Shared by every handler of one Correr call: a failing step writes it on the UI thread,
        /// and Correr reads it after Cad.Run returns.
        /// </summary>
        static Exception fallo;

        /// <summary>Takes the first window of type T and, later, runs the steps on it in order (a failing step closes it).</summary>
        static Func<Form, bool> Con<T>(params Action<T>[] pasos) where T : Form => f =>
        {
            // The window is claimed at once, but its steps run later in one posted action. The
            // first step that throws stops the rest, is kept in fallo, and closes the window so
            // the command and Cad.Run can finish.
            if (!(f is T t)) return false;
            f.BeginInvoke(new Action(() =>
            {
                try { foreach (var p in pasos) p(t); }
                catch (Exception e) { fallo = e; t.Close(); }
            }));
            return true;
        };

        /// <summary>Cad.Run, failing with the error of a step run on a window.</summary>
        static string Correr(string entrada, params Func<Form, bool>[] manejadores)
        {
            // Cleared so an error left from an earlier call is not reported again.
            fallo = null;
            var salida = Cad.Run(entrada, manejadores);
            // The window's exception stays as the inner exception, so its stack trace survives.
            if (fallo != null) throw new Exception("In a window: " + fallo, fallo);
            return salida;
        }

        /// <summary>
        /// First throws when no control has that text, which fails the test at that step.
        /// </summary>
        static void Pulsar(Form f, string texto) => Cad.All(f).OfType<Button>().First(b => b.Text == texto).PerformClick();
        static void Marcar(Form f, string texto) => Cad.All(f).OfType<RadioButton>().First(r => r.Text == texto).Checked = true;

        /// <summary>Checked options, mapping rows and the first preview row of the import dialog.</summary>
        static string Estado(Form f)
        {
            // grids[0] is taken as the mapping grid and grids[1] as the preview. Each mapping row
            // becomes "name=column:active", keeping only the text before the first space of the
            // chosen column, e.g. "Este (X)=1:True".
            var grids = Cad.All(f).OfType<DataGridView>().ToList();
            return string.Join(" ", Cad.All(f).OfType<RadioButton>().Where(r => r.Checked).Select(r => r.Text)) + " | " +
                string.Join(" ", grids[0].Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}={r.Cells[1].Value?.ToString().Split(' ')[0]}:{r.Cells[2].Value}")) + " | " +
                string.Join(" ", grids[1].Rows.Cast<DataGridViewRow>().Take(1).SelectMany(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
        }

        /// <summary>Layers of the attributes of the block references in the current drawing.</summary>
        static string[] CapasAtributos() => Cad.OnUi(() =>
        {
            // Walks the current space, and for each block reference adds the layer of every
            // attribute. The SortedSet drops duplicates and sorts, so four labelled points still
            // give one sorted entry per attribute layer.
            var db = HostApplicationServices.WorkingDatabase;
            var capas = new SortedSet<string>();
            using (var tr = db.TransactionManager.StartTransaction())
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br)
                        foreach (ObjectId a in br.AttributeCollection) capas.Add(((AttributeReference)tr.GetObject(a, OpenMode.ForRead)).Layer);
            return capas.ToArray();
        });

        [Fact]
        public void ImportarCsvDetectsCrtm05AndInsertsPointsAndLabelledBlocks()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            var csv = Archivo("lote.csv", string.Format(Puntos, ","));
            string estado = null, salida;
            // On a system whose decimal mark is a comma (es-CR) the points land in the same place.
            var cultura = Cad.OnUi(() => CultureInfo.CurrentCulture);
            // The culture is changed on the UI thread and restored in finally, so a failure cannot
            // leave later tests parsing with decimal commas.
            Cad.OnUi(() => CultureInfo.CurrentCulture = new CultureInfo("es-CR"));
            // The steps are: open the file dialog (answered by Dialogo with the CSV path),
            // snapshot the dialog, and accept. LIST then prints the inserted entities.
            try { salida = Correr("ImportarCSV\nLIST", Con<ImportarCsvForm>(f => Pulsar(f, "Seleccionar archivo..."), f => estado = Estado(f), f => Pulsar(f, "Aceptar")), Dialogo(csv)); }
            finally { Cad.OnUi(() => CultureInfo.CurrentCulture = cultura); }

            // The comma separator and CRTM05 are detected from the data. The first row counts as
            // data, and columns 0 to 4 map in order; 1101234.890 shows as 1101234.89.
            Assert.Equal("Coma (,) CRTM05 | Etiqueta=0:True Este (X)=1:True Norte (Y)=2:True Altitud=3:True Descripción=4:True | P1 491234.567 1101234.89 1150.25 LINDERO", estado);
            // Both the points and the blocks go on a layer named after the file's base name
            // ("lote"). Each point keeps its altitude as Z, while the block is inserted at Z=0 and
            // carries the altitude in ALT.
            Assert.Equal(4, Regex.Matches(salida, @"POINT capa=PUNTOS_lote ").Count);
            Assert.Contains("POINT capa=PUNTOS_lote color=BYLAYER en X=491280.5 Y=1101200.25 Z=1151.75", salida);
            Assert.Contains("INSERT capa=PUNTOS_lote color=BYLAYER bloque=\"PUNTOS_lote_BLK\" en X=491234.567 Y=1101234.89 Z=0 rotación=0 escala=1\n" +
                            "    atributo ETIQ=\"P1\"\n    atributo DESC=\"LINDERO\"\n    atributo ALT=\"1150.25\"", salida);
            Assert.Equal(4, Regex.Matches(salida, "INSERT capa=PUNTOS_lote ").Count);
            Assert.Equal(new[] { "ALT_lote", "DESC_lote", "ETIQ_lote" }, CapasAtributos());
        }

        [Fact]
        public void ImportarCsvReadsSemicolonsFromRowTwoWithTheColumnsMappedByHand()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            // Decimal commas, as semicolon-separated files carry them.
            var csv = Archivo("finca.txt", "Punto;Este;Norte;Altitud;Descripcion\n" + string.Format(Puntos, ";").Replace('.', ','));
            string estado = null;
            Action<Form> mapear = f =>
            {
                // The first grid is the mapping grid, and colCSV is its column of CSV column
                // choices.
                var grid = Cad.All(f).OfType<DataGridView>().First();
                var opciones = ((DataGridViewComboBoxColumn)grid.Columns["colCSV"]).Items.Cast<string>().ToList();
                foreach (DataGridViewRow r in grid.Rows)
                {
                    // Row n gets the option at index n+1, so the first option in the list is never
                    // chosen.
                    r.Cells["colCSV"].Value = opciones[r.Index + 1];
                    r.Cells["colActivo"].Value = true;
                }
                // The start-row box is found by its current text "1", and set to 2 so the header
                // line is skipped, which the check that "Punto" never reaches the drawing
                // confirms.
                Cad.All(f).OfType<TextBox>().First(t => t.Text == "1").Text = "2";
                estado = Estado(f);
            };
            // The first Aceptar comes before any mapping, is refused with "Mapeo incompleto" and
            // leaves the dialog open. The steps then map the columns and accept again.
            var salida = Correr("ImportarCSV\nLIST", Con<ImportarCsvForm>(f => Pulsar(f, "Seleccionar archivo..."), f => Pulsar(f, "Aceptar"), mapear, f => Pulsar(f, "Aceptar")), Dialogo(csv));

            Assert.Contains("Mapeo incompleto", Cad.Seen);
            Assert.Equal("Punto y coma (;) Local | Etiqueta=0:True Este (X)=1:True Norte (Y)=2:True Altitud=3:True Descripción=4:True | P1 491234.567 1101234.89 1150.25 LINDERO", estado);
            Assert.Equal(4, Regex.Matches(salida, @"POINT capa=PUNTOS_finca ").Count);
            Assert.Contains("INSERT capa=PUNTOS_finca color=BYLAYER bloque=\"PUNTOS_finca_BLK\" en X=491350.125 Y=1101250.75 Z=0 rotación=0 escala=1\n" +
                            "    atributo ETIQ=\"P3\"\n    atributo DESC=\"POSTE\"\n    atributo ALT=\"1149\"", salida);
            Assert.DoesNotContain("Punto", salida);
        }

        [Fact]
        public void ImportarCsvConvertsWgs84ToCrtm05()
        {
            Cad.Start();
            const string lonLat = "A,-84.08,9.93,1150,X\nB,-84.081,9.931,1151,Y\nC,-84.082,9.932,1152,Z\nD,-84.083,9.933,1153,W\n";
            // Longitude first, then latitude first: both lie within ±90, and the longitude is X either way.
            foreach (var (texto, mapeo) in new[] { (lonLat, "Este (X)=1:True Norte (Y)=2:True"),
                (Regex.Replace(lonLat, @"^(\w),([-\d.]+),([-\d.]+)", "$1,$3,$2", RegexOptions.Multiline), "Este (X)=2:True Norte (Y)=1:True") })
            {
                Cad.OnUi(() => Host.NewDrawing());
                var csv = Archivo("gps.csv", texto);
                string estado = null;
                var salida = Correr("ImportarCSV\nLIST", Con<ImportarCsvForm>(f => Pulsar(f, "Seleccionar archivo..."), f => Marcar(f, "WGS84 → CRTM05"), f => estado = Estado(f), f => Pulsar(f, "Aceptar")), Dialogo(csv));

                // The reference values for point C come from the same converter; note the outputs
                // are in north, east order.
                GeoUtils.WGS84_a_CRTM05_Proyectado(9.932, -84.082, 1152, out double norte, out double este, out _);
                // Estado shows every checked radio button: the separator, the detected WGS84 and
                // the chosen conversion. StartsWith leaves the altitude, description and preview
                // parts unchecked.
                Assert.StartsWith("Coma (,) WGS84 WGS84 → CRTM05 | Etiqueta=0:True " + mapeo, estado);
                // Two NextMatch calls give the third POINT line, which is point C when points are
                // listed in file order.
                var punto = Regex.Match(salida, @"POINT capa=PUNTOS_gps color=BYLAYER en X=([\d.]+) Y=([\d.]+)").NextMatch().NextMatch();
                Assert.Equal(este, double.Parse(punto.Groups[1].Value, CultureInfo.InvariantCulture), 3);
                Assert.Equal(norte, double.Parse(punto.Groups[2].Value, CultureInfo.InvariantCulture), 3);
                // An easting in this range shows the degrees were projected and not written out
                // raw.
                Assert.InRange(este, 480000, 500000);
                Assert.Equal(4, Regex.Matches(salida, "INSERT capa=PUNTOS_gps ").Count);
                // The label, description and altitude columns come through the conversion.
                Assert.Contains("\n    atributo ETIQ=\"C\"\n    atributo DESC=\"Z\"\n    atributo ALT=\"1152\"", salida);
            }
        }

        /// <summary>
        /// Draws a closed polyline whose first point is at Z 5 (0,0 → 10,0 → 10,6, then C closes
        /// it) and an open one (20,0 → 30,4 → 40,4); the blank line ends the second PLINE.
        /// </summary>
        const string Polilineas = "PLINE\n0,0,5\n10,0\n10,6\nC\nPLINE\n20,0\n30,4\n40,4\n\n";

        [Fact]
        public void ExportarPolCsvWritesVerticesAndMidpointsOfTheSelectedOrPickedPoints()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            var csv = Archivo("auto.csv");
            // Picks ";" in the first combo box as the output separator.
            Action<ExportarPolCsvForm> puntoYComa = f => Cad.All(f).OfType<ComboBox>().First().SelectedItem = ";";
            // The output is kept so the "Creado" messages give the handles of the drawn polylines
            // later.
            var salida = Correr(Polilineas);
            // An old-style 2D polyline at an elevation.
            Cad.OnUi(() =>
            {
                var db = HostApplicationServices.WorkingDatabase;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The polyline is appended to the space before its vertices, as AutoCAD
                    // requires a Polyline2d to be in the database before AppendVertex.
                    var p2d = new Polyline2d { Elevation = 7 };
                    ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(p2d);
                    p2d.AppendVertex(new Vertex2d(new Point3d(50, 0, 0), 0, 0, 0, 0));
                    p2d.AppendVertex(new Vertex2d(new Point3d(60, 2, 0), 0, 0, 0, 0));
                    tr.Commit();
                }
                return 0;
            });
            // A manual selection cancelled at the polyline prompt keeps the automatic one.
            Correr("ExportarPolCSV\nALL\nESC",
                Con(puntoYComa, f => Pulsar(f, "Selección Automática"), f => Pulsar(f, "Selección Manual"), f => Pulsar(f, "Exportar CSV")), Dialogo(csv));
            // Each row is name;north;east;Z. The closed Pol1 ends with MEDIO3, the midpoint (5,3)
            // of its closing side 10,6 → 0,0, and has no FINAL. The open polylines end with FINAL.
            // Pol3's midpoint (55,1) takes elevation 7.
            Assert.Equal(new[]
            {
                "Pol1-INICIO;0.0000;0.0000;5.0000", "Pol1-MEDIO1;0.0000;5.0000;5.0000", "Pol1-VERTICE1;0.0000;10.0000;5.0000",
                "Pol1-MEDIO2;3.0000;10.0000;5.0000", "Pol1-VERTICE2;6.0000;10.0000;5.0000", "Pol1-MEDIO3;3.0000;5.0000;5.0000",
                "Pol2-INICIO;0.0000;20.0000;0.0000", "Pol2-MEDIO1;2.0000;25.0000;0.0000", "Pol2-VERTICE1;4.0000;30.0000;0.0000",
                "Pol2-MEDIO2;4.0000;35.0000;0.0000", "Pol2-FINAL;4.0000;40.0000;0.0000",
                "Pol3-INICIO;0.0000;50.0000;7.0000", "Pol3-MEDIO1;1.0000;55.0000;7.0000", "Pol3-FINAL;2.0000;60.0000;7.0000"
            }, File.ReadAllLines(csv));

            var manual = Archivo("manual.csv");
            // The second "Creado" message carries the handle of the open polyline.
            string abierta = Regex.Matches(salida, @"Creado (\w+)")[1].Groups[1].Value;
            // The polyline is picked by handle. 25,2 gets label L1, altitude 12.5 and a
            // description. For 35,4 the blank answers leave the next label L2, altitude 0 and no
            // description. No separator step runs here, so the file is comma-separated.
            salida = Correr($"ExportarPolCSV\n{abierta}\n25,2\nL1\n12.5\nesquina norte\nS\n35,4\n\n\n\nN\nLIST",
                Con<ExportarPolCsvForm>(f => Pulsar(f, "Selección Manual"), f => Pulsar(f, "Exportar CSV")), Dialogo(manual));
            Assert.Equal(new[] { "L1,2.0000,25.0000,12.5000,esquina norte", "L2,4.0000,35.0000,0.0000" }, File.ReadAllLines(manual));
            Assert.DoesNotContain("CIRCLE", salida);
        }

        [Fact]
        public void ExportarShpWritesClosedPolylinesAsPolygonsAndOpenOnesAsLines()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            var shp = Archivo("lotes.shp");
            // With no dialog handler the save dialog is shown and left unanswered, so nothing may
            // be written to the folder.
            Correr(Polilineas + "ExportarSHP\nALL");
            Assert.Contains("Guardar Shapefile", Cad.Seen);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(shp)));

            var salida = Correr("ExportarSHP\nALL", Dialogo(shp));
            // The chosen base name gets the suffixes _poligonos and _lineas; ChangeExtension with
            // null strips ".shp".
            var poligono = Shapefile.ReadAllFeatures(Path.ChangeExtension(shp, null) + "_poligonos.shp").Single();
            var linea = Shapefile.ReadAllFeatures(Path.ChangeExtension(shp, null) + "_lineas.shp").Single();
            // Shapefiles keep outer rings clockwise.
            Assert.Equal("MULTIPOLYGON (((0 0, 10 6, 10 0, 0 0)))", poligono.Geometry.AsText());
            Assert.Equal("MULTILINESTRING ((20 0, 30 4, 40 4))", linea.Geometry.AsText());
            Assert.Equal("0", linea.Attributes["CAPA"]);
        }

        [Fact]
        public void MenuImportarExportarButtonsRunTheirCommands()
        {
            Cad.Start();
            foreach (var (comando, vista) in new[] { ("ExportarSHP", "Seleccione las polilíneas a exportar"), ("ImportarCSV", "Importar Coordenadas CSV"),
                ("ABRIRPLOTDIALOGMARCO", "Seleccione el marco"), ("ExportarPolCSV", "Exportar Polígonos/Polilíneas a CSV") })
            {
                // The menu is shown modally, and its handler clicks the button named after the
                // command. Correr("") then lets the queued command run, and its prompt or window
                // title must show up in the output or in Cad.Seen.
                Cad.OnUi(() => { using (var m = new MenuImportarExportarForm()) return m.ShowDialog(); },
                    Con<MenuImportarExportarForm>(m => Cad.Find<Button>(m, comando).PerformClick()));
                var salida = Correr("");
                Assert.Contains(vista, salida + string.Join("|", Cad.Seen));
            }
        }
    }
}
