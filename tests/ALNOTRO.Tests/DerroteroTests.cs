/*
 * Tests the coordinate-table commands end to end through the test host. Each test draws the
 * five-vertex polygon at the command line with NuevoPoligono, runs a command with typed answers
 * through Cad.Run, and checks both the LIST dump it printed and the entities left in the current
 * space. Filas rebuilds the table from its MTexts, grouping rows on Y and ordering cells on X, so
 * whole rows can be compared as strings. DerroteroSettings values are static and last for the
 * whole run, so tests that change them put them back in finally blocks. Conversar answers each
 * prompt only when it appears, for answers that need handles of entities the command itself
 * created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace ALNOTRO.Tests
{
    public class DerroteroTests
    {
        // Closed polygon of five vertices: sides 40, 30, 25, 25, 30; area 1500.
        const string Poligono = "500000,1100000\n500040,1100000\n500040,1100030\n500020,1100045\n500000,1100030\n";

        /// <summary>A new drawing holding the polygon, closed or open; returns its handle.</summary>
        static string NuevoPoligono(bool cerrado = true)
        {
            // Start returns at once after the first call, so this only makes sure the plug-in is
            // loaded before the new drawing is made.
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            // The trailing "C" closes the polyline; an empty line instead ends it open with the
            // same five vertices.
            var salida = Cad.Run("PLINE\n" + Poligono + (cerrado ? "C\n" : "\n"));
            // PLINE prints "Creado" followed by the new handle, which later commands take as their
            // selection answer.
            return Regex.Match(salida, @"Creado (\w+)").Groups[1].Value;
        }

        /// <summary>
        /// Posts the read to the host's UI thread through OnUi. Code already running on that thread
        /// must call EntidadesEnUi instead, because OnUi would queue behind the work in progress.
        /// </summary>
        static List<Entity> Entidades() => Cad.OnUi(EntidadesEnUi);

        /// <summary>The entities of the current space, read on the UI thread.</summary>
        static List<Entity> EntidadesEnUi()
        {
            var db = HostApplicationServices.WorkingDatabase;
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }

        /// <summary>The MTexts of a layer row by row from the top, each row's cells left to right joined by "|".</summary>
        static List<string> Filas(string capa = "TW_Texto_Derrotero") => Entidades().OfType<MText>().Where(t => t.Layer == capa)
            .GroupBy(t => Math.Round(t.Location.Y, 3)).OrderByDescending(g => g.Key)
            .Select(g => string.Join("|", g.OrderBy(t => t.Location.X).Select(t => t.Contents))).ToList();

        [Fact]
        public void GenerarDerroteroDrawsSymbolsNumbersCoordinateTableSidesAndAreaAndRefusesAnOpenPolyline()
        {
            var h = NuevoPoligono();
            // Area prefix and decimals are static settings read by the command, so they are set
            // just before the run and reset to "" and 2 in the finally for the later tests.
            DerroteroSettings.PrefijoArea = "ÁREA = ";
            DerroteroSettings.DecimalesArea = 1;
            string salida;
            // The answers are the polygon's handle and then the table's insertion point; LIST then
            // prints every entity the command made.
            try { salida = Cad.Run($"GenerarDerrotero\n{h}\n500100,1100100\nLIST"); }
            finally { DerroteroSettings.PrefijoArea = ""; DerroteroSettings.DecimalesArea = 2; }

            // Each vertex gets a wipeout centred on it, so its X and Y appear exactly as typed.
            foreach (var v in Poligono.Split('\n').Where(p => p != "").Select(p => p.Split(',')))
                Assert.Matches($@"WIPEOUT .* centro X={v[0]} Y={v[1]} ", salida);
            // The vertex numbers are TEXT entities printed in vertex order, so their digits join
            // to 12345.
            Assert.Equal("12345", string.Concat(Regex.Matches(salida, @"\bTEXT .* texto=""(\d)""").Cast<Match>().Select(m => m.Groups[1].Value)));
            var filas = Filas();
            // Each row holds a vertex and the distance to the next one: 3 to 4 is dx -20, dy 15,
            // giving 25, and 5 back to 1 closes the ring with 30. The area is the 40 x 30
            // rectangle plus a triangle of base 40 and height 15, 1200 + 300 = 1500, shown with
            // one decimal and the superscript-two escape.
            Assert.Equal(new[]
            {
                "LISTADO DE COORDENADAS", "PUNTO|ESTE (m)|NORTE (m)|DISTANCIA (m)",
                "1|500000.00|1100000.00|40.00", "2|500040.00|1100000.00|30.00", "3|500040.00|1100030.00|25.00",
                "4|500020.00|1100045.00|25.00", "5|500000.00|1100030.00|30.00", "ÁREA = 1500.0 m\\U+00B2"
            }, filas);
            // The first row's number cell is expected 5 right of and 13.5 below the picked point
            // 500100,1100100.
            Assert.Matches(@"MTEXT capa=TW_Texto_Derrotero color=\d+ en X=500105 Y=1100086.5 .* texto=""1""", salida);

            // An open polyline must be refused before anything is drawn, so the entity count is
            // compared with the one taken before the run.
            h = NuevoPoligono(cerrado: false);
            var antes = Entidades().Count;
            Assert.Contains("La polilínea debe estar cerrada", Cad.Run($"GenerarDerrotero\n{h}\n"));
            Assert.Equal(antes, Entidades().Count);
        }

        [Fact]
        public void GenerarDerroteroHangsTheTableFromTheFramesInnerLineAndSplitsItAboveTheTitleBlock()
        {
            var h = NuevoPoligono();
            // A 320 x 140 sheet at 1:1000 as AGREGARPLANOCAJETIN draws it: outline and the inner line 6.014 cm below its top.
            Cad.OnUi(() =>
            {
                var db = HostApplicationServices.WorkingDatabase;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var def = new BlockTableRecord { Name = "MARCO_CAJETIN_ESTANDAR_V1_P32x14_ESC_1000" };
                    ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(def);
                    // The first array is the 320 x 140 outline; the second is the inner line at Y
                    // 79.86, that is 60.14 below the top.
                    foreach (var xy in new[] { new double[] { 0, 0, 320, 0, 320, 140, 0, 140, 0, 0 }, new[] { 0, 79.86, 320, 79.86 } })
                    {
                        var pl = new Polyline();
                        // Each pair of numbers becomes one vertex, so i / 2 is the vertex index.
                        for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Autodesk.AutoCAD.Geometry.Point2d(xy[i], xy[i + 1]), 0, 0, 0);
                        def.AppendEntity(pl);
                    }
                    ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite))
                        .AppendEntity(new BlockReference(new Autodesk.AutoCAD.Geometry.Point3d(499990, 1099990, 0), def.ObjectId));
                    // Without the commit, the definition and the reference would be dropped when
                    // the transaction is disposed, and the command would find no frame.
                    tr.Commit();
                }
                return 0;
            });

            // No insertion point is typed; the table's place is taken from the frame in the
            // drawing.
            var salida = Cad.Run($"GenerarDerrotero\n{h}\nLIST");
            // The reference sits at 499990,1099990, so the inner line lies at 1099990 + 79.86 =
            // 1100069.86. The header is expected 9 below it and 5 right of the frame's left edge.
            Assert.Matches(@"MTEXT .* en X=499995 Y=1100060.86 .* texto=""PUNTO""", salida);   // inner line at Y 1100069.86
            // After the title and header rows are skipped, the five data rows are expected as two
            // side-by-side column groups: points 1 to 3, then 4 and 5.
            Assert.Equal(new[]
            {
                "1|500000.00|1100000.00|40.00|4|500020.00|1100045.00|25.00",
                "2|500040.00|1100000.00|30.00|5|500000.00|1100030.00|30.00",
                "3|500040.00|1100030.00|25.00"
            }, Filas().Skip(2).Take(3));
        }

        [Fact]
        public void GenerarDerroteroAzimutListsTheAzimuthsOfTheSidesAndThenPutsTheAzimuthSettingBack()
        {
            var h = NuevoPoligono();
            // Each azimuth is that of the side from its vertex to the next, measured clockwise
            // from north. For example, 3 to 4 has dx -20, dy 15, giving 360 - 53.13 = 306.87
            // degrees, or 306°52'12"; 4 to 5 has dx -20, dy -15, giving 180 + 53.13 = 233.13
            // degrees.
            Cad.Run($"GenerarDerroteroAzimut\n{h}\n500100,1100100");
            Assert.Equal(new[]
            {
                "PUNTO|ESTE (m)|NORTE (m)|AZIMUT", "1|500000.00|1100000.00|90°00'00\"", "2|500040.00|1100000.00|0°00'00\"",
                "3|500040.00|1100030.00|306°52'12\"", "4|500020.00|1100045.00|233°07'48\"", "5|500000.00|1100030.00|180°00'00\""
            }, Filas().Skip(1).Take(6));
            // The command must leave the setting as it found it: false here, and true in the
            // second run below.
            Assert.False(DerroteroSettings.DerroteroEnAzimuth);

            DerroteroSettings.DerroteroEnAzimuth = true;   // "Generar tabla con Azimut" ticked in SettingsForm
            try
            {
                Cad.Run($"GenerarDerroteroAzimut\n{h}\n500300,1100100");
                Assert.True(DerroteroSettings.DerroteroEnAzimuth);
            }
            finally { DerroteroSettings.DerroteroEnAzimuth = false; }
        }

        [Fact]
        public void GenerarDerroteroDesdeReferenciasPlacesTheReferencesAndTabulatesTheirNamesAndCoordinates()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            // The answers are: the first name R1 and its point, Si for another reference, an empty
            // name and its point, No to stop, and then the table point.
            var salida = Cad.Run("GenerarDerroteroDesdeReferencias\nR1\n10,20\nSi\n\n30,40\nNo\n100,100\nLIST");
            Assert.Matches(@"WIPEOUT .* centro X=10 Y=20 ", salida);
            Assert.Matches(@"WIPEOUT .* centro X=30 Y=40 ", salida);
            // This table is drawn on layer 0, and the empty name is expected to have been numbered
            // R2.
            var filas = Filas("0");
            Assert.Contains("R1|10.00|20.00", filas);
            Assert.Contains("R2|30.00|40.00", filas);
        }

        /// <summary>
        /// Types the command and then answers each prompt when the host asks it, with an answer worked out
        /// from the drawing at that moment; after the last answer the input ends.
        /// </summary>
        static string Conversar(string comando, params Func<string>[] respuestas)
        {
            Cad.Start();
            var salida = new StringWriter();
            Host.Output = salida;
            int i = 0;
            string vista = null;
            EventHandler enEspera = (s, e) =>
            {
                var texto = salida.ToString();
                // A prompt is output that ends in ": " and has changed since the last answer. This
                // way each prompt is answered once, even though Idle fires many times while the
                // host waits.
                if (texto == vista || !texto.EndsWith(": ")) return;
                vista = texto;
                // Each answer is computed only now, from the drawing as it stands; after the last
                // answer, null ends the input.
                Host.Input.Add(i < respuestas.Length ? respuestas[i++]() : null);
            };
            Host.Input.Add(comando);
            // The answers run in this Idle handler while Host.Run holds the UI thread, so they
            // must read entities with EntidadesEnUi, not Entidades.
            Autodesk.AutoCAD.ApplicationServices.Application.Idle += enEspera;
            // No window handlers are given, so any window the command opens is closed.
            try { Cad.OnUi(() => { Host.Run(); return 0; }); }
            finally { Autodesk.AutoCAD.ApplicationServices.Application.Idle -= enEspera; }
            return salida.ToString();
        }

        /// <summary>Handle of the check-box block placed nearest the table's point number.</summary>
        static string CheckDe(string numero)
        {
            var ents = EntidadesEnUi();
            // Only the table's MTexts can match here; the vertex numbers in the drawing are TEXT
            // entities.
            var texto = ents.OfType<MText>().First(t => t.Layer == "TW_Texto_Derrotero" && t.Contents == numero);
            // The unticked check box nearest the number is taken as that row's box.
            return ents.OfType<BlockReference>().Where(b => b.Name == "_CHK_OFF")
                .OrderBy(b => b.Position.DistanceTo(texto.Location)).First().Handle.ToString();
        }

        [Fact]
        public void CheckDerroterosNotesTheFrontageBetweenTwoTickedPointsAndRemovesItsControls()
        {
            var h = NuevoPoligono();
            // Before any table exists, the command only reports that none was found.
            Assert.Contains("No se encontraron Derrotero", Cad.Run("CHECKDERROTEROS"));
            Cad.Run($"GenerarDerrotero\n{h}\n500100,1100100");

            // The answers in order are: tick rows 2 and 4, Si, pick the INSERTAR NOTA text, the
            // street name, an empty answer, and then the note's point.
            Conversar("CHECKDERROTEROS",
                () => CheckDe("2"), () => CheckDe("4"), () => "Si",
                () => EntidadesEnUi().OfType<MText>().First(t => t.Contents == "INSERTAR NOTA").Handle.ToString(),
                () => "Calle", () => "", () => "500200,1100000");

            var ents = Entidades();
            var nota = ents.OfType<MText>().Single(t => t.Contents.Contains("Distancia Frente"));
            // From vertex 2 to 4 the frontage runs along sides 2-3 and 3-4, so 30 + 25 = 55.
            Assert.EndsWith("Distancia Frente a Calle Pública del Vértice N˚2 al N˚4 = 55.00 m", nota.Contents);
            Assert.Equal(500200, nota.Location.X);
            // After the note is placed, every check box and the INSERTAR NOTA placeholder are
            // expected to be gone.
            Assert.DoesNotContain(ents, e => e is BlockReference b && b.Name.StartsWith("_CHK") || e is MText t && t.Contents == "INSERTAR NOTA");
        }

        [Fact]
        public void SettingsFormScaleAndColourAreUsedByTheNextDerroteroAndSurviveARestart()
        {
            var h = NuevoPoligono();
            // The current values are kept so that the finally can restore them after the form
            // changes them.
            double escala = DerroteroSettings.EscalaDerrotero;
            short color = DerroteroSettings.ColorLineasTabla;
            SettingsForm form = null;
            try
            {
                // The dialog runs modally on the UI thread. The first handler answers it; the
                // second answers the colour dialog it opens.
                Cad.OnUi(() => { using (form = new SettingsForm()) return form.ShowDialog(); },
                    f =>
                    {
                        if (!(f is SettingsForm)) return false;
                        Cad.All(f).OfType<ComboBox>().Single().Text = "500";
                        var boton = Cad.All(f).OfType<Button>().Single(b => b.Text == "Líneas Tabla");
                        // Aceptar is clicked only once the colour button's back colour has
                        // changed, that is, after the colour dialog has returned its choice.
                        boton.BackColorChanged += (s, e) => Cad.Click(f, "Aceptar");
                        Cad.Click(f, "Líneas Tabla");
                        return true;
                    },
                    f =>
                    {
                        // types blue (0, 0, 255) into the colour dialog's red, green and blue boxes
                        var cajas = Cad.All(f).OfType<TextBox>().ToArray();
                        // A key press is raised on each box before its text is set, the way typing
                        // would reach it.
                        var tecla = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
                        // Indices 3, 4 and 5 are taken as the red, green and blue boxes.
                        foreach (var (i, v) in new[] { (3, "0"), (4, "0"), (5, "255") })
                        {
                            tecla.Invoke(cajas[i], new object[] { new KeyPressEventArgs(v[0]) });
                            cajas[i].Text = v;
                        }
                        Cad.Click(f, "OK");
                        return true;
                    });
                Assert.Equal(DialogResult.OK, form.DialogResult);

                // A new table is drawn so that its lines show the saved scale and colour.
                Cad.Run($"GenerarDerrotero\n{h}\n0,0");
                var lineas = Entidades().OfType<Line>().Where(l => l.Layer == "TW_Texto_Derrotero").ToList();
                // Pure blue corresponds to colour index 5.
                Assert.All(lineas, l => Assert.Equal(5, l.Color.ColorIndex));
                Assert.Equal(35, lineas.Max(l => l.Length), 6);   // AnchoTabla 70 at 1:500

                // A fresh application domain reads the settings again from DerroteroSettings.ini.
                var dominio = AppDomain.CreateDomain("reinicio", null, AppDomain.CurrentDomain.SetupInformation);
                // The callback runs inside the new domain, where the static settings start unread;
                // it hands the values back through SetData.
                dominio.DoCallBack(() => AppDomain.CurrentDomain.SetData("leido", $"{DerroteroSettings.EscalaDerrotero} {DerroteroSettings.ColorLineasTabla}"));
                Assert.Equal("500 5", dominio.GetData("leido"));
                AppDomain.Unload(dominio);
            }
            finally
            {
                // The static values are set back so the later tests see the scale and colour they
                // had before.
                DerroteroSettings.EscalaDerrotero = escala;
                DerroteroSettings.ColorLineasTabla = color;
            }
        }
    }
}
