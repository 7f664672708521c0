/*
 * Shows a dark three-column dialog that collects title-block data (location, registration details,
 * the responsible professional and general information) plus an ACI text colour and a font family,
 * and hands the result to its caller. The constructor builds the controls first and then
 * LoadSettings fills them from SettingsManager, whose values the control handlers keep updated.
 * Picking a colour or a font saves the settings at once. Clicking insert copies every field into a
 * CajetinManualInfo in DatosCapturados and closes with OK. Clicking close returns Cancel and
 * leaves DatosCapturados unset.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing; // Agregado para Color
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace ALNOTRO
{
    public class FormularioCajetinManual : Form
    {
        // Controles para capturar datos
        private TextBox txtSituado, txtDistrito, txtCanton, txtProvincia;
        private TextBox txtEscala, txtNombreTopografo, txtResponsableNombre, txtInfoAdicional;
        private TextBox txtFecha, txtTomo, txtFolio, txtParaRectificar, txtProtocolo;
        private TextBox txtInfoRegistro; // Nuevo campo "Información de Registro"

        // Campos específicos de Folio Real
        private TextBox txtFolioRealMatricula;
        private TextBox txtAreaM2Valor;
        private TextBox txtIdPredial;

        // Campos específicos de En Posesion
        private TextBox txtInfoRegistroPosesion, txtEnPosesion, txtEnPosesionDe;
        private TextBox txtCedulaTitulo, txtCedula;

        // Paneles para contenido dinámico
        private Panel panelFolioReal, panelEnPosesion;

        // Radio buttons para seleccionar tipo de inscripción
        private RadioButton rbFolioReal, rbEnPosesion;

        // Controles de color
        private Button btnColorTextoACI;
        /// <summary>
        /// Holds the chosen ACI index between colour picks and insertion; it is 0 until
        /// LoadSettings replaces it with the saved value or 7.
        /// </summary>
        private short tempColorTextoACI;

        // Estilo de texto
        private ComboBox cmbEstiloTexto;

        // Botones de acción
        private Button btnInsertar, btnCerrar;

        /// <summary>
        /// Stays null until the insert button is clicked, so callers should read it only after the
        /// dialog returns OK.
        /// </summary>
        public CajetinManualInfo DatosCapturados { get; private set; }

        public FormularioCajetinManual()
        {
            this.Text = "Formulario Cajetín Manual";
            this.Size = new System.Drawing.Size(800, 850);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = System.Drawing.Color.FromArgb(30, 30, 45);
            this.ForeColor = System.Drawing.Color.White;

            // Must follow InitializeComponent because LoadSettings writes into controls created
            // there. Assigning the text boxes and the font selection can fire the persistence
            // handlers, and the font handler calls SaveSettings.
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// Both inscription panels sit in the same cell, and only rbFolioReal's CheckedChanged
        /// toggles their visibility. That is enough because radio buttons in one container uncheck
        /// each other. The rows for "Folio Real Nº" and "Area según Registro" discard their text
        /// boxes, so those boxes act only as editable captions. The four TextChanged handlers only
        /// assign SettingsManager properties; the values are written out by the next SaveSettings
        /// call from a colour pick, a font change or an insert.
        /// </summary>
        private void InitializeComponent()
        {
            // Layout principal
            TableLayoutPanel mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                Padding = new Padding(10)
            };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Columna 1: Ubicación
            GroupBox grpUbicacion = new GroupBox { Text = "Ubicación", Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.White };
            TableLayoutPanel ubicacionLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            txtSituado = AgregarFila(ubicacionLayout, "Situado en:", "SITUADO EN:");
            txtDistrito = AgregarFila(ubicacionLayout, "Distrito:", "DISTRITO");
            txtCanton = AgregarFila(ubicacionLayout, "Cantón:", "CANTON");
            txtProvincia = AgregarFila(ubicacionLayout, "Provincia:", "PROVINCIA");
            grpUbicacion.Controls.Add(ubicacionLayout);

            // Columna 2: Inscripción (Folio Real o En Posesión)
            GroupBox grpInscripcion = new GroupBox { Text = "Inscripción", Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.White };
            TableLayoutPanel inscripcionLayout = new TableLayoutPanel { Dock = DockStyle.Fill };
            inscripcionLayout.RowCount = 2;
            inscripcionLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inscripcionLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Radio buttons para seleccionar tipo
            rbFolioReal = new RadioButton { Text = "Folio Real", Checked = true, ForeColor = System.Drawing.Color.White, AutoSize = true };
            rbEnPosesion = new RadioButton { Text = "En Posesion", ForeColor = System.Drawing.Color.White, AutoSize = true };
            FlowLayoutPanel rbPanel = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
            rbPanel.Controls.Add(rbFolioReal);
            rbPanel.Controls.Add(rbEnPosesion);
            inscripcionLayout.Controls.Add(rbPanel, 0, 0);

            // Panel Folio Real
            panelFolioReal = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel folioLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            txtInfoRegistro = AgregarFila(folioLayout, "Informacion de Registro:", "INFORMACION DE REGISTRO"); // Nuevo campo
            AgregarFila(folioLayout, "Folio Real Nº:", "FOLIO REAL Nº");
            txtFolioRealMatricula = AgregarFila(folioLayout, "No. de Matricula:", "");
            AgregarFila(folioLayout, "Area según Registro:", "ÁREA SEGÚN REGISTRO ");
            txtAreaM2Valor = AgregarFila(folioLayout, "Superficie (m²):", "");
            txtIdPredial = AgregarFila(folioLayout, "Identificador Predial:", "IDENTIFICADOR PREDIAL:");
            panelFolioReal.Controls.Add(folioLayout);

            // Panel En Posesion
            panelEnPosesion = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false };
            TableLayoutPanel posesionLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            txtInfoRegistroPosesion = AgregarFila(posesionLayout, "Informacion de Registro:", "INFORMACION DE REGISTRO");
            txtEnPosesion = AgregarFila(posesionLayout, "EN POSESION:", "EN POSESION");
            txtEnPosesionDe = AgregarFila(posesionLayout, "Nombre:", "");
            txtCedulaTitulo = AgregarFila(posesionLayout, "CEDULA:", "CEDULA");
            txtCedula = AgregarFila(posesionLayout, "Numero:", "");
            panelEnPosesion.Controls.Add(posesionLayout);

            inscripcionLayout.Controls.Add(panelFolioReal, 0, 1);
            inscripcionLayout.Controls.Add(panelEnPosesion, 0, 1);
            grpInscripcion.Controls.Add(inscripcionLayout);

            // Columna 3: Profesional + Topógrafo → arriba; Información General → abajo
            GroupBox grpTopografo = new GroupBox { Text = "Profesional Responsable", Dock = DockStyle.Top, AutoSize = true, ForeColor = System.Drawing.Color.White };
            TableLayoutPanel topografoLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            txtResponsableNombre = AgregarFila(topografoLayout, "Profesional Responsable:", "PROFESIONAL RESPONSABLE");
            txtNombreTopografo = AgregarFila(topografoLayout, "Nombre del Topógrafo:", "Nombre del Topógrafo");
            txtInfoAdicional = AgregarFila(topografoLayout, "Info. Adicional:", "");
            txtInfoAdicional.Multiline = true;
            txtInfoAdicional.ScrollBars = ScrollBars.Vertical;
            txtInfoAdicional.Height = 60;
            grpTopografo.Controls.Add(topografoLayout);

            GroupBox grpInfoGeneral = new GroupBox { Text = "Información General", Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.White };
            TableLayoutPanel infoLayout = new TableLayoutPanel { Dock = DockStyle.Fill };
            txtParaRectificar = AgregarFila(infoLayout, "Para Rectificar:", "PARA RECTIFICAR");
            txtProtocolo = AgregarFila(infoLayout, "Protocolo:", "PROTOCOLO");
            txtTomo = AgregarFila(infoLayout, "Tomo:", "TOMO");
            txtFolio = AgregarFila(infoLayout, "Folio:", "FOLIO");
            txtFecha = AgregarFila(infoLayout, "Fecha:", DateTime.Now.ToString("dd/MM/yyyy"));
            txtEscala = AgregarFila(infoLayout, "Escala:", "ESCALA 1: 100");

            // Color de Texto ACI (botón de color)
            FlowLayoutPanel pnlColorACI = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Padding = new Padding(0, 10, 0, 10)
            };
            pnlColorACI.Controls.Add(new Label { Text = "Color de Texto ACI:", ForeColor = System.Drawing.Color.White, AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            this.btnColorTextoACI = new Button { Width = 200, Height = 30 };
            btnColorTextoACI.FlatStyle = FlatStyle.Flat;
            btnColorTextoACI.FlatAppearance.BorderSize = 1;
            btnColorTextoACI.UseVisualStyleBackColor = false;
            btnColorTextoACI.Click += (s, e) =>
            {
                tempColorTextoACI = SelectColor(tempColorTextoACI);
                UpdateColorButton(btnColorTextoACI, tempColorTextoACI);
                // Guardar de inmediato para que persista sin cerrar el formulario
                SettingsManager.Cajetin_ColorTextoAci = tempColorTextoACI;
                SettingsManager.SaveSettings();
            };
            pnlColorACI.Controls.Add(btnColorTextoACI);
            infoLayout.RowCount++;
            infoLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            infoLayout.Controls.Add(pnlColorACI, 0, infoLayout.RowCount - 1);

            // ComboBox de Estilo de Texto
            cmbEstiloTexto = new ComboBox
            {
                Dock = DockStyle.Top,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Height = 28
            };
            foreach (System.Drawing.FontFamily f in System.Drawing.FontFamily.Families)
            {
                cmbEstiloTexto.Items.Add(f.Name);
            }

            cmbEstiloTexto.SelectedIndexChanged += (s, e) =>
            {
                SettingsManager.Cajetin_TextStyleName = cmbEstiloTexto.SelectedItem.ToString();
                SettingsManager.SaveSettings();
            };

            infoLayout.RowCount++;
            infoLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            infoLayout.Controls.Add(new Label { Text = "Tipo de Fuente:", ForeColor = System.Drawing.Color.White, Dock = DockStyle.Top, AutoSize = true }, 0, infoLayout.RowCount - 1);

            infoLayout.RowCount++;
            infoLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            infoLayout.Controls.Add(cmbEstiloTexto, 0, infoLayout.RowCount - 1);

            grpInfoGeneral.Controls.Add(infoLayout);

            TableLayoutPanel col3Layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            col3Layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            col3Layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            col3Layout.Controls.Add(grpTopografo, 0, 0);
            col3Layout.Controls.Add(grpInfoGeneral, 0, 1);

            mainLayout.Controls.Add(grpUbicacion, 0, 0);
            mainLayout.Controls.Add(grpInscripcion, 1, 0);
            mainLayout.Controls.Add(col3Layout, 2, 0);

            // Eventos para switch panels
            rbFolioReal.CheckedChanged += (s, e) =>
            {
                panelFolioReal.Visible = rbFolioReal.Checked;
                panelEnPosesion.Visible = !rbFolioReal.Checked;
            };

            // Inicialmente mostrar Folio Real
            panelFolioReal.Visible = rbFolioReal.Checked;
            panelEnPosesion.Visible = !rbFolioReal.Checked;

            // Botones en la parte inferior
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 45,
                Padding = new Padding(5)
            };
            btnInsertar = new Button { Text = "Insertar en Cajetín", Width = 150, Height = 35, BackColor = System.Drawing.Color.FromArgb(70, 70, 90), ForeColor = System.Drawing.Color.White };
            btnInsertar.Click += BtnInsertar_Click;

            btnCerrar = new Button { Text = "Cerrar", Width = 100, Height = 35, BackColor = System.Drawing.Color.FromArgb(70, 70, 90), ForeColor = System.Drawing.Color.White };
            btnCerrar.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };

            buttonPanel.Controls.Add(btnInsertar);
            buttonPanel.Controls.Add(btnCerrar);

            // Agregar al formulario
            this.Controls.Add(mainLayout);
            this.Controls.Add(buttonPanel);

            // ── Persistence event handlers ──
            // Save directly to SettingsManager.Cajetin_*
            txtResponsableNombre.TextChanged += (s, e) => SettingsManager.Cajetin_ResponsableNombre = txtResponsableNombre.Text;
            txtNombreTopografo.TextChanged += (s, e) => SettingsManager.Cajetin_NombreTopografo = txtNombreTopografo.Text;
            txtInfoAdicional.TextChanged += (s, e) => SettingsManager.Cajetin_InfoAdicional = txtInfoAdicional.Text;
            txtInfoRegistro.TextChanged += (s, e) => SettingsManager.Cajetin_InfoRegistro = txtInfoRegistro.Text;
        }

        private void LoadSettings()
        {
            string responsable = SettingsManager.Cajetin_ResponsableNombre;
            if (string.IsNullOrEmpty(responsable))
                responsable = "PROFESIONAL RESPONSABLE";
            txtResponsableNombre.Text = responsable;
            txtNombreTopografo.Text = SettingsManager.Cajetin_NombreTopografo;
            txtInfoAdicional.Text = SettingsManager.Cajetin_InfoAdicional;
            txtInfoRegistro.Text = SettingsManager.Cajetin_InfoRegistro;
            // A saved index of 0 or below falls back to ACI 7.
            this.tempColorTextoACI = SettingsManager.Cajetin_ColorTextoAci > 0 ? SettingsManager.Cajetin_ColorTextoAci : (short)7;
            UpdateColorButton(btnColorTextoACI, tempColorTextoACI);
            string savedStyle = SettingsManager.Cajetin_TextStyleName;
            // Falls back from the saved font to "Arial", then to the first installed family. The
            // list is empty only if no font families are found.
            if (!string.IsNullOrWhiteSpace(savedStyle) && cmbEstiloTexto.Items.Contains(savedStyle))
            {
                cmbEstiloTexto.SelectedItem = savedStyle;
            }
            else if (cmbEstiloTexto.Items.Contains("Arial"))
            {
                cmbEstiloTexto.SelectedItem = "Arial";
            }
            else if (cmbEstiloTexto.Items.Count > 0)
            {
                cmbEstiloTexto.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The selected radio button decides which panel feeds InfoRegistro and NumeroInscripcion.
        /// Under "En Posesion", AreaRegistro and IdentificadorPredial become empty strings, while
        /// the possession and cedula fields are copied whichever type is chosen.
        /// </summary>
        private void BtnInsertar_Click(object sender, EventArgs e)
        {
            // Capturar datos
            DatosCapturados = new CajetinManualInfo
            {
                Situado = txtSituado.Text,
                Distrito = txtDistrito.Text,
                Canton = txtCanton.Text,
                Provincia = txtProvincia.Text,
                TipoInscripcion = rbFolioReal.Checked ? "Folio Real" : "En Posesion",
                InfoRegistro = rbFolioReal.Checked ? txtInfoRegistro.Text : txtInfoRegistroPosesion.Text,
                NumeroInscripcion = rbFolioReal.Checked ? txtFolioRealMatricula.Text : txtEnPosesionDe.Text,
                AreaRegistro = rbFolioReal.Checked ? txtAreaM2Valor.Text : "",
                IdentificadorPredial = rbFolioReal.Checked ? txtIdPredial.Text : "",
                EnPosesion = txtEnPosesion.Text,
                CedulaTitulo = txtCedulaTitulo.Text,
                Cedula = txtCedula.Text,
                Escala = txtEscala.Text,
                Responsable = txtResponsableNombre.Text,
                NombreTopografo = txtNombreTopografo.Text,
                InfoAdicional = txtInfoAdicional.Text,
                Fecha = txtFecha.Text,
                Tomo = txtTomo.Text,
                Folio = txtFolio.Text,
                ParaRectificar = txtParaRectificar.Text,
                Protocolo = txtProtocolo.Text,
                ColorTextoAci = this.tempColorTextoACI,
                TipoFuente = cmbEstiloTexto.SelectedItem?.ToString() ?? "Arial"
            };

            // Guardar configuraciones de color antes de cerrar el formulario
            SettingsManager.Cajetin_ColorTextoAci = tempColorTextoACI;
            // Saves the colour again, so the value is stored even if the colour handler never ran
            // in this session.
            SettingsManager.SaveSettings();

            // El comando InsertarDatosCajetin inserta los datos en el cajetín al cerrarse con OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Each call on a TableLayoutPanel appends two auto-sized rows in column 0, with the label
        /// above the box. For a new layout whose RowCount is 0, the first call places the label in
        /// row 0 and the box in row 1, and the second call uses rows 2 and 3. A zero column count
        /// is raised to one full-width column.
        /// </summary>
        private TextBox AgregarFila(Control layout, string label, string defaultText = "")
        {
            Label lbl = new Label { Text = label, Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.White, AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
            TextBox txt = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10), Text = defaultText, BackColor = System.Drawing.Color.FromArgb(45, 45, 60), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle };

            // Adapt to TableLayoutPanel or FlowLayoutPanel
            if (layout is TableLayoutPanel tbl)
            {
                if (tbl.ColumnCount == 0) tbl.ColumnCount = 1;
                if (tbl.ColumnStyles.Count == 0) tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

                tbl.RowCount++;
                tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tbl.Controls.Add(lbl, 0, tbl.RowCount - 1);

                tbl.RowCount++;
                tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tbl.Controls.Add(txt, 0, tbl.RowCount - 1);
            }
            else
            {
                // Any other container simply receives the label and then the box in order.
                layout.Controls.Add(lbl);
                layout.Controls.Add(txt);
            }
            return txt;
        }

        /// <summary>
        /// Opens AutoCAD's colour dialog preset to the current ACI index and returns the picked
        /// index, or the unchanged index if the dialog is cancelled.
        /// </summary>
        private short SelectColor(short currentColorIndex)
        {
            Autodesk.AutoCAD.Windows.ColorDialog dlg = new Autodesk.AutoCAD.Windows.ColorDialog();
            dlg.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, currentColorIndex);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return dlg.Color.ColorIndex;
            }
            return currentColorIndex;
        }

        private void UpdateColorButton(Button btn, short colorIndex)
        {
            // Converts the ACI index to its RGB value so the button can show the actual colour.
            var cad = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
            var c = cad.ColorValue;
            btn.BackColor = c;
            btn.Text = $"{cad.ColorNameForDisplay} (ACI {colorIndex})";
            // Perceived brightness uses 0.299/0.587/0.114 weights. For example, ACI 1 red
            // (255,0,0) gives 0.299, below 0.5, so the caption is white; white (255,255,255) gives
            // 1.0, so the caption is black.
            double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
            btn.ForeColor = (lum < 0.5) ? System.Drawing.Color.White : System.Drawing.Color.Black;
            btn.Invalidate();
        }
    }

    // Clase para almacenar los datos capturados del formulario
    public class CajetinManualInfo
    {
        public string Situado { get; set; }
        public string Distrito { get; set; }
        public string Canton { get; set; }
        public string Provincia { get; set; }
        public string TipoInscripcion { get; set; } // "Folio Real" o "En Posesion"
        public string InfoRegistro { get; set; } // Nuevo campo Información de Registro
        /// <summary>
        /// Holds the matrícula under "Folio Real" but the possessor's name from the "Nombre" box
        /// under "En Posesion".
        /// </summary>
        public string NumeroInscripcion { get; set; }
        public string AreaRegistro { get; set; } // Solo para Folio Real
        public string IdentificadorPredial { get; set; } // Solo para Folio Real
        /// <summary>
        /// Filled from the "En Posesion" panel even when "Folio Real" is selected, as are
        /// CedulaTitulo and Cedula.
        /// </summary>
        public string EnPosesion { get; set; }
        public string CedulaTitulo { get; set; }
        public string Cedula { get; set; }
        public string Escala { get; set; }
        public string Responsable { get; set; }
        public string NombreTopografo { get; set; }
        public string InfoAdicional { get; set; }
        public string Fecha { get; set; }
        public string Tomo { get; set; }
        public string Folio { get; set; }
        public string ParaRectificar { get; set; }
        public string Protocolo { get; set; }
        /// <summary>
        /// Copied from the form's current colour, which is also the value saved to SettingsManager
        /// on insert.
        /// </summary>
        public short ColorTextoAci { get; set; }
        /// <summary>
        /// Falls back to "Arial" when no font is selected.
        /// </summary>
        public string TipoFuente { get; set; }
    }
}
