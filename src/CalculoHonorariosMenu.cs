/*
 * A fixed-size dark Material dialog lets the user edit and save an inflation percentage and apply
 * it to a base fee. The constructor builds every control and wires three buttons: Guardar parses
 * the index field and stores it through SettingsManager, Calcular parses both fields and shows the
 * updated fee in lblResultado, and Cerrar closes the form. Both actions read their numbers through
 * LeerNumero, so bad input stops the action before any setting or label changes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MaterialSkin;
using MaterialSkin.Controls;

namespace ALNOTRO
{
    /// <summary>
    /// Fee calculator: shows and saves the inflation index (SettingsManager.IndiceInflacionario, a
    /// percentage) and updates a base fee by it, base × (1 + index / 100).
    /// </summary>
    public class CalculoHonorariosMenu : MaterialForm
    {
        private readonly TextBox txtIndice;
        private readonly TextBox txtBase;
        private readonly Label lblResultado;

        public CalculoHonorariosMenu()
        {
            // MaterialSkinManager is a shared instance: this form is registered with it, and the
            // theme and colour scheme are set on the manager rather than on the form.
            var skinManager = MaterialSkinManager.Instance;
            skinManager.AddFormToManage(this);
            skinManager.Theme = MaterialSkinManager.Themes.DARK;
            skinManager.ColorScheme = new ColorScheme(
                Primary.BlueGrey800, Primary.BlueGrey900,
                Primary.BlueGrey500, Accent.LightBlue200,
                TextShade.WHITE);

            this.Text = "Calculadora de Honorarios";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(320, 260);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            this.Controls.Add(new MaterialLabel { Text = "Índice inflacionario (%)", Location = new Point(20, 30), Width = 180 });
            // The saved index is shown with the invariant culture, so it always uses a dot, which
            // LeerNumero reads back unchanged.
            txtIndice = new TextBox { Name = "txtIndice", Location = new Point(20, 55), Width = 160, Text = SettingsManager.IndiceInflacionario.ToString(CultureInfo.InvariantCulture) };
            var btnGuardar = new MaterialButton { Name = "btnGuardar", Text = "Guardar", Location = new Point(200, 50), Width = 90, Height = 32, Type = MaterialButton.MaterialButtonType.Outlined };
            btnGuardar.Click += (s, e) => GuardarIndice();

            this.Controls.Add(new MaterialLabel { Text = "Honorario base", Location = new Point(20, 100), Width = 180 });
            txtBase = new TextBox { Name = "txtBase", Location = new Point(20, 125), Width = 160 };
            var btnCalcular = new MaterialButton { Name = "btnCalcular", Text = "Calcular", Location = new Point(200, 120), Width = 90, Height = 32, Type = MaterialButton.MaterialButtonType.Contained };
            btnCalcular.Click += (s, e) => Calcular();

            lblResultado = new Label { Name = "lblResultado", Location = new Point(20, 170), AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            var btnCerrar = new MaterialButton { Text = "Cerrar", Location = new Point(210, 210), Width = 90, Height = 36, Type = MaterialButton.MaterialButtonType.Contained };
            btnCerrar.Click += (s, e) => this.Close();

            this.Controls.AddRange(new Control[] { txtIndice, btnGuardar, txtBase, btnCalcular, lblResultado, btnCerrar });
        }

        /// <summary>
        /// Accepts a comma or a dot as decimal separator by turning commas into dots before an
        /// invariant parse, so "1,5" gives 1.5, but "1.000,5" becomes "1.000.5" and is rejected. On
        /// failure it warns, moves focus to the field and returns false with valor left at 0.
        /// </summary>
        private static bool LeerNumero(TextBox txt, string campo, out double valor)
        {
            if (double.TryParse(txt.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor))
                return true;
            MessageBox.Show($"Ingrese un número válido en \"{campo}\".", "Dato inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txt.Focus();
            return false;
        }

        private void GuardarIndice()
        {
            if (!LeerNumero(txtIndice, "Índice inflacionario", out double indice)) return;
            // The new value is set on SettingsManager before SaveSettings is called.
            SettingsManager.IndiceInflacionario = indice;
            SettingsManager.SaveSettings();
            lblResultado.Text = "Índice guardado.";
        }

        private void Calcular()
        {
            // Uses the index typed in the field, not the saved setting, so an unsaved edit still
            // changes the result.
            if (!LeerNumero(txtIndice, "Índice inflacionario", out double indice)) return;
            if (!LeerNumero(txtBase, "Honorario base", out double baseHonorario)) return;
            // Example: index 5 and base 100000 give 100000 × 1.05 = 105000, shown as "₡105,000.00"
            // by the invariant N2 format; an index of -100 gives 0.
            double actualizado = baseHonorario * (1 + indice / 100.0);
            lblResultado.Text = "Honorario actualizado: ₡" + actualizado.ToString("N2", CultureInfo.InvariantCulture);
        }
    }
}
