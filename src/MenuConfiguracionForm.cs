/*
 * Builds a fixed-size settings dialog whose controls are seeded from SettingsManager, and applies
 * the chosen menu mode when the user accepts. The constructor places every control at absolute
 * coordinates, wires the handlers, fills the license block through MostrarDatosLicencia and only
 * then adds the controls to the form. Accepting copies the control states to public properties and
 * SettingsManager, saves, and switches between the palette and the ribbon. The auto-update
 * checkbox instead saves on every change, whether the dialog ends with Accept or Cancel. The
 * update button compares a remote version text and, when it differs, downloads and launches an
 * installer from a random temporary folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using MaterialSkin;
using MaterialSkin.Controls;
using System.Net;
using System.Drawing;

namespace ALNOTRO
{
    public class MenuConfiguracionForm : MaterialForm
    {
        /// <summary>
        /// The two radios start from ModoMenu; if ModoMenu matches neither value, both start
        /// unchecked and Accept falls back to Ribbon, because only radioGrafico is tested.
        /// </summary>
        private MaterialRadioButton radioGrafico;
        private MaterialRadioButton radioRibbon;
        private MaterialCheckbox checkEstrecho;
        private MaterialCheckbox checkAutoStart;
        private MaterialCheckbox checkActualizarAuto;
        private MaterialButton btnBuscarActualizaciones;
        private MaterialLabel lblVersionActual;

        private MaterialLabel lblSaludo;
        private MaterialLabel lblDiasRestantes;
        private MaterialLabel lblUltimos4;
        private MaterialLabel lblExpiracion;

        private MaterialButton btnAdquirirLicencia;
        private MaterialButton btnAceptar;
        private MaterialButton btnCancelar;

        /// <summary>
        /// These three are filled only by BtnAceptar_Click, so after Cancel they keep their
        /// defaults and callers should read them only when the dialog result is OK.
        /// </summary>
        public TipoMenu OpcionSeleccionada { get; private set; }
        public bool EsEstrecho { get; private set; }
        public bool AutoStart { get; private set; }

        /// <summary>
        /// Opened by the license button, and shown in the error message so it can be copied when
        /// the browser can't be started.
        /// </summary>
        private readonly string urlLicencia = "https://updates.example/descargas";
        /// <summary>
        /// Overlay holding the status text, progress bar and percentage; it is created hidden and
        /// later brought to the front, so when shown it covers the option rows beneath it.
        /// </summary>
        private Panel panelCarga;
        private MaterialLabel lblEstadoCarga;
        private MaterialProgressBar progressBar;
        private MaterialLabel lblPorcentaje;


        public MenuConfiguracionForm()
        {
            // Material
            var materialSkinManager = MaterialSkinManager.Instance;
            materialSkinManager.AddFormToManage(this);
            materialSkinManager.Theme = MaterialSkinManager.Themes.LIGHT;
            materialSkinManager.ColorScheme = new ColorScheme(
                Primary.Blue700,
                Primary.Blue800,
                Primary.Blue500,
                Accent.LightBlue200,
                MaterialSkin.TextShade.WHITE
            );

            this.Text = "Configuración y Actualizaciones";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Width = 440;
            this.Height = 590; // más alto para caber botones de actualización + licencia
            this.MaximizeBox = false;

            // Rows sit at currentTop + spacing × n: with 80 and 38 the radios land at 80 and 118,
            // the narrow checkbox at 164 (8 px extra), autostart at 194, auto-update at 232 and
            // the update button at 274.
            int leftMargin = 32;
            int contentWidth = 355;
            int currentTop = 80;
            int spacing = 38;

            // Radio buttons tipo de menú
            radioGrafico = new MaterialRadioButton
            {
                Text = "Menú gráfico (paleta flotante)",
                Location = new System.Drawing.Point(leftMargin, currentTop),
                Width = contentWidth,
                Checked = SettingsManager.ModoMenu == TipoMenu.Grafico
            };

            radioRibbon = new MaterialRadioButton
            {
                Text = "Menú tipo Ribbon (pestaña arriba)",
                Location = new System.Drawing.Point(leftMargin, currentTop + spacing),
                Width = contentWidth,
                Checked = SettingsManager.ModoMenu == TipoMenu.Ribbon
            };

            checkEstrecho = new MaterialCheckbox
            {
                Text = "Modo estrecho (más angosto)",
                Location = new System.Drawing.Point(leftMargin, currentTop + spacing * 2 + 8),
                Width = contentWidth,
                Checked = SettingsManager.MenuEstrecho
            };

            checkAutoStart = new MaterialCheckbox
            {
                Text = "Abrir automáticamente al iniciar AutoCAD",
                Location = new System.Drawing.Point(leftMargin, currentTop + spacing * 3),
                Width = contentWidth + 20,
                Checked = SettingsManager.AbrirAutoStart
            };

            // --- Actualizaciones ---
            checkActualizarAuto = new MaterialCheckbox
            {
                Text = "Buscar actualizaciones automáticamente",
                Location = new System.Drawing.Point(leftMargin, currentTop + spacing * 4),
                Width = contentWidth,
                Checked = SettingsManager.BuscarActualizacionesAuto
            };

            btnBuscarActualizaciones = new MaterialButton
            {
                Text = "BUSCAR ACTUALIZACIONES",
                Location = new System.Drawing.Point(leftMargin, currentTop + spacing * 5 + 4),
                Width = 200,
                Height = 36,
                Visible = true,
                Type = MaterialButton.MaterialButtonType.Contained
            };

            // Offset 210 puts the label just right of the 200-wide button, and +12 instead of +4
            // places it 8 px lower than the button's top.
            lblVersionActual = new MaterialLabel
            {
                Text = "Versión actual: " + SettingsManager.VersionActual,
                Location = new System.Drawing.Point(leftMargin + 210, currentTop + spacing * 5 + 12),
                Width = 180,
                ForeColor = System.Drawing.Color.DarkSlateGray,
                FontType = MaterialSkin.MaterialSkinManager.fontType.Button
            };

            // Alpha 230 makes the panel nearly opaque; Left centers the 390-wide panel in the
            // client area, which depends on Width having been set to 440 above. Top equals the
            // autostart row, 194.
            panelCarga = new Panel
            {
                BackColor = System.Drawing.Color.FromArgb(230, 33, 33, 44),
                Size = new System.Drawing.Size(390, 120),
                Left = (this.ClientSize.Width - 390) / 2,
                Top = currentTop + spacing * 3,
                Anchor = AnchorStyles.None,
                Visible = false
            };

            lblEstadoCarga = new MaterialLabel
            {
                Text = "Preparando actualización...",
                Location = new System.Drawing.Point(32, 18),
                Width = 330,
                Height = 28,
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.Transparent
            };

            progressBar = new MaterialProgressBar
            {
                Width = 300,
                Height = 7,
                Left = 32,
                Top = 54,
                Value = 0
            };

            // Positioned right of the bar: 32 + 300 + 12 = 344 across, and 6 px above the bar's
            // top, at 48.
            lblPorcentaje = new MaterialLabel
            {
                Text = "0%",
                Location = new System.Drawing.Point(progressBar.Right + 12, progressBar.Top - 6),
                Width = 44,
                Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.White
            };

            // Agregar controles al panel
            panelCarga.Controls.Add(lblEstadoCarga);
            panelCarga.Controls.Add(progressBar);
            panelCarga.Controls.Add(lblPorcentaje);

            // Desplazamos todo lo de licencia una posición más abajo
            int currentTopLicencia = currentTop + spacing * 6 + 30;

            lblSaludo = new MaterialLabel
            {
                Location = new System.Drawing.Point(leftMargin, currentTopLicencia),
                Width = contentWidth + 10,
                Height = 27,
                FontType = MaterialSkin.MaterialSkinManager.fontType.H6
            };

            // lblDiasRestantes starts at this same point and is moved to the right of this label
            // in MostrarDatosLicencia, once the masked key text is known.
            lblUltimos4 = new MaterialLabel
            {
                Location = new System.Drawing.Point(leftMargin, currentTopLicencia + 34),
                AutoSize = true,
                ForeColor = System.Drawing.Color.DarkSlateGray
            };

            // "Quedan X días" al lado de últimos 4
            lblDiasRestantes = new MaterialLabel
            {
                Location = new System.Drawing.Point(leftMargin, currentTopLicencia + 34),
                AutoSize = true
            };

            // Fecha de vencimiento a ancho completo
            lblExpiracion = new MaterialLabel
            {
                Location = new System.Drawing.Point(leftMargin, currentTopLicencia + 64),
                Width = contentWidth,
                Height = 18,
                ForeColor = System.Drawing.Color.IndianRed
            };

            // At 338 + 90 = 428; Accept and Cancel follow at 338 + 150 = 488, still inside the
            // 590-high form.
            btnAdquirirLicencia = new MaterialButton
            {
                Text = "ADQUIRIR O RENOVAR LICENCIA",
                Location = new System.Drawing.Point(leftMargin, currentTopLicencia + 90),
                Width = 265,
                Height = 38,
                Type = MaterialButton.MaterialButtonType.Contained
            };

            int btnWidth = 125; // Más pequeños
            int btnY = currentTopLicencia + 150;
            // centerX − 125 − 8 and centerX + 8 place the two 125-wide buttons symmetrically
            // around the client center with a 16 px gap between them.
            int centerX = this.ClientSize.Width / 2;
            btnAceptar = new MaterialButton
            {
                Text = "ACEPTAR",
                Location = new System.Drawing.Point(centerX - btnWidth - 8, btnY),
                Width = btnWidth,
                Height = 38,
                Type = MaterialButton.MaterialButtonType.Contained
            };

            btnCancelar = new MaterialButton
            {
                Text = "CANCELAR",
                Location = new System.Drawing.Point(centerX + 8, btnY),
                Width = btnWidth,
                Height = 38,
                Type = MaterialButton.MaterialButtonType.Text
            };

            btnAceptar.Click += BtnAceptar_Click;
            // Sets Cancel and closes without touching SettingsManager or the public properties.
            btnCancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // Adquirir: abre página en navegador
            btnAdquirirLicencia.Click += (s, e) =>
            {
                try
                {
                    // UseShellExecute lets the shell hand the address to the default browser
                    // instead of starting it as an executable path; any failure falls through to
                    // the message below.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = urlLicencia,
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("No se pudo abrir el navegador. Copie el enlace:\n" + urlLicencia);
                }
            };

            // ---- Reactiva ajuste en checkbox ----
            checkActualizarAuto.CheckedChanged += (s, e) =>
            {
                // Attached after Checked was seeded, so building the form triggers no save; each
                // toggle is persisted at once, even if the dialog is later cancelled.
                SettingsManager.BuscarActualizacionesAuto = checkActualizarAuto.Checked;
                SettingsManager.SaveSettings();
            };

            // ---- Buscar actualizaciones manual ----
            btnBuscarActualizaciones.Click += async (s, e) =>
            {
                // Awaiting keeps the UI responsive during the downloads; the method shows its own
                // messages and lets no exception escape.
                await BuscarYActualizarArchivos();
            };



            // Mostrar días de uso restantes
            MostrarDatosLicencia();




            // Added after MostrarDatosLicencia, which only sets text, colors and positions, so the
            // license block is already filled when the form first shows. panelCarga comes last,
            // and BringToFront below puts it at the top of the z-order.
            this.Controls.AddRange(new Control[]
            {
                radioGrafico, radioRibbon, checkEstrecho, checkAutoStart,
                checkActualizarAuto, btnBuscarActualizaciones, lblVersionActual,
                lblSaludo, lblUltimos4, lblDiasRestantes, lblExpiracion,
                btnAdquirirLicencia, btnAceptar, btnCancelar, panelCarga
            });

            panelCarga.BringToFront();
            // Enter triggers Accept and Esc triggers Cancel.
            this.AcceptButton = btnAceptar;
            this.CancelButton = btnCancelar;
        }

        // Utilidad compartida para parsear fechas de la licencia (varios formatos)
        private static bool TryParseFechaExpiracion(string fechaStr, out DateTime fecha)
        {
            // Exact matching with the invariant culture: the whole string must fit one pattern, so
            // a value with a time part or another separator returns false and leaves fecha at its
            // default. The day-first and year-first patterns put the year at opposite ends, so no
            // string fits both.
            string[] formatos = new[] { "yyyy-MM-dd", "dd/MM/yyyy", "yyyy/MM/dd", "dd-MM-yyyy" };
            return DateTime.TryParseExact(fechaStr, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha);
        }

        private void MostrarDatosLicencia()
        {
            try
            {
                // A null or blank key stops here, before any online check, and clears the other
                // labels.
                string key = Licencia.CargarLicenciaLocal();
                if (string.IsNullOrWhiteSpace(key))
                {
                    lblSaludo.Text = "Sin licencia activa";
                    lblUltimos4.Text = "";
                    lblDiasRestantes.Text = "";
                    lblExpiracion.Text = "";
                    return;
                }

                // An exception from the online validation or any later step lands in the catch,
                // which replaces the whole block with an error message.
                var datos = Licencia.ValidarOnlineCompleta(key);

                // Saludo
                string usuario = string.IsNullOrWhiteSpace(datos.Usuario) ? "Usuario" : datos.Usuario;
                lblSaludo.Text = $"Hola, {usuario}";

                // Línea de contexto bajo el saludo
                string ultimos4 = key.Length >= 4 ? key.Substring(key.Length - 4) : key;
                // Keys shorter than four characters are shown whole after the mask, e.g. a
                // three-character key abc appears as ****abc.
                lblUltimos4.Text = $"Licencia: ****{ultimos4}";

                // Parsear fecha de expiración (varios formatos)
                if (!string.IsNullOrWhiteSpace(datos.Expira) &&
                    TryParseFechaExpiracion(datos.Expira, out DateTime expira))
                {
                    // Only the date parts are compared, so the time of day doesn't change the
                    // count, and a past expiry is clamped to 0 instead of going negative; an
                    // expiry 10 days from today gives 10.
                    int dias = Math.Max(0, (expira.Date - DateTime.Now.Date).Days);

                    // Fecha de vencimiento en línea dedicada
                    lblExpiracion.Text = $"Válida hasta: {expira:dd/MM/yyyy}";

                    // Días restantes (con pluralizacion correcta)
                    lblDiasRestantes.Text = $"({dias:N0} día{(dias == 1 ? "" : "s")} restantes)";
                    // Thresholds: 0–7 days red, 8–30 orange, above 30 green. For example, 10 days
                    // reads "(10 días restantes)" in orange, 1 uses the singular "día", and N0
                    // adds the current culture's group separator to large counts.
                    if (dias <= 7)
                        lblDiasRestantes.ForeColor = System.Drawing.Color.Firebrick;
                    else if (dias <= 30)
                        lblDiasRestantes.ForeColor = System.Drawing.Color.DarkOrange;
                    else
                        lblDiasRestantes.ForeColor = System.Drawing.Color.ForestGreen;

                    // Barra superior del formulario
                    this.Text = $"Configuración – {dias} día{(dias == 1 ? "" : "s")} restantes";
                }
                else
                {
                    // No se pudo parsear la fecha, mostramos lo que viene del servidor
                    lblDiasRestantes.Text = "(fecha desconocida)";
                    // The raw server value is shown unchanged, and it is empty when Expira was
                    // blank.
                    lblDiasRestantes.ForeColor = System.Drawing.Color.Firebrick;
                    lblExpiracion.Text = "Válida hasta: " + datos.Expira;
                }

                // Ajustar posición del label de días después de los últimos 4
                int padding = 12;
                // Runs for both branches: the days label moves to the measured width of the masked
                // key text plus 12 px, on the same row; text 120 px wide at left 32 puts it at
                // 164.
                int leftMargin = lblUltimos4.Left;
                int xDias = leftMargin + System.Windows.Forms.TextRenderer
                    .MeasureText(lblUltimos4.Text, lblUltimos4.Font).Width + padding;
                lblDiasRestantes.Location = new System.Drawing.Point(xDias, lblUltimos4.Top);
            }
            catch
            {
                // Ante cualquier error, mostramos un mensaje neutral en la misma estructura
                lblSaludo.Text = "Error al verificar licencia";
                // Clears the other labels so that no partial data written inside the try stays
                // visible.
                lblUltimos4.Text = "";
                lblDiasRestantes.Text = "";
                lblExpiracion.Text = "";
            }
        }

        private async Task BuscarYActualizarArchivos()
        {
            try
            {
                // ActualizacionesUrl is concatenated directly, so it must end with a path
                // separator for both addresses to resolve.
                string urlVersion = SettingsManager.ActualizacionesUrl + "version.txt";
                string urlExe = SettingsManager.ActualizacionesUrl + "Instalador_Agrimesura_CAD_Costa_Rica.exe";

                string versionRemota;
                using (var client = new WebClient())
                {
                    // Trimming removes trailing whitespace and newlines before the comparison; a
                    // failed request shows a message and ends the method.
                    try { versionRemota = (await client.DownloadStringTaskAsync(urlVersion)).Trim(); }
                    catch { MessageBox.Show("No se pudo consultar la versión remota."); return; }
                }

                // Plain string equality, so any difference from VersionActual is offered as an
                // update, not only a higher number; an empty remote value counts as current.
                if (versionRemota == SettingsManager.VersionActual || string.IsNullOrWhiteSpace(versionRemota))
                {
                    MessageBox.Show("Ya tienes la última versión.", "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (MessageBox.Show($"Nueva versión disponible: {versionRemota}\n¿Deseas descargar e instalar ahora?\nDebes cerrar AutoCAD/Civil 3D antes de continuar.",
                    "Actualización disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return;

                // --- 1. Descargar instalador ---
                string carpetaTemp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                // A fresh random folder under the temp path keeps each download apart from earlier
                // ones, and creating it inside the try below routes its failures to the same
                // download message.
                string rutaTemp = Path.Combine(carpetaTemp, "Instalador_Agrimesura_CAD_Costa_Rica.exe");
                using (var clientExe = new WebClient())
                {
                    try
                    {
                        Directory.CreateDirectory(carpetaTemp);
                        await clientExe.DownloadFileTaskAsync(urlExe, rutaTemp);
                    }
                    catch { MessageBox.Show("No se pudo descargar el instalador. Verifica tu conexión a Internet."); return; }
                }

                // --- 2. Ejecutar instalador ---
                try { Process.Start(new ProcessStartInfo { FileName = rutaTemp, UseShellExecute = true }); }
                catch { MessageBox.Show("No se pudo ejecutar el instalador."); return; }

                MessageBox.Show(
                    "Se descargó la nueva versión y el instalador se está iniciando.\n\nPor favor, cierra este formulario y todos los procesos de AutoCAD o Civil 3D antes de continuar la instalación.\nCuando termine, vuelve a abrir AutoCAD/Civil 3D para usar la versión actualizada.",
                    "Instalador iniciado", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Invoke runs Close on the form's thread once the installer has started; any
                // exception not caught earlier is swallowed by the outer catch, with no message.
                this.Invoke((MethodInvoker)this.Close);
            }
            catch { }
        }


        // --- Clics ---
        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // An unchecked radioGrafico always means Ribbon, including when neither radio is
            // checked.
            this.OpcionSeleccionada = radioGrafico.Checked ? TipoMenu.Grafico : TipoMenu.Ribbon;
            this.EsEstrecho = checkEstrecho.Checked;
            this.AutoStart = checkAutoStart.Checked;

            SettingsManager.ModoMenu = this.OpcionSeleccionada;
            SettingsManager.MenuEstrecho = this.EsEstrecho;
            SettingsManager.AbrirAutoStart = this.AutoStart;
            SettingsManager.BuscarActualizacionesAuto = checkActualizarAuto.Checked;
            // Saved before the switch below, which applies the chosen mode immediately in the
            // running session.
            SettingsManager.SaveSettings();

            if (this.OpcionSeleccionada == TipoMenu.Grafico)
            {
                RibbonMenu.Instance.QuitarRibbon();
                App.CrearYMostrarPaleta();
                // Width 130 in narrow mode and 260 otherwise; the null-conditional skips resizing
                // when no palette instance exists, and EsEstrecho has no effect in the Ribbon
                // branch.
                App.MiMainPaletteInstance?.AcomodarAncho(EsEstrecho ? 130 : 260);
            }
            else
            {
                App.CerrarPaleta();
                RibbonMenu.Instance.CrearRibbon();
            }
            // Setting OK before Close lets a ShowDialog caller tell acceptance from cancellation.
            this.DialogResult = DialogResult.OK;
            this.Close();
            
        }
    }
}
