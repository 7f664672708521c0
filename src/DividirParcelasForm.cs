using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace ALNOTRO
{
    /// <summary>
    /// Diálogo de DividirParcelas: número de parcelas, modo de división (áreas iguales, área fija,
    /// factores de ancho, anchos iguales o factor universal), ángulo del divisor y áreas manuales por
    /// parcela. El comando lee sus propiedades cuando se cierra con Aceptar.
    /// </summary>
    public class DividirParcelasForm : Form
    {
        private Label lblArea;
        private Label lblParcelas;
        private NumericUpDown nudParcelas;
        private GroupBox grpModo;
        private RadioButton rbAreasIguales;
        private RadioButton rbAreaFija;
        private RadioButton rbFactores;
        private RadioButton rbAnchosIguales;
        private RadioButton rbFactorUniversal;
        private NumericUpDown nudAreaFija;
        private NumericUpDown nudFactorUniversal;
        private Label lblRotacion;
        private NumericUpDown nudRotacion;
        private DataGridView dgvParcelas;
        private Button btnAceptar;
        private Button btnCancelar;

        public DividirParcelasForm(ObjectId polylineId, Editor ed, Document doc, double area)
        {
            Text = "Dividir Parcelas";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Width = 420;
            Height = 520;
            MaximizeBox = false;
            MinimizeBox = false;

            lblArea = new Label { Text = "Área total: " + area.ToString("F2") + " m²", Left = 10, Top = 12, Width = 380 };
            lblParcelas = new Label { Text = "Número de parcelas:", Left = 10, Top = 42, Width = 130 };
            nudParcelas = new NumericUpDown { Name = "nudParcelas", Left = 150, Top = 40, Width = 70, Minimum = 2, Maximum = 100, Value = 2 };
            nudParcelas.ValueChanged += (s, e) => SincronizarFilas();

            grpModo = new GroupBox { Text = "Modo de división", Left = 10, Top = 72, Width = 385, Height = 170 };
            rbAreasIguales = new RadioButton { Name = "rbAreasIguales", Text = "Áreas iguales", Left = 10, Top = 20, Width = 200, Checked = true };
            rbAreaFija = new RadioButton { Name = "rbAreaFija", Text = "Área fija (m²):", Left = 10, Top = 48, Width = 140 };
            nudAreaFija = new NumericUpDown { Name = "nudAreaFija", Left = 160, Top = 46, Width = 120, DecimalPlaces = 2, Minimum = 0, Maximum = 1000000000 };
            // Los factores se escriben por parcela en la tabla (columna "Factor de ancho")
            rbFactores = new RadioButton { Name = "rbFactores", Text = "Factores de ancho (tabla)", Left = 10, Top = 76, Width = 250 };
            rbAnchosIguales = new RadioButton { Name = "rbAnchosIguales", Text = "Anchos iguales", Left = 10, Top = 104, Width = 200 };
            // El factor universal da la posición del único corte, en fracción del ancho (2 parcelas)
            rbFactorUniversal = new RadioButton { Name = "rbFactorUniversal", Text = "Factor universal (2 parcelas):", Left = 10, Top = 132, Width = 200 };
            nudFactorUniversal = new NumericUpDown { Name = "nudFactorUniversal", Left = 220, Top = 130, Width = 80, DecimalPlaces = 3, Increment = 0.05M, Minimum = 0, Maximum = 1, Value = 0.5M };
            grpModo.Controls.AddRange(new Control[] {
                rbAreasIguales, rbAreaFija, nudAreaFija, rbFactores,
                rbAnchosIguales, rbFactorUniversal, nudFactorUniversal
            });

            lblRotacion = new Label { Text = "Ángulo del divisor (°):", Left = 10, Top = 254, Width = 140 };
            nudRotacion = new NumericUpDown { Name = "nudRotacion", Left = 150, Top = 252, Width = 80, DecimalPlaces = 2, Minimum = -360, Maximum = 360 };

            // Una fila por parcela: factor de ancho (proporción) y área manual opcional
            dgvParcelas = new DataGridView
            {
                Name = "dgvParcelas",
                Left = 10,
                Top = 284,
                Width = 385,
                Height = 150,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvParcelas.Columns.Add("Parcela", "Parcela");
            dgvParcelas.Columns.Add("Factor", "Factor de ancho");
            dgvParcelas.Columns.Add("Area", "Área manual (m²)");
            dgvParcelas.Columns["Parcela"].ReadOnly = true;
            SincronizarFilas();

            btnAceptar = new Button { Text = "Aceptar", Left = 210, Top = 445, Width = 90, DialogResult = DialogResult.OK };
            btnCancelar = new Button { Text = "Cancelar", Left = 305, Top = 445, Width = 90, DialogResult = DialogResult.Cancel };
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;

            Controls.AddRange(new Control[] {
                lblArea, lblParcelas, nudParcelas, grpModo,
                lblRotacion, nudRotacion, dgvParcelas, btnAceptar, btnCancelar
            });
        }

        // Ajusta la tabla a una fila por parcela; las nuevas filas toman factor 1 (ancho igual)
        private void SincronizarFilas()
        {
            int n = (int)nudParcelas.Value;
            while (dgvParcelas.Rows.Count > n)
                dgvParcelas.Rows.RemoveAt(dgvParcelas.Rows.Count - 1);
            while (dgvParcelas.Rows.Count < n)
                dgvParcelas.Rows.Add((dgvParcelas.Rows.Count + 1).ToString(), "1", "");
        }

        private static double? Numero(object celda)
        {
            double v;
            return double.TryParse(celda?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : (double?)null;
        }

        // El factor universal divide siempre en dos parcelas
        public int TotalParcels => rbFactorUniversal.Checked ? 2 : (int)nudParcelas.Value;
        public bool EqualParts => rbAreasIguales.Checked;
        public bool AreaApplied => rbAreaFija.Checked;
        public double AreaObjetivo => (double)nudAreaFija.Value;
        public bool Separate => rbFactores.Checked;
        // Con anchos iguales y 2 parcelas el comando corta en UniversalFactor: la mitad
        public double UniversalFactor => rbFactorUniversal.Checked ? (double)nudFactorUniversal.Value : 0.5;
        public double DividerRotation => (double)nudRotacion.Value;

        /// <summary>
        /// Posición de cada corte en fracción del ancho: suma acumulada de los factores de ancho de
        /// las parcelas anteriores entre la suma de todos. Con factores 1, 1, 2 los cortes quedan en
        /// 0.25 y 0.5.
        /// </summary>
        public List<double> Factors
        {
            get
            {
                var f = dgvParcelas.Rows.Cast<DataGridViewRow>().Select(r => Numero(r.Cells["Factor"].Value) ?? 0).ToList();
                double total = f.Sum();
                var cortes = new List<double>();
                double acumulado = 0;
                for (int i = 0; i < f.Count - 1; i++)
                {
                    acumulado += f[i];
                    cortes.Add(acumulado / total);
                }
                return cortes;
            }
        }

        /// <summary>Áreas manuales escritas en la tabla, por índice de parcela (desde 0).</summary>
        public Dictionary<int, double> OverrideAreas
        {
            get
            {
                var d = new Dictionary<int, double>();
                for (int i = 0; i < dgvParcelas.Rows.Count; i++)
                {
                    double? a = Numero(dgvParcelas.Rows[i].Cells["Area"].Value);
                    if (a > 0)
                        d[i] = a.Value;
                }
                return d;
            }
        }

        /// <summary>
        /// El diálogo no dibuja vista previa en el plano, así que no queda ninguna entidad temporal
        /// que borrar antes del resultado final.
        /// </summary>
        public void ClearPreviewEntities()
        {
        }
    }
}
