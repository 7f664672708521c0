/*
 * Presents a dark, fixed-size menu of plan-drawing tools stacked in one column.
 * InitializeComponent places each button below the previous one and hooks its Click handler, and
 * CrearBotonMenu gives them all the same flat style. Every handler except the gear's first closes
 * this menu and then either opens another modal form (PlanosForm, NotasPlanoForm) or queues a
 * named command on the active AutoCAD drawing, warning when no drawing is open. The gear next to
 * Insertar Derrotero opens SettingsForm and leaves the menu open.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ALNOTRO
{
    public class MenuPlanosBS : Form
    {
        private Button btnInsertarPlanoCajetin;
        private Button btnInsertarDerrotero;
        private Button btnDerroteroConfig;
        private Button btnInsertarDatosCajetin;
        private Button btnInsertarNotas;
        private Button btnUbicacionGeografica;
        private Button btnAnadirPuntosReferencia;
        private Button btnDistanciaFrenteCalle;

        public MenuPlanosBS()
        {
            this.Text = "Menú Planos";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Width = 340;
            this.Height = 500;
            this.BackColor = Color.FromArgb(30, 34, 43);
            // This form-level font reaches only controls without a font of their own, and every
            // button here sets its own Font.
            this.Font = new Font("Segoe UI", 10, FontStyle.Bold);

            InitializeComponent();
        }

        /// <summary>
        /// Each top is the previous button's Bottom plus 18: 26, 88, 150, 212, 274, 336 and 398, so
        /// the last button ends at 442 inside the 500-pixel-high window. Insertar Derrotero is 50
        /// pixels narrower (160), so the 42-wide gear at its Right + 8 = 196 ends at 238. That is
        /// the same right edge as the full 210-wide buttons at left 28.
        /// </summary>
        private void InitializeComponent()
        {
            int btnLeft = 28;
            int btnWidth = 210;
            int btnMenuHeight = 44;
            int btnTop = 26;
            int spacing = 18;

            // Botón: Insertar Plano/Cajetín
            btnInsertarPlanoCajetin = CrearBotonMenu("Insertar Plano/Cajetín", btnWidth, btnMenuHeight, btnLeft, btnTop);
            this.Controls.Add(btnInsertarPlanoCajetin);
            btnInsertarPlanoCajetin.Click += BtnInsertarPlanoCajetin_Click;

            // Derrotero + engrane
            btnTop = btnInsertarPlanoCajetin.Bottom + spacing;
            btnInsertarDerrotero = CrearBotonMenu("Insertar Derrotero", btnWidth - 50, btnMenuHeight, btnLeft, btnTop);
            this.Controls.Add(btnInsertarDerrotero);
            btnInsertarDerrotero.Click += BtnInsertarDerrotero_Click;

            btnDerroteroConfig = new Button
            {
                Text = "⚙",
                Width = 42,
                Height = btnMenuHeight,
                Top = btnTop,
                Left = btnInsertarDerrotero.Right + 8,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                BackColor = Color.FromArgb(42, 48, 56),
                ForeColor = Color.FromArgb(210, 210, 210),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                TabStop = false
            };
            btnDerroteroConfig.Click += BtnDerroteroConfig_Click;
            this.Controls.Add(btnDerroteroConfig);

            // Botón: Datos Cajetín (NUEVO)
            btnTop = btnInsertarDerrotero.Bottom + spacing;
            btnInsertarDatosCajetin = CrearBotonMenu("Insertar Datos Cajetín", btnWidth, btnMenuHeight, btnLeft, btnTop);
            this.Controls.Add(btnInsertarDatosCajetin);
            btnInsertarDatosCajetin.Click += BtnInsertarDatosCajetin_Click;

            // Botón: Insertar Notas (NUEVO)
            btnTop = btnInsertarDatosCajetin.Bottom + spacing;
            btnInsertarNotas = CrearBotonMenu("Insertar Notas", btnWidth, btnMenuHeight, btnLeft, btnTop);
            this.Controls.Add(btnInsertarNotas);
            btnInsertarNotas.Click += BtnInsertarNotas_Click;

            // Botón: Ubicación Geográfica
            btnTop = btnInsertarNotas.Bottom + spacing;
            btnUbicacionGeografica = CrearBotonMenu("Ubicación Geográfica", btnWidth, btnMenuHeight, btnLeft, btnTop);
            this.Controls.Add(btnUbicacionGeografica);
            btnUbicacionGeografica.Click += BtnUbicacionGeografica_Click;

            btnTop = btnUbicacionGeografica.Bottom + spacing;
            // Botón: Añadir Puntos de Referencia
            btnAnadirPuntosReferencia = CrearBotonMenu("Añadir Puntos de Referencia", btnWidth, btnMenuHeight, btnLeft, btnTop);
            this.Controls.Add(btnAnadirPuntosReferencia);
            btnAnadirPuntosReferencia.Click += BtnAnadirPuntosReferencia_Click;

            btnTop = btnAnadirPuntosReferencia.Bottom + spacing;
            // Botón: Distancia Frente Calle
            btnDistanciaFrenteCalle = CrearBotonMenu("Distancia Frente Calle", btnWidth, btnMenuHeight, btnLeft, btnTop);
            this.Controls.Add(btnDistanciaFrenteCalle);
            btnDistanciaFrenteCalle.Click += BtnDistanciaFrenteCalle_Click;
        }

        /// <summary>
        /// Every menu button is built here with TabStop off, left-aligned text and a 14-pixel left
        /// inset. Changing the look in one place therefore changes all of them except the gear,
        /// which is styled separately.
        /// </summary>
        private Button CrearBotonMenu(string texto, int ancho, int alto, int left, int top)
        {
            return new Button
            {
                Text = texto,
                Width = ancho,
                Height = alto,
                Top = top,
                Left = left,
                Font = new Font("Segoe UI", 10.2f, FontStyle.Bold),
                BackColor = Color.FromArgb(42, 48, 56),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0),
                TabStop = false
            };
        }

        private void BtnInsertarPlanoCajetin_Click(object sender, EventArgs e)
        {
            // The menu closes before PlanosForm is shown, so the two are not open together. The
            // using block disposes the dialog once ShowDialog returns.
            this.Close();
            using (PlanosForm form = new PlanosForm())
            {
                form.ShowDialog();
            }
        }

        private void BtnInsertarDerrotero_Click(object sender, EventArgs e)
        {
            this.Close();
            // The menu is already closed at this point, so when no drawing is open the warning
            // appears on its own and the menu has to be reopened.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // The trailing space submits the command name like Enter. The handlers below
                // follow this same close, check and send order with other command names.
                doc.SendStringToExecute("GenerarDerrotero ", true, false, false);
            }
            else
            {
                MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnDerroteroConfig_Click(object sender, EventArgs e)
        {
            // The menu stays open behind this modal dialog and becomes usable again when the
            // dialog closes.
            using (SettingsForm settingsForm = new SettingsForm())
            {
                settingsForm.ShowDialog();
            }
        }

        private void BtnInsertarNotas_Click(object sender, EventArgs e)
        {
            this.Close();
            // This uses the same close-then-show-modal order as BtnInsertarPlanoCajetin_Click,
            // with NotasPlanoForm disposed after it returns.
            using (NotasPlanoForm notasForm = new NotasPlanoForm())
            {
                notasForm.ShowDialog();
            }
        }

        private void BtnInsertarDatosCajetin_Click(object sender, EventArgs e)
        {
            this.Close();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.SendStringToExecute("InsertarDatosCajetin ", true, false, false);
            }
            else
            {
                MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnUbicacionGeografica_Click(object sender, EventArgs e)
        {
            this.Close();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.SendStringToExecute("InsertarCuadrosCoordenadas ", true, false, false);
            }
            else
            {
                MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnAnadirPuntosReferencia_Click(object sender, EventArgs e)
        {
            this.Close();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.SendStringToExecute("GenerarDerroteroDesdeReferencias ", true, false, false);
            }
            else
            {
                MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnDistanciaFrenteCalle_Click(object sender, EventArgs e)
        {
            this.Close();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.SendStringToExecute("CHECKDERROTEROS ", true, false, false);
            }
            else
            {
                MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
