/*
 * Drives the surface tools end to end, through the palette's buttons and commands, on drawings of
 * 3D points. Each test starts from a fresh drawing with no surfaces and fixed contour settings.
 * Entities are then read back by layer. The Palette helper queues an Idle handler that clicks a
 * palette button once CIVILTOOLSMENU has opened it. Form handlers passed to Cad.Run answer the
 * dialogs each button raises. Surfaces made one after another are named TIN_SURFACE, then
 * TIN_SURFACE_2, and the tests rely on that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ALNOTRO.Tests
{
    /// <summary>
    /// Surfaces on the plane z = 0.1·x + 100, sampled at x = 5, 12, … 54 and y = 0, 10, 20
    /// (24 points, 28 Delaunay triangles over 49 × 20 m).
    /// </summary>
    public class SurfaceTests : IDisposable
    {
        /// <summary>Closes the palette each test opened.</summary>
        public void Dispose() => Cad.OnUi(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Name == "PaletteSet").ToList()) f.Hide(); return 0; });

        /// <summary>
        /// These eight x values are 7 m apart. With y = 0, 10 and 20 they give 24 points over 49 ×
        /// 20 m. On z = 0.1·x + 100 they span z = 100.5 to 105.4, so whole-metre contours are 101
        /// to 105.
        /// </summary>
        static readonly double[] Xs = { 5, 12, 19, 26, 33, 40, 47, 54 };

        /// <summary>
        /// Emits one POINT command per (x, y) pair, with x in the outer loop. Invariant formatting
        /// keeps '.' as the decimal separator so the command line parses it. The elevation depends
        /// only on x.
        /// </summary>
        static string Puntos(IEnumerable<double> xs, IEnumerable<double> ys, Func<double, double> z) =>
            string.Concat(from x in xs from y in ys select FormattableString.Invariant($"POINT\n{x},{y},{z(x)}\n"));

        /// <summary>A fresh drawing, no surfaces, and the contour settings the tests expect.</summary>
        static void NuevoDibujo()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            // Clearing the surfaces makes the next TIN take the name TIN_SURFACE again. The
            // settings below fix index contours at every 5 m, drawn in colour 30, which the
            // assertions check.
            CurrentSurfaceManager.ClearAll();
            SettingsManager.IntervaloEtiquetaColor = 5;
            SettingsManager.TamanoTextoEtiqueta = 1;
            SettingsManager.NivelSuavizadoCurvas = 0;
            SettingsManager.ColorCurvaNivel = 30;
            SettingsManager.EnableRefineSurface = false;
        }

        /// <summary>Draws the points and makes the TIN with the palette's button.</summary>
        static TinSurface CrearTin(string puntos)
        {
            Cad.Run(puntos);
            // The input "ALL" answers the selection prompt, so every point in the drawing goes
            // into the TIN.
            Palette("Crear TIN desde Puntos", "ALL");
            return CurrentSurfaceManager.ActiveTinSurface;
        }

        static TinSurface TinDelPlano()
        {
            NuevoDibujo();
            return CrearTin(Puntos(Xs, new double[] { 0, 10, 20 }, x => 100 + 0.1 * x));
        }

        /// <summary>Opens the palette with CIVILTOOLSMENU, then (optionally picking a TIN in its list) clicks a button; the input answers its prompts.</summary>
        static string Palette(string boton, string input, params Func<Form, bool>[] handlers) => Palette(boton, null, input, handlers);
        static string Palette(string boton, string tin, string input, params Func<Form, bool>[] handlers)
        {
            // The handler acts only on the second Idle event and then unsubscribes itself, so it
            // clicks once per call. It is attached before Cad.Run so that it fires while
            // CIVILTOOLSMENU runs.
            int veces = 0;
            EventHandler idle = null;
            idle = (s, e) =>
            {
                if (++veces < 2) return;
                AcApp.Idle -= idle;
                var paleta = PaletteWindow();
                // The TIN name, when given, is picked in the palette's first ComboBox before the
                // button is clicked.
                if (tin != null) Cad.All(paleta).OfType<ComboBox>().First().SelectedItem = tin;
                Cad.All(paleta).OfType<Button>().First(b => b.Text == boton).PerformClick();
            };
            AcApp.Idle += idle;
            return Cad.Run("CIVILTOOLSMENU\n" + input, handlers);
        }

        /// <summary>
        /// Finds the palette by its title and throws if it is not open.
        /// </summary>
        static Form PaletteWindow() => Application.OpenForms.Cast<Form>().First(f => f.Text == "Herramientas Civiles ALNOTRO");

        /// <summary>
        /// ToList runs inside the using block, so every entity is read before the transaction is
        /// disposed.
        /// </summary>
        static List<Entity> Capa(string capa)
        {
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Where(e => e.Layer == capa).ToList();
        }

        /// <summary>Answers a file dialog with the path.</summary>
        static Func<Form, bool> Archivo(string path) => f =>
        {
            // Only file dialogs are handled. The path goes into the editable ComboBox, and Save or
            // Open is clicked, whichever exists, so one handler serves both export and import.
            if (f.GetType().Name != "DialogForm") return false;
            Cad.All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Cad.Click(f, Cad.All(f).OfType<Button>().Any(b => b.Text == "Save") ? "Save" : "Open");
            return true;
        };

        /// <summary>
        /// Answers the message box with the given title by clicking the given button. It declines
        /// any other form.
        /// </summary>
        static Func<Form, bool> Responder(string titulo, string boton) => f =>
        {
            if (f.Text != titulo) return false;
            Cad.Click(f, boton);
            return true;
        };

        /// <summary>
        /// A unique file name under Cad.Home, so the runs do not overwrite each other's files.
        /// </summary>
        static string Temp(string ext) => Path.Combine(Cad.Home, Guid.NewGuid().ToString("N") + ext);

        [Fact]
        public void PaletteCreatesTheActiveTinFromPointsAndListShowsItsTrianglesAndOutline()
        {
            var tin = TinDelPlano();
            Assert.Equal("TIN_SURFACE", tin.Name);
            Assert.Equal(Enumerable.Range(1, 24), tin.Vertices.Select(v => v.Id));
            // Eight x by three y samples make 7 × 2 cells, each split into two triangles: 28.
            Assert.Equal(28, tin.Triangles.Count);
            // The triangles tile the 49 × 20 rectangle without overlapping.
            Assert.Equal(980, tin.Triangles.Sum(t =>
                Math.Abs((t.V2.Coordinates.X - t.V1.Coordinates.X) * (t.V3.Coordinates.Y - t.V1.Coordinates.Y) -
                         (t.V2.Coordinates.Y - t.V1.Coordinates.Y) * (t.V3.Coordinates.X - t.V1.Coordinates.X)) / 2), 6);
            var paleta = PaletteWindow();
            Assert.Equal("TIN_SURFACE", Cad.All(paleta).OfType<ComboBox>().First().SelectedItem);
            Assert.Contains(Cad.All(paleta).OfType<Label>(), l => l.Text == "TIN Activo: TIN_SURFACE (24 V, 28 T)");

            var list = Cad.Run("LIST");
            // LIST shows each triangle as a closed 3-vertex polyline on the TIN's layer, plus one
            // 4-vertex outline of area 980.
            Assert.Equal(28, list.Split('\n').Count(l => l.Contains("POLYLINE capa=TIN_SURFACE") && l.Contains("cerrada vértices=3")));
            Assert.Single(list.Split('\n'), l => l.Contains("POLYLINE capa=TIN_Boundary") && l.Contains("cerrada vértices=4 Área=980"));
        }

        [Fact]
        public void CreatingATinFromFewerThanThreeDistinctPointsOnlyWarns()
        {
            NuevoDibujo();
            // The first two points share x, y = 0,0, so only two distinct positions remain.
            Cad.Run("POINT\n0,0,1\nPOINT\n0,0,2\nPOINT\n5,5,1\n");
            var output = Palette("Crear TIN desde Puntos", "ALL");
            Assert.Contains("Se necesitan al menos 3 puntos distintos", output);
            Assert.Empty(CurrentSurfaceManager.AllSurfaces);
        }

        [Fact]
        public void GenerarCurvasDrawsEachWholeElevationOnThePlaneAndLabelsTheIndexContour()
        {
            TinDelPlano();
            var output = Cad.Run("ALNOTRO_GenerarCurvas\n1");
            Assert.Contains("5 curvas generadas para 'TIN_SURFACE'", output);
            var curvas = Capa("C3D_Contours").Cast<Polyline>().OrderBy(p => p.Elevation).ToList();
            // Elevations are rounded because levels may be computed as sums that drift slightly.
            Assert.Equal(new double[] { 101, 102, 103, 104, 105 }, curvas.Select(p => Math.Round(p.Elevation, 9)));
            foreach (var c in curvas)
            {
                for (int i = 0; i < c.NumberOfVertices; i++)
                    Assert.Equal((c.Elevation - 100) / 0.1, c.GetPoint2dAt(i).X, 6);
                // Each contour crosses the full y range, 0 to 20, so its length is 20.
                Assert.Equal(20, c.Length, 6);
                // Only 105, a multiple of the interval of 5, is an index contour in colour 30; the
                // rest are drawn in colour 7.
                Assert.Equal(c.Elevation == 105 ? 30 : 7, c.ColorIndex);
            }
            var etiqueta = Assert.Single(Capa("C3D_Contour_Labels").Cast<MText>());
            Assert.Equal("105.00", etiqueta.Contents);
            // The label sits on the 105 contour, whose x is (105 − 100)/0.1 = 50.
            Assert.Equal(50, etiqueta.Location.X, 6);

            // Every 0.1 m: the levels are sums (104.999…) and some pass through the vertices at x = 12, 19, …
            TinDelPlano();
            Cad.Run("ALNOTRO_GenerarCurvas\n0.1");
            curvas = Capa("C3D_Contours").Cast<Polyline>().ToList();
            Assert.Equal(48, curvas.Count);
            foreach (var c in curvas)
                for (int i = 1; i < c.NumberOfVertices; i++)
                    Assert.True(c.GetPoint2dAt(i - 1).GetDistanceTo(c.GetPoint2dAt(i)) > 1e-6);
            // At 0.1 m spacing the 105 level is matched after rounding to 6 decimals. It must
            // still get the index colour and the only label.
            Assert.Equal(30, curvas.Single(c => Math.Round(c.Elevation, 6) == 105).ColorIndex);
            Assert.Equal("105.00", Assert.Single(Capa("C3D_Contour_Labels").Cast<MText>()).Contents);
        }

        [Fact]
        public void GenerarCurvasKeepsContoursThatCrossOnlyACornerTriangle()
        {
            // z = 100 + 0.05·x + 0.02·y on a 3 × 3 grid plus 25,75: levels 101 and 106 each cross
            // only a corner triangle.
            NuevoDibujo();
            // A 3 × 3 grid 50 m apart plus an interior point at 25,75. The elevations run from 100
            // at 0,0 to 107 at 100,100.
            var g = new double[] { 0, 50, 100 };
            CrearTin(string.Concat(from p in (from x in g from y in g select new[] { x, y }).Concat(new[] { new double[] { 25, 75 } })
                                   select FormattableString.Invariant($"POINT\n{p[0]},{p[1]},{100 + 0.05 * p[0] + 0.02 * p[1]}\n")));
            Assert.Contains("6 curvas generadas", Cad.Run("ALNOTRO_GenerarCurvas\n1"));
            var curvas = Capa("C3D_Contours").Cast<Polyline>().OrderBy(p => p.Elevation).ToList();
            Assert.Equal(new double[] { 101, 102, 103, 104, 105, 106 }, curvas.Select(p => Math.Round(p.Elevation, 9)));
            foreach (var c in curvas)
                for (int i = 0; i < c.NumberOfVertices; i++)
                    Assert.Equal(c.Elevation - 100, 0.05 * c.GetPoint2dAt(i).X + 0.02 * c.GetPoint2dAt(i).Y, 6);
        }

        [Fact]
        public void EtiquetarCurvasExistentesLabelsAndColoursOnlyTheIndexContours()
        {
            NuevoDibujo();
            // Three polylines at elevations 100, 105 and 101 on layer 0. Each empty line ends one
            // PLINE.
            Cad.Run("PLINE\n0,0,100\n50,0,100\n\nPLINE\n0,10,105\n50,10,105\n\nPLINE\n0,20,101\n50,20,101\n\n");
            Cad.Run("ALNOTRO_EtiquetarCurvasExistentes\nALL");
            Assert.Contains("Etiquetar Curvas", Cad.Seen);
            var curvas = Capa("0").Cast<Polyline>().ToDictionary(p => p.Elevation);
            // Elevations 100 and 105 are multiples of the interval of 5, so they take colour 30
            // and get a label. 101 gets neither.
            Assert.Equal(30, curvas[100].ColorIndex);
            Assert.Equal(30, curvas[105].ColorIndex);
            Assert.NotEqual(30, curvas[101].ColorIndex);
            Assert.Equal(new[] { "100.00", "105.00" }, Capa("C3D_Contour_Labels").Cast<MText>().Select(t => t.Contents).OrderBy(t => t));
        }

        [Fact]
        public void ExportsWriteThePointsAndFacesAndImportReadsTheLandXmlBack()
        {
            var tin = TinDelPlano();
            string xml = Temp(".xml");
            // The export command raises a save dialog, which Archivo answers with the path.
            Cad.Run("ALNOTRO_ExportarLandXML", Archivo(xml));
            Assert.Contains("Exportación Completa", Cad.Seen);
            var doc = System.Xml.Linq.XDocument.Load(xml);
            // Elements are matched by local name, ignoring the LandXML namespace: one P per vertex
            // and one F per triangle.
            Assert.Equal(24, doc.Descendants().Count(e => e.Name.LocalName == "P"));
            Assert.Equal(28, doc.Descendants().Count(e => e.Name.LocalName == "F"));

            var archivos = new Dictionary<string, string>();
            foreach (var formato in new[] { "LandXML", "DXF", "CSV", "TXT", "OBJ", "STL" })
            {
                archivos[formato] = Temp("." + formato.ToLowerInvariant());
                // For each format, the "Exportar Superficie" form gets the format name typed into
                // its first TextBox. Then the save dialog receives that format's file.
                Palette("Exportar TIN", "", f =>
                {
                    if (f.Text != "Exportar Superficie") return false;
                    Cad.All(f).OfType<TextBox>().First().Text = formato;
                    Cad.Click(f, "OK");
                    return true;
                }, Archivo(archivos[formato]));
            }
            string Leer(string f) => File.ReadAllText(archivos[f]);
            int Cuenta(string f, string s) => Leer(f).Split('\n').Count(l => l.StartsWith(s));
            // LandXML faces are counted by their 10-space indented <F> lines.
            Assert.Equal(28, Cuenta("LandXML", "          <F>"));
            Assert.Equal(28, Cuenta("DXF", "3DFACE"));
            Assert.Equal(28, Cuenta("STL", "facet normal"));
            Assert.Equal(24, Cuenta("OBJ", "v "));
            Assert.Equal(28, Cuenta("OBJ", "f "));
            var filas = Leer("CSV").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
            // The CSV has a header row, then one id,x,y,z row per vertex, in the TIN's vertex
            // order.
            Assert.Equal(tin.Vertices.Select(v => FormattableString.Invariant($"{v.Id},{v.Coordinates.X},{v.Coordinates.Y},{v.Coordinates.Z}")), filas.Select(l => l.Trim()));
            Assert.Equal(24, Leer("TXT").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);

            Palette("Importar TIN", "", Archivo(xml));
            var leida = CurrentSurfaceManager.ActiveTinSurface;
            // TIN_SURFACE already exists, so the imported copy is named TIN_SURFACE_2. It must
            // keep the same ids, coordinates and triangles, and draw its 28 faces on its own
            // layer.
            Assert.Equal("TIN_SURFACE_2", leida.Name);
            Assert.Equal(tin.Vertices.Select(v => (v.Id, v.Coordinates)), leida.Vertices.Select(v => (v.Id, v.Coordinates)));
            Assert.Equal(tin.Triangles.Select(t => (t.V1_Id, t.V2_Id, t.V3_Id)), leida.Triangles.Select(t => (t.V1_Id, t.V2_Id, t.V3_Id)));
            Assert.Equal(28, Capa("TIN_SURFACE_2").Count);
        }

        [Fact]
        public void AreaIsExactAndParallelSurfacesOneMetreApartGiveTheSquaresArea()
        {
            TinDelPlano();
            var output = Palette("Calcular Área 2D/3D", "");
            // A plane of slope 0.1 has a true-to-plan area ratio of √(1 + 0.1²) = √1.01, so the 3D
            // area is 980·√1.01.
            Assert.Contains("Área 2D = 980.000 m², Área 3D = " + (980 * Math.Sqrt(1.01)).ToString("F3", CultureInfo.InvariantCulture), output);

            // Over the same 10 × 10 square: 4 corner points at z = 0, 9 grid points at z = 1.
            NuevoDibujo();
            // Four corners at z = 0 become TIN_SURFACE. The new drawing keeps those points out of
            // the second TIN, made of nine points at z = 1. The design lies 1 m above over 100 m²,
            // giving 100 m³ of fill.
            CrearTin(Puntos(new double[] { 0, 10 }, new double[] { 0, 10 }, x => 0));
            Cad.OnUi(() => Host.NewDrawing());
            CrearTin(Puntos(new double[] { 0, 5, 10 }, new double[] { 0, 5, 10 }, x => 1));
            // Each TIN is picked in the palette's list before its button is clicked.
            Palette("Fijar como T. Original", "TIN_SURFACE", "");
            Assert.Contains("Civil Tools", Cad.Seen);
            Palette("Fijar como T. Diseño", "TIN_SURFACE_2", "");
            output = Palette("Calcular Volumen (2 TINs)", "");
            Assert.Contains("sobre 100.000 m²: Corte = 0.000 m³, Relleno = 100.000 m³", output);
        }

        [Fact]
        public void VolumeSplitsCutFromFillWhereTheSurfacesCrossAndNeedsBothSurfaces()
        {
            NuevoDibujo();
            // With neither surface set, the volume button only warns.
            var output = Palette("Calcular Volumen (2 TINs)", "");
            Assert.Contains("Fije primero el Terreno Original y la Superficie de Diseño.", output);

            // Flat ground at 0; a design z = x − 5 over the same square: 125 m³ of cut and of fill.
            var original = CrearTin(Puntos(new double[] { 0, 10 }, new double[] { 0, 10 }, x => 0));
            Cad.OnUi(() => Host.NewDrawing());
            // The design z = x − 5 lies below the ground for x < 5. Cut is ∫₀⁵(5 − x)·10 dx = 125,
            // and fill is the same over 5..10, so the net is 0.
            var diseno = CrearTin(Puntos(new double[] { 0, 10 }, new double[] { 0, 10 }, x => x - 5));
            // Here the surfaces are set through the manager directly, not through the palette
            // buttons.
            CurrentSurfaceManager.SetOriginalSurface(original);
            CurrentSurfaceManager.SetDesignSurface(diseno);
            output = Palette("Calcular Volumen (2 TINs)", "");
            Assert.Contains("Corte = 125.000 m³, Relleno = 125.000 m³, Neto = 0.000 m³", output);
        }

        [Fact]
        public void SlopeMapPutsEveryTriangleOfTheTenPercentPlaneInItsClass()
        {
            TinDelPlano();
            var output = Palette("Generar Mapa de Pendientes", "");
            // The plane's slope is 10 %, so all 28 triangles fall into the 8 - 15 % class.
            Assert.Contains("Pendiente 8 - 15 %: 28 triángulos.", output);
            Assert.Contains("Pendiente 3 - 8 %: 0 triángulos.", output);
            var rellenos = Capa("TIN_Pendientes").OfType<Hatch>().ToList();
            // 28 triangles, all yellow, and one legend square per class.
            Assert.Equal(28 + 7, rellenos.Count);
            Assert.Equal(29, rellenos.Count(h => h.ColorIndex == 2));
            Assert.Equal(8, Capa("TIN_Pendientes").OfType<DBText>().Count());
        }

        /// <summary>
        /// Handles the profile options form. It clicks the first "Seleccionar..." button, applies
        /// the test's changes, then clicks Generar.
        /// </summary>
        static Func<Form, bool> Perfil(Action<PerfilOptionsForm> ajustar) => f =>
        {
            if (!(f is PerfilOptionsForm p)) return false;
            Cad.All(f).OfType<Button>().First(b => b.Text == "Seleccionar...").PerformClick();
            ajustar(p);
            Cad.Click(f, "Generar");
            return true;
        };

        static string Eje()
        {
            // A 49 m axis along y = 5 from x = 5 to 54. Its handle answers the command's selection
            // prompt.
            Cad.Run("PLINE\n5,5\n54,5\n\n");
            return Capa("0").OfType<Polyline>().Single().Handle.ToString();
        }

        [Fact]
        public void ProfileFollowsThePlaneAtEachStationWithGridAxesLabelsAndCsv()
        {
            TinDelPlano();
            string csv = Temp(".csv"), eje = Eje();
            Cad.Run("GenerarPerfilesDesdeTIN\n" + eje, Perfil(p => { }), Responder("Exportar", "Yes"), Archivo(csv));
            Assert.Contains("Perfil TIN", Cad.Seen);
            var perfil = Capa("PerfilLongitudinal").Cast<Polyline>().Single();
            // With the default options the samples fall every 5 m, from station 0 to 45. At
            // station s the axis is at x = 5 + s, so z = 100.5 + 0.1·s, e.g. 103.0 at s = 25.
            Assert.Equal(10, perfil.NumberOfVertices);
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(5.0 * i, perfil.GetPoint2dAt(i).X, 9);
                Assert.Equal(100.5 + 0.5 * i, perfil.GetPoint2dAt(i).Y, 6);
            }
            Assert.NotEmpty(Capa("RejillaPerfil"));
            Assert.Equal(2, Capa("EjesPerfil").Count);
            Assert.Contains(Capa("EtiquetasPerfil").OfType<DBText>(), t => t.TextString == "0+045.00");
            // The CSV has a header row, then station;elevation rows with 2 and 3 decimals.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => FormattableString.Invariant($"{5.0 * i:F2};{100.5 + 0.5 * i:F3}")),
                File.ReadAllLines(csv).Skip(1));

            // Every 0.1 m, labelled every 10 m: the stations are sums (9.99999…).
            Cad.Run("GenerarPerfilesDesdeTIN\n" + eje, Perfil(p =>
            {
                // The spacing field is found by its minimum of 0.01, and the label interval by its
                // group box "Etiquetas de PK".
                Cad.All(p).OfType<NumericUpDown>().First(n => n.Minimum == 0.01M).Value = 0.1M;
                Cad.All(p).OfType<NumericUpDown>().First(n => n.Parent.Text == "Etiquetas de PK").Value = 10;
            }), Responder("Exportar", "No"));
            var etiquetas = Capa("EtiquetasPerfil").OfType<DBText>().Select(t => t.TextString).ToList();
            // Stations built by adding 0.1 come out as 9.99999… and similar, yet labels must still
            // appear at each 10 m.
            Assert.All(new[] { "0+010.00", "0+020.00", "0+030.00", "0+040.00" }, e => Assert.Contains(e, etiquetas));
        }

        [Fact]
        public void ProfileOptionsOpenAgainAfterASamplesRunWithoutStationLabels()
        {
            TinDelPlano();
            string capa = null;
            // The command receives the axis handle and then the layer name. The handler clicks the
            // last "Seleccionar..." button and reads the layer from the "Apariencia" box. It then
            // switches to a fixed count of 8 points and turns off station labels.
            Cad.Run("ConfigurarPerfilLongitudinal\n" + Eje() + "\nPerfilLongitudinal", Perfil(p =>
            {
                Cad.All(p).OfType<Button>().Last(b => b.Text == "Seleccionar...").PerformClick();
                capa = Cad.All(p).OfType<TextBox>().Single(t => t.Parent.Text == "Apariencia").Text;
                Cad.All(p).OfType<RadioButton>().First(r => r.Text == "Número de puntos").Checked = true;
                Cad.All(p).OfType<NumericUpDown>().First(n => n.Minimum == 2).Value = 8;
                Cad.All(p).OfType<CheckBox>().First(c => c.Text == "Etiquetar PK principales").Checked = false;
            }), Responder("Exportar", "No"));
            Assert.Equal("PerfilLongitudinal", capa);
            Assert.Equal(8, Capa("PerfilLongitudinal").Cast<Polyline>().Single().NumberOfVertices);

            decimal[] valores = null;
            var output = Cad.Run("GenerarPerfilesDesdeTIN", f =>
            {
                if (!(f is PerfilOptionsForm)) return false;
                // Reopening the options after that run must work without an error. The first three
                // numeric fields read 5, 50 and 100, and the form is then cancelled.
                valores = Cad.All(f).OfType<NumericUpDown>().Take(3).Select(n => n.Value).ToArray();
                Cad.Click(f, "Cancelar");
                return true;
            });
            Assert.DoesNotContain("Error", output);
            Assert.Equal(new decimal[] { 5, 50, 100 }, valores);
        }

        [Fact]
        public void PaletteDeletesTheSelectedTinWithTheEntitiesOfItsLayers()
        {
            TinDelPlano();
            // A second TIN (of all the points), and the points' layer locked.
            var otra = CrearTin(Puntos(new double[] { 0, 10 }, new double[] { 30, 40 }, x => 0));
            var capas = (LayerTable)AcApp.DocumentManager.MdiActiveDocument.Database.LayerTableId.GetObject(OpenMode.ForRead);
            ((LayerTableRecord)capas["0"].GetObject(OpenMode.ForWrite)).IsLocked = true;
            Palette("Eliminar TIN Seleccionada", "TIN_SURFACE", "", Responder("Confirmar eliminación", "Yes"));
            Assert.Empty(Capa("TIN_SURFACE"));
            // Deleting TIN_SURFACE removes its triangles and leaves the other TIN's triangles and
            // boundary, along with the boundary layer.
            Assert.Equal(otra.Triangles.Count, Capa("TIN_SURFACE_2").Count);
            Assert.Single(Capa("TIN_Boundary"));
            Assert.True(capas.Has("TIN_Boundary"));

            // No TIN is picked in the list this time, yet the remaining surface is deleted with
            // its layers' entities.
            Palette("Eliminar TIN Seleccionada", "", Responder("Confirmar eliminación", "Yes"));
            Assert.Empty(CurrentSurfaceManager.AllSurfaces);
            Assert.Empty(Capa("TIN_SURFACE"));
            Assert.Empty(Capa("TIN_Boundary"));
            // The 24 + 4 points on locked layer 0 survive both deletions.
            Assert.Equal(28, Capa("0").Count);
            Assert.Contains(Cad.All(PaletteWindow()).OfType<Label>(), l => l.Text == "TIN Activo: Ninguno");
        }

        [Fact]
        public void CompleteSettingsAreSavedAndUsedByTheNextContours()
        {
            TinDelPlano();
            Palette("Configuración Completa...", "", f =>
            {
                if (f.Text != "Configuración Completa Curvas") return false;
                var campos = Cad.All(f).OfType<NumericUpDown>().ToList();
                // The first field is the text size and the third the label/colour interval.
                // Guardar writes them to ALNOTRO_Config.ini under Cad.Home.
                campos[0].Value = 2.5M;  // Tamaño texto
                campos[2].Value = 2;     // Intervalo etiqueta/color
                Cad.Click(f, "Guardar");
                return true;
            });
            Assert.Contains("Curvas de Nivel", Cad.Seen);
            var ini = File.ReadAllLines(Directory.GetFiles(Cad.Home, "ALNOTRO_Config.ini", SearchOption.AllDirectories).Single());
            Assert.Contains("IntervaloEtiquetaColor=2", ini);
            Assert.Contains("TamanoTextoEtiqueta=2.5", ini);

            Palette("Generar Curvas de Nivel", "1");
            var indice = Capa("C3D_Contours").Cast<Polyline>().Where(p => p.ColorIndex == 30).Select(p => Math.Round(p.Elevation, 9));
            // With the interval now 2, the index contours among 101 to 105 are 102 and 104,
            // labelled at the saved height of 2.5.
            Assert.Equal(new double[] { 102, 104 }, indice.OrderBy(e => e));
            var etiquetas = Capa("C3D_Contour_Labels").Cast<MText>().ToList();
            Assert.Equal(new[] { "102.00", "104.00" }, etiquetas.Select(t => t.Contents).OrderBy(t => t));
            Assert.All(etiquetas, t => Assert.Equal(2.5, t.TextHeight));
        }
    }
}
