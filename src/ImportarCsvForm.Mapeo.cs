using System.Linq;
using System.Windows.Forms;

namespace ALNOTRO
{
    public partial class ImportarCsvForm
    {
        /* =================== Tabla de mapeo ================== */
        private void CargarTablaMapeo()
        {
            // Mientras se llena la tabla, los eventos de cambio del grid no deben reaccionar.
            loadingMapeo = true;
            dgvMapeo.Rows.Clear();

            // Opciones de columna: "-- Ninguna --" o "<índice> - Columna N (muestra)", que ParseIndex lee.
            var opciones = new[] { "-- Ninguna --" }.Concat(Enumerable.Range(0, dataPreview.Columns.Count).Select(i =>
                $"{i} - Columna {i + 1}" + (dataPreview.Rows.Count > 0 ? $" ({dataPreview.Rows[0][i]})" : ""))).ToArray();
            var colCsv = (DataGridViewComboBoxColumn)dgvMapeo.Columns["colCSV"];
            colCsv.Items.Clear();
            colCsv.Items.AddRange(opciones);

            foreach (var campo in campos.OrderBy(c => c.OrdenSalida))
            {
                int? col = campo.ColCsvSeleccionada;
                string opcion = col.HasValue && col.Value + 1 < opciones.Length ? opciones[col.Value + 1] : opciones[0];
                int idx = dgvMapeo.Rows.Add(campo.Nombre, opcion, campo.Activo);
                dgvMapeo.Rows[idx].Tag = campo;
            }
            loadingMapeo = false;
        }
    }
}
