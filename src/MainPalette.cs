/*
 * Builds a dockable menu panel: a column of Material-styled buttons that each open a dialog or
 * send a command to the active drawing, plus a warning label when there is no license. The whole
 * button set is rebuilt from scratch at construction, on every resize and after the settings
 * dialog, reading the panel width and SettingsManager values each time. The license is checked
 * when the menu is built, to enable or disable the buttons, and again in each click handler before
 * it acts. The settings handler also switches between this palette and a ribbon and saves the
 * chosen mode.
 */
using Autodesk.AutoCAD.Windows;
using System;
using System.Drawing;
using System.Windows.Forms;
using MaterialSkin;
using MaterialSkin.Controls;

namespace ALNOTRO
{
    public class MainPalette : UserControl
    {
        /// <summary>
        /// These fields are reassigned on every rebuild, so after ConstruirMenu they refer to the
        /// buttons currently shown.
        /// </summary>
        private MaterialButton btnPlanos;
        private MaterialButton btnFlechasFormas;
        private MaterialButton btnImportarExportar;
        private MaterialButton btnCurvasSuperficies;
        private MaterialButton btnAzimuthRumbos;
        private MaterialButton btnCalculadoraHonorarios;
        private MaterialButton btnConfiguracion;
        private MaterialLabel lblSinLicencia;
        /// <summary>
        /// Resize is hooked only after the first build, so later size changes rebuild the buttons
        /// for the new width.
        /// </summary>
        public MainPalette()
        {
            InitializeMaterialSkin();
            ConstruirMenu();
            this.Resize += MainPalette_Resize;
        }
        private void InitializeMaterialSkin()
        {
            // MaterialSkinManager.Instance is a shared instance, so the light theme and
            // blue-grey/cyan scheme set here are not limited to this panel.
            var skinManager = MaterialSkinManager.Instance;
            skinManager.Theme = MaterialSkinManager.Themes.LIGHT;
            skinManager.ColorScheme = new ColorScheme(
                Primary.BlueGrey800, Primary.BlueGrey900, Primary.BlueGrey500, Accent.Cyan700,
                TextShade.WHITE);
        }

