/*
 * Tests the sheet tools: frame and title-block insertion, title-block data, notes, coordinate-grid
 * crosses, PDF plot setup and the Planos menu. Each test reads the resulting entities from the
 * current space of the working database. DesdeLaPaleta opens a form from the host's Idle event, so
 * it runs while the command line waits, as from a palette. Cuando polls with a timer to chain
 * steps that must wait for a modal child window. Marco inserts a 32 × 44 cm frame at 1:1000 (320 ×
 * 440 units) with a typed command and saved settings. Its title block starts 2.82 from the frame's
 * corner and spans 214.77 × 45.28.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ALNOTRO.Tests
{
    /// <summary>Sheets: frame and title block, title-block data, notes, coordinate grid, PDF plot setup, Planos menu.</summary>
    public class PlanosTests
    {
        static Database Db => HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// Every entity of the current space, in the order the space record enumerates them.
        /// </summary>
        static List<Entity> Entidades() =>
            ((BlockTableRecord)Db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(i => (Entity)i.GetObject(OpenMode.ForRead)).ToList();

        /// <summary>
        /// The entities inside the block definition of a reference, in frame-local coordinates.
        /// </summary>
        static List<Entity> Contenido(BlockReference br) =>
            ((BlockTableRecord)br.BlockTableRecord.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(i => (Entity)i.GetObject(OpenMode.ForRead)).ToList();

        /// <summary>
        /// Left/baseline text keeps its anchor in Position. Any other justification keeps it in
        /// AlignmentPoint.
        /// </summary>
        static Point3d Ancla(DBText t) =>
            t.HorizontalMode == TextHorizontalMode.TextLeft && t.VerticalMode == TextVerticalMode.TextBase ? t.Position : t.AlignmentPoint;

        /// <summary>Opens the window while the host waits at its prompt, as a palette or ribbon button does.</summary>
        static string DesdeLaPaleta(Func<Form> abrir, string entrada, params Func<Form, bool>[] handlers)
        {
            // h is declared before it is assigned, so the lambda can unsubscribe itself. The form
            // therefore opens once, on the first Idle event after Cad.Run begins.
            EventHandler h = null;
            h = (s, e) => { AcApp.Idle -= h; using (var f = abrir()) f.ShowDialog(); };
            AcApp.Idle += h;
            return Cad.Run(entrada, handlers);
        }

        /// <summary>Runs a on the UI thread once listo holds (after a modal window has done its work).</summary>
        static void Cuando(Func<bool> listo, Action a)
        {
            // A Windows Forms timer ticks on the UI thread every 20 ms. It is disposed before a
            // runs, so a runs once; if listo never holds, it keeps ticking.
            var t = new Timer { Interval = 20 };
            t.Tick += (s, e) => { if (!listo()) return; t.Dispose(); a(); };
            t.Start();
        }

        /// <summary>Picks a basic colour in the Windows Forms colour dialog and presses OK.</summary>
        static Func<Form, bool> ElegirColor(System.Drawing.Color color) => f =>
        {
            if (f.Text != "Color") return false;
            // The colour cell is found by its InternalColor through reflection. ToArgb is compared
            // because Color equality also compares names.
            var celda = Cad.All(f).First(x => x.GetType().Name == "SmallColorControl" &&
                ((System.Drawing.Color)x.GetType().GetProperty("InternalColor").GetValue(x)).ToArgb() == color.ToArgb());
            // The cell is no button, so its protected OnClick is raised through reflection to
            // select the colour.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(celda, new object[] { EventArgs.Empty });
            Cad.Click(f, "OK");
            return true;
        };

        /// <summary>Answers a message box with the given button.</summary>
        static Func<Form, bool> Responder(string titulo, string boton) => f =>
        {
            if (f.Text != titulo) return false;
            Cad.Click(f, boton);
            return true;
        };

        /// <summary>The text box that AgregarFila put after the label.</summary>
        static TextBox Campo(Form f, string etiqueta, int n = 0)
        {
            var l = Cad.All(f).OfType<Label>().Where(x => x.Text == etiqueta).ElementAt(n);
            // The text box is the control right after the n-th label with that text in its
            // parent's collection.
            return (TextBox)l.Parent.Controls[l.Parent.Controls.IndexOf(l) + 1];
        }

        /// <summary>A 32 × 44 cm frame at 1:1000 inserted by the command alone, from the saved paper size.</summary>
        static BlockReference Marco(string orientacion, string punto)
        {
            // The typed command takes paper size and orientation from these saved settings and
            // asks only for the scale and the point.
            SettingsManager.LastUsedPaperSize = "32cm x 44cm";
            SettingsManager.LastUsedOrientation = orientacion;
            Cad.Run("AGREGARPLANOCAJETIN\n1000\n" + punto);
            return Entidades().OfType<BlockReference>().Last();
        }

        [Fact]
        public void PlanosFormInsertaElMarcoEscaladoYElComandoSoloPideLaEscalaYReusaElBloque()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            // title-block data set with the plan settings, and a title-block key the plan-settings save must keep
            SettingsManager.MachoteActual = new SettingsManager.MachoteData { SituadoEn = "LA UNION" };
            SettingsManager.Cajetin_Situado = "LA UNION";
            // The palette run inserts at 100,200. The typed AGREGARPLANOCAJETIN then reuses the
            // same block definition at 500,200.
            var salida = DesdeLaPaleta(() => new PlanosForm(), "100,200\nAGREGARPLANOCAJETIN\n1000\n500,200",
                f =>
                {
                    if (!(f is PlanosForm)) return false;
                    var combos = Cad.All(f).OfType<ComboBox>().ToArray();
                    combos[0].SelectedItem = "32cm x 44cm";
                    combos[1].SelectedItem = "Vertical";
                    Cad.All(f).OfType<TextBox>().First().Text = "1000";
                    var grosores = Cad.All(f).OfType<NumericUpDown>().ToArray();
                    // The two weights are the frame's (0.2) and the title block's (0.08); they
                    // come out as constant widths ten times larger, 2 and 0.8.
                    grosores[0].Value = 0.2M;
                    grosores[1].Value = 0.08M;
                    var botones = Cad.All(f).OfType<Button>().Where(b => b.Text == "Seleccionar...").ToArray();
                    var muestras = Cad.All(f).OfType<Panel>().ToArray();
                    // The first colour button is clicked through BeginInvoke so the colour dialog
                    // handler can take the modal dialog. Each later step waits until the previous
                    // swatch panel shows its colour.
                    botones[0].BeginInvoke(new Action(botones[0].PerformClick));
                    Cuando(() => muestras[0].BackColor.ToArgb() == System.Drawing.Color.Lime.ToArgb(), botones[1].PerformClick);
                    Cuando(() => muestras[1].BackColor.ToArgb() == System.Drawing.Color.Yellow.ToArgb(), () => Cad.Click(f, "Insertar"));
                    return true;
                },
                ElegirColor(System.Drawing.Color.Lime), ElegirColor(System.Drawing.Color.Yellow));

            Assert.Contains("Ingrese el denominador de la escala", salida);
            var refs = Entidades().OfType<BlockReference>().ToList();
            Assert.Equal(new[] { new Point3d(100, 200, 0), new Point3d(500, 200, 0) }, refs.Select(r => r.Position));
            Assert.Equal(refs[0].BlockTableRecord, refs[1].BlockTableRecord);
            // The block name encodes the settings: vertical, 32 × 44, scale 1000 and the 0.20 and
            // 0.08 weights.
            Assert.StartsWith("MARCO_CAJETIN_ESTANDAR_V1_P32x44_ESC_1000_CM3_CC2_GM0_20_GC0_08", refs[0].Name);
            var bt = (BlockTable)Db.BlockTableId.GetObject(OpenMode.ForRead);
            // One MARCO_CAJETIN block record shows the second insertion reused the definition.
            Assert.Single(bt.Cast<ObjectId>(), i => ((BlockTableRecord)i.GetObject(OpenMode.ForRead)).Name.StartsWith("MARCO_CAJETIN"));

            var lineas = Contenido(refs[0]).OfType<Polyline>().ToList();
            var marco = lineas[0];
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(320, 0), new Point2d(320, 440), new Point2d(0, 440) },
                Enumerable.Range(0, marco.NumberOfVertices).Select(marco.GetPoint2dAt));
            // Lime came out as colour index 3 and yellow as 2.
            Assert.Equal(3, marco.Color.ColorIndex);
            Assert.Equal(2, marco.ConstantWidth, 6);
            var cajetin = lineas.First(p => p.Closed && p != marco);
            Assert.Equal(2, cajetin.Color.ColorIndex);
            Assert.Equal(0.8, cajetin.ConstantWidth, 6);
            var caja = cajetin.GeometricExtents;
            Assert.Equal(2.82, caja.MinPoint.X, 6);
            Assert.Equal(2.82, caja.MinPoint.Y, 6);
            Assert.Equal(2.82 + 214.77, caja.MaxPoint.X, 6);
            Assert.Equal(2.82 + 45.28, caja.MaxPoint.Y, 6);

            // the palette's run writes the title-block texts, the typed one does not
            Assert.Single(Entidades().OfType<DBText>(), t => t.TextString == "SITUADO EN: LA UNION");
            // Clearing MachoteActual and reloading shows Cajetin_Situado came from the file, so
            // the plan-settings save kept that key.
            SettingsManager.MachoteActual = null;
            SettingsManager.LoadSettings();
            Assert.Equal("LA UNION", SettingsManager.Cajetin_Situado);
        }

        [Fact]
        public void DatosCajetinEscribeCadaCampoUnaVezDentroDelCajetinEnFolioRealYEnPosesion()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            var marco = Marco("Vertical", "1000,1000");
            var h = marco.Handle.ToString();
            var folioReal = new Dictionary<string, string>
            {
                ["Situado en:"] = "LA UNION", ["Distrito:"] = "3 SAN RAFAEL", ["Cantón:"] = "8 LA UNION", ["Provincia:"] = "3 CARTAGO",
                ["Informacion de Registro:"] = "REGISTRO FR", ["No. de Matricula:"] = "123456-000", ["Superficie (m²):"] = "512.34",
                ["Identificador Predial:"] = "ID 30801", ["Profesional Responsable:"] = "ING. PEREZ", ["Nombre del Topógrafo:"] = "TOPO CR",
                ["Info. Adicional:"] = "IT-1234", ["Para Rectificar:"] = "SEGREGAR", ["Protocolo:"] = "PROTOCOLO 9", ["Tomo:"] = "TOMO 4",
                ["Folio:"] = "FOLIO 77", ["Fecha:"] = "01/02/2025", ["Escala:"] = "ESCALA 1:1000",
            };
            var enPosesion = new Dictionary<string, string>
            {
                ["Informacion de Registro:"] = "REGISTRO EP", ["EN POSESION:"] = "POSEEDOR", ["Nombre:"] = "JUAN MORA",
                ["CEDULA:"] = "CED", ["Numero:"] = "1-1111-1111",
            };
            // With posesion set, the second "Informacion de Registro:" box is filled, as the label
            // appears twice.
            Func<Form, bool> Llenar(Dictionary<string, string> datos, bool posesion, string boton) => f =>
            {
                if (!(f is FormularioCajetinManual)) return false;
                Cad.All(f).OfType<RadioButton>().First(r => r.Text == (posesion ? "En Posesion" : "Folio Real")).Checked = true;
                foreach (var d in datos) Campo(f, d.Key, posesion && d.Key == "Informacion de Registro:" ? 1 : 0).Text = d.Value;
                Cad.All(f).OfType<Button>().First(b => b.Text == boton).PerformClick();
                return true;
            };

            // a second pick is offered: the frame is asked for once only
            Cad.Run($"InsertarDatosCajetin\n{h}\n{h}", Llenar(folioReal, false, "Insertar en Cajetín"));
            var textosFolio = Entidades().OfType<DBText>().ToList();
            Cad.Run("InsertarDatosCajetin\n" + h, Llenar(enPosesion, true, "Insertar en Cajetín"));
            var textos = Entidades().OfType<DBText>().ToList();
            // Cerrar adds nothing and does not ask for a block, so the count is the texts plus the
            // one frame.
            var cancelada = Cad.Run("InsertarDatosCajetin\n" + h, Llenar(folioReal, false, "Cerrar"));

            Assert.Equal(textos.Count + 1, Entidades().Count);
            Assert.DoesNotContain("Seleccione el bloque del cajetín", cancelada);
            Assert.All(textos, t => Assert.Equal("CAJETIN_DATOS", t.Layer));
            // Each value is written exactly once; the En Posesion values are looked for only among
            // the texts added by the second run.
            foreach (var v in folioReal.Values)
                Assert.Single(textosFolio, t => t.TextString.Trim() == v);
            foreach (var v in enPosesion.Values)
                Assert.Single(textos.Except(textosFolio), t => t.TextString.Trim() == v);
            var o = marco.Position;
            // Each anchor lies inside the title block's box, offset from the frame's insertion
            // point.
            Assert.All(textos, t =>
            {
                var p = Ancla(t);
                Assert.InRange(p.X, o.X + 2.82, o.X + 2.82 + 214.77);
                Assert.InRange(p.Y, o.Y + 2.82, o.Y + 2.82 + 45.28);
            });
        }

        [Fact]
        public void NotasPlanoFormInsertaLasNotasEnOrdenSobreElCajetinOEnUnPuntoYLasGuarda()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            // Starts with no saved user notes, so the list holds only what this test adds.
            SettingsManager.NotasUsuarioSerializadas = "";
            var marco = Marco("Vertical", "0,0");
            string predefinida = null;
            // add two notes and a preset, move the preset up, delete the second note, close
            DesdeLaPaleta(() => new NotasPlanoForm(), "", f =>
            {
                if (!(f is NotasPlanoForm)) return false;
                var nueva = Cad.All(f).OfType<TextBox>().First();
                var lista = Cad.All(f).OfType<CheckedListBox>().First();
                foreach (var n in new[] { "NOTA UNO", "NOTA DOS" }) { nueva.Text = n; Cad.All(f).OfType<Button>().First(b => b.Text == "Agregar Nota").PerformClick(); }
                Cad.All(f).OfType<Button>().First(b => b.Text == "▼ Notas Predefinidas").PerformClick();
                var agregar = Cad.All(f).OfType<Button>().First(b => b.Text == "Agregar");
                // The preset's text is read from the control just before Agregar, for the later
                // order checks.
                predefinida = agregar.Parent.Controls[agregar.Parent.Controls.IndexOf(agregar) - 1].Text;
                agregar.PerformClick();
                // Index 2 is the preset; ▲ moves it above NOTA DOS, giving NOTA UNO, preset, NOTA
                // DOS. NOTA DOS, now at index 2, is checked and deleted after the Yes
                // confirmation.
                lista.SelectedIndex = 2;
                Cad.All(f).OfType<Button>().First(b => b.Text == "▲").PerformClick();
                lista.SetItemChecked(2, true);
                Cad.Click(f, "Eliminar");
                // Each step waits for the one before it: two items left, then nothing checked,
                // before Editar Nota.
                Cuando(() => lista.Items.Count == 2, () => Cad.Click(f, "Deseleccionar todo"));
                Cuando(() => lista.CheckedItems.Count == 0, () => Cad.Click(f, "Editar Nota"));
                return true;
            }, Responder("Confirmar eliminación", "Yes"), f =>
            {
                if (f.Text != "Editar Nota") return false;
                var notas = Application.OpenForms.OfType<NotasPlanoForm>().First();
                Cad.Click(f, "OK");
                // The notes form is closed only after the edit window has hidden, so DesdeLaPaleta
                // can return.
                Cuando(() => !f.Visible, notas.Close);
                return true;
            });
            Assert.Contains("Confirmar eliminación", Cad.Seen);
            Assert.Contains("Editar Nota", Cad.Seen);

            // after a restart the notes are read back from the settings file
            SettingsManager.LoadSettings();
            var leidas = new List<string[]>();
            Func<Form, bool> insertar = f =>
            {
                if (!(f is NotasPlanoForm)) return false;
                var lista = Cad.All(f).OfType<CheckedListBox>().First();
                leidas.Add(lista.Items.Cast<string>().ToArray());
                lista.SetItemChecked(0, true);
                lista.SetItemChecked(1, true);
                Cad.Click(f, "Insertar");
                return true;
            };
            // Yes places the notes over the frame picked by its handle. No places them at the
            // typed point 700,50.
            DesdeLaPaleta(() => new NotasPlanoForm(), marco.Handle + "\n", insertar, Responder("Opciones de Inserción", "Yes"));
            DesdeLaPaleta(() => new NotasPlanoForm(), "700,50\n", insertar, Responder("Opciones de Inserción", "No"));

            Assert.All(leidas, l => Assert.Equal(new[] { "NOTA UNO", predefinida }, l));
            var notasDibujadas = Entidades().OfType<MText>().ToList();
            Assert.Equal(2, notasDibujadas.Count);
            Assert.All(notasDibujadas, m =>
            {
                Assert.Equal("NOTAS_PLANO", m.Layer);
                Assert.Contains("NOTAS:\n⇛ NOTA UNO\n⇛ " + predefinida, m.Text);
                Assert.DoesNotContain("NOTA DOS", m.Text);
            });
            var h = notasDibujadas[0].TextHeight;
            // The frame is at 0,0, so positions are absolute. 160 × 0.000283 × 1000 = 45.28, the
            // title block's height, so the notes start 0.6 × text height above it.
            Assert.Equal(2.82 + h * 0.7, notasDibujadas[0].Location.X, 6);
            Assert.Equal(2.82 + 160 * 0.000283 * 1000 + h * 0.6, notasDibujadas[0].Location.Y, 6);
            Assert.True(notasDibujadas[0].Location.Y > 2.82 + 45.28);
            Assert.Equal(new Point3d(700, 50, 0), notasDibujadas[1].Location);
        }

        [Fact]
        public void CuadrosCoordenadasDibujaLasCrucesYLasCoordenadasEnElPuntoElegido()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            Cad.Run("InsertarCuadrosCoordenadas\n1000,2000", f =>
            {
                if (!(f is CuadrosCoordenadasForm)) return false;
                // The NumericUpDown's inner text box (parent UpDownBase) is left out so the
                // indices reach only the four plain fields.
                var t = Cad.All(f).OfType<TextBox>().Where(x => !(x.Parent is UpDownBase)).ToArray();
                t[0].Text = "1000"; t[1].Text = "480000"; t[2].Text = "1100000"; t[3].Text = "0.002";
                var n = Cad.All(f).OfType<NumericUpDown>().ToArray();
                // 3 columns and 2 rows of crosses, each drawn as 4 lines, give 24 lines.
                n[0].Value = 3; n[1].Value = 2;
                Cad.All(f).OfType<Button>().First(b => b.Text == "Insertar Cuadros").PerformClick();
                return true;
            });

            var lineas = Entidades().OfType<Line>().Select(l => (l.StartPoint, l.EndPoint)).ToList();
            Assert.Equal(3 * 2 * 4, lineas.Count);
            for (int fila = 0; fila < 2; fila++)
                for (int col = 0; col < 3; col++)
                {
                    var c = new Point3d(1000 + 20 * col, 2000 - 20 * fila, 0);
                    Assert.Contains((c + new Vector3d(-10, -20, 0), c + new Vector3d(-10, 20, 0)), lineas);
                    Assert.Contains((c + new Vector3d(10, -20, 0), c + new Vector3d(10, 20, 0)), lineas);
                    Assert.Contains((c + new Vector3d(-20, 10, 0), c + new Vector3d(20, 10, 0)), lineas);
                    Assert.Contains((c + new Vector3d(-20, -10, 0), c + new Vector3d(20, -10, 0)), lineas);
                }
            var textos = Entidades().OfType<DBText>().Select(t => (t.TextString, t.AlignmentPoint)).ToList();
            // There is one more label than columns or rows: 4 eastings from 480000 to 483000 above
            // the grid, and 3 northings from 1100000 down to 1098000 at x 1080. Each label steps
            // 1000 in coordinates.
            var esperados = Enumerable.Range(0, 4).Select(c => ((480000.0 + 1000 * c).ToString("F2"), new Point3d(990 + 20 * c, 2020.5, 0)))
                .Concat(Enumerable.Range(0, 3).Select(f => ((1100000.0 - 1000 * f).ToString("F2"), new Point3d(1080, 2010 - 20 * f, 0))));
            Assert.Equal(esperados, textos);
        }

        [Fact]
        public void PlotMarcoInstalaElPlotterYConfiguraPapelVentanaEscalaYRotacionDelMarco()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            var vertical = Marco("Vertical", "100,200").Handle;
            var horizontal = Marco("Horizontal", "1000,200").Handle;
            Cad.Run("PLINE\n0,0\n10,0\n");
            var polilinea = Entidades().OfType<Polyline>().Last().Handle;
            // The saved orientation says Vertical, yet the horizontal frame later gets landscape
            // paper, so the plot takes its orientation from the frame.
            SettingsManager.LastUsedOrientation = "Vertical";

            var salida = Cad.Run($"ABRIRPLOTDIALOGMARCO\n{vertical}");
            Assert.True(File.Exists(Path.Combine(PlotSettingsValidator.PlottersFolder, "PDF_ALNOTRO.pc3")));
            Assert.True(File.Exists(Path.Combine(PlotSettingsValidator.PlottersFolder, "PMP Files", "PDF_ALNOTRO.pmp")));
            // The 320 × 440 frame at 100,200 gives the window 100,200 to 420,640. It is plotted at
            // 1 mm per unit on 340 × 460 paper, 20 mm larger each way.
            Assert.Contains("Presentación: Model\nDispositivo: PDF_ALNOTRO.pc3\nPapel: AGRIMESURA CAD COSTARICA (340.00 x 460.00 MM) (340 x 460 Millimeters)" +
                "\nÁrea: Window (100,200) - (420,640)\nEscala: 1 mm = 1 unidades\nCentrado: Sí\nRotación: Degrees000", salida);

            salida = Cad.Run($"ABRIRPLOTDIALOGMARCO\n{horizontal}");
            Assert.Contains("Papel: AGRIMESURA CAD COSTARICA (460.00 x 340.00 MM) (460 x 340 Millimeters)" +
                "\nÁrea: Window (1000,200) - (1440,520)\nEscala: 1 mm = 1 unidades\nCentrado: Sí\nRotación: Degrees000", salida);

            salida = Cad.Run($"ABRIRPLOTDIALOGMARCO\n{polilinea}");
            // A polyline is refused, and no _.PLOT command is sent.
            Assert.Contains("Debe seleccionar un bloque de marco (nombre debe comenzar con 'MARCO_CAJETIN_ESTANDAR_V1').", salida);
            Assert.DoesNotContain("_.PLOT", salida);
        }

        [Fact]
        public void MenuPlanosAbreSusFormulariosOEnviaSusComandos()
        {
            Cad.Start();
            Cad.OnUi(() => Host.NewDrawing());
            MenuPlanosBS menu = null;
            var casos = new (string boton, string entrada, string esperado)[]
            {
                ("Insertar Plano/Cajetín", "0,0", "Comando: AGREGARPLANOCAJETIN"),
                ("Insertar Derrotero", "", "Comando: GenerarDerrotero"),
                ("⚙", "", "Configuración de Derrotero"),
                ("Insertar Datos Cajetín", "", "Formulario Cajetín Manual"),
                ("Insertar Notas", "", "Notas Técnicas para Plano"),
                ("Ubicación Geográfica", "", "Insertar Cuadros de Coordenadas"),
                ("Añadir Puntos de Referencia", "", "Comando: GenerarDerroteroDesdeReferencias"),
                ("Distancia Frente Calle", "", "Comando: CHECKDERROTEROS"),
            };
            foreach (var c in casos)
            {
                // The menu clicks each button. PlanosForm is answered with Insertar, and the
                // case's input 0,0 is the insertion point. The derrotero settings window is closed
                // together with the menu, which that button leaves open.
                var salida = DesdeLaPaleta(() => menu = new MenuPlanosBS(), c.entrada,
                    f => { if (!(f is MenuPlanosBS)) return false; Cad.Click(f, c.boton); return true; },
                    f => { if (!(f is PlanosForm)) return false; Cad.Click(f, "Insertar"); return true; },
                    f =>
                    {
                        // the settings button leaves the menu open
                        if (f.Text != "Configuración de Derrotero") return false;
                        f.BeginInvoke(new Action(f.Close));
                        menu.BeginInvoke(new Action(menu.Close));
                        return true;
                    });
                Assert.Contains(c.esperado, salida + string.Join("\n", Cad.Seen));
            }
            // Exactly one block reference at the origin shows that only the first case inserted a
            // frame.
            Assert.Single(Entidades().OfType<BlockReference>(), r => r.Position == Point3d.Origin);
        }
    }
}
