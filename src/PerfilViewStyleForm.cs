/*
 * Builds an eight-tab dialog for profile view style settings: information, graph scales and window
 * size, grid, title annotation, horizontal and vertical axes, display and summary. A builder
 * method makes each tab. The controls it creates exist only as locals inside that page, so the
 * form keeps references only to the tab control and its three buttons. Aceptar and Aplicar both go
 * through AplicarCambios, while Cancelar closes with DialogResult.Cancel. The
 * ConfigurarPerfilViewStyle command opens the dialog.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;

namespace ALNOTRO
{
    public class PerfilViewStyleForm : Form
    {
        private TabControl tabControl;
        private Button btnAceptar, btnCancelar, btnAplicar;

        /// <summary>
        /// The dialog is a fixed 800×600 with no maximize box; the minimize box keeps its default
        /// and stays available.
        /// </summary>
        public PerfilViewStyleForm()
        {
            Text = "Estilo de visualización del perfil";
            Width = 800;
            Height = 600;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;

            // Docked to the top with a fixed height of 500, which leaves room below for the
            // buttons at Top 520. The order of the Add calls below is the order of the tabs.
            tabControl = new TabControl
            {
                Dock = DockStyle.Top,
                Height = 500
            };
            tabControl.TabPages.Add(CrearTabInformacion());
            tabControl.TabPages.Add(CrearTabGrafico());
            tabControl.TabPages.Add(CrearTabRejilla());
            tabControl.TabPages.Add(CrearTabAnotacionTitulo());
            tabControl.TabPages.Add(CrearTabEjesHorizontales());
            tabControl.TabPages.Add(CrearTabEjesVerticales());
            tabControl.TabPages.Add(CrearTabVisualizacion());
            tabControl.TabPages.Add(CrearTabResumen());
            Controls.Add(tabControl);

            // Its Click handler runs AplicarCambios before Close, so the confirmation box appears
            // while the dialog is still open. DialogResult OK is what ShowModalDialog then
            // returns.
            btnAceptar = new Button
            {
                Text = "Aceptar",
                Left = 500,
                Width = 80,
                Top = 520,
                DialogResult = DialogResult.OK
            };
            // Has no DialogResult, so applying leaves the dialog open for more edits.
            btnAplicar = new Button
            {
                Text = "Aplicar",
                Left = 590,
                Width = 80,
                Top = 520
            };
            // Closes through its DialogResult alone, without passing through AplicarCambios.
            btnCancelar = new Button
            {
                Text = "Cancelar",
                Left = 680,
                Width = 80,
                Top = 520,
                DialogResult = DialogResult.Cancel
            };

            btnAplicar.Click += (s, e) => AplicarCambios();
            btnAceptar.Click += (s, e) =>
            {
                AplicarCambios();
                Close();
            };
            Controls.AddRange(new Control[] { btnAceptar, btnAplicar, btnCancelar });
        }

        /// <summary>
        /// Lays out the name, description and surface rows at Top 20, 60 and 160. The description
        /// box is 80 pixels high and scrolls vertically once its text grows past that.
        /// </summary>
        private TabPage CrearTabInformacion()
        {
            TabPage tab = new TabPage("Información");
            Label lblName = new Label { Text = "Nombre de perfil:", Left = 10, Top = 20 };
            TextBox txtName = new TextBox { Left = 130, Top = 18, Width = 600 };
            Label lblDesc = new Label { Text = "Descripción:", Left = 10, Top = 60 };
            TextBox txtDesc = new TextBox { Left = 130, Top = 58, Width = 600, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
            Label lblSurface = new Label { Text = "Superficie TIN:", Left = 10, Top = 160 };
            Button btnSurf = new Button { Text = "Seleccionar...", Left = 130, Top = 156, Width = 100 };
            tab.Controls.AddRange(new Control[] { lblName, txtName, lblDesc, txtDesc, lblSurface, btnSurf });
            return tab;
        }

        /// <summary>
        /// Minimum is set before any Value, and WinForms raises Value to the new Minimum, so both
        /// scales open at 0.01 rather than 0. They accept 0.01–1000 with two decimals. Width and
        /// height in millimetres take whole numbers from 0 to 10000 and open at 0.
        /// </summary>
        private TabPage CrearTabGrafico()
        {
            TabPage tab = new TabPage("Gráfico");
            GroupBox grpScale = new GroupBox { Text = "Escalas", Left = 10, Top = 10, Width = 760, Height = 100 };
            Label lblHScale = new Label { Text = "Escala horizontal:", Left = 10, Top = 25 };
            NumericUpDown nudHScale = new NumericUpDown { Left = 140, Top = 23, Width = 100, DecimalPlaces = 2, Minimum = 0.01M, Maximum = 1000 };
            Label lblVScale = new Label { Text = "Escala vertical:", Left = 270, Top = 25 };
            NumericUpDown nudVScale = new NumericUpDown { Left = 380, Top = 23, Width = 100, DecimalPlaces = 2, Minimum = 0.01M, Maximum = 1000 };
            CheckBox chkRatioXY = new CheckBox { Text = "Mantener relación XY", Left = 520, Top = 25 };
            grpScale.Controls.AddRange(new Control[] { lblHScale, nudHScale, lblVScale, nudVScale, chkRatioXY });

            GroupBox grpSize = new GroupBox { Text = "Dimensiones de ventana", Left = 10, Top = 120, Width = 760, Height = 100 };
            Label lblWidth = new Label { Text = "Ancho (mm):", Left = 10, Top = 25 };
            NumericUpDown nudWidth = new NumericUpDown { Left = 100, Top = 23, Width = 80, DecimalPlaces = 0, Minimum = 0, Maximum = 10000 };
            Label lblHeight = new Label { Text = "Alto (mm):", Left = 200, Top = 25 };
            NumericUpDown nudHeight = new NumericUpDown { Left = 260, Top = 23, Width = 80, DecimalPlaces = 0, Minimum = 0, Maximum = 10000 };
            grpSize.Controls.AddRange(new Control[] { lblWidth, nudWidth, lblHeight, nudHeight });

            tab.Controls.AddRange(new Control[] { grpScale, grpSize });
            return tab;
        }

        /// <summary>
        /// The six boxes set no range, so they keep NumericUpDown's default of 0–100 with two
        /// decimals, and negative values can't be entered. The fill group sits at Left 10 and the
        /// axis offset group at Left 410. Each group has rows at Top 25, 60 and 95 for above
        /// maximum elevation, left and right.
        /// </summary>
        private TabPage CrearTabRejilla()
        {
            TabPage tab = new TabPage("Rejilla");
            CheckBox chkVert = new CheckBox { Text = "Delimitar rejilla vertical", Left = 10, Top = 20 };
            CheckBox chkHoriz = new CheckBox { Text = "Delimitar rejilla horizontal", Left = 220, Top = 20 };
            GroupBox grpRelleno = new GroupBox { Text = "Relleno de rejilla (principales)", Left = 10, Top = 50, Width = 380, Height = 130 };
            Label lblSobreElevMax = new Label { Text = "Sobre elevación máxima:", Left = 10, Top = 25 };
            NumericUpDown nudSobreElevMax = new NumericUpDown { Left = 150, Top = 23, Width = 80, DecimalPlaces = 2 };
            Label lblIzquierda = new Label { Text = "A la izquierda:", Left = 10, Top = 60 };
            NumericUpDown nudIzquierda = new NumericUpDown { Left = 150, Top = 58, Width = 80, DecimalPlaces = 2 };
            Label lblDerecha = new Label { Text = "A la derecha:", Left = 10, Top = 95 };
            NumericUpDown nudDerecha = new NumericUpDown { Left = 150, Top = 93, Width = 80, DecimalPlaces = 2 };
            grpRelleno.Controls.AddRange(new Control[] { lblSobreElevMax, nudSobreElevMax, lblIzquierda, nudIzquierda, lblDerecha, nudDerecha });

            GroupBox grpDesfase = new GroupBox { Text = "Desfase de ejes (unidades trazadas)", Left = 410, Top = 50, Width = 380, Height = 130 };
            Label lblDesfSobre = new Label { Text = "Sobre elevación máxima:", Left = 10, Top = 25 };
            NumericUpDown nudDesfSobre = new NumericUpDown { Left = 160, Top = 23, Width = 80, DecimalPlaces = 2 };
            Label lblDesfIzq = new Label { Text = "A la izquierda:", Left = 10, Top = 60 };
            NumericUpDown nudDesfIzq = new NumericUpDown { Left = 160, Top = 58, Width = 80, DecimalPlaces = 2 };
            Label lblDesfDer = new Label { Text = "A la derecha:", Left = 10, Top = 95 };
            NumericUpDown nudDesfDer = new NumericUpDown { Left = 160, Top = 93, Width = 80, DecimalPlaces = 2 };
            grpDesfase.Controls.AddRange(new Control[] { lblDesfSobre, nudDesfSobre, lblDesfIzq, nudDesfIzq, lblDesfDer, nudDesfDer });

            tab.Controls.AddRange(new Control[] { chkVert, chkHoriz, grpRelleno, grpDesfase });
            return tab;
        }

        /// <summary>
        /// Title display starts checked. The style box is a DropDownList, so only listed entries
        /// can be chosen and typed text is not accepted.
        /// </summary>
        private TabPage CrearTabAnotacionTitulo()
        {
            TabPage tab = new TabPage("Anotación de título");
            CheckBox chkMostrar = new CheckBox { Text = "Mostrar título", Left = 10, Top = 20, Checked = true };
            Label lblTexto = new Label { Text = "Texto de título:", Left = 10, Top = 60 };
            TextBox txtTexto = new TextBox { Left = 120, Top = 58, Width = 600 };
            Label lblEstilo = new Label { Text = "Estilo de texto:", Left = 10, Top = 100 };
            ComboBox cboEstilo = new ComboBox
            {
                Left = 120,
                Top = 98,
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            tab.Controls.AddRange(new Control[] { chkMostrar, lblTexto, txtTexto, lblEstilo, cboEstilo });
            return tab;
        }

        /// <summary>
        /// Both offsets keep the default 0–100 range with two decimals, and the horizontal axis
        /// starts shown.
        /// </summary>
        private TabPage CrearTabEjesHorizontales()
        {
            TabPage tab = new TabPage("Ejes horizontales");
            CheckBox chkMostrar = new CheckBox { Text = "Mostrar eje horizontal", Left = 10, Top = 20, Checked = true };
            Label lblSobreOffset = new Label { Text = "Offset sobre elevación máxima:", Left = 10, Top = 60 };
            NumericUpDown nudSobreOffset = new NumericUpDown { Left = 200, Top = 58, Width = 80, DecimalPlaces = 2 };
            Label lblIzqOffset = new Label { Text = "Offset izquierda:", Left = 10, Top = 95 };
            NumericUpDown nudIzqOffset = new NumericUpDown { Left = 200, Top = 93, Width = 80, DecimalPlaces = 2 };
            tab.Controls.AddRange(new Control[] { chkMostrar, lblSobreOffset, nudSobreOffset, lblIzqOffset, nudIzqOffset });
            return tab;
        }

        /// <summary>
        /// The single offset has the default 0–100 range with two decimals, and the vertical axis
        /// starts shown.
        /// </summary>
        private TabPage CrearTabEjesVerticales()
        {
            TabPage tab = new TabPage("Ejes verticales");
            CheckBox chkMostrar = new CheckBox { Text = "Mostrar eje vertical", Left = 10, Top = 20, Checked = true };
            Label lblBajoOffset = new Label { Text = "Offset bajo referencia:", Left = 10, Top = 60 };
            NumericUpDown nudBajoOffset = new NumericUpDown { Left = 200, Top = 58, Width = 80, DecimalPlaces = 2 };
            tab.Controls.AddRange(new Control[] { chkMostrar, lblBajoOffset, nudBajoOffset });
            return tab;
        }

        /// <summary>
        /// Transparency takes whole numbers from 0 to 100 and opens at 0. Both display check boxes
        /// start unchecked.
        /// </summary>
        private TabPage CrearTabVisualizacion()
        {
            TabPage tab = new TabPage("Visualización");
            CheckBox chkSuavizar = new CheckBox { Text = "Suavizar curva", Left = 10, Top = 20 };
            CheckBox chkMuestras = new CheckBox { Text = "Mostrar símbolos de muestra", Left = 10, Top = 50 };
            Label lblTransp = new Label { Text = "Transparencia (%):", Left = 10, Top = 80 };
            NumericUpDown nudTransp = new NumericUpDown { Left = 150, Top = 78, Width = 80, Minimum = 0, Maximum = 100 };
            tab.Controls.AddRange(new Control[] { chkSuavizar, chkMuestras, lblTransp, nudTransp });
            return tab;
        }

        /// <summary>
        /// A read-only, multi-line box of 760×460 fills the page. The user can scroll and select
        /// its text but cannot edit it.
        /// </summary>
        private TabPage CrearTabResumen()
        {
            TabPage tab = new TabPage("Resumen");
            TextBox txtResumen = new TextBox
            {
                Left = 10,
                Top = 10,
                Width = 760,
                Height = 460,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical
            };
            tab.Controls.Add(txtResumen);
            return tab;
        }

        /// <summary>
        /// Shared by Aceptar and Aplicar. The message box is modal, so Aceptar's Close waits until
        /// the box is dismissed.
        /// </summary>
        private void AplicarCambios()
        {
            MessageBox.Show("Cambios aplicados.", "Perfil TIN");
        }

        /// <summary>
        /// The AutoCAD command ConfigurarPerfilViewStyle opens the form modally through the host's
        /// own ShowModalDialog, which parents it to the CAD window, and disposes it once closed.
        /// </summary>
        [CommandMethod("ConfigurarPerfilViewStyle")]
        public static void ShowForm()
        {
            using (var form = new PerfilViewStyleForm())
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
        }
    }
}