        private void ConstruirMenu()
        {
            this.SuspendLayout();
            // Clearing first is required because this method is called repeatedly; without it each
            // resize would stack another full set of buttons. The old controls, and the fonts made
            // for the old buttons, are disposed so each rebuild frees their handles.
            for (int i = this.Controls.Count - 1; i >= 0; i--)
            {
                Control viejo = this.Controls[i];
                Font fuente = viejo is MaterialButton ? viejo.Font : null;
                viejo.Dispose();
                fuente?.Dispose();
            }
            this.Controls.Clear();

            //  Ancho y alto  //
            int ancho = this.Width > 50 ? this.Width - 20 : (SettingsManager.MenuEstrecho ? 130 : 260);
            int btnAlto = 45;
            int btnLeft = 10;
            int btnTop = 20;
            int espacio = 8;
            // Narrow mode applies below 180 pixels of button width or when the setting forces it;
            // it splits longer captions over two lines and uses a 9.5-point font instead of 11.5.
            bool esEstrecho = ancho < 180 || SettingsManager.MenuEstrecho;
            // The license is read once per build, and the result drives both the warning label and
            // the Enabled state of every button.
            bool tieneLicencia = Licencia.EsLicenciaValida();

            //  Botón Planos  //
            btnPlanos = CrearBotonMenu("Planos", ancho, btnAlto, btnLeft, btnTop, esEstrecho);
            btnPlanos.Click += BtnPlanos_Click;
            this.Controls.Add(btnPlanos);

            //  Botón Flechas y Formas  //
            btnTop += btnAlto + espacio;
            btnFlechasFormas = CrearBotonMenu(esEstrecho ? "Flechas y\nFormas" : "Flechas y Formas", ancho, btnAlto, btnLeft, btnTop, esEstrecho);
            btnFlechasFormas.Click += BtnFlechasFormas_Click;
            this.Controls.Add(btnFlechasFormas);

            //  Botón Importar Exportar  //
            btnTop += btnAlto + espacio;
            btnImportarExportar = CrearBotonMenu(esEstrecho ? "Importar /\nExportar" : "Importar / Exportar", ancho, btnAlto, btnLeft, btnTop, esEstrecho);
            btnImportarExportar.Click += BtnImportarExportar_Click;
            this.Controls.Add(btnImportarExportar);

            //  Botón Curvas y Superficies  //
            btnTop += btnAlto + espacio;
            btnCurvasSuperficies = CrearBotonMenu(esEstrecho ? "Curvas\nSuperficies" : "Curvas y Superficies", ancho, btnAlto, btnLeft, btnTop, esEstrecho);
            btnCurvasSuperficies.Click += BtnCurvasSuperficies_Click;
            this.Controls.Add(btnCurvasSuperficies);

            //  Botón Azimuth  //
            btnTop += btnAlto + espacio;
            btnAzimuthRumbos = CrearBotonMenu(esEstrecho ? "Azimuth/Coordenadas" : "Azimuth y Coordenadas", ancho, btnAlto, btnLeft, btnTop, esEstrecho);
            btnAzimuthRumbos.Click += BtnAzimuthRumbos_Click;
            this.Controls.Add(btnAzimuthRumbos);

            //  Botón Honorarios  //
            btnTop += btnAlto + espacio;
            btnCalculadoraHonorarios = CrearBotonMenu(esEstrecho ? "Honorarios" : "Calculadora de Honorarios", ancho, btnAlto, btnLeft, btnTop, esEstrecho);
            btnCalculadoraHonorarios.Click += BtnCalculadoraHonorarios_Click;
            this.Controls.Add(btnCalculadoraHonorarios);

            // Botón Configuración  //
            btnTop += btnAlto + espacio + 12;
            btnConfiguracion = CrearBotonMenu("Configuración", ancho, btnAlto, btnLeft, btnTop, esEstrecho);
            btnConfiguracion.BackColor = Color.FromArgb(230, 230, 240);
            btnConfiguracion.ForeColor = Color.FromArgb(70, 70, 80);
            btnConfiguracion.Click += BtnConfiguracion_Click;
            this.Controls.Add(btnConfiguracion);

            //  Mensaje de advertencia si no hay licencia  //
            if (!tieneLicencia)
            {
                // The warning label is placed 26 pixels below the settings button and indented 6
                // pixels from the button column.
                lblSinLicencia = new MaterialLabel()
                {
                    Text = "LICENCIA NO ACTIVA\nActive su licencia para usar las funciones.",
                    Location = new Point(btnLeft + 6, btnTop + btnAlto + espacio + 18),
                    Width = ancho - 16,
                    Height = 56,
                    ForeColor = Color.DarkRed,
                    BackColor = Color.Transparent,
                    FontType = MaterialSkinManager.fontType.Subtitle1,
                };
                this.Controls.Add(lblSinLicencia);
            }

            //  Desactivar botones si no hay licencia  //
            bool activarBotones = tieneLicencia;
            btnPlanos.Enabled = activarBotones;
            btnFlechasFormas.Enabled = activarBotones;
            btnImportarExportar.Enabled = activarBotones;
            btnCurvasSuperficies.Enabled = activarBotones;
            btnAzimuthRumbos.Enabled = activarBotones;
            btnCalculadoraHonorarios.Enabled = activarBotones;
            // Configuración is disabled too, so without a license the menu mode cannot be changed
            // from this panel.
            btnConfiguracion.Enabled = activarBotones;

            //  UserControl  //
            this.Dock = SettingsManager.LadoMenu == "Derecha" ? DockStyle.Right : DockStyle.Left;
            this.Name = "MainPalette";
            this.Size = new Size(ancho + 2 * btnLeft, btnTop + btnAlto + 2 * espacio);
            this.ResumeLayout(false);
        }
        /// <summary>
        /// Fills the whole client area with a solid dark navy color in place of the default
        /// background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (var brush = new SolidBrush(Color.FromArgb(22, 34, 56)))
            {
                e.Graphics.FillRectangle(brush, this.ClientRectangle);
            }
        }

        //  Métodos auxiliares  //
        private MaterialButton CrearBotonMenu(string texto, int ancho, int alto, int left, int top, bool esEstrecho)
        {
            // AutoSize is off so each button keeps the given width and height; every call
            // allocates a new Font, which ConstruirMenu disposes along with the button on the next
            // rebuild.
            return new MaterialButton()
            {
                Text = texto,
                Width = ancho,
                Height = alto,
                Top = top,
                Left = left,
                HighEmphasis = true,
                Density = MaterialButton.MaterialButtonDensity.Dense,
                AutoSize = false,
                UseAccentColor = true,
                Font = new Font("Segoe UI", esEstrecho ? 9.5F : 11.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0),
                Padding = new Padding(2, 0, 2, 0),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(39, 41, 56),
            };
        }
        public void AcomodarLado(DockStyle lado)
        {
            this.Dock = lado;
        }
        /// <summary>
        /// Setting Width raises Resize when the value changes, and that rebuilds the menu; the
        /// explicit ConstruirMenu and Invalidate then rebuild and repaint once more.
        /// </summary>
        public void AcomodarAncho(int ancho)
        {
            this.Width = ancho;
            ConstruirMenu();
            this.Invalidate();
        }
        private void MainPalette_Resize(object sender, EventArgs e)
        {
            ConstruirMenu();
        }

