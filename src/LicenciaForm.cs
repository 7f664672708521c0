/*
 * Builds the activation dialog and runs the activation flow behind it. The Enter key, the validate
 * button and the trial button all lead to ValidarYGuardar. That method normalises the key, checks
 * it with Licencia.ValidarOnlineCompleta on the UI thread, saves it locally and sets the public
 * properties. After a success, the inputs are disabled, one WinForms timer animates a status
 * label, and a second one closes the form with DialogResult.OK after 3 s. The caller then reads
 * LicenciaIngresada, LicenciaValida and EsTrial.
 */
using System;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using MaterialSkin;
using MaterialSkin.Controls;
using System.Threading;

namespace ALNOTRO
{
    public class LicenciaForm : MaterialForm
    {
        private MaterialTextBox txtLicencia;
        private MaterialButton btnValidar;
        private MaterialButton btnTrial;
        private MaterialLabel lblMensaje;
        private MaterialLabel lblExpiracion;
        private MaterialLabel lblGuardando;
        private MaterialLabel lblInfoTrial;
        private LinkLabel linkSoporte, linkWhatsApp;
        private TableLayoutPanel panelCentral;

        /// <summary>
        /// These three are set only after both the online check and the local save succeed. If the
        /// dialog closes any other way, they keep their defaults (null and false).
        /// </summary>
        public string LicenciaIngresada { get; private set; }
        public bool LicenciaValida { get; private set; }
        public bool EsTrial { get; private set; }

        /// <summary>
        /// timerEspera closes the form, and timerAnimacion redraws the dots. Both are created anew
        /// on each success in MostrarGuardandoYCerrar.
        /// </summary>
        private System.Windows.Forms.Timer timerEspera;
        private System.Windows.Forms.Timer timerAnimacion;
        /// <summary>
        /// Number of dots currently shown, cycling from 0 to 6.
        /// </summary>
        private int puntosAnim = 0;

        public LicenciaForm()
        {
            // The manager is a shared instance, so the theme and colour scheme set here reach
            // every form it manages.
            var materialSkinManager = MaterialSkinManager.Instance;
            materialSkinManager.AddFormToManage(this);
            materialSkinManager.Theme = MaterialSkinManager.Themes.LIGHT;
            materialSkinManager.ColorScheme = new ColorScheme(
                Primary.Blue600, Primary.Blue700, Primary.Blue900,
                Accent.LightBlue200, TextShade.WHITE);
            this.Text = "Activación de Licencia - ALNOTRO";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.Size = new Size(560, 480);

            // --- Panel principal ---
            panelCentral = new TableLayoutPanel();
            panelCentral.Dock = DockStyle.Fill;
            panelCentral.Padding = new Padding(30, 35, 30, 15);
            panelCentral.BackColor = Color.White;
            panelCentral.AutoSize = true;
            panelCentral.ColumnCount = 1;
            // The table has one column, starts with no rows and grows by adding rows. Each
            // Controls.Add therefore appends a new row, so the order of the Add calls below is the
            // top-to-bottom order on screen.
            panelCentral.RowCount = 0;
            panelCentral.AutoScroll = true;
            panelCentral.GrowStyle = TableLayoutPanelGrowStyle.AddRows;

            // Title and subtitle
            var lblTitulo = new Label()
            {
                Text = "Activación de Licencia - ALNOTRO",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 40, 40),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 5)
            };
            panelCentral.Controls.Add(lblTitulo);

