/*
 * Shows a fixed-size, dark-themed MaterialSkin menu with four emoji buttons in a two-by-two grid
 * plus a Close button. Each emoji button sends its command name to the active drawing and then
 * closes the menu. A shared tooltip supplies each button's readable name, because the button text
 * is only an icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MaterialSkin;
using MaterialSkin.Controls;

namespace ALNOTRO
{
    /// <summary>
    /// Small dark-themed menu that starts the import and export commands of the ribbon's
    /// "Importar / Exportar" panel by sending their names to the active drawing's command line.
    /// </summary>
    public class MenuImportarExportarForm : MaterialForm
    {
        public MenuImportarExportarForm()
        {
            // The skin manager is a shared instance, so the theme and colour scheme set here apply
            // to every form it manages, not only this menu.
            var skinManager = MaterialSkinManager.Instance;
            skinManager.AddFormToManage(this);
            skinManager.Theme = MaterialSkinManager.Themes.DARK;
            skinManager.ColorScheme = new ColorScheme(
                Primary.BlueGrey800, Primary.BlueGrey900,
                Primary.BlueGrey500, Accent.LightBlue200,
                TextShade.WHITE);

            this.Text = "Importar / Exportar";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(260, 260);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Sizable = false;

            // Same buttons and commands as the ribbon panel, two to a row.
            var botones = new[]
            {
                ("🌐", "Exportar SHP", "ExportarSHP"),
                ("📥", "Importar CSV", "ImportarCSV"),
                ("🖨️", "Exportar Planos PDF", "ABRIRPLOTDIALOGMARCO"),
                ("📤", "Exportar Polilínea a CSV", "ExportarPolCSV")
            };
            var tip = new ToolTip();
            // Buttons step 115 units across (width 105 plus a 10-unit gap) and 70 units down: i=0
            // sits at (20,40), i=1 at (135,40), i=2 at (20,110) and i=3 at (135,110).
            for (int i = 0; i < botones.Length; i++)
            {
                // Deconstructing inside the loop gives each lambda its own comando, so every
                // button sends the command of its own row.
                var (icono, nombre, comando) = botones[i];
                var btn = new MaterialButton
                {
                    Text = icono,
                    Name = comando,
                    Width = 105,
                    Height = 60,
                    Left = 20 + (i % 2) * 115,
                    Top = 40 + (i / 2) * 70,
                    HighEmphasis = true,
                    Type = MaterialButton.MaterialButtonType.Contained,
                    AutoSize = false,
                    Font = new Font("Segoe UI", 22, FontStyle.Bold)
                };
                tip.SetToolTip(btn, nombre);
                btn.Click += (s, e) => EjecutarComandoAutoCAD(comando);
                this.Controls.Add(btn);
            }

            // Position comes from the client size: with 260 by 260 the button sits at Left 150 and
            // Top 205, in the lower right corner.
            var btnCerrar = new MaterialButton
            {
                Text = "Cerrar",
                Width = 90,
                Height = 36,
                Left = this.ClientSize.Width - 110,
                Top = this.ClientSize.Height - 55,
                HighEmphasis = true,
                Type = MaterialButton.MaterialButtonType.Contained
            };
            btnCerrar.Click += (s, e) => this.Close();
            this.Controls.Add(btnCerrar);
        }

        private void EjecutarComandoAutoCAD(string comando)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter; the command runs once this menu has closed.
                doc.SendStringToExecute(comando + " ", true, false, false);
                // Close runs only after the command string was sent; if getting the document or
                // sending throws, the catch shows the error and the menu stays open.
                this.Close();
            }
            catch
            {
                MessageBox.Show("No se pudo ejecutar el comando " + comando + ".", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
