/*
 * Modal dialog that gathers the options for a longitudinal profile along a picked lightweight
 * polyline and then starts the generation. Its controls open with values read from
 * PerfilGenerator's static Default members. Generar writes the chosen values back into those
 * members and then calls PerfilGenerator.GenerarPerfilesDesdeTinConEje, passing only the
 * polyline's ObjectId and leaving the other choices in those members. The two color buttons write
 * their members as soon as a color is picked, whether Generar or Cancelar follows. The
 * ConfigurarPerfilLongitudinal command opens the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

namespace ALNOTRO
{
    public class PerfilOptionsForm : Form
    {
        private Label lblPolyline;
        private TextBox txtPolyline;
        private Button btnSelectPolyline;

        // Muestreo perfil
        private GroupBox grpPerfil;
        private RadioButton rbByInterval;
        private NumericUpDown nudInterval;
        private Label lblInterval;
        private RadioButton rbBySamples;
        private NumericUpDown nudSamples;
        private Label lblSamples;

        // Etiquetas
        private GroupBox grpEtiquetas;
        private CheckBox chkMainPK;
        private Label lblMainPKInt;
        private NumericUpDown nudMainPKInterval;
        private Label lblLabelStyle;
        private ComboBox cboLabelStyle;
        private Label lblLabelPos;
        private ComboBox cboLabelPosition;

        // Rejilla
        private GroupBox grpGrid;
        private CheckBox chkShowGrid;
        private Label lblGridX;
        private NumericUpDown nudGridX;
        private Label lblGridY;
        private NumericUpDown nudGridY;

        // Apariencia
        private GroupBox grpAppearance;
        private Label lblLayerProfile;
        private TextBox txtLayerProfile;
        private Button btnLayerProfile;
        private Label lblColorProfile;
        private Button btnColorProfile;
        private Label lblColorGrid;
        private Button btnColorGrid;

        private Button btnGenerate;
        private Button btnCancel;

        /// <summary>
        /// Holds the picked axis and stays ObjectId.Null until a pick succeeds; BtnGenerate_Click
        /// will not run while it is Null. A later pick that is cancelled keeps the earlier id.
        /// </summary>
        private ObjectId selectedPolylineId = ObjectId.Null;

        public PerfilOptionsForm()
        {
            Text = "Configuración Perfil Longitudinal";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Width = 450;
            Height = 600;
            MaximizeBox = false;
            MinimizeBox = false;

            lblPolyline = new Label { Text = "Eje (Polilínea):", Left = 10, Top = 15, Width = 100 };
            txtPolyline = new TextBox { Left = 120, Top = 12, Width = 230, ReadOnly = true };
            btnSelectPolyline = new Button { Text = "Seleccionar...", Left = 360, Top = 10, Width = 70 };
            btnSelectPolyline.Click += BtnSelectPolyline_Click;

            grpPerfil = new GroupBox { Text = "Muestreo de Perfil", Left = 10, Top = 50, Width = 420, Height = 100 };
            // rbByInterval and rbBySamples share grpPerfil as parent, so checking one unchecks the
            // other. Which one is checked decides which sampling value BtnGenerate_Click stores
            // and which one it sets to 0.
            rbByInterval = new RadioButton { Text = "Cada intervalo (m)", Left = 10, Top = 20, Width = 140 };
            // The initial value is PerfilGenerator's current default, or its initial 5 m when a
            // run in samples mode stored 0, which is below the minimum.
            nudInterval = new NumericUpDown
            {
                Left = 160,
                Top = 18,
                Width = 80,
                DecimalPlaces = 2,
                Minimum = 0.01M,
                Maximum = 10000,
                Value = PerfilGenerator.DefaultIntervaloLong > 0 ? (decimal)PerfilGenerator.DefaultIntervaloLong : 5M
            };
            lblInterval = new Label { Text = "Intervalo:", Left = 250, Top = 20, Width = 50 };
            rbBySamples = new RadioButton { Text = "Número de puntos", Left = 10, Top = 50, Width = 120 };
            // Takes whole numbers only, since DecimalPlaces is left at 0, and needs at least 2
            // points. It opens at 50 instead of reading PerfilGenerator.DefaultSamplesCount, so an
            // earlier sample count is not shown.
            nudSamples = new NumericUpDown
            {
                Left = 140,
                Top = 48,
                Width = 80,
                Minimum = 2,
                Maximum = 10000,
                Value = 50
            };
            lblSamples = new Label { Text = "Muestras:", Left = 230, Top = 50, Width = 60 };

            // Interval mode is preselected on every opening, even when the last run used samples.
            rbByInterval.Checked = true;
            grpPerfil.Controls.AddRange(new Control[] {
                rbByInterval, nudInterval, lblInterval,
                rbBySamples, nudSamples, lblSamples
            });

            grpEtiquetas = new GroupBox { Text = "Etiquetas de PK", Left = 10, Top = 160, Width = 420, Height = 120 };
            // When this box is unchecked, Generar stores 0 as the label interval, which is how the
            // off state is carried. The interval box stays editable either way.
            chkMainPK = new CheckBox { Text = "Etiquetar PK principales", Left = 10, Top = 20, Width = 160, Checked = true };
            lblMainPKInt = new Label { Text = "Cada (m):", Left = 180, Top = 22, Width = 60 };
            nudMainPKInterval = new NumericUpDown
            {
                Left = 240,
                Top = 18,
                Width = 80,
                DecimalPlaces = 2,
                Minimum = 0.1M,
                Maximum = 10000,
                // 0 (labels off in the last run) is below the minimum; the initial 100 m is shown.
                Value = PerfilGenerator.DefaultEtiquetaIntervalo > 0 ? (decimal)PerfilGenerator.DefaultEtiquetaIntervalo : 100M
            };
            lblLabelStyle = new Label { Text = "Estilo etiqueta:", Left = 10, Top = 50, Width = 100 };
            cboLabelStyle = new ComboBox
            {
                Left = 120,
                Top = 48,
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Adds one display name per style id, in the order StyleLoader returns them. If the
            // list is empty, the box has no selection and Generar leaves DefaultLabelStyle
            // unchanged.
            foreach (ObjectId id in StyleLoader.GetProfileLabelStyles())
            {
                cboLabelStyle.Items.Add(StyleLoader.GetStyleName(id));
            }
            if (cboLabelStyle.Items.Count > 0)
            {
                cboLabelStyle.SelectedIndex = 0;
            }

            lblLabelPos = new Label { Text = "Posición:", Left = 10, Top = 80, Width = 100 };
            cboLabelPosition = new ComboBox
            {
                Left = 120,
                Top = 78,
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Generar stores the displayed Spanish text, not an index, so renaming an entry
            // changes the value that DefaultLabelPosition receives.
            cboLabelPosition.Items.AddRange(new object[] {
                "Perpendicular con Tick",
                "Paralelo con Tick",
                "Arriba",
                "Abajo"
            });
            // The perpendicular-with-tick entry is preselected on each opening, whatever position
            // was stored before.
            cboLabelPosition.SelectedIndex = 0;

            grpEtiquetas.Controls.AddRange(new Control[] {
                chkMainPK, lblMainPKInt, nudMainPKInterval,
                lblLabelStyle, cboLabelStyle,
                lblLabelPos, cboLabelPosition
            });

            grpGrid = new GroupBox { Text = "Rejilla", Left = 10, Top = 290, Width = 420, Height = 100 };
            // Opens checked every time rather than from DefaultGridEnabled. Generar stores its
            // state, and it stores the two spacings even when the grid is off.
            chkShowGrid = new CheckBox { Text = "Mostrar rejilla", Left = 10, Top = 20, Width = 120, Checked = true };
            lblGridX = new Label { Text = "Espac. X (m):", Left = 10, Top = 50, Width = 80 };
            // Setting Value throws ArgumentOutOfRangeException when PerfilGenerator.DefaultGridX
            // is outside 0.1–1000, so that member must stay in this range. There is no fallback as
            // there is for the interval boxes. The same holds for nudGridY and DefaultGridY.
            nudGridX = new NumericUpDown
            {
                Left = 90,
                Top = 48,
                Width = 80,
                DecimalPlaces = 2,
                Minimum = 0.1M,
                Maximum = 1000,
                Value = (decimal)PerfilGenerator.DefaultGridX
            };
            lblGridY = new Label { Text = "Espac. Y (m):", Left = 200, Top = 50, Width = 80 };
            nudGridY = new NumericUpDown
            {
                Left = 280,
                Top = 48,
                Width = 80,
                DecimalPlaces = 2,
                Minimum = 0.1M,
                Maximum = 1000,
                Value = (decimal)PerfilGenerator.DefaultGridY
            };

            grpGrid.Controls.AddRange(new Control[] {
                chkShowGrid,
                lblGridX, nudGridX,
                lblGridY, nudGridY
            });

            grpAppearance = new GroupBox { Text = "Apariencia", Left = 10, Top = 400, Width = 420, Height = 120 };
            lblLayerProfile = new Label { Text = "Layer Perfil:", Left = 10, Top = 20, Width = 80 };
            // The box can be edited by hand as well as through the button. Generar ignores an
            // empty text and keeps the existing DefaultProfileLayer.
            txtLayerProfile = new TextBox { Left = 100, Top = 18, Width = 180, Text = PerfilGenerator.DefaultProfileLayer };
            btnLayerProfile = new Button { Text = "Seleccionar...", Left = 290, Top = 16, Width = 80 };
            // StartUserInteraction hides the modal dialog while the command line prompt runs and
            // restores it when disposed. A cancelled prompt returns an empty string, which clears
            // the box, and Generar then keeps the previous layer name.
            btnLayerProfile.Click += (s, e) =>
            {
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                using (ed.StartUserInteraction(this))
                    txtLayerProfile.Text = LayerSelector.PromptForLayerName();
            };

            lblColorProfile = new Label { Text = "Color curva:", Left = 10, Top = 50, Width = 80 };
            btnColorProfile = new Button { Text = "Color...", Left = 100, Top = 48, Width = 80 };
            // Writes the picked color's ColorIndex into PerfilGenerator.DefaultColorCurva at once,
            // so Cancelar does not undo it. Dismissing the color dialog changes nothing, and the
            // form itself does not show the chosen color.
            btnColorProfile.Click += (s, e) =>
            {
                var colorDlg = new Autodesk.AutoCAD.Windows.ColorDialog();
                if (colorDlg.ShowDialog() == DialogResult.OK)
                {
                    PerfilGenerator.DefaultColorCurva = colorDlg.Color.ColorIndex;
                }
            };

            lblColorGrid = new Label { Text = "Color rejilla:", Left = 200, Top = 50, Width = 80 };
            btnColorGrid = new Button { Text = "Color...", Left = 290, Top = 48, Width = 80 };
            // Makes the same immediate write as the curve color button, into DefaultColorGrid.
            btnColorGrid.Click += (s, e) =>
            {
                var colorDlg = new Autodesk.AutoCAD.Windows.ColorDialog();
                if (colorDlg.ShowDialog() == DialogResult.OK)
                {
                    PerfilGenerator.DefaultColorGrid = colorDlg.Color.ColorIndex;
                }
            };

            grpAppearance.Controls.AddRange(new Control[] {
                lblLayerProfile, txtLayerProfile, btnLayerProfile,
                lblColorProfile, btnColorProfile,
                lblColorGrid, btnColorGrid
            });

            // DialogResult OK closes the modal form after Click runs. BtnGenerate_Click resets it
            // to None when no axis has been picked, so the dialog stays open.
            btnGenerate = new Button
            {
                Text = "Generar",
                Left = 240,
                Top = 530,
                Width = 80,
                DialogResult = DialogResult.OK
            };
            btnGenerate.Click += BtnGenerate_Click;

            // Closes without running BtnGenerate_Click, so no sampling, label, grid or layer value
            // is written. Only colors already picked stay stored.
            btnCancel = new Button
            {
                Text = "Cancelar",
                Left = 340,
                Top = 530,
                Width = 80,
                DialogResult = DialogResult.Cancel
            };

            Controls.AddRange(new Control[] {
                lblPolyline, txtPolyline, btnSelectPolyline,
                grpPerfil,
                grpEtiquetas,
                grpGrid,
                grpAppearance,
                btnGenerate, btnCancel
            });
        }

        /// <summary>
        /// Prompts on the command line while the modal dialog is shown, inside a user interaction
        /// so the drawing takes the pick; AddAllowedClass with exact match true accepts lightweight
        /// Polyline only, not 2D or 3D polylines.
        /// </summary>
        private void BtnSelectPolyline_Click(object sender, EventArgs e)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("Seleccione la polilínea eje:");
            peo.SetRejectMessage("Debe ser polilínea.");
            peo.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult res;
            using (ed.StartUserInteraction(this))
                res = ed.GetEntity(peo);
            if (res.Status == PromptStatus.OK)
            {
                selectedPolylineId = res.ObjectId;
                // Only the entity handle is shown as text; the ObjectId itself is kept in
                // selectedPolylineId for Generar.
                txtPolyline.Text = selectedPolylineId.Handle.ToString();
            }
        }

        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            // Without an axis nothing is stored or generated. Setting DialogResult to None cancels
            // the close that the button's OK result would otherwise cause.
            if (selectedPolylineId == ObjectId.Null)
            {
                MessageBox.Show("Debe seleccionar primero la polilínea eje.", "Atención");
                DialogResult = DialogResult.None;
                return;
            }

            // The two sampling members encode the mode, with the unused one set to 0. Example:
            // samples mode with 50 points gives DefaultIntervaloLong 0 and DefaultSamplesCount 50,
            // while interval mode with 5 m gives 5 and 0.
            PerfilGenerator.DefaultIntervaloLong = rbByInterval.Checked ? (double)nudInterval.Value : 0;
            PerfilGenerator.DefaultSamplesCount = rbBySamples.Checked ? Convert.ToInt32(nudSamples.Value) : 0;
            // 0 marks PK labels as off. Unchecked with 25 in the box stores 0, not 25, and the
            // next opening then shows the 100 m fallback instead of 25.
            PerfilGenerator.DefaultEtiquetaIntervalo = chkMainPK.Checked ? (double)nudMainPKInterval.Value : 0;
            // SelectedItem is null when the style list was empty; the existing DefaultLabelStyle
            // is then kept.
            if (cboLabelStyle.SelectedItem != null)
            {
                PerfilGenerator.DefaultLabelStyle = cboLabelStyle.SelectedItem.ToString();
            }
            if (cboLabelPosition.SelectedItem != null)
            {
                PerfilGenerator.DefaultLabelPosition = cboLabelPosition.SelectedItem.ToString();
            }
            PerfilGenerator.DefaultGridEnabled = chkShowGrid.Checked;
            PerfilGenerator.DefaultGridX = (double)nudGridX.Value;
            PerfilGenerator.DefaultGridY = (double)nudGridY.Value;
            if (!string.IsNullOrEmpty(txtLayerProfile.Text))
            {
                PerfilGenerator.DefaultProfileLayer = txtLayerProfile.Text;
            }

            // Runs while the dialog is still open, after every Default member above has been
            // written. Close follows only once this call returns.
            PerfilGenerator.GenerarPerfilesDesdeTinConEje(selectedPolylineId);
            Close();
        }

        [CommandMethod("ConfigurarPerfilLongitudinal")]
        public static void ShowForm()
        {
            // ShowModalDialog shows the form as a dialog of the AutoCAD window, and the using
            // block disposes it after it closes.
            using (var form = new PerfilOptionsForm())
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
        }
    }
}
