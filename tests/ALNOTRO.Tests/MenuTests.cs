/*
 * Checks windows backed by saved settings: the fee calculator, the configuration menu, the update
 * check started from that menu and at start-up, and the palette's licence-locked layout. The
 * settings live in the INI file under Cad.Home and are read and written through SettingsManager.
 * Tests that change SettingsManager values restore them in finally. ConServicio writes version.txt
 * and an installer into a folder and serves that folder over HTTP on a free loopback port. It
 * points ActualizacionesUrl at that port only while the test body runs. Mensaje, Pulsar and Cerrar
 * build handlers that return true when they take a window, so they chain with &&.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace ALNOTRO.Tests
{
    public class MenuTests
    {
        [Fact]
        public void FeeCalculatorShowsTheWholeUpdatedFeeKeepsTheSavedIndexInTheFileAndRejectsText()
        {
            string resultado = null;
            bool visible = false;
            string[] guardado = null;
            CalculoHonorariosMenu menu = null;
            Cad.Start();
            // The first handler performs every step synchronously. Typing "mil" then opens the
            // error box, which the second handler takes.
            Cad.OnUi(() => { using (menu = new CalculoHonorariosMenu()) return menu.ShowDialog(); },
                f =>
                {
                    if (!(f is CalculoHonorariosMenu)) return false;
                    Cad.Find<TextBox>(f, "txtIndice").Text = "5.5";
                    Cad.Find<TextBox>(f, "txtBase").Text = "250000";
                    Cad.Find<Button>(f, "btnCalcular").PerformClick();
                    var etiqueta = Cad.Find<Label>(f, "lblResultado");
                    resultado = etiqueta.Text;
                    // The label must be at least as wide as its preferred width and end inside the
                    // client area, so the whole amount shows unclipped.
                    visible = etiqueta.Width >= etiqueta.PreferredWidth && etiqueta.Right <= f.ClientSize.Width;
                    Cad.Find<Button>(f, "btnGuardar").PerformClick();
                    // Read right after Guardar to show the click writes the file immediately.
                    guardado = File.ReadAllLines(Ini);
                    Cad.Find<TextBox>(f, "txtBase").Text = "mil";
                    Cad.Click(f, "Calcular");
                    return true;
                },
                f =>
                {
                    if (f.Text != "Dato inválido") return false;
                    // Both windows are closed through BeginInvoke, so the message box closes first
                    // and the menu's ShowDialog can then return.
                    f.BeginInvoke(new System.Action(f.Close));
                    menu.BeginInvoke(new System.Action(menu.Close));
                    return true;
                });
            // 250000 updated by an index of 5.5 % gives 250000 × 1.055 = 263,750.00.
            Assert.Equal("Honorario actualizado: ₡263,750.00", resultado);
            Assert.True(visible);
            Assert.Contains("IndiceInflacionario=5.5", guardado);
            Assert.Contains("Dato inválido", Cad.Seen);
            // Saving from elsewhere keeps it, and the file read again gives it back.
            SettingsManager.SaveSettings();
            Assert.Contains("IndiceInflacionario=5.5", File.ReadAllLines(Ini));
            SettingsManager.LoadSettings();
            Assert.Equal(5.5, SettingsManager.IndiceInflacionario);
        }

        static readonly string Ini = Path.Combine(Cad.Home, ".config", "ALNOTRO", "ALNOTRO_Config.ini");
        const string Instalador = "Instalador_Agrimesura_CAD_Costa_Rica.exe";

        /// <summary>Takes the message box with this title: keeps its text, then presses the button.</summary>
        static Func<Form, bool> Mensaje(string titulo, List<string> textos, string boton = "OK") => f =>
        {
            // && binds tighter than ||, so with a null title any message box is taken, whatever
            // its caption.
            if (f.GetType().Name != "MessageBoxForm" || titulo != null && f.Text != titulo) return false;
            textos.Add(Cad.Texto(f));
            Cad.Click(f, boton);
            return true;
        };

        static bool Pulsar(Form f, string boton) { Cad.Click(f, boton); return true; }

        static bool Cerrar<T>() where T : Form
        {
            // ToList snapshots OpenForms before closing changes it. Always returning true lets
            // Cerrar end an && chain.
            foreach (var o in Application.OpenForms.OfType<T>().ToList()) o.BeginInvoke(new Action(o.Close));
            return true;
        }

        static void Configurar(params Func<Form, bool>[] handlers) =>
            Cad.OnUi(() => { using (var form = new MenuConfiguracionForm()) return form.ShowDialog(); }, handlers);

        [Fact]
        public void ConfiguracionSavesTheMenuChoicesOnAceptarReadsThemBackAndCancelarKeepsThem()
        {
            Cad.Start();
            // The four values are saved so the finally block can put them back and resave the file
            // for later tests.
            var antes = (SettingsManager.ModoMenu, SettingsManager.MenuEstrecho, SettingsManager.AbrirAutoStart, SettingsManager.BuscarActualizacionesAuto);
            try
            {
                Configurar(f =>
                {
                    if (!(f is MenuConfiguracionForm)) return false;
                    Cad.All(f).OfType<RadioButton>().Single(r => r.Text.StartsWith("Menú gráfico")).Checked = true;
                    // Every check box is ticked unless its text starts with "Abrir", which gives
                    // MenuEstrecho and BuscarActualizacionesAuto true and AbrirAutoStart false.
                    foreach (var c in Cad.All(f).OfType<CheckBox>()) c.Checked = !c.Text.StartsWith("Abrir");
                    Cad.Click(f, "ACEPTAR");
                    return true;
                });
                // the palette that ACEPTAR opens stays locked without a licence
                Assert.Contains("Licencia requerida", Cad.Seen);
                var ini = File.ReadAllLines(Ini);
                Assert.Contains("TipoMenu=Grafico", ini);
                Assert.Contains("MenuEstrecho=true", ini);
                Assert.Contains("AbrirAutoStart=false", ini);
                Assert.Contains("BuscarActualizacionesAuto=true", ini);

                // A fresh application domain reads the settings file again, as the host does at its next start.
                var dominio = AppDomain.CreateDomain("reinicio", null, AppDomain.CurrentDomain.SetupInformation);
                // Static fields belong to one application domain, so these values cannot come from
                // this domain's memory. The string travels back through SetData and GetData
                // because the domains share no objects.
                dominio.DoCallBack(() => AppDomain.CurrentDomain.SetData("leido",
                    $"{SettingsManager.ModoMenu} {SettingsManager.MenuEstrecho} {SettingsManager.AbrirAutoStart} {SettingsManager.BuscarActualizacionesAuto}"));
                Assert.Equal("Grafico True False True", dominio.GetData("leido"));
                AppDomain.Unload(dominio);

                // The file text is captured to show that CANCELAR writes nothing and leaves the
                // in-memory values alone.
                var guardado = File.ReadAllText(Ini);
                bool graficoMarcado = false;
                Configurar(f =>
                {
                    if (!(f is MenuConfiguracionForm)) return false;
                    graficoMarcado = Cad.All(f).OfType<RadioButton>().Single(r => r.Text.StartsWith("Menú gráfico")).Checked;
                    Cad.All(f).OfType<RadioButton>().Single(r => r.Text.StartsWith("Menú tipo Ribbon")).Checked = true;
                    Cad.All(f).OfType<CheckBox>().Single(c => c.Text.StartsWith("Modo estrecho")).Checked = false;
                    Cad.Click(f, "CANCELAR");
                    return true;
                });
                Assert.True(graficoMarcado);
                Assert.Equal(guardado, File.ReadAllText(Ini));
                Assert.Equal(TipoMenu.Grafico, SettingsManager.ModoMenu);
                Assert.True(SettingsManager.MenuEstrecho);
            }
            finally
            {
                (SettingsManager.ModoMenu, SettingsManager.MenuEstrecho, SettingsManager.AbrirAutoStart, SettingsManager.BuscarActualizacionesAuto) = antes;
                SettingsManager.SaveSettings();
            }
        }

        /// <summary>Serves version.txt and the installer from a folder with the update service stand-in.</summary>
        static void ConServicio(string version, Action<string> prueba)
        {
            var carpeta = Path.Combine(Cad.Home, "actualizaciones");
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, "version.txt"), version + "\n");
            File.WriteAllText(Path.Combine(carpeta, Instalador), "instalador " + version);
            // Port 0 lets the system choose a free port; the listener is stopped right away so the
            // service can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var servicio = UpdateService.Servidor.Iniciar(carpeta, $"http://127.0.0.1:{port}/");
            var url = SettingsManager.ActualizacionesUrl;
            try
            {
                SettingsManager.ActualizacionesUrl = $"http://127.0.0.1:{port}/";
                // The test body gets the installer's expected file content.
                prueba("instalador " + version);
            }
            finally
            {
                SettingsManager.ActualizacionesUrl = url;
                servicio.Stop();
            }
        }

        [Fact]
        public void BuscarActualizacionesSaysTheVersionIsCurrentOrDownloadsTheNewerInstallerOnYes()
        {
            Cad.Start();
            Assert.Equal("1.0.0", SettingsManager.VersionActual);
            var textos = new List<string>();
            // The first handler clicks the button. The second answers the "Actualización" box and,
            // only if it took it, closes the configuration form so ShowDialog returns.
            ConServicio("1.0.0", _ => Configurar(
                f => f is MenuConfiguracionForm && Pulsar(f, "BUSCAR ACTUALIZACIONES"),
                f => Mensaje("Actualización", textos)(f) && Cerrar<MenuConfiguracionForm>()));
            Assert.Equal(new[] { "Ya tienes la última versión." }, textos);

            textos.Clear();
            // One second earlier than now, so an installer written within this run still passes
            // the timestamp filter despite coarse file times.
            var inicio = DateTime.Now.AddSeconds(-1);
            ConServicio("1.0.1", contenido =>
            {
                Configurar(
                    f => f is MenuConfiguracionForm && Pulsar(f, "BUSCAR ACTUALIZACIONES"),
                    Mensaje("Actualización disponible", textos, "Yes"),
                    // the downloaded file is no program here: starting it fails, or a desktop opener takes it
                    f => Mensaje(null, textos)(f) && (f.Text == "Instalador iniciado" || Cerrar<MenuConfiguracionForm>()));
                // A download is an installer file in any temp subfolder written since inicio. Its
                // content must match what the service served, and its folder is then removed.
                var bajado = Directory.GetDirectories(Path.GetTempPath()).Select(d => Path.Combine(d, Instalador))
                    .Where(File.Exists).Where(a => File.GetLastWriteTime(a) >= inicio).ToList();
                Assert.Equal(new[] { contenido }, bajado.Select(File.ReadAllText));
                bajado.ForEach(a => Directory.Delete(Path.GetDirectoryName(a), true));
            });
            Assert.StartsWith("Nueva versión disponible: 1.0.1", textos[0]);
            // Either outcome of starting the downloaded file is accepted.
            Assert.Contains(textos[1], new[] { "No se pudo ejecutar el instalador.", "Se descargó la nueva versión y el instalador se está iniciando." });
        }

        [Fact]
        public void AutomaticUpdateCheckAtStartOffersTheNewerVersionAndDownloadsItInTheBackground()
        {
            Cad.Start();
            var ruta = Path.Combine(Path.GetTempPath(), "ALNOTRO_Update.exe");
            // Deleted first, so a file left by an earlier run cannot satisfy the content check.
            File.Delete(ruta);
            bool auto = SettingsManager.BuscarActualizacionesAuto;
            var textos = new List<string>();
            ConServicio("1.0.1", contenido =>
            {
                try
                {
                    SettingsManager.BuscarActualizacionesAuto = true;
                    // the check runs on another thread while the command line waits; it ends when the
                    // update quits the host or, when the downloaded file can't be started here, once that is told
                    Cad.OnUi(() =>
                    {
                        AUTOMATICOUPDATE.ChequearYActualizarAlIniciar();
                        Autodesk.AutoCAD.Host.Run();
                        return 0;
                    }, Mensaje("Actualización disponible", textos, "Yes"),
                        f => Mensaje("Error en actualización", new List<string>())(f) && Autodesk.AutoCAD.Host.Input.TryAdd(null));
                    Assert.Equal(contenido, File.ReadAllText(ruta));
                }
                finally
                {
                    SettingsManager.BuscarActualizacionesAuto = auto;
                    File.Delete(ruta);
                }
            });
            // Assert.Single checks that exactly one offer message appeared.
            Assert.StartsWith("Hay una nueva versión disponible: 1.0.1", Assert.Single(textos));
        }

        [Fact]
        public void PaletteWithoutLicenceDisablesEveryButtonAndLaysThemOutForTheNarrowAndWideWidths()
        {
            Cad.Start();
            var (estrecho, ancho) = Cad.OnUi(() =>
            {
                // as MENUCR builds it
                using (var paleta = new MainPalette { Dock = DockStyle.Fill })
                {
                    Func<string[]> botones = () => paleta.Controls.OfType<Control>()
                        .Select(c => c is Button b ? $"{b.Text}|{b.Left},{b.Top},{b.Width}x{b.Height}|{b.Font.Size}|{b.Enabled}" : c.Text).ToArray();
                    // 130 and 260 give the narrow and wide layouts. Each button spans the width
                    // minus 10 on each side: 110 and 240.
                    paleta.AcomodarAncho(130);
                    var a = botones();
                    // The controls of the narrow layout are kept to check they are disposed after
                    // the rebuild at 260.
                    var viejos = paleta.Controls.OfType<Control>().ToArray();
                    paleta.AcomodarAncho(260);
                    // the rebuild frees the controls it replaces
                    Assert.All(viejos, c => Assert.True(c.IsDisposed, c.Text));
                    return (a, botones());
                }
            });
            // The tops step by 53 for the first six buttons (20, 73 … 285), then jump to 350 for
            // Configuración.
            var alturas = new[] { 20, 73, 126, 179, 232, 285, 350 };
            // Narrow labels are shorter and broken over two lines with font 9.5. Wide ones use
            // 11.5. Every button is disabled, and the last control is the licence notice.
            Assert.Equal(new[] { "Planos", "Flechas y\nFormas", "Importar /\nExportar", "Curvas\nSuperficies", "Azimuth/Coordenadas", "Honorarios", "Configuración" }
                .Select((t, i) => $"{t}|10,{alturas[i]},110x45|9.5|False")
                .Concat(new[] { "LICENCIA NO ACTIVA\nActive su licencia para usar las funciones." }), estrecho);
            Assert.Equal(new[] { "Planos", "Flechas y Formas", "Importar / Exportar", "Curvas y Superficies", "Azimuth y Coordenadas", "Calculadora de Honorarios", "Configuración" }
                .Select((t, i) => $"{t}|10,{alturas[i]},240x45|11.5|False")
                .Concat(new[] { "LICENCIA NO ACTIVA\nActive su licencia para usar las funciones." }), ancho);
        }
    }
}