            var lblInstr = new Label()
            {
                Text = "Ingresa tu clave de licencia o usa el modo prueba:",
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 8)
            };
            panelCentral.Controls.Add(lblInstr);

            txtLicencia = new MaterialTextBox
            {
                Hint = "Clave de licencia o código de prueba...",
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 13),
                Margin = new Padding(0, 0, 0, 8)
            };
            // Lets the Enter key start the same validation as the button.
            txtLicencia.KeyDown += TxtLicencia_KeyDown;
            panelCentral.Controls.Add(txtLicencia);

            lblInfoTrial = new MaterialLabel
            {
                Text = "¿No tienes licencia? Prueba gratis con el botón abajo. (Beta sin límite de tiempo)",
                Dock = DockStyle.Fill,
                FontType = MaterialSkinManager.fontType.Body2,
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 0, 0, 6),
                AutoSize = true
            };
            panelCentral.Controls.Add(lblInfoTrial);

            btnTrial = new MaterialButton
            {
                Text = "USAR LICENCIA DE PRUEBA/BETA",
                Dock = DockStyle.Top,
                Type = MaterialButton.MaterialButtonType.Outlined,
                Margin = new Padding(0, 0, 0, 8)
            };
            btnTrial.Click += BtnTrial_Click;
            panelCentral.Controls.Add(btnTrial);

            btnValidar = new MaterialButton
            {
                Text = "VALIDAR LICENCIA / INGRESAR",
                Dock = DockStyle.Top,
                Type = MaterialButton.MaterialButtonType.Contained,
                Margin = new Padding(0, 0, 0, 14)
            };
            btnValidar.Click += BtnValidar_Click;
            panelCentral.Controls.Add(btnValidar);

            lblMensaje = new MaterialLabel
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.Red,
                FontType = MaterialSkinManager.fontType.Body2,
                AutoSize = true
            };
            // This one label shows both errors and success messages, so ValidarYGuardar sets its
            // colour on every outcome.
            panelCentral.Controls.Add(lblMensaje);
            lblExpiracion = new MaterialLabel
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.ForestGreen,
                FontType = MaterialSkinManager.fontType.Body1,
                AutoSize = true
            };
            panelCentral.Controls.Add(lblExpiracion);

            lblGuardando = new MaterialLabel
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.Blue,
                FontType = MaterialSkinManager.fontType.Body1,
                Visible = false,
                AutoSize = true
            };
            panelCentral.Controls.Add(lblGuardando);

            // --- Contact links bottom right ---
            var flpContact = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                Dock = DockStyle.Bottom,
                Padding = new Padding(0, 15, 0, 0),
                AutoSize = true
            };
            linkSoporte = new LinkLabel
            {
                Text = "Soporte técnico web",
                Font = new Font("Segoe UI", 10, FontStyle.Underline),
                LinkColor = Color.RoyalBlue,
                AutoSize = true
            };
            linkSoporte.Click += (s, e) =>
            {
                // UseShellExecute = true hands the URL to the shell, so it opens in the default
                // browser instead of being run as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://alnotro.example/descargas",
                    UseShellExecute = true
                });
            };
            flpContact.Controls.Add(linkSoporte);

            linkWhatsApp = new LinkLabel
            {
                Text = "   Contactar WhatsApp: +506 5555 0100",
                Font = new Font("Segoe UI", 10, FontStyle.Underline),
                LinkColor = Color.ForestGreen,
                AutoSize = true
            };
            linkWhatsApp.Click += (s, e) =>
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://wa.me/50655550100",
                    UseShellExecute = true
                });
            };
            flpContact.Controls.Add(linkWhatsApp);

            // The contact links become the last table row, below the status labels.
            panelCentral.Controls.Add(flpContact);

            this.Controls.Add(panelCentral);
        }

        private void TxtLicencia_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                ValidarYGuardar();
        }

        private void BtnValidar_Click(object sender, EventArgs e)
        {
            ValidarYGuardar();
        }

        private void BtnTrial_Click(object sender, EventArgs e)
        {
            // The trial button puts its fixed code in the text box, so it goes through the same
            // normalisation, server check and save as a typed key. Whether the code is accepted
            // depends on the server's answer.
            txtLicencia.Text = "TRIALCAD";
            ValidarYGuardar();
        }

        private void ValidarYGuardar()
        {
            // Example: " trialcad " becomes "TRIALCAD". That value is what gets sent, saved and
            // compared to detect the trial.
            string licencia = txtLicencia.Text.Trim().ToUpperInvariant();
            lblMensaje.Text = "";
            lblExpiracion.Text = "";

            // A box that is empty after trimming sends no request.
            if (string.IsNullOrEmpty(licencia))
            {
                lblMensaje.Text = "Debes ingresar tu clave de licencia o usar la prueba.";
                return;
            }

            Cursor.Current = Cursors.WaitCursor;
            // The call runs synchronously on the UI thread, so the form stays unresponsive until
            // the request returns or times out. Its exceptions are not caught here.
            var resultado = Licencia.ValidarOnlineCompleta(licencia);
            Cursor.Current = Cursors.Default;
            if (resultado.Ok)
            {
                try
                {
                    // Saving comes before the properties are set. A failed save therefore leaves
                    // LicenciaValida false and keeps the form open with the error shown.
                    Licencia.GuardarLicenciaLocal(licencia);
                }
                catch (Exception ex)
                {
                    lblMensaje.Text = "Error al guardar la licencia: " + ex.Message;
                    lblExpiracion.Text = "";
                    return;
                }
                LicenciaIngresada = licencia;
                LicenciaValida = true;
                EsTrial = licencia == "TRIALCAD";
                lblMensaje.ForeColor = Color.ForestGreen;
                // The trial code always gets its fixed text. Other keys show the server's message,
                // or a default text if there is none.
                lblMensaje.Text = licencia == "TRIALCAD"
                    ? "Licencia de prueba/beta activa. Esta versión no tiene fecha de expiración mientras el programa esté en BETA."
                    : (resultado.Mensaje ?? "Licencia válida.");
                // With both Expira and Usuario present, this yields two lines. If only Expira is
                // present, Trim removes the trailing newline.
                string detalles = "";
                if (!string.IsNullOrEmpty(resultado.Expira))
                    detalles += $"Válida hasta: {resultado.Expira}\n";
                if (!string.IsNullOrEmpty(resultado.Usuario))
                    detalles += $"Licencia de: {resultado.Usuario}";
                lblExpiracion.Text = detalles.Trim();
                MostrarGuardandoYCerrar();
            }
            else
            {
                // Restores the red colour a previous success may have changed, and hides or stops
                // any saving indicator.
                lblMensaje.ForeColor = Color.Red;
                lblMensaje.Text = resultado.Mensaje ?? "Licencia no válida.";
                lblExpiracion.Text = "";
                lblGuardando.Visible = false;
                if (timerAnimacion != null) timerAnimacion.Stop();
            }
        }

        private void MostrarGuardandoYCerrar()
        {
            lblGuardando.Text = "Guardando información, espera unos segundos";
            lblGuardando.Visible = true;
            // Each success starts the dot count again from zero.
            puntosAnim = 0;
            timerAnimacion = new System.Windows.Forms.Timer();
            timerAnimacion.Interval = 500;
            timerAnimacion.Tick += (s, e) =>
            {
                // The count goes 1, 2 … 6 and then back to 0, with one step every 500 ms.
                puntosAnim = (puntosAnim + 1) % 7;
                lblGuardando.Text = "Guardando información, espera unos segundos" + new string('.', puntosAnim);
            };
            timerAnimacion.Start();

            // Disabling the inputs stops Enter or clicks during the wait from starting another
            // validation with another pair of timers.
            btnValidar.Enabled = false;
            txtLicencia.Enabled = false;
            btnTrial.Enabled = false;
            timerEspera = new System.Windows.Forms.Timer();
            timerEspera.Interval = 3000; // 3 segundos
            timerEspera.Tick += (s, e) =>
            {
                // Both timers are stopped before closing, so neither fires on a closed form.
                // DialogResult.OK tells a ShowDialog caller that activation succeeded.
                timerEspera.Stop();
                timerAnimacion.Stop();
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            timerEspera.Start();
        }
    }
}
