/*
 * Shows a small modal WinForms dialog that asks for a sheet size from a fixed list, an orientation
 * and a scale denominator, and exposes the choices through read-only properties. The constructor
 * builds and places every control by hand and preselects the first size and "Vertical". The
 * Exportar PDF handler checks the scale, splits the chosen size text into width and height in
 * centimetres, and only then closes with OK. The properties are assigned only in that handler, so
 * a caller should read them only after ShowDialog returns OK.
 */
using System;
using System.Windows.Forms;
using System.Globalization;

namespace ALNOTRO
{
    public class ExportarPlanoPdfForm : Form
    {
        private ComboBox comboTamano;
        private ComboBox comboOrientacion;
        private TextBox txtEscala;
        private Button btnAceptar;
        private Button btnCancelar;

        // Tamaños reales en cm
        private static readonly string[] tamaniosReales = new string[]
        {
            "22 x 32 cm", "32 x 44 cm", "44 x 64 cm", "64 x 88 cm", "88 x 128 cm"
        };
        /// <summary>
        /// Width and height come straight from the chosen size text, first number first: "44 x 64
        /// cm" gives 44 and 64. The chosen orientation is stored separately and never swaps them.
        /// </summary>
        public double AnchoCm { get; private set; }
        public double AltoCm { get; private set; }
        public double Escala { get; private set; }
        public string OrientacionSeleccionada { get; private set; }
        public string TamanoSeleccionado { get; private set; }

        /// <summary>
        /// The default is written with the invariant culture, so 1000 shows as "1000" and a
        /// fractional value would show a dot.
        /// </summary>
        public ExportarPlanoPdfForm(double escalaPredeterminada = 1000)
        {
            this.Text = "Exportar Plano a PDF";
            this.Width = 360;
            this.Height = 200;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            Label lblSize = new Label { Text = "Tamaño del plano:", Left = 10, Top = 18, Width = 110 };
            comboTamano = new ComboBox { Left = 130, Top = 14, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            comboTamano.Items.AddRange(tamaniosReales);
            comboTamano.SelectedIndex = 0;
            
            Label lblOrient = new Label { Text = "Orientación:", Left = 10, Top = 52, Width = 110 };
            comboOrientacion = new ComboBox { Left = 130, Top = 48, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            comboOrientacion.Items.Add("Vertical");
            comboOrientacion.Items.Add("Horizontal");
            comboOrientacion.SelectedIndex = 0;

            Label lblScale = new Label { Text = "Escala (denominador):", Left = 10, Top = 86, Width = 130 };
            txtEscala = new TextBox { Left = 145, Top = 82, Width = 60, Text = escalaPredeterminada.ToString(CultureInfo.InvariantCulture) };

            // Because the button carries DialogResult.OK, a click would close the form with OK on
            // its own; the handler sets None on bad input to keep the dialog open.
            btnAceptar = new Button { Text = "Exportar PDF", Left = 70, Width = 100, Top = 120, DialogResult = DialogResult.OK };
            btnAceptar.Click += BtnAceptar_Click;
            btnCancelar = new Button { Text = "Cancelar", Left = 180, Width = 100, Top = 120, DialogResult = DialogResult.Cancel };
            btnCancelar.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            this.Controls.Add(lblSize);
            this.Controls.Add(comboTamano);
            this.Controls.Add(lblOrient);
            this.Controls.Add(comboOrientacion);
            this.Controls.Add(lblScale);
            this.Controls.Add(txtEscala);
            this.Controls.Add(btnAceptar);
            this.Controls.Add(btnCancelar);

            // Enter triggers the export button and its validation; Esc triggers the cancel button.
            this.AcceptButton = btnAceptar;
            this.CancelButton = btnCancelar;
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // Fallbacks apply only if nothing is selected, which the preselection in the
            // constructor prevents.
            TamanoSeleccionado = comboTamano.SelectedItem?.ToString() ?? "";
            OrientacionSeleccionada = comboOrientacion.SelectedItem?.ToString() ?? "Vertical";

            double escala;
            // Commas become dots, so "1,5" reads as 1.5. Non-numeric text and anything below 1,
            // such as "0.5", are rejected.
            if (!double.TryParse(txtEscala.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out escala) || escala < 1)
            {
                MessageBox.Show("Escala inválida. Debe ser mayor que cero.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.None;
                txtEscala.Focus();
                return;
            }
            Escala = escala;

            // Parsear tamaño (solo numérico puro)
            string[] partes = TamanoSeleccionado.Replace("cm", "").Split('x');
            // Removing "cm" and splitting on 'x' turns "22 x 32 cm" into "22 " and " 32 ", trimmed
            // and parsed as 22 and 32; text without exactly one 'x' falls to the error branch.
            if (partes.Length == 2 &&
                double.TryParse(partes[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double w) &&
                double.TryParse(partes[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double h))
            {
                AnchoCm = w;
                AltoCm = h;
            }
            else
            {
                MessageBox.Show("Tamaño inválido.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.None;
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
