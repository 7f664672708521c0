/*
 * Collects what is needed to insert a scaled plan sheet: paper size, orientation, scale
 * denominator, and colour and line thickness for frame and title block. The constructor builds the
 * controls, then LoadLastSelections fills them from the static SettingsManager. Colours are held
 * as AutoCAD palette (ACI) indices and converted to RGB only for the colour dialog and the sample
 * panels. InsertarPlano validates the input, saves the choices as defaults, stores the derived
 * sheet size and current values in SettingsManager, and queues AGREGARPLANOCAJETIN on the active
 * drawing.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using System.Drawing;
using Color = System.Drawing.Color;

namespace ALNOTRO
{
    public class PlanosForm : Form
    {
        private ComboBox cmbTamaño;
        private ComboBox cmbOrientacion;
        private TextBox txtEscala;
        private Button btnColorMarco;
        private Panel panelColorMarcoMuestra;
        private Button btnColorCajetin;
        private Panel panelColorCajetinMuestra;
        private NumericUpDown numGrosorMarco;
        private NumericUpDown numGrosorCajetin;

        /// <summary>
        /// These palette indices start from the saved defaults and change only through
        /// SelectColor_Click.
        /// </summary>
        private short currentMarcoColorIndex;
        private short currentCajetinColorIndex;
        /// <summary>
        /// These thicknesses in centimetres are kept in step with the NumericUpDown controls by
        /// their ValueChanged handlers.
        /// </summary>
        private double currentGrosorMarcoCm;
        private double currentGrosorCajetinCm;


        public PlanosForm()
        {
            // The controls must exist before LoadLastSelections writes into them.
            InitializeComponent();
            LoadLastSelections();
        }

        private void LoadLastSelections()
        {
            try
            {
                // The scale is written with the invariant culture, matching the culture
                // InsertarPlano parses with, so the same number reads back.
                txtEscala.Text = SettingsManager.EscalaPredeterminadaPlano.ToString(CultureInfo.InvariantCulture);

                // FindStringExact returns -1 for a saved value not in the list. In that case the
                // defaults from InitializeComponent (32cm x 44cm, Vertical) stay selected.
                int tamIndex = cmbTamaño.FindStringExact(SettingsManager.LastUsedPaperSize);
                if (tamIndex >= 0) cmbTamaño.SelectedIndex = tamIndex;

                int oriIndex = cmbOrientacion.FindStringExact(SettingsManager.LastUsedOrientation);
                if (oriIndex >= 0) cmbOrientacion.SelectedIndex = oriIndex;

                currentMarcoColorIndex = SettingsManager.ColorMarcoPredeterminado;
                currentCajetinColorIndex = SettingsManager.ColorCajetinPredeterminado;
                UpdateColorPanel(panelColorMarcoMuestra, currentMarcoColorIndex);
                UpdateColorPanel(panelColorCajetinMuestra, currentCajetinColorIndex);

                currentGrosorMarcoCm = SettingsManager.GrosorMarcoPredeterminadoCm;
                currentGrosorCajetinCm = SettingsManager.GrosorCajetinPredeterminadoCm;
                // Assigning Value throws when a saved thickness is outside 0.01 to 2.00, and the
                // catch then warns and skips the remaining steps. A successful assignment raises
                // ValueChanged, which copies the value back into the field.
                numGrosorMarco.Value = (decimal)currentGrosorMarcoCm;
                numGrosorCajetin.Value = (decimal)currentGrosorCajetinCm;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar las selecciones previas en el formulario:\n" + ex.Message,
                                "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Each label sits at currentTop, and its input sits 5 pixels below the label's Bottom.
        /// currentTop then moves 10 pixels past that input, or 20 before the buttons. Insertar
        /// passes null for an empty selection through ?.ToString(), which InsertarPlano rejects.
        /// Cerrar is the CancelButton, so Escape closes the dialog. ClientSize ends up 340 wide and
        /// 10 pixels below Insertar.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Seleccionar Plano, Escala, Colores y Grosores";
            this.Width = 360;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Padding = new Padding(10);
            this.Font = new Font("Segoe UI", 9F);
            this.BackColor = Color.WhiteSmoke;

            int currentTop = 15;

            Label lblTamaño = new Label() { Text = "Seleccione Tamaño:", Location = new Point(10, currentTop), AutoSize = true };
            cmbTamaño = new ComboBox()
            {
                Top = lblTamaño.Bottom + 5,
                Left = 10,
                Width = 320,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            cmbTamaño.Items.AddRange(new object[] {
                "22cm x 32cm", "32cm x 44cm", "44cm x 64cm", "64cm x 88cm", "88cm x 128cm",
            });
            cmbTamaño.SelectedIndex = 1;
            currentTop = cmbTamaño.Bottom + 10;

            Label lblOrientacion = new Label() { Text = "Orientación:", Top = currentTop, Left = 10, AutoSize = true };
            cmbOrientacion = new ComboBox()
            {
                Top = lblOrientacion.Bottom + 5,
                Left = 10,
                Width = 320,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            cmbOrientacion.Items.AddRange(new string[] { "Vertical", "Horizontal" });
            cmbOrientacion.SelectedIndex = 0;
            currentTop = cmbOrientacion.Bottom + 10;

            Label lblEscala = new Label() { Text = "Escala Denominador (ej: 1000):", Top = currentTop, Left = 10, AutoSize = true };
            txtEscala = new TextBox() { Top = lblEscala.Bottom + 5, Left = 10, Width = 320 };
            currentTop = txtEscala.Bottom + 10;

            Label lblColorMarco = new Label() { Text = "Color Marco:", Top = currentTop, Left = 10, AutoSize = true };
            btnColorMarco = new Button() { Text = "Seleccionar...", Top = lblColorMarco.Bottom + 5, Left = 10, Width = 130, Height = 25 };
            btnColorMarco.Click += (s, e) => SelectColor_Click(true);
            panelColorMarcoMuestra = new Panel() { Top = lblColorMarco.Bottom + 5, Left = btnColorMarco.Right + 5, Width = 185, Height = 25, BorderStyle = BorderStyle.FixedSingle };
            currentTop = btnColorMarco.Bottom + 10;

            Label lblColorCajetin = new Label() { Text = "Color Cajetín:", Top = currentTop, Left = 10, AutoSize = true };
            btnColorCajetin = new Button() { Text = "Seleccionar...", Top = lblColorCajetin.Bottom + 5, Left = 10, Width = 130, Height = 25 };
            btnColorCajetin.Click += (s, e) => SelectColor_Click(false);
            panelColorCajetinMuestra = new Panel() { Top = lblColorCajetin.Bottom + 5, Left = btnColorCajetin.Right + 5, Width = 185, Height = 25, BorderStyle = BorderStyle.FixedSingle };
            currentTop = btnColorCajetin.Bottom + 10;

            Label lblGrosorMarco = new Label() { Text = "Grosor Marco (cm):", Top = currentTop, Left = 10, AutoSize = true };
            numGrosorMarco = new NumericUpDown() { Top = lblGrosorMarco.Bottom + 5, Left = 10, Width = 130, DecimalPlaces = 2, Increment = 0.01M, Minimum = 0.01M, Maximum = 2.00M };
            numGrosorMarco.ValueChanged += (s, e) => currentGrosorMarcoCm = (double)numGrosorMarco.Value;
            currentTop = numGrosorMarco.Bottom + 10;

            Label lblGrosorCajetin = new Label() { Text = "Grosor Cajetín (cm):", Top = currentTop, Left = 10, AutoSize = true };
            numGrosorCajetin = new NumericUpDown() { Top = lblGrosorCajetin.Bottom + 5, Left = 10, Width = 130, DecimalPlaces = 2, Increment = 0.01M, Minimum = 0.01M, Maximum = 2.00M };
            numGrosorCajetin.ValueChanged += (s, e) => currentGrosorCajetinCm = (double)numGrosorCajetin.Value;
            currentTop = numGrosorCajetin.Bottom + 20;


            Button btnInsertar = new Button() { Text = "Insertar", Top = currentTop, Left = 10, Width = 155, Height = 30 };
            btnInsertar.Click += (s, e) => InsertarPlano(cmbTamaño.SelectedItem?.ToString(), cmbOrientacion.SelectedItem?.ToString(), txtEscala.Text);

            Button btnCancelar = new Button() { Text = "Cerrar", Top = currentTop, Left = btnInsertar.Right + 10, Width = 155, Height = 30, DialogResult = DialogResult.Cancel };
            btnCancelar.Click += (s, e) => this.Close();
            this.CancelButton = btnCancelar;

            this.Controls.AddRange(new Control[] {
                lblTamaño, cmbTamaño, lblOrientacion, cmbOrientacion, lblEscala, txtEscala,
                lblColorMarco, btnColorMarco, panelColorMarcoMuestra,
                lblColorCajetin, btnColorCajetin, panelColorCajetinMuestra,
                lblGrosorMarco, numGrosorMarco, lblGrosorCajetin, numGrosorCajetin,
                btnInsertar, btnCancelar
            });

            this.ClientSize = new Size(this.Width - 20, btnInsertar.Bottom + 10);
        }

        private void SelectColor_Click(bool isMarcoColor)
        {
            using (ColorDialog colorDialog = new ColorDialog())
            {
                // The dialog opens on the RGB of the current index.
                colorDialog.Color = AciToDrawingColor(isMarcoColor ? currentMarcoColorIndex : currentCajetinColorIndex);
                colorDialog.AnyColor = true;
                colorDialog.FullOpen = true;

                if (colorDialog.ShowDialog(this) == DialogResult.OK)
                {
                    System.Drawing.Color selectedDrawingColor = colorDialog.Color;
                    // The picked RGB is snapped to the nearest palette index, so the sample panel
                    // shows the palette colour actually stored, which can differ from the pick.
                    // Cancelling changes nothing.
                    short aciColor = DrawingToAciColor(selectedDrawingColor);

                    if (isMarcoColor)
                    {
                        currentMarcoColorIndex = aciColor;
                        UpdateColorPanel(panelColorMarcoMuestra, aciColor);
                    }
                    else
                    {
                        currentCajetinColorIndex = aciColor;
                        UpdateColorPanel(panelColorCajetinMuestra, aciColor);
                    }
                }
            }
        }
        private void UpdateColorPanel(Panel panel, short aciColorIndex)
        {
            if (panel == null) return;
            panel.BackColor = AciToDrawingColor(aciColorIndex);
        }

        private short DrawingToAciColor(System.Drawing.Color drawingColor)
        {
            // The ColorIndex of a true colour is not a palette index, so the nearest palette
            // index is looked up.
            try { return Autodesk.AutoCAD.Colors.EntityColor.LookUpAci(drawingColor.R, drawingColor.G, drawingColor.B); }
            catch
            {
                // If the palette lookup throws, only exact Red and Blue map to 1 and 5, and every
                // other colour becomes 7.
                if (drawingColor.ToArgb() == System.Drawing.Color.Red.ToArgb()) return 1;
                if (drawingColor.ToArgb() == System.Drawing.Color.Blue.ToArgb()) return 5;
                return 7;
            }
        }

        private System.Drawing.Color AciToDrawingColor(short aciColorIndex)
        {
            try
            {
                Autodesk.AutoCAD.Colors.Color acadColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aciColorIndex);
                return System.Drawing.Color.FromArgb(acadColor.ColorValue.R, acadColor.ColorValue.G, acadColor.ColorValue.B);
            }
            catch
            {
                // This fallback mirrors the one in DrawingToAciColor: 1 and 5 give Red and Blue,
                // and any other index, 7 included, gives White.
                switch (aciColorIndex)
                {
                    case 1: return System.Drawing.Color.Red;
                    case 5: return System.Drawing.Color.Blue;
                    default: return System.Drawing.Color.White;
                }
            }
        }

        private void InsertarPlano(string tamaño, string orientacion, string escalaTexto)
        {
            // Each failed check warns and returns before anything is written to SettingsManager.
            if (string.IsNullOrEmpty(tamaño) || string.IsNullOrEmpty(orientacion))
            {
                MessageBox.Show("Por favor, seleccione un tamaño y una orientación.", "Selección Incompleta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // NumberStyles.Any accepts forms such as "1,000" or "2.5e3" under the invariant
            // culture, and zero or negative results are rejected after parsing.
            if (!double.TryParse(escalaTexto, NumberStyles.Any, CultureInfo.InvariantCulture, out double escalaDenominador) || escalaDenominador <= 0)
            {
                MessageBox.Show("Escala inválida. Debe ingresar un número positivo.", "Error de Escala", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (currentGrosorMarcoCm <= 0 || currentGrosorCajetinCm <= 0)
            {
                MessageBox.Show("Los grosores deben ser valores positivos.", "Error de Grosor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            double anchoTamaño = 0, altoTamaño = 0;
            try
            {
                // "44cm x 64cm" becomes "44x64", which splits into 44 and 64. A size that fails to
                // parse ends the method silently with nothing saved.
                string[] parts = tamaño.Replace("cm", "").Replace(" ", "").Split('x');
                anchoTamaño = double.Parse(parts[0], CultureInfo.InvariantCulture);
                altoTamaño = double.Parse(parts[1], CultureInfo.InvariantCulture);
            }
            catch { return; }

            // Sizes are listed width first, so Horizontal swaps them: 32cm x 44cm becomes 44 wide
            // by 32 high.
            if (orientacion == "Horizontal")
            {
                double temp = altoTamaño;
                altoTamaño = anchoTamaño;
                anchoTamaño = temp;
            }

            // These defaults are persisted by SaveSettings, and LoadLastSelections shows them next
            // time.
            SettingsManager.EscalaPredeterminadaPlano = escalaDenominador;
            SettingsManager.LastUsedPaperSize = tamaño;
            SettingsManager.LastUsedOrientation = orientacion;
            SettingsManager.ColorMarcoPredeterminado = currentMarcoColorIndex;
            SettingsManager.ColorCajetinPredeterminado = currentCajetinColorIndex;
            SettingsManager.GrosorMarcoPredeterminadoCm = currentGrosorMarcoCm;
            SettingsManager.GrosorCajetinPredeterminadoCm = currentGrosorCajetinCm;
            SettingsManager.SaveSettings();

            // Centimetres are divided by 100 and multiplied by the denominator, so 44 at 1000
            // gives 0.44 * 1000 = 440.
            SettingsManager.AnchoPlanoEscalado = (anchoTamaño / 100.0) * escalaDenominador;
            SettingsManager.AltoPlanoEscalado = (altoTamaño / 100.0) * escalaDenominador;
            // No SaveSettings call follows these values. All of them are set before the command
            // string is queued.
            SettingsManager.EscalaDenominadorSeleccionada = escalaDenominador;
            SettingsManager.ColorMarcoActual = currentMarcoColorIndex;
            SettingsManager.ColorCajetinActual = currentCajetinColorIndex;
            SettingsManager.GrosorMarcoActualCm = currentGrosorMarcoCm;
            SettingsManager.GrosorCajetinActualCm = currentGrosorCajetinCm;
            SettingsManager.DefinidoPorPaleta = true;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // Only a successful send closes the form with DialogResult.OK. With no active
                // drawing the form stays open, although the defaults above are already saved.
                doc.SendStringToExecute("AGREGARPLANOCAJETIN ", true, false, false);
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                MessageBox.Show("No hay documento activo para ejecutar el comando.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
