/*
 * Loads a delimited coordinate file, lets the user map its columns onto five destination fields,
 * shows a preview and, on accept, builds a DataTable with optional coordinate conversion. Picking
 * a file detects the separator, then CargarCsv reads every row into dataPreview as untyped columns
 * and guesses the input system from the values. That guess drives SugerirMapeoAutomatico,
 * CargarTablaMapeo and RefrescarVistaPrevia, always called in that order. The campos list is the
 * shared model: the mapping grid writes into it through SincronizarBindingConUI, and both the
 * preview and BtnAceptar_Click read it. Conversions go through GeoUtils and replace only Norte and
 * Este, while other fields pass through as read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using MaterialSkin;
using MaterialSkin.Controls;
using DotSpatial.Projections;

namespace ALNOTRO
{
    public partial class ImportarCsvForm : MaterialForm
    {
        /* ------------ CONSTANTES CRTM05 ----------------- */
        private const double Crtm05MinEasting = 282790.45;
        /// <summary>
        /// Inclusive easting and northing bounds for CRTM05. Detection, pair suggestion and the
        /// WGS84 pair check all compare values against them.
        /// </summary>
        private const double Crtm05MaxEasting = 662066.52;
        private const double Crtm05MinNorthing = 882352.08;
        private const double Crtm05MaxNorthing = 1241397.27;
        /// <summary>
        /// Number of rows sampled when detecting the system, and also the most rows the preview
        /// shows from the start row.
        /// </summary>
        private const int MUESTRAS_SISTEMA = 20;
        /// <summary>
        /// Share of sampled rows that must fall in range. The test is strictly greater, so with 20
        /// rows 13 hits (0.65) fail and 14 (0.70) pass; with 3 rows, 2 hits (0.667) pass.
        /// </summary>
        private const double UMBRAL_COINCIDENCIAS = 0.65;

        /* --------------- ENUMS ------------------------- */
        private enum TipoSistema { Local, CRTM05, WGS84 }
        private enum ConversionWGS { Ninguna, A_CRTM05, A_SIRGAS }
        /// <summary>
        /// Set both by the system radios and by detection in CargarCsv, so every reload overrides
        /// the user's earlier choice.
        /// </summary>
        private TipoSistema _sistemaSeleccionado;
        /// <summary>
        /// Only read when the system is WGS84; it is reset to Ninguna each time the WGS84 radio
        /// becomes checked.
        /// </summary>
        private ConversionWGS _wgs84Conversion;

        /* ---------------- UI --------------------------- */
        private Label lblArchivo;
        private Button btnArchivo, btnAceptar, btnCancelar;
        private TextBox txtFilaInicio, txtOtroSep;
        private RadioButton rbTab, rbPuntoComa, rbComa, rbEspacio, rbOtro;
        private RadioButton rbLocal, rbCRTM05, rbWGS84;
        private CheckBox chkCrtm05_Sirgas;
        private RadioButton rbWgsNone, rbWgsToCrtm05, rbWgsToSirgas;
        private FlowLayoutPanel panelConversion;
        private OpenFileDialog openFileDialog;
        private DataGridView dgvMapeo, dgvVistaPrevia;
        private NumericUpDown nudTextHeight;  // Campo para el tamaño del texto

        /// <summary>
        /// While true, dgvMapeo_CellValueChanged returns at once, so filling the grid does not
        /// write back into campos.
        /// </summary>
        private bool loadingMapeo;
        /// <summary>
        /// Re-entry guard for RefrescarVistaPrevia; it is cleared on both return paths.
        /// </summary>
        private bool refreshingPreview;

        /* ------------- Mapeo destino --------------------- */
        private class CampoDestino
        {
            public string Nombre { get; }
            public bool Obligatorio { get; }
            public bool Activo { get; set; }
            /// <summary>
            /// Zero-based column index in dataPreview, or null when no column is mapped.
            /// </summary>
            public int? ColCsvSeleccionada { get; set; }
            /// <summary>
            /// Position of the field among preview and output columns; -1 until a suggestion pass
            /// numbers the fields 0 to 4.
            /// </summary>
            public int OrdenSalida { get; set; }
            public CampoDestino(string nombre, bool obligatorio = false)
            {
                Nombre = nombre;
                Obligatorio = obligatorio;
                // Mandatory fields start active, optional ones inactive.
                Activo = obligatorio;
                OrdenSalida = -1;
            }
        }

        /// <summary>
        /// Este and Norte are the mandatory entries. Other methods find entries by exact name
        /// ("Norte (Y)", "Este (X)", "Altitud") or by the substrings "(X)", "(Y)" and "Altitud", so
        /// renaming an entry breaks GetDouble, AsignarXY, the transforms and the output typing.
        /// </summary>
        private readonly BindingList<CampoDestino> campos = new BindingList<CampoDestino>
        {
            new CampoDestino("Etiqueta"),
            new CampoDestino("Este (X)", true),
            new CampoDestino("Norte (Y)", true),
            new CampoDestino("Altitud"),
            new CampoDestino("Descripción")
        };

        /* --------- Proyecciones (DotSpatial) ------------- */
        private readonly ProjectionInfo _projWgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
        private readonly ProjectionInfo _projCrtm05 = ProjectionInfo.FromProj4String(
            "+proj=tmerc +lat_0=0 +lon_0=-84 +k=0.9999 +x_0=500000 +y_0=0 +ellps=GRS80 +units=m +no_defs"
        );

        /* --------------- Datos públicos -------------- */
        public char SeparadorActual { get; private set; } = ',';
        /// <summary>
        /// Null until BtnAceptar_Click builds it from all rows past the start row.
        /// </summary>
        public DataTable TablaImportada { get; private set; }
        public string ArchivoSeleccionado { get; private set; }
        /// <summary>
        /// Holds the whole file, not only the preview rows; it is replaced as a whole only after a
        /// read succeeds.
        /// </summary>
        private DataTable dataPreview = new DataTable();

        /* =========================================== */
        public ImportarCsvForm()
        {
            /* -------- Tema -------- */
            var msm = MaterialSkinManager.Instance;
            // Registers the form with the MaterialSkin singleton so the theme and colours below
            // are applied to it.
            msm.AddFormToManage(this);
            msm.Theme = MaterialSkinManager.Themes.LIGHT;
            msm.ColorScheme = new ColorScheme(
                Primary.Blue600, Primary.Blue800, Primary.Blue200,
                Accent.Pink200, TextShade.WHITE
            );

            // Builds all controls in code; the event handlers wired there expect every field to be
            // assigned before the user can act.
            InicializarFormulario();
        }

        /* ------------------------ INIT UI ----------------------------- */
        private void InicializarFormulario()
        {
            /* -------- Estilo base -------- */
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Importar Coordenadas CSV";
            Size = new Size(980, 740);
            MinimumSize = new Size(820, 670);
            StartPosition = FormStartPosition.CenterScreen;

            /* ------------ fila 1: archivo ------------ */
            var panelArchivo = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 90, 0, 0)
            };
            btnArchivo = new Button
            {
                Text = "Seleccionar archivo...",
                Width = 170,
                Height = 34,
                Margin = new Padding(0, 0, 12, 0),
                BackColor = Color.FromArgb(33, 150, 243),
                ForeColor = Color.White
            };
            // The file button is the only path that sets ArchivoSeleccionado.
            btnArchivo.Click += BtnArchivo_Click;
            lblArchivo = new Label
            {
                Text = "Ningún archivo seleccionado",
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            panelArchivo.Controls.AddRange(new Control[] { btnArchivo, lblArchivo });

            /* ------------ fila 2: separadores ------------ */
            var panelSep = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 8, 0, 0)
            };
            var lblSep = new Label { Text = "Separador:", AutoSize = true, Margin = new Padding(0, 4, 6, 0) };

            // These five radios share panelSep, so WinForms groups them apart from the system
            // radios in panelSistema.
            rbTab = new RadioButton { Text = "Tab", AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            rbPuntoComa = new RadioButton { Text = "Punto y coma (;)", AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            rbComa = new RadioButton { Text = "Coma (,)", Checked = true, AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            rbEspacio = new RadioButton { Text = "Espacio ( )", AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            rbOtro = new RadioButton { Text = "Otro:", AutoSize = true, Margin = new Padding(0, 0, 4, 0) };
            // MaxLength 1 keeps the custom separator to a single character, which is all
            // ActualizarSeparadorYRecargar reads.
            txtOtroSep = new TextBox { Width = 30, MaxLength = 1, Enabled = false, Margin = new Padding(0, 0, 15, 0) };

            // These fire on unchecking as well as checking; each call reads the separator from
            // whichever radio is checked at that moment.
            rbTab.CheckedChanged += (s, e) => ActualizarSeparadorYRecargar();
            rbPuntoComa.CheckedChanged += (s, e) => ActualizarSeparadorYRecargar();
            rbComa.CheckedChanged += (s, e) => ActualizarSeparadorYRecargar();
            rbEspacio.CheckedChanged += (s, e) => ActualizarSeparadorYRecargar();
            // Enables the text box only for Otro and moves focus to it when it is still empty,
            // since an empty Otro falls back to comma.
            rbOtro.CheckedChanged += (s, e) =>
            {
                txtOtroSep.Enabled = rbOtro.Checked;
                if (rbOtro.Checked && string.IsNullOrEmpty(txtOtroSep.Text))
                    txtOtroSep.Focus();
                ActualizarSeparadorYRecargar();
            };
            // Typing in the box reloads the file only while Otro is selected.
            txtOtroSep.TextChanged += (s, e) => { if (rbOtro.Checked) ActualizarSeparadorYRecargar(); };

            panelSep.Controls.AddRange(new Control[] { lblSep, rbTab, rbPuntoComa, rbComa, rbEspacio, rbOtro, txtOtroSep });

            /* ------------ fila 3: fila inicio ------------ */
            var panelFilaIni = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 8, 0, 0)
            };
            var lblFilaIni = new Label { Text = "Importar desde fila:", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            txtFilaInicio = new TextBox
            {
                Text = "1",
                Width = 50,
                TextAlign = HorizontalAlignment.Right,
                Margin = new Padding(6, 0, 0, 0)
            };
            // The start row only affects the preview and the final import, so the file is not
            // reread here.
            txtFilaInicio.TextChanged += (s, e) => RefrescarVistaPrevia();
            panelFilaIni.Controls.AddRange(new Control[] { lblFilaIni, txtFilaInicio });

            /* ------------ fila 4: sistema origen ------------ */
            var panelSistema = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 8, 0, 4)
            };

            var lblSistema = new Label
            {
                Text = "Sistema de coordenadas (entrada):",
                AutoSize = true,
                Margin = new Padding(0, 4, 10, 0)
            };

            // Local starts checked, so _sistemaSeleccionado keeps its default Local value until a
            // radio or detection changes it.
            rbLocal = new RadioButton { Text = "Local", Checked = true, AutoSize = true, Margin = new Padding(0, 0, 12, 0) };
            rbCRTM05 = new RadioButton { Text = "CRTM05", AutoSize = true, Margin = new Padding(0, 0, 12, 0) };
            rbWGS84 = new RadioButton { Text = "WGS84", AutoSize = true, Margin = new Padding(0, 0, 12, 0) };

            rbLocal.CheckedChanged += Sistema_CheckedChanged;
            rbCRTM05.CheckedChanged += Sistema_CheckedChanged;
            rbWGS84.CheckedChanged += Sistema_CheckedChanged;

            panelSistema.Controls.AddRange(new Control[] { lblSistema, rbLocal, rbCRTM05, rbWGS84 });

            /* --------- panel dinámico de conversión --------- */
            panelConversion = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 2, 0, 8),
                Visible = false
            };
            // The checkbox and the WGS84 radios are not placed in a panel here;
            // Sistema_CheckedChanged adds them to panelConversion when their system is chosen.
            chkCrtm05_Sirgas = new CheckBox
            {
                Text = "Convertir → CRTM05/SIRGAS",
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 0)
            };
            // Toggling the CRTM05 to SIRGAS conversion only redraws the preview; the flag is read
            // again on accept.
            chkCrtm05_Sirgas.CheckedChanged += (s, e) => RefrescarVistaPrevia();

            rbWgsNone = new RadioButton { Text = "Sin conversión", AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            rbWgsToCrtm05 = new RadioButton { Text = "WGS84 → CRTM05", AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            rbWgsToSirgas = new RadioButton { Text = "WGS84 → SIRGAS 14", AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            // All three radios share one handler, which ignores the unchecking event.
            rbWgsNone.CheckedChanged += WgsConversion_CheckedChanged;
            rbWgsToCrtm05.CheckedChanged += WgsConversion_CheckedChanged;
            rbWgsToSirgas.CheckedChanged += WgsConversion_CheckedChanged;

            /* ------- fila 5: tamaño fijo del texto ------- */
            var panelTextSize = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 4, 0, 0)
            };

            var lblTextSize = new Label
            {
                Text = "Tamaño del texto:",
                AutoSize = true,
                Margin = new Padding(0, 4, 6, 0)
            };

            // The stored setting must lie between 0.1 and 100, because NumericUpDown rejects a
            // Value outside Minimum and Maximum with an exception.
            nudTextHeight = new NumericUpDown
            {
                Minimum = 0.1M,
                Maximum = 100M,
                DecimalPlaces = 2,
                Width = 60,
                Margin = new Padding(0, 0, 10, 0),
                Value   = (decimal)SettingsManager.ImportarCsvTextHeight
            };
            /* Persistir cambios de usuario */
            nudTextHeight.ValueChanged += (s, e) =>
            {
                // Each change is saved at once; this form reads the value only to initialise the
                // control.
                SettingsManager.ImportarCsvTextHeight = (double)nudTextHeight.Value;
            };

            panelTextSize.Controls.AddRange(new Control[] { lblTextSize, nudTextHeight });

            /* ------------ MAPEO DE COLUMNAS ------------ */
            dgvMapeo = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = SystemColors.Control,
                Margin = new Padding(12, 10, 12, 6),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvMapeo.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDestino", HeaderText = "Campo destino", ReadOnly = true, FillWeight = 35 });
            // ParseIndex reads a value in this column as the number before its first space and
            // treats empty text or text starting with "--" as no column.
            dgvMapeo.Columns.Add(new DataGridViewComboBoxColumn { Name = "colCSV", HeaderText = "Columna CSV", FillWeight = 40 });
            dgvMapeo.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colActivo", HeaderText = "Activo", FillWeight = 12 });
            // Both arrow columns are handled in dgvMapeo_CellContentClick, which moves the field
            // one place in output order.
            dgvMapeo.Columns.Add(new DataGridViewButtonColumn { Name = "colUp", Text = "▲", UseColumnTextForButtonValue = true, Width = 30, FillWeight = 6 });
            dgvMapeo.Columns.Add(new DataGridViewButtonColumn { Name = "colDown", Text = "▼", UseColumnTextForButtonValue = true, Width = 30, FillWeight = 6 });
            dgvMapeo.CellValueChanged += dgvMapeo_CellValueChanged;
            dgvMapeo.CellContentClick += dgvMapeo_CellContentClick;
            // Checkbox and combo edits stay pending until the cell loses focus; committing on the
            // dirty event makes CellValueChanged fire right away, so the model and preview follow
            // each click.
            dgvMapeo.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (dgvMapeo.IsCurrentCellDirty)
                    dgvMapeo.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            /* ------------ VISTA PREVIA ------------ */
            dgvVistaPrevia = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                BackgroundColor = SystemColors.ControlLight,
                Margin = new Padding(12, 6, 12, 12),
                Font = new Font("Segoe UI", 9F),
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                ScrollBars = ScrollBars.Both
            };

            /* ------------ BOTONES ------------ */
            var panelBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12)
            };
            // Because DialogResult is OK, the form's DialogResult is already OK when the Click
            // handler runs; the handler sets None to keep the form open.
            btnAceptar = new Button
            {
                Text = "Aceptar",
                Width = 110,
                Height = 34,
                DialogResult = DialogResult.OK,
                BackColor = Color.FromArgb(33, 150, 243),
                ForeColor = Color.White,
                Margin = new Padding(8, 0, 0, 0)
            };
            btnCancelar = new Button
            {
                Text = "Cancelar",
                Width = 110,
                Height = 34,
                DialogResult = DialogResult.Cancel
            };
            btnAceptar.Click += BtnAceptar_Click;
            panelBtns.Controls.AddRange(new Control[] { btnAceptar, btnCancelar });

            /* ------------ ROOT TABLE ------------ */
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoSize = false
            };
            // Every row sizes to its content except mapping and preview, which split the remaining
            // height 42 to 58.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // row0 archivo
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // row1 separador
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // row2 fila ini
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // row3 sistema
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // row4 conv
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // row5 tamaño texto
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42)); // row6 mapeo
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58)); // row7 preview
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // row8 botones

            // Controls must be placed in the same row order as the styles above.
            root.Controls.Add(panelArchivo, 0, 0);
            root.Controls.Add(panelSep, 0, 1);
            root.Controls.Add(panelFilaIni, 0, 2);
            root.Controls.Add(panelSistema, 0, 3);
            root.Controls.Add(panelConversion, 0, 4);
            root.Controls.Add(panelTextSize, 0, 5);
            root.Controls.Add(dgvMapeo, 0, 6);
            root.Controls.Add(dgvVistaPrevia, 0, 7);
            root.Controls.Add(panelBtns, 0, 8);

            Controls.Add(root);
            // The filter accepts several plain-text extensions; the separator is detected from
            // content, not from the extension.
            openFileDialog = new OpenFileDialog
            {
                Title = "Seleccionar archivo CSV",
                Filter = "Archivos (*.csv;*.txt;*.dat;*.prn;*.xyz)|*.csv;*.txt;*.dat;*.prn;*.xyz|Todos|*.*"
            };
        }

        /* ------------- sistema origen cambia ------------- */
        private void Sistema_CheckedChanged(object sender, EventArgs e)
        {
            // Ignores the unchecking event, so a switch between radios runs the rest once.
            if (!((RadioButton)sender).Checked) return;

            // Anything other than Local or CRTM05 is taken as WGS84.
            _sistemaSeleccionado = (sender == rbLocal) ? TipoSistema.Local :
                                   (sender == rbCRTM05) ? TipoSistema.CRTM05 : TipoSistema.WGS84;

            // The panel is emptied on every switch, so only the options for the new system are
            // shown; Local shows none.
            panelConversion.Visible = false;
            panelConversion.Controls.Clear();

            if (_sistemaSeleccionado == TipoSistema.CRTM05)
            {
                panelConversion.Controls.Add(chkCrtm05_Sirgas);
                // Resets the conversion on each switch to CRTM05; this raises CheckedChanged, and
                // so a refresh, only if the box was checked.
                chkCrtm05_Sirgas.Checked = false;
                panelConversion.Visible = true;
            }
            else if (_sistemaSeleccionado == TipoSistema.WGS84)
            {
                // Set directly, because rbWgsNone.Checked = true raises no event when that radio
                // is already checked.
                _wgs84Conversion = ConversionWGS.Ninguna;
                rbWgsNone.Checked = true;
                panelConversion.Controls.AddRange(new Control[] { rbWgsNone, rbWgsToCrtm05, rbWgsToSirgas });
                panelConversion.Visible = true;
            }

            // The order matters: suggestion rewrites field columns for the new system, the grid
            // then shows them, and the preview reads them.
            SugerirMapeoAutomatico();
            CargarTablaMapeo();
            RefrescarVistaPrevia();
        }

        private void WgsConversion_CheckedChanged(object sender, EventArgs e)
        {
            // Ignores the unchecking half of a radio switch.
            if (!((RadioButton)sender).Checked) return;
            _wgs84Conversion = (sender == rbWgsToCrtm05) ? ConversionWGS.A_CRTM05 :
                               (sender == rbWgsToSirgas) ? ConversionWGS.A_SIRGAS : ConversionWGS.Ninguna;
            RefrescarVistaPrevia();
        }

        /* ------------------ eventos mapeo ------------------ */
        private void BtnArchivo_Click(object sender, EventArgs e)
        {
            // Nothing changes when the dialog is cancelled.
            if (openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                ArchivoSeleccionado = openFileDialog.FileName;
                // Detection reads the file's first lines before the radios are updated.
                SeparadorActual = DetectarSeparador(ArchivoSeleccionado);
                // ArchivoSeleccionado is already set, so the radio changes made here can already
                // reload the file; the call below loads it once more with the final separator.
                SincronizarRadioButtons();
                lblArchivo.Text = Path.GetFileName(ArchivoSeleccionado);
                CargarCsv();
            }
        }
        /// <summary>
        /// Ignores header cells and changes made while the grid is being loaded.
        /// </summary>
        private void dgvMapeo_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (loadingMapeo || e.RowIndex < 0) return;
            SincronizarBindingConUI();
            RefrescarVistaPrevia();
        }
        /// <summary>
        /// Header clicks have row index -1 and are ignored; only the two arrow columns act.
        /// </summary>
        private void dgvMapeo_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            string col = dgvMapeo.Columns[e.ColumnIndex].Name;
            if (col == "colUp") MoverFila(e.RowIndex, -1);
            if (col == "colDown") MoverFila(e.RowIndex, 1);
        }

        /* =============== PROCESOS CSV / MAPEO ============== */
        private void ActualizarSeparadorYRecargar()
        {
            // A checked Otro with an empty box falls back to comma, as does the case where no
            // radio is checked.
            SeparadorActual = rbTab.Checked ? '\t' :
                              rbPuntoComa.Checked ? ';' :
                              rbComa.Checked ? ',' :
                              rbEspacio.Checked ? ' ' :
                              (rbOtro.Checked && !string.IsNullOrEmpty(txtOtroSep.Text)) ? txtOtroSep.Text[0] : ',';
            if (!string.IsNullOrEmpty(ArchivoSeleccionado)) CargarCsv();
        }

        private void CargarCsv()
        {
            // Returns silently when no file is chosen or it no longer exists, leaving the current
            // data in place.
            if (string.IsNullOrEmpty(ArchivoSeleccionado) || !File.Exists(ArchivoSeleccionado))
                return;

            DataTable tmp = new DataTable();
            try
            {
                char delim = SeparadorActual;
                TextReader reader;
                // Space mode reads the whole file into memory and turns each run of spaces or tabs
                // into one comma. For example, "101  500000.5 1000000.2" becomes
                // "101,500000.5,1000000.2"; a line with leading spaces gains an empty first
                // column.
                if (SeparadorActual == ' ')
                {
                    string norm = Regex.Replace(File.ReadAllText(ArchivoSeleccionado), @"[ \t]+", ",");
                    reader = new StringReader(norm);
                    delim = ',';
                }
                else
                {
                    reader = new StreamReader(ArchivoSeleccionado);
                }

                // With no header record the first line is data. Setting BadDataFound and
                // MissingFieldFound to null makes CsvHelper skip bad quoting and short rows
                // instead of throwing.
                var cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = delim.ToString(),
                    HasHeaderRecord = false,
                    IgnoreBlankLines = true,
                    BadDataFound = null,
                    MissingFieldFound = null
                };

                // Disposing the reader closes either the file stream or the string reader; Load
                // copies every record into tmp as untyped values.
                using (reader)
                using (var csv = new CsvReader(reader, cfg))
                using (var dr = new CsvDataReader(csv))
                    tmp.Load(dr);
            }
            catch (Exception ex)
            {
                // On a failed read the old data is emptied in place, and the mapping and preview
                // are reset to match the empty table.
                MessageBox.Show("Error al leer el CSV:\n" + ex.Message, "Error de lectura",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                dataPreview.Clear();
                dataPreview.Columns.Clear();
                SugerirMapeoAutomatico();
                CargarTablaMapeo();
                RefrescarVistaPrevia();
                return;
            }

            // The new table replaces the old one only after a successful read.
            dataPreview = tmp;
            // Detection runs on each load and overrides the system the user picked before.
            _sistemaSeleccionado = DetectarSistemaAutomatico();
            switch (_sistemaSeleccionado)
            {
                // Checking a radio runs Sistema_CheckedChanged only when it was not already
                // checked; the three calls below make sure suggestion, grid and preview run either
                // way.
                case TipoSistema.CRTM05: rbCRTM05.Checked = true; break;
                case TipoSistema.WGS84: rbWGS84.Checked = true; break;
                default: rbLocal.Checked = true; break;
            }
            SugerirMapeoAutomatico();
            CargarTablaMapeo();
            RefrescarVistaPrevia();
        }

        /* Detecta el sistema según la proporción de filas con pares de columnas en rango */
        private TipoSistema DetectarSistemaAutomatico()
        {
            // Fewer than two columns or no rows cannot form a coordinate pair, so the file is
            // treated as Local.
            if (dataPreview == null || dataPreview.Columns.Count < 2) return TipoSistema.Local;
            int filas = Math.Min(MUESTRAS_SISTEMA, dataPreview.Rows.Count);
            if (filas == 0) return TipoSistema.Local;

            // A column counts as numeric only if every sampled row parses.
            var numericCols = Enumerable.Range(0, dataPreview.Columns.Count)
                                        .Where(c => dataPreview.Rows.Cast<DataRow>().Take(filas).All(r => TryParseNum(r[c], out _)))
                                        .ToList();
            if (numericCols.Count < 2) return TipoSistema.Local;

            // The best hit ratio over all ordered column pairs is kept separately for each system.
            double mejorCrtm = 0, mejorWgs = 0;
            foreach (int colA in numericCols)
            {
                // Pairs are ordered, so both (A,B) and (B,A) are tried; the CRTM05 test needs the
                // first value as easting and the second as northing.
                foreach (int colB in numericCols.Where(c => c != colA))
                {
                    int okCrtm = 0, okWgs = 0;
                    foreach (var r in dataPreview.Rows.Cast<DataRow>().Take(filas))
                    {
                        TryParseNum(r[colA], out double v1);
                        TryParseNum(r[colB], out double v2);
                        // Example: 500000 and 1100000 lie in both ranges, so the pair scores a
                        // CRTM05 hit.
                        if (v1 >= Crtm05MinEasting && v1 <= Crtm05MaxEasting &&
                            v2 >= Crtm05MinNorthing && v2 <= Crtm05MaxNorthing) okCrtm++;
                        // Either lat-lon or lon-lat order counts; any two values within ±90, such
                        // as 10 and 20, also pass.
                        bool latLon = v1 >= -90 && v1 <= 90 && v2 >= -180 && v2 <= 180;
                        bool lonLat = v1 >= -180 && v1 <= 180 && v2 >= -90 && v2 <= 90;
                        if (latLon || lonLat) okWgs++;
                    }
                    mejorCrtm = Math.Max(mejorCrtm, (double)okCrtm / filas);
                    mejorWgs = Math.Max(mejorWgs, (double)okWgs / filas);
                }
            }

            // CRTM05 is tested first, so it wins when both ratios exceed the threshold.
            if (mejorCrtm > UMBRAL_COINCIDENCIAS) return TipoSistema.CRTM05;
            if (mejorWgs > UMBRAL_COINCIDENCIAS) return TipoSistema.WGS84;
            return TipoSistema.Local;
        }

        private void SugerirMapeoAutomatico()
        {
            // With no data every field loses its column, only mandatory fields stay active, and
            // the output order becomes 0 to 4 in list order.
            if (dataPreview == null || dataPreview.Columns.Count == 0)
            {
                foreach (var c in campos) { c.ColCsvSeleccionada = null; c.Activo = c.Obligatorio; }
                int idxEmpty = 0;
                foreach (var c in campos) c.OrdenSalida = idxEmpty++;
                return;
            }

            // Only the first 10 rows are sampled here, against 20 in system detection.
            int filas = Math.Min(10, dataPreview.Rows.Count);
            int cols = dataPreview.Columns.Count;
            // A column is usable if any row, not only the sample, holds a non-blank value.
            var validCols = Enumerable.Range(0, cols)
                                      .Where(c => dataPreview.Rows.Cast<DataRow>().Any(r => !string.IsNullOrWhiteSpace(r[c]?.ToString())))
                                      .ToList();
            // When all columns are blank, the current mapping is left as it is.
            if (!validCols.Any()) return;
            // Clears all columns and active flags before a new suggestion.
            foreach (var c in campos) { c.ColCsvSeleccionada = null; c.Activo = c.Obligatorio; }

            // For Local no columns are assigned; the user maps them in the grid, and only the
            // output order is reset.
            if (_sistemaSeleccionado == TipoSistema.Local)
            {
                int idx = 0;
                foreach (var c in campos) c.OrdenSalida = idx++;
                return;
            }

            /* ---------- CRTM05 ---------- */
            if (_sistemaSeleccionado == TipoSistema.CRTM05)
            {
                // Ordered pairs in column order; the first pair whose sampled rows all parse and
                // lie in the easting and northing ranges wins.
                var pares = validCols.SelectMany(colE => validCols.Where(c => c != colE).Select(colN => new { colE, colN }));
                var par = pares.FirstOrDefault(pareja =>
                {
                    bool ok = true;
                    foreach (var r in dataPreview.Rows.Cast<DataRow>().Take(filas))
                    {
                        if (!TryParseNum(r[pareja.colE], out double valE) ||
                            !TryParseNum(r[pareja.colN], out double valN))
                        { ok = false; break; }
                        if (valE < Crtm05MinEasting || valE > Crtm05MaxEasting ||
                            valN < Crtm05MinNorthing || valN > Crtm05MaxNorthing)
                        { ok = false; break; }
                    }
                    return ok;
                });
                // Without such a pair the code falls through to the per-column count below.
                if (par != null) { AsignarXY(par.colE, par.colN); return; }
            }

            /* ---------- WGS84 ---------- */
            if (_sistemaSeleccionado == TipoSistema.WGS84)
            {
                // Keeps only columns that parse in every sampled row.
                var numericValidCols = validCols.Where(c =>
                {
                    foreach (var r in dataPreview.Rows.Cast<DataRow>().Take(filas))
                        if (!TryParseNum(r[c], out _)) return false;
                    return true;
                }).ToList();

                // The first column of a valid pair becomes X (longitude) and the second Y
                // (latitude). Since any lat-range column also passes as longitude, a pair whose
                // points fall inside CRTM05 wins, so lat may come first in the file; without one,
                // the leftmost qualifying columns win.
                int[] primerPar = null;
                foreach (int lonCol in numericValidCols)
                {
                    foreach (var latCol in numericValidCols.Where(c => c != lonCol))
                    {
                        bool validoParejaCoordenadas = true, enCrtm05 = true;
                        foreach (var r in dataPreview.Rows.Cast<DataRow>().Take(filas))
                        {
                            TryParseNum(r[lonCol], out double lon);
                            TryParseNum(r[latCol], out double lat);
                            if (lon < -180 || lon > 180 || lat < -90 || lat > 90) { validoParejaCoordenadas = false; break; }
                            // Each sampled point is projected to CRTM05 at zero height to test
                            // whether it lands inside the CRTM05 bounds.
                            GeoUtils.WGS84_a_CRTM05_Proyectado(lat, lon, 0, out double norte, out double este, out _);
                            enCrtm05 &= este >= Crtm05MinEasting && este <= Crtm05MaxEasting && norte >= Crtm05MinNorthing && norte <= Crtm05MaxNorthing;
                        }
                        // The first pair with every point inside CRTM05 is taken at once.
                        if (validoParejaCoordenadas && enCrtm05) { AsignarXY(lonCol, latCol); return; }
                        // Remembers the first pair that is only in lat/lon range as a fallback.
                        if (validoParejaCoordenadas && primerPar == null) primerPar = new[] { lonCol, latCol };
                    }
                }
                if (primerPar != null) { AsignarXY(primerPar[0], primerPar[1]); return; }
            }

            /* ---------- conteo general ---------- */
            int[] cntEst = new int[cols], cntNor = new int[cols];
            for (int c = 0; c < cols; c++)
            {
                if (!validCols.Contains(c)) continue;
                foreach (var r in dataPreview.Rows.Cast<DataRow>().Take(filas))
                {
                    double val;
                    if (!TryParseNum(r[c], out val)) continue;
                    if (_sistemaSeleccionado == TipoSistema.CRTM05)
                    {
                        if (val >= Crtm05MinEasting && val <= Crtm05MaxEasting) cntEst[c]++;
                        if (val >= Crtm05MinNorthing && val <= Crtm05MaxNorthing) cntNor[c]++;
                    }
                    else
                    {
                        // For WGS84 a value counts as longitude only when its magnitude exceeds
                        // 90, such as -84.1, while any value within ±90 counts as latitude.
                        if (val > -180 && val <= 180 && (val < -90 || val > 90)) cntEst[c]++;
                        if (val >= -90 && val <= 90) cntNor[c]++;
                    }
                }
            }
            // On equal counts, IndexOf returns the leftmost column with the highest count.
            int idxX = cntEst.Any(s => s > 0) ? Array.IndexOf(cntEst, cntEst.Max()) : -1;
            int idxY = cntNor.Any(s => s > 0) ? Array.IndexOf(cntNor, cntNor.Max()) : -1;
            // When one column wins both roles, Y takes the best other column, even one with a
            // count of zero; with a single column Y becomes -1.
            if (idxX != -1 && idxX == idxY)
                idxY = cntNor.Select((v, i) => new { v, i }).Where(x => x.i != idxX)
                             .OrderByDescending(x => x.v).FirstOrDefault()?.i ?? -1;

            // Contains(-1) is false, so nothing is assigned unless both indices found a column.
            if (validCols.Contains(idxX) && validCols.Contains(idxY)) AsignarXY(idxX, idxY);
        }

        /* =================== Mapeo control ================== */
        private void SincronizarBindingConUI()
        {
            // Rows without a CampoDestino tag are skipped.
            foreach (DataGridViewRow row in dgvMapeo.Rows)
            {
                if (!(row.Tag is CampoDestino d)) continue;
                // The combo's text is turned back into a column index, or null for none.
                d.ColCsvSeleccionada = ParseIndex(row.Cells["colCSV"].Value?.ToString());
                // A field with no column is forced inactive in both the model and the grid.
                // Mono raises CellValueChanged even for an unchanged value, so the cell is written only
                // when it changes; otherwise this handler would call itself without end.
                if (d.ColCsvSeleccionada == null) { d.Activo = false; if (!Equals(row.Cells["colActivo"].Value, false)) row.Cells["colActivo"].Value = false; continue; }
                // EditedFormattedValue holds a checkbox state not yet committed;
                // Convert.ToBoolean(null) gives false.
                bool chk = Convert.ToBoolean(row.Cells["colActivo"].EditedFormattedValue ?? row.Cells["colActivo"].Value);
                // Mandatory fields stay active whatever the checkbox shows.
                d.Activo = d.Obligatorio || chk;
            }
        }
        private static int? ParseIndex(string texto)
        {
            // Examples: "3 abc" gives 3, "--" gives null, and "abc" gives null.
            if (string.IsNullOrWhiteSpace(texto) || texto.StartsWith("--")) return null;
            return int.TryParse(texto.Split(' ')[0], out int n) ? n : (int?)null;
        }
        private void MoverFila(int rowIndex, int dir)
        {
            // Works on output order, not grid row order: the field swaps OrdenSalida with its
            // neighbour after sorting.
            if (!(dgvMapeo.Rows[rowIndex].Tag is CampoDestino origen)) return;
            var listOrdenada = campos.OrderBy(x => x.OrdenSalida).ToList();
            int idx = listOrdenada.IndexOf(origen);
            int dest = idx + dir;
            // Moving the first field up or the last one down does nothing.
            if (dest < 0 || dest >= listOrdenada.Count) return;
            var a = listOrdenada[idx];
            var b = listOrdenada[dest];
            // When both values are still -1 the swap exchanges equal numbers and the order stays
            // the same.
            int temp = b.OrdenSalida;
            b.OrdenSalida = a.OrdenSalida;
            a.OrdenSalida = temp;
            // The grid is rebuilt so the rows follow the new order.
            CargarTablaMapeo();
            RefrescarVistaPrevia();
        }

        /* =================== VISTA PREVIA =================== */
        private void RefrescarVistaPrevia()
        {
            // The flag keeps a refresh that is already running from starting a second one.
            if (refreshingPreview) return;
            refreshingPreview = true;

            // The preview shows only fields that are active and mapped, in output order.
            var activos = campos.Where(c => c.Activo && c.ColCsvSeleccionada.HasValue)
                                .OrderBy(c => c.OrdenSalida).ToList();

            dgvVistaPrevia.SuspendLayout();
            dgvVistaPrevia.Columns.Clear();
            dgvVistaPrevia.Rows.Clear();
            // With nothing to show the grid is disabled and left empty.
            dgvVistaPrevia.Enabled = activos.Any();
            if (!activos.Any() || dataPreview.Rows.Count == 0)
            {
                dgvVistaPrevia.ResumeLayout();
                refreshingPreview = false;
                return;
            }

            foreach (var campo in activos)
                dgvVistaPrevia.Columns.Add(campo.Nombre, campo.Nombre);

            // Text that is not a number falls back to row 1.
            if (!int.TryParse(txtFilaInicio.Text, out int filaIni)) filaIni = 1;
            // Converts the 1-based row to a 0-based index; 0 or negative values read as row 1.
            int startIdx = Math.Max(1, filaIni) - 1;

            // Shows at most 20 rows, for example rows 5 to 24 when the start row is 5.
            int n = Math.Min(startIdx + MUESTRAS_SISTEMA, dataPreview.Rows.Count);
            for (int i = startIdx; i < n; i++)
            {
                var fila = dataPreview.Rows[i];
                var valores = new List<string>(activos.Count);

                foreach (var campo in activos)
                {
                    // A column index beyond the table width is skipped, which then drops the whole
                    // row at the count check below.
                    if (campo.ColCsvSeleccionada.Value >= fila.ItemArray.Length) continue;

                    string val = fila[campo.ColCsvSeleccionada.Value]?.ToString() ?? "";

                    // For every active field the value comes from the transform, which returns
                    // converted text for Norte and Este and the raw text for the rest.
                    if (_sistemaSeleccionado == TipoSistema.CRTM05 && chkCrtm05_Sirgas.Checked)
                        TransformarFila_CRTM05_a_SIRGAS(fila, campo, out val);
                    else if (_sistemaSeleccionado == TipoSistema.WGS84 && _wgs84Conversion != ConversionWGS.Ninguna)
                        TransformarFila_WGS84(fila, campo, out val);

                    // Numeric text is shown with at most three decimals and a dot; "1234,5678"
                    // becomes "1234.568" and a label "007" becomes "7".
                    if (TryParseNum(val, out var num))
                        val = num.ToString("0.###", CultureInfo.InvariantCulture);

                    valores.Add(val);
                }
                // Rows missing any field value are not shown.
                if (valores.Count == activos.Count)
                    dgvVistaPrevia.Rows.Add(valores.ToArray());
            }

            dgvVistaPrevia.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            dgvVistaPrevia.ResumeLayout();
            refreshingPreview = false;
        }

        /* CRTM05 → SIRGAS 14 */
        private void TransformarFila_CRTM05_a_SIRGAS(DataRow filaCsv, CampoDestino campo, out string val)
        {
            // Reads Norte, Este and Altitud by field name through GetDouble, so unmapped or
            // unparsable inputs become 0; note the north, east, height argument order.
            GeoUtils.CRTM05_Proyectado_a_SIRGAS2014_59(
                GetDouble(filaCsv, "Norte (Y)"), GetDouble(filaCsv, "Este (X)"), GetDouble(filaCsv, "Altitud"),
                out double norteConv, out double esteConv, out _);

            // The converted values are rounded to three decimals; other fields return their cell
            // text unchanged.
            val = campo.Nombre switch
            {
                "Norte (Y)" => norteConv.ToString("0.###", CultureInfo.InvariantCulture),
                "Este (X)" => esteConv.ToString("0.###", CultureInfo.InvariantCulture),
                _ => filaCsv[campo.ColCsvSeleccionada.Value].ToString()
            };
        }

        /* WGS84 → CRTM05 ó → SIRGAS 14 */
        private void TransformarFila_WGS84(DataRow filaCsv, CampoDestino campo, out string val)
        {
            // In WGS84 mode the Norte field holds latitude and the Este field holds longitude.
            double lat = GetDouble(filaCsv, "Norte (Y)");
            double lon = GetDouble(filaCsv, "Este (X)");
            double alt = GetDouble(filaCsv, "Altitud");
            // An unmapped field yields an empty string as its pass-through value.
            string original = campo.ColCsvSeleccionada.HasValue ? filaCsv[campo.ColCsvSeleccionada.Value].ToString() : "";
            if (_wgs84Conversion == ConversionWGS.A_CRTM05)
            {
                GeoUtils.WGS84_a_CRTM05_Proyectado(lat, lon, alt,
                    out double norteC, out double esteC, out _);
                // G17 keeps full round-trip precision; the preview rounds it later, while
                // BtnAceptar_Click stores it unrounded.
                val = (campo.Nombre == "Norte (Y)") ? norteC.ToString("G17", CultureInfo.InvariantCulture) :
                      (campo.Nombre == "Este (X)") ? esteC.ToString("G17", CultureInfo.InvariantCulture) : original;
            }
            else if (_wgs84Conversion == ConversionWGS.A_SIRGAS)
            {
                GeoUtils.WGS84_a_SIRGAS2014_59_Proyectado(lat, lon, alt,
                    out double norteS, out double esteS, out _);
                val = (campo.Nombre == "Norte (Y)") ? norteS.ToString("G17", CultureInfo.InvariantCulture) :
                      (campo.Nombre == "Este (X)") ? esteS.ToString("G17", CultureInfo.InvariantCulture) : original;
            }
            else
                val = original;
        }

        private double GetDouble(DataRow row, string nombreCampoDestino)
        {
            // Finds the field by exact name and returns 0 when it is unmapped, outside the table
            // width or unparsable.
            var c = campos.FirstOrDefault(x => x.Nombre == nombreCampoDestino);
            if (c == null || c.ColCsvSeleccionada == null || c.ColCsvSeleccionada >= row.ItemArray.Length) return 0;
            TryParseNum(row[c.ColCsvSeleccionada.Value], out double d);
            return d;
        }

        /* =================== Botón Aceptar ================== */
        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // Only mandatory fields, Este and Norte, must be mapped before importing.
            if (campos.Any(c => c.Obligatorio && c.ColCsvSeleccionada == null))
            {
                MessageBox.Show("Asigna columnas a Norte (Y) y Este (X).", "Mapeo incompleto",
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Cancels the OK result set by the button so the form stays open.
                DialogResult = DialogResult.None;
                return;
            }

            TablaImportada = new DataTable();
            // Unlike the preview, any active field becomes an output column even without a mapped
            // column; its cells stay DBNull.
            var activos = campos.Where(c => c.Activo).OrderBy(c => c.OrdenSalida).ToList();
            foreach (var campo in activos)
            {
                // Coordinate and height columns are typed double, and the other columns string.
                bool esNum = campo.Nombre.Contains("(X)") ||
                             campo.Nombre.Contains("(Y)") ||
                             campo.Nombre.Contains("Altitud");
                TablaImportada.Columns.Add(campo.Nombre, esNum ? typeof(double) : typeof(string));
            }

            // Uses the same start-row rule as the preview.
            if (!int.TryParse(txtFilaInicio.Text, out int filaIni)) filaIni = 1;
            int startIdx = Math.Max(1, filaIni) - 1;

            var campoX = campos.First(c => c.Nombre.Contains("(X)"));
            var campoY = campos.First(c => c.Nombre.Contains("(Y)"));

            // Every row from the start row to the end is imported, not only the preview sample.
            for (int i = startIdx; i < dataPreview.Rows.Count; i++)
            {
                var fila = dataPreview.Rows[i];
                /* ---------- CRTM05 y/o WGS84 → SIRGAS 14 ---------- */
                if (string.IsNullOrWhiteSpace(fila[campoX.ColCsvSeleccionada.Value].ToString())) continue;
                // Together with the Este check above, a blank Este or Norte cell skips the row
                // before any parsing.
                if (string.IsNullOrWhiteSpace(fila[campoY.ColCsvSeleccionada.Value].ToString())) continue;

                var nRow = TablaImportada.NewRow();
                bool filaCompleta = true;
                foreach (var campo in activos)
                {
                    if (!campo.ColCsvSeleccionada.HasValue) continue;
                    int idxCol = campo.ColCsvSeleccionada.Value;
                    // A mapped column beyond the table width marks the row as incomplete so it is
                    // not added.
                    if (idxCol >= fila.ItemArray.Length) { filaCompleta = false; break; }
                    if (campo.Nombre.Contains("(X)") || campo.Nombre.Contains("(Y)") || campo.Nombre.Contains("Altitud"))
                    {
                        // Numeric cells that fail both parses are stored as DBNull.
                        if (TryParseNum(fila[idxCol], out double d)) nRow[campo.Nombre] = d;
                        else nRow[campo.Nombre] = DBNull.Value;
                    }
                    else
                        nRow[campo.Nombre] = fila[idxCol].ToString();
                }
                // When converting, Norte and Este are then replaced by the converted values; the
                // other active fields keep what was read above.
                if (_sistemaSeleccionado == TipoSistema.CRTM05 && chkCrtm05_Sirgas.Checked)
                {
                    // Each call runs the full conversion and keeps one coordinate, so the
                    // conversion runs twice per row.
                    TransformarFila_CRTM05_a_SIRGAS(fila, campoY, out string nY);
                    TransformarFila_CRTM05_a_SIRGAS(fila, campoX, out string nX);
                    // Both strings were written with invariant culture, so they parse back
                    // exactly; on this path they carry three decimals.
                    nRow["Norte (Y)"] = double.Parse(nY, CultureInfo.InvariantCulture);
                    nRow["Este (X)"] = double.Parse(nX, CultureInfo.InvariantCulture);
                }
                else if (_sistemaSeleccionado == TipoSistema.WGS84 && _wgs84Conversion != ConversionWGS.Ninguna)
                {
                    // Both strings are in G17 form, so the stored doubles keep full precision.
                    TransformarFila_WGS84(fila, campoY, out string nY);
                    TransformarFila_WGS84(fila, campoX, out string nX);
                    nRow["Norte (Y)"] = double.Parse(nY, CultureInfo.InvariantCulture);
                    nRow["Este (X)"] = double.Parse(nX, CultureInfo.InvariantCulture);
                }
                // Incomplete rows are dropped, even after the conversion step has filled their
                // coordinates.
                if (filaCompleta) TablaImportada.Rows.Add(nRow);
            }
            // Without conversion the label is the enum name: "Local", "CRTM05" or "WGS84".
            string sistemaSalida = _sistemaSeleccionado.ToString();
            if (_sistemaSeleccionado == TipoSistema.CRTM05 && chkCrtm05_Sirgas.Checked)
                sistemaSalida = "SIRGAS2014.59";
            else if (_sistemaSeleccionado == TipoSistema.WGS84 && _wgs84Conversion != ConversionWGS.Ninguna)
                sistemaSalida = (_wgs84Conversion == ConversionWGS.A_CRTM05) ? "CRTM05" : "SIRGAS2014.59";

            // Readers of TablaImportada take the coordinate system from this extended property.
            TablaImportada.ExtendedProperties["SistemaCoordenadas"] = sistemaSalida;
            DialogResult = DialogResult.OK;
            Close();
        }

        /* ========== AUXILIARES ========== */
        private char DetectarSeparador(string filePath)
        {
            // Candidates in this order; on equal scores the earlier one wins, because the ordering
            // below is stable.
            char[] cand = { ',', ';', '\t', ' ' };
            var cuenta = cand.ToDictionary(c => c, _ => 0);
            try
            {
                // Only the first 30 lines are scanned.
                foreach (var ln in File.ReadLines(filePath).Take(30))
                {
                    // Numbers are removed first so decimal commas do not count; "9,93;-84,08"
                    // leaves only ";".
                    string cleaned = Regex.Replace(ln, @"[-+]?\d+(?:[.,]\d+)?", "");
                    // Runs of two or more whitespace characters, tabs included, become one space,
                    // so aligned columns count once per gap.
                    cleaned = Regex.Replace(cleaned, @"\s{2,}", " ");
                    foreach (var c in cand) cuenta[c] += cleaned.Count(ch => ch == c);
                }
            }
            catch { }
            if (cuenta.All(kv => kv.Value == 0)) return ',';
            // Tabs count double, so 10 tabs outscore 15 spaces.
            cuenta['\t'] *= 2;
            char best = cuenta.OrderByDescending(kv => kv.Value).First().Key;
            // A winning tab also maps to ' ', so tab files load through the space path, which
            // splits on any run of spaces or tabs.
            return char.IsWhiteSpace(best) ? ' ' : best;
        }

        private void SincronizarRadioButtons()
        {
            // Each radio change re-reads SeparadorActual from the radios, so the detected one is kept aside.
            char sep = SeparadorActual;
            // Space is any whitespace other than tab.
            bool isWhite = char.IsWhiteSpace(sep);
            rbComa.Checked = sep == ',';
            rbPuntoComa.Checked = sep == ';';
            rbTab.Checked = sep == '\t';
            rbEspacio.Checked = isWhite && sep != '\t';
            // Otro is checked only when none of the four named separators matched.
            rbOtro.Checked = !(rbComa.Checked || rbPuntoComa.Checked || rbTab.Checked || rbEspacio.Checked);
            // Filling the box after Otro is checked fires TextChanged and reloads with that
            // character.
            if (rbOtro.Checked) txtOtroSep.Text = sep.ToString();
        }

        private static bool TryParseNum(object val, out double num)
        {
            // Null becomes an empty string, and surrounding blanks are trimmed before parsing.
            string txt = (val?.ToString() ?? "").Trim();
            // Invariant culture is tried first, then es-ES, so both "1234.5" and "1234,5" parse.
            // The invariant pass takes no thousands separator, so a decimal comma such as "1,5"
            // reaches the es-ES pass and reads as 1.5, not 15.
            return double.TryParse(txt, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out num) ||
                   double.TryParse(txt, NumberStyles.Any, new CultureInfo("es-ES"), out num);
        }

        private void AsignarXY(int colX, int colY)
        {
            // Fields are found by name substring, so each of "(X)", "(Y)" and "Altitud" must match
            // one entry.
            var cX = campos.First(c => c.Nombre.Contains("(X)"));
            var cY = campos.First(c => c.Nombre.Contains("(Y)"));
            var cAlt = campos.First(c => c.Nombre.Contains("Altitud"));

            cX.ColCsvSeleccionada = colX;
            cY.ColCsvSeleccionada = colY;
            // The two coordinate fields become active together with their columns.
            cX.Activo = true; cY.Activo = true;
            // Every other field loses its column before the free columns are handed out.
            foreach (var otro in campos.Except(new[] { cX, cY })) otro.ColCsvSeleccionada = null;

            // Optional fields take the remaining columns left to right in list order. With four
            // columns, X=1 and Y=2: Etiqueta gets 0, Altitud gets 3, and Descripción gets none and
            // becomes inactive.
            var resto = campos.Where(c => !c.Obligatorio).ToList();
            var usados = new[] { colX, colY };
            var libres = Enumerable.Range(0, dataPreview.Columns.Count)
                                   .Where(i => !usados.Contains(i)).ToList();
            foreach (var c in resto)
            {
                if (libres.Any())
                {
                    c.ColCsvSeleccionada = libres.First();
                    c.Activo = true;
                    libres.RemoveAt(0);
                }
                else
                {
                    c.ColCsvSeleccionada = null;
                    c.Activo = false;
                }
            }
            // Output order is reset to list order 0 to 4, which drops any reordering the user made
            // with the arrows.
            int orden = 0;
            foreach (var c in campos) c.OrdenSalida = orden++;
        }
    }
}
