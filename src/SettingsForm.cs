/*
 * Dialog for editing the derrotero settings held in DerroteroSettings: the drawing scale, six
 * color indices and three option flags. The constructor builds the controls, then copies the
 * stored values into temp fields and onto those controls. Color buttons change only the temp
 * fields until the dialog is accepted. Aceptar validates the scale first and writes everything
 * back only if it is valid, while Cancelar writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MaterialSkin;
using MaterialSkin.Controls;

namespace ALNOTRO
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// Editable combo, so any typed scale is allowed; the text is parsed only when Aceptar is
        /// clicked.
        /// </summary>
        private ComboBox cmbEscala;
        private Button btnColorTextoVertice;
        private Button btnColorTextoTabla;
        private Button btnColorLineasTabla;
        private Button btnColorTextoArea;
        private Button btnColorWipeoutVertice;
        private Button btnColorPoligono;
        private Button btnAceptar;
        private Button btnCancelar;
        private CheckBox chkExportarCSV;
        private CheckBox chkCopiarPoligono;
        private CheckBox chkDerroteroAzimuth;

        // Temporal backing variables
        private double tempEscala;
        /// <summary>
        /// Color values are indices that ColorExtensions converts to and from System.Drawing
        /// colors.
        /// </summary>
        private short tempColorTextoVertice;
        private short tempColorLineasTabla;
        private short tempColorTextoTabla;
        private short tempColorTextoArea;
        private short tempColorWipeoutVertice;
        private short tempColorPoligono;
        private bool tempExportarCSV;
        private bool tempCopiarPoligono;
        private bool tempDerroteroAzimuth;

        public SettingsForm()
        {
            // Must run before LoadSettings, which writes into the controls created here.
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// Manually initializes all form controls with native .NET structures
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Form Config
            this.Text = "Configuración de Derrotero";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            int padTop = 15;
            int padLeft = 15;
            int labelW = 130;
            int comboW = 120;

            int currentY = padTop;

            // 1. Escala
            Label lblEscala = new Label { Text = "Escala (1:X):", Width = labelW, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Location = new System.Drawing.Point(padLeft, currentY + 3) };
            cmbEscala = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = comboW, Height = 23, Location = new System.Drawing.Point(lblEscala.Right + 5, currentY) };
            cmbEscala.Items.AddRange(new object[] { "1000", "500", "200", "250", "2000", "100", "50", "20", "10" });
            this.Controls.Add(lblEscala);
            this.Controls.Add(cmbEscala);

            currentY += 23 + 10;

            // Section Header: Colores
            Label lblColores = new Label { Text = "Colores (Click para Cambiar):", Width = labelW + 5 + comboW, Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(padLeft, currentY) };
            this.Controls.Add(lblColores);
            currentY += 20 + 10;

            // Pares de botones de color
            int colColumnW = 160;
            int btnHeight = 30;
            int spacingX = 10;

            int col1X = padLeft;
            int col2X = padLeft + colColumnW + spacingX;

            btnColorTextoVertice = new Button { Text = "Texto Vértice", Location = new System.Drawing.Point(col1X, currentY), Width = colColumnW, Height = btnHeight };
            btnColorTextoVertice.Click += (s, e) => { tempColorTextoVertice = SelectColor(tempColorTextoVertice); UpdateColorButton(btnColorTextoVertice, tempColorTextoVertice); };
            this.Controls.Add(btnColorTextoVertice);

            btnColorTextoTabla = new Button { Text = "Texto Tabla", Location = new System.Drawing.Point(col2X, currentY), Width = colColumnW, Height = btnHeight };
            btnColorTextoTabla.Click += (s, e) => { tempColorTextoTabla = SelectColor(tempColorTextoTabla); UpdateColorButton(btnColorTextoTabla, tempColorTextoTabla); };
            this.Controls.Add(btnColorTextoTabla);

            currentY += btnHeight + 10;

            btnColorLineasTabla = new Button { Text = "Líneas Tabla", Location = new System.Drawing.Point(col1X, currentY), Width = colColumnW, Height = btnHeight };
            btnColorLineasTabla.Click += (s, e) => { tempColorLineasTabla = SelectColor(tempColorLineasTabla); UpdateColorButton(btnColorLineasTabla, tempColorLineasTabla); };
            this.Controls.Add(btnColorLineasTabla);

            btnColorTextoArea = new Button { Text = "Texto Área", Location = new System.Drawing.Point(col2X, currentY), Width = colColumnW, Height = btnHeight };
            btnColorTextoArea.Click += (s, e) => { tempColorTextoArea = SelectColor(tempColorTextoArea); UpdateColorButton(btnColorTextoArea, tempColorTextoArea); };
            this.Controls.Add(btnColorTextoArea);

            currentY += btnHeight + 10;

            btnColorWipeoutVertice = new Button { Text = "Círculo Vértice", Location = new System.Drawing.Point(col1X, currentY), Width = colColumnW, Height = btnHeight };
            btnColorWipeoutVertice.Click += (s, e) => { tempColorWipeoutVertice = SelectColor(tempColorWipeoutVertice); UpdateColorButton(btnColorWipeoutVertice, tempColorWipeoutVertice); };
            this.Controls.Add(btnColorWipeoutVertice);

            btnColorPoligono = new Button { Text = "Color Polígono", Location = new System.Drawing.Point(col2X, currentY), Width = colColumnW, Height = btnHeight };
            btnColorPoligono.Click += (s, e) => { tempColorPoligono = SelectColor(tempColorPoligono); UpdateColorButton(btnColorPoligono, tempColorPoligono); };
            this.Controls.Add(btnColorPoligono);

            currentY += btnHeight + 20;

            // Checkboxes
            chkCopiarPoligono = new CheckBox { Text = "Crear copia interactiva del polígono", AutoSize = true, Location = new System.Drawing.Point(padLeft, currentY) };
            chkCopiarPoligono.CheckedChanged += (s, e) => tempCopiarPoligono = chkCopiarPoligono.Checked;
            this.Controls.Add(chkCopiarPoligono);

            currentY += chkCopiarPoligono.Height + 10;

            chkDerroteroAzimuth = new CheckBox { Text = "Generar tabla con Azimut y Distancia", AutoSize = true, Location = new System.Drawing.Point(padLeft, currentY) };
            chkDerroteroAzimuth.CheckedChanged += (s, e) => tempDerroteroAzimuth = chkDerroteroAzimuth.Checked;
            this.Controls.Add(chkDerroteroAzimuth);

            currentY += chkDerroteroAzimuth.Height + 10;

            chkExportarCSV = new CheckBox { Text = "Exportar CSV automáticamente", AutoSize = true, Location = new System.Drawing.Point(padLeft, currentY) };
            chkExportarCSV.CheckedChanged += (s, e) => tempExportarCSV = chkExportarCSV.Checked;
            this.Controls.Add(chkExportarCSV);

            currentY += chkExportarCSV.Height + 25;

            // Botones Inferiores
            btnCancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new System.Drawing.Point(this.ClientSize.Width - padLeft - 90, currentY) };
            btnAceptar = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Width = 90, Height = 30, Location = new System.Drawing.Point(btnCancelar.Left - 10 - 90, currentY) };
            btnAceptar.Click += BtnAceptar_Click;

            this.AcceptButton = btnAceptar;
            this.CancelButton = btnCancelar;
            this.Controls.Add(btnAceptar);
            this.Controls.Add(btnCancelar);

            // Asignar tamaño final del cliente
            this.ClientSize = new System.Drawing.Size(340, currentY + 30 + 10);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void LoadSettings()
        {
            // Cargar valores persistentes a variables temporales
            tempEscala = DerroteroSettings.EscalaDerrotero;
            // Invariant formatting makes a stored 1000.0 become "1000", matching the preset item,
            // while an unlisted value such as 750 is shown as typed text.
            string escalaStr = tempEscala.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (cmbEscala.Items.Contains(escalaStr))
            {
                cmbEscala.SelectedItem = escalaStr;
            }
            else
            {
                cmbEscala.Text = escalaStr;
            }

            tempCopiarPoligono = DerroteroSettings.CopiarPoligonoPortapapeles;
            tempDerroteroAzimuth = DerroteroSettings.DerroteroEnAzimuth;
            tempExportarCSV = DerroteroSettings.ExportarCsvAutomatico;

            // Setting Checked fires the CheckedChanged handlers, which write the same values back
            // to the temp fields.
            chkCopiarPoligono.Checked = tempCopiarPoligono;
            chkDerroteroAzimuth.Checked = tempDerroteroAzimuth;
            chkExportarCSV.Checked = tempExportarCSV;

            // Colores
            tempColorTextoVertice = DerroteroSettings.ColorTextoVertice;
            tempColorLineasTabla = DerroteroSettings.ColorLineasTabla;
            tempColorTextoTabla = DerroteroSettings.ColorTextoTabla;
            tempColorTextoArea = DerroteroSettings.ColorTextoArea;
            tempColorWipeoutVertice = DerroteroSettings.ColorWipeoutVertice;
            tempColorPoligono = DerroteroSettings.ColorPoligono;

            // Paints each button with its loaded color, so the dialog opens showing the current
            // settings.
            UpdateColorButton(btnColorTextoVertice, tempColorTextoVertice);
            UpdateColorButton(btnColorTextoTabla, tempColorTextoTabla);
            UpdateColorButton(btnColorLineasTabla, tempColorLineasTabla);
            UpdateColorButton(btnColorTextoArea, tempColorTextoArea);
            UpdateColorButton(btnColorWipeoutVertice, tempColorWipeoutVertice);
            UpdateColorButton(btnColorPoligono, tempColorPoligono);
        }

        /// <summary>
        /// Runs before the form closes with the button's OK result; the scale is checked first so
        /// an invalid entry saves nothing.
        /// </summary>
        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // Validar y aplicar la escala antes de salvar
            if (double.TryParse(cmbEscala.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double nuevaEscala) && nuevaEscala > 0)
            {
                DerroteroSettings.EscalaDerrotero = nuevaEscala;
            }
            else
            {
                MessageBox.Show("Valor de escala inválido. Seleccione o escriba un valor numérico válido.", "Error de Validación", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Overrides the button's OK result so the dialog stays open; for example, "0" or
                // "abc" leaves every setting unchanged.
                this.DialogResult = DialogResult.None; // Previene el cierre hasta corregir
                return;
            }

            DerroteroSettings.ColorTextoVertice = tempColorTextoVertice;
            DerroteroSettings.ColorTextoTabla = tempColorTextoTabla;
            DerroteroSettings.ColorLineasTabla = tempColorLineasTabla;
            DerroteroSettings.ColorTextoArea = tempColorTextoArea;
            DerroteroSettings.ColorWipeoutVertice = tempColorWipeoutVertice;
            DerroteroSettings.ColorPoligono = tempColorPoligono;

            // Flags are read straight from the checkboxes here, not from the temp fields.
            DerroteroSettings.CopiarPoligonoPortapapeles = chkCopiarPoligono.Checked;
            DerroteroSettings.DerroteroEnAzimuth = chkDerroteroAzimuth.Checked;
            DerroteroSettings.ExportarCsvAutomatico = chkExportarCSV.Checked;
        }

        /// <summary>
        /// Returns the picked color's index, or the unchanged index if the user cancels or the
        /// conversion or dialog throws.
        /// </summary>
        private short SelectColor(short currentColorIndex)
        {
            try
            {
                using (ColorDialog colorDialog = new ColorDialog())
                {
                    // Opens the dialog preselected on the current color.
                    colorDialog.Color = ALNOTRO.ColorExtensions.FromAcadColorIndex(currentColorIndex);
                    colorDialog.FullOpen = true;
                    colorDialog.AnyColor = true;
                    if (colorDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        return ALNOTRO.ColorExtensions.ToAcadColorIndex(colorDialog.Color);
                    }
                }
            }
            catch { }
            return currentColorIndex;
        }

        private void UpdateColorButton(Button btn, short colorIndex)
        {
            try
            {
                var netColor = ALNOTRO.ColorExtensions.FromAcadColorIndex(colorIndex);
                btn.BackColor = netColor;
                // Contraste dinámico
                double luminance = ((0.299 * netColor.R) + (0.587 * netColor.G) + (0.114 * netColor.B)) / 255;
                btn.ForeColor = luminance < 0.5 ? System.Drawing.Color.White : System.Drawing.Color.Black;
            }
            catch
            {
                // An index that cannot be converted falls back to the default system button
                // colors.
                btn.BackColor = System.Drawing.SystemColors.Control;
                btn.ForeColor = System.Drawing.SystemColors.ControlText;
            }
        }
    }
}
