/*
 * Shows a small dark-themed MaterialSkin palette whose six icon buttons each launch an AutoCAD
 * command by name. The constructor registers the form with the shared skin manager, lays the
 * buttons out in two rows of three, and wires each Click to EjecutarComandoAutoCAD with a fixed
 * command string. CrearMaterialButton builds the uniform icon buttons and their tooltips. A
 * successful dispatch closes the palette, while Cerrar closes it without running anything.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Windows.Forms;
using System.Drawing;
using MaterialSkin;
using MaterialSkin.Controls;

namespace ALNOTRO
{
    public class MenuFlechasForm : MaterialForm
    {
        private MaterialButton btnFlechaRecta;
        private MaterialButton btnFlechaSimple;
        private MaterialButton btnFlechaTorcida;
        private MaterialButton btnDistanciasAreaPoligono;
        private MaterialButton btnDistanciasLineaAbierta;
        private MaterialButton btnDividirParcelas;
        private MaterialButton btnCerrar;

        public MenuFlechasForm()
        {
            // Aplica estilo Material Design
            var skinManager = MaterialSkinManager.Instance;
            // Theme and colour scheme are set on the singleton manager instance, so they apply to
            // every form that manager handles, not only this one.
            skinManager.AddFormToManage(this);
            skinManager.Theme = MaterialSkinManager.Themes.DARK;
            skinManager.ColorScheme = new ColorScheme(
                Primary.BlueGrey800, Primary.BlueGrey900,
                Primary.BlueGrey500, Accent.LightBlue200,
                TextShade.WHITE);

            this.Text = "Menú de Flechas";
            this.StartPosition = FormStartPosition.CenterScreen;
            // ClientSize must be set before btnCerrar is built, because that button's position is
            // computed from these 260 by 400 client dimensions.
            this.ClientSize = new Size(260, 400);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Sizable = false;

            // Tamaño y espaciado de botones
            int btnAncho = 70;
            int btnAlto = 60;
            int y = 40;
            int x1 = 20;
            // Columns start at x1 + n * (btnAncho + spacing), which gives 20, 100 and 180, so the
            // third button ends at 250, inside the 260-wide client area.
            int spacing = 10;

            // Fila 1
            btnFlechaRecta = CrearMaterialButton("↕", x1, y, btnAncho, btnAlto, "Flecha Recta");
            btnFlechaRecta.Click += (s, e) => EjecutarComandoAutoCAD("FlechaRecta");
            btnFlechaSimple = CrearMaterialButton("➝", x1 + btnAncho + spacing, y, btnAncho, btnAlto, "Flecha Simple");
            btnFlechaSimple.Click += (s, e) => EjecutarComandoAutoCAD("FlechaSimple");
            btnFlechaTorcida = CrearMaterialButton("↭", x1 + 2 * (btnAncho + spacing), y, btnAncho, btnAlto, "Flecha Torcida");
            btnFlechaTorcida.Click += (s, e) => EjecutarComandoAutoCAD("FlechaTorcida");

            // Fila 2
            int y2 = y + btnAlto + spacing;
            // The second row starts at y2 = 40 + 60 + 10 = 110, directly below row one with the
            // same 10-pixel gap.
            btnDistanciasAreaPoligono = CrearMaterialButton("📐", x1, y2, btnAncho, btnAlto, "Distancias/Área Polígono");
            btnDistanciasAreaPoligono.Click += (s, e) => EjecutarComandoAutoCAD("DistanciaAreaPoligono");
            btnDistanciasLineaAbierta = CrearMaterialButton("➖", x1 + btnAncho + spacing, y2, btnAncho, btnAlto, "Distancias Línea Abierta");
            btnDistanciasLineaAbierta.Click += (s, e) => EjecutarComandoAutoCAD("DistanciasLineaAbierta");
            btnDividirParcelas = CrearMaterialButton("🔀", x1 + 2 * (btnAncho + spacing), y2, btnAncho, btnAlto, "Dividir Parcelas");
            btnDividirParcelas.Click += (s, e) => EjecutarComandoAutoCAD("DividirParcelas");

            // Botón Cerrar
            btnCerrar = new MaterialButton
            {
                Text = "Cerrar",
                Width = 90,
                Height = 36,
                Left = this.ClientSize.Width - 110,
                Top = this.ClientSize.Height - 55,
                HighEmphasis = true,
                Type = MaterialButton.MaterialButtonType.Contained
            };
            // This sends no command. Its position of 260 - 110 = 150 and 400 - 55 = 345 puts the
            // button in the bottom-right corner.
            btnCerrar.Click += (s, e) => this.Close();

            // Buttons are drawn only once added to Controls, so a button created above but left
            // out here would never appear.
            this.Controls.Add(btnFlechaRecta);
            this.Controls.Add(btnFlechaSimple);
            this.Controls.Add(btnFlechaTorcida);
            this.Controls.Add(btnDistanciasAreaPoligono);
            this.Controls.Add(btnDistanciasLineaAbierta);
            this.Controls.Add(btnDividirParcelas);
            this.Controls.Add(btnCerrar);
        }

        // Helper para botones estilo ícono MaterialSkin
        private MaterialButton CrearMaterialButton(string texto, int left, int top, int ancho, int alto, string tooltip)
        {
            // AutoSize is off so the fixed Width and Height hold despite the 22-point font, and
            // the single-symbol text acts as the icon.
            var btn = new MaterialButton
            {
                Text = texto,
                Width = ancho,
                Height = alto,
                Left = left,
                Top = top,
                HighEmphasis = true,
                Type = MaterialButton.MaterialButtonType.Contained,
                UseAccentColor = false,
                AutoSize = false,
                Font = new Font("Segoe UI", 22, FontStyle.Bold)
            };
            // A separate ToolTip is created for each button, and the Disposed handler releases
            // each one together with the form.
            var tip = new ToolTip();
            tip.SetToolTip(btn, tooltip);
            this.Disposed += (s, e) => tip.Dispose();
            return btn;
        }

        private void EjecutarComandoAutoCAD(string comando)
        {
            try
            {
                // MdiActiveDocument is null when no drawing is open. The call on the next line
                // then throws and lands in the catch, so the error is shown and the palette stays
                // open.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space submits the command like Enter. The string is queued for
                // AutoCAD, and the palette closes right after queuing it.
                doc.SendStringToExecute(comando + " ", true, false, false);
                this.Close();
            }
            catch
            {
                MessageBox.Show("No se pudo ejecutar el comando " + comando + ".", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