        //  Acciones de los botones  //

        private void BtnPlanos_Click(object sender, EventArgs e)
        {
            // The license is checked again at click time, regardless of the Enabled state set when
            // the menu was built.
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            // Any exception from creating or showing the form is reported with its own message.
            try
            {
                using (var form = new MenuPlanosBS())
                    form.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el menú de Planos:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void BtnFlechasFormas_Click(object sender, EventArgs e)
        {
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            // Exceptions from this dialog are not caught here and propagate out of the handler.
            using (var form = new MenuFlechasForm()) form.ShowDialog();
        }
        private void BtnImportarExportar_Click(object sender, EventArgs e)
        {
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            using (var form = new MenuImportarExportarForm()) form.ShowDialog();
        }
        private void BtnExportarPolCSV_Click(object sender, EventArgs e)
        {
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            using (var f = new ExportarPolCsvForm()) f.ShowDialog();
        }
        private void BtnCurvasSuperficies_Click(object sender, EventArgs e)
        {
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter for the command; the bare catch also covers a
                // null active document.
                doc.SendStringToExecute("CIVILTOOLSMENU ", true, false, false);
            }
            catch
            {
                MessageBox.Show("No se pudo abrir el menú de Superficies y Curvas.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnAzimuthRumbos_Click(object sender, EventArgs e)
        {
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            try
            {
                // Starts the AzimuthPut command through the command line, so it runs in the
                // document's command context rather than inside this click handler.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("AzimuthPut ", true, false, false);
            }
            catch
            {
                MessageBox.Show("No se pudo abrir el formulario de Azimuth/Rumbos.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void BtnCalculadoraHonorarios_Click(object sender, EventArgs e)
        {
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            try
            {
                using (var form = new CalculoHonorariosMenu())
                {
                    form.ShowDialog();
                }
            }
            catch
            {
                MessageBox.Show("No se pudo abrir la calculadora de honorarios.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void BtnConfiguracion_Click(object sender, EventArgs e)
        {
            if (!Licencia.EsLicenciaValida())
            {
                AdvertirLicencia();
                return;
            }
            using (var form = new MenuConfiguracionForm())
            {
                // Nothing changes unless the dialog returns OK. The dock side and width come from
                // LadoMenu and MenuEstrecho as they stand when the dialog closes; then the chosen
                // mode is stored and saved.
                if (form.ShowDialog() == DialogResult.OK)
                {
                    AcomodarLado(SettingsManager.LadoMenu == "Derecha" ? DockStyle.Right : DockStyle.Left);
                    // A width of 130 gives 110-pixel buttons, below the 180 threshold, so the
                    // narrow layout is used; 260 gives 240-pixel buttons.
                    AcomodarAncho(SettingsManager.MenuEstrecho ? 130 : 260);
                    SettingsManager.ModoMenu = form.OpcionSeleccionada;
                    SettingsManager.SaveSettings();
                    // Graphic mode shows the palette and removes the ribbon; any other mode builds
                    // the ribbon and hides and disposes the palette.
                    if (SettingsManager.ModoMenu == TipoMenu.Grafico)
                    {
                        App.CrearYMostrarPaleta();
                        RibbonMenu.Instance.QuitarRibbon();
                        MessageBox.Show("Se activó el menú gráfico (paleta flotante).", "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        RibbonMenu.Instance.CrearRibbon();
                        // The palette is reached by reflection through App's private static
                        // _paleta field; if the field is missing or does not hold a PaletteSet,
                        // nothing is hidden or disposed.
                        var fieldInfo = typeof(App).GetField("_paleta", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                        if (fieldInfo != null)
                        {
                            var paleta = fieldInfo.GetValue(null) as Autodesk.AutoCAD.Windows.PaletteSet;
                            if (paleta != null)
                            {
                                paleta.Visible = false;
                                paleta.Dispose();
                            }
                        }
                        MessageBox.Show("Se activó el menú Ribbon (pestaña superior).", "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }

        private void AdvertirLicencia()
        {
            MessageBox.Show(
                "Debe activar la licencia para utilizar ALNOTRO.\n\nPor favor, vaya a la activación de licencia.",
                "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
