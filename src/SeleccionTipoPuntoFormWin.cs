/*
 * Dialog that asks the user to pick one point type from a fixed list. It preselects the suggestion
 * when it is in the list and the first entry otherwise. TipoSeleccionado is set only by Aceptar,
 * so after Cancelar or closing the window it stays null.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ALNOTRO
{
    public class SeleccionTipoPuntoFormWin : Form
    {
        private ComboBox cmbTipos;
        private Button btnAceptar, btnCancelar;

        public string TipoSeleccionado { get; private set; }

        public SeleccionTipoPuntoFormWin(string[] opciones, string sugerencia = null)
        {
            Text = "Tipo de Punto";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 120);

            Label lbl = new Label { Text = "¿Qué tipo de punto es este?", Location = new Point(15, 20), Width = 240 };

            cmbTipos = new ComboBox
            {
                Location = new Point(15, 45),
                Width = 250,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbTipos.Items.AddRange(opciones);

            // Si hay sugerencia válida, preseleccionar
            if (sugerencia != null && opciones.Contains(sugerencia))
            {
                cmbTipos.SelectedItem = sugerencia;
            }
            else
            {
                cmbTipos.SelectedIndex = 0;
            }

            // Each button's DialogResult becomes the form's result when it is shown with
            // ShowDialog, so callers can test OK against Cancel.
            btnAceptar = new Button { Text = "Aceptar", Location = new Point(50, 80), Width = 90, DialogResult = DialogResult.OK };
            btnCancelar = new Button { Text = "Cancelar", Location = new Point(150, 80), Width = 90, DialogResult = DialogResult.Cancel };

            btnAceptar.Click += (s, e) =>
            {
                // The fallback to opciones[0] covers a null selection and gives the same default
                // the constructor preselects.
                TipoSeleccionado = cmbTipos.SelectedItem?.ToString() ?? opciones[0];
                Close();
            };

            btnCancelar.Click += (s, e) => Close();

            Controls.Add(lbl);
            Controls.Add(cmbTipos);
            Controls.Add(btnAceptar);
            Controls.Add(btnCancelar);
        }
    }
}
