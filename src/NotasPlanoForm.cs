/*
 * Keeps a list of user-written technical notes for a drawing plan in a WinForms dialog and passes
 * the checked ones to InsertarNotasPlano.Insertar, which places them in the active AutoCAD
 * drawing. The constructor reads the note texts, which notes are checked, and the text font,
 * height, style and ACI color from SettingsManager. GuardarNotasDeUsuarioEnSettings writes them
 * back after almost every change. NotasUsuario holds the notes in order, and
 * ActualizarListaNotasUsuario rebuilds the CheckedListBox from it, carrying check marks over by
 * matching text. A collapsible panel offers fixed notes that can be appended, and a small dialog
 * changes the text settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ALNOTRO
{
    public class NotasPlanoForm : Form
    {
        /// <summary>
        /// Fixed note texts shown as rows in the collapsible panel. Each row's Agregar button
        /// appends a copy of its text to NotasUsuario, and the same text can be added more than
        /// once.
        /// </summary>
        private static readonly List<string> NotasPredefinidas = new List<string>
{
    "Epoca de referencia: Epoca 2014.59, sistema CRSIRGAS, Proyección CRTM05",
    "Levantamiento/enlace con ortofoto: \"Datos tomados de la ortofoto oficial CRSIRGAS, epoca 2014.59\"",
    "Enlazado mediante equipo GNSS: indicar metodologia, exactitudes absoluta y relativa",
    "Escala Ortofoto/Mapa Catastral 1:100",
    "MODIFICA AL PLANO CATASTRADO",
    "DISTANCIA FRENTE A CALLE PUBLICA",
    "EXACTITUD RELATIVA +/- 0.03m",
    "EXACTITUD ABSOLUTA +/- 0.20m",
    "LEVANTAMIENTO POLAR, POLIGONAL ABIERTA, ERRORES ESTIMADOS:ANGULAR 00° 01' Y LINEAL 0.01m",
    "LOS LINDEROS SON EXISTENTES"
};


        // --- Variables de configuración de texto ---
        private string fuenteConfig;
        /// <summary>
        /// Text height passed to the insertion call. It never affects the on-screen fonts, which
        /// always use visualFontSize.
        /// </summary>
        private float tamanoConfig;
        private FontStyle estiloConfig;
        /// <summary>
        /// ACI color index passed to the insertion call. It is set from the color dialog and saved
        /// with the other settings.
        /// </summary>
        private short colorAciConfig;
        /// <summary>
        /// Fixed on-screen size for note fonts, so the UI stays readable whatever text height is
        /// configured for the drawing.
        /// </summary>
        private const float visualFontSize = 10f;

        // --- Campos de estado ---
        private List<string> NotasUsuario = new List<string>();
        /// <summary>
        /// Check states read from settings. They are used only once, in MarcarNotasSeleccionadas at
        /// startup; later saves read the check marks straight from the list.
        /// </summary>
        private List<string> NotasSeleccionadas = new List<string>();

        // --- Controles de la UI ---
        private CheckedListBox lstNotasUsuario;
        private Button btnAgregarNota, btnEliminarSeleccionadas, btnEditarNota, btnInsertar, btnSubir, btnBajar;
        private Button btnSeleccionarTodo, btnDeseleccionarTodo;
        private TextBox txtNotaNueva;
        private Panel panelPredefinidas;
        private Button btnExpandirPredefinidas;
        private Button btnConfigTexto;
        /// <summary>
        /// True while the predefined-notes panel is open. AjustarComponentes and
        /// ActualizarPanelPredefinidas both branch on it.
        /// </summary>
        private bool predefinidasExpandido = false;

        /// <summary>
        /// The order matters. Settings are loaded first because the controls build their fonts from
        /// fuenteConfig and the list is filled from NotasUsuario. The Resize handler is attached
        /// only after the controls exist, because AjustarComponentes dereferences them. The Size
        /// assignment above already happens before that point.
        /// </summary>
        public NotasPlanoForm()
        {
            Text = "Notas Técnicas para Plano";
            Size = new Size(900, 650);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(24, 117, 153);
            Font = new Font("Segoe UI", visualFontSize);
            MinimumSize = new Size(680, 480);

            // Cargar configuración guardada
            fuenteConfig = SettingsManager.NotasFuente;
            tamanoConfig = SettingsManager.NotasTamano;
            estiloConfig = SettingsManager.NotasEstilo;
            colorAciConfig = (short)SettingsManager.NotasColorAci;

            // Both NotasUsuario and NotasSeleccionadas must be filled before the list is built and
            // check marks are restored.
            CargarNotasDeUsuarioDesdeSettings();
            InicializarComponentes();
            Resize += (s, e) => AjustarComponentes();
            // Runs after the list is filled. It checks the saved notes and only then attaches the
            // ItemCheck save handler, so restoring the check marks does not trigger a save.
            MarcarNotasSeleccionadas();
            AplicarFuenteNotas();
        }

        private void InicializarComponentes()
        {
            // The widths set here come from the client size at construction. AjustarComponentes
            // recomputes them on every resize.
            txtNotaNueva = new TextBox
            {
                Font = new Font(fuenteConfig, visualFontSize, estiloConfig),
                Location = new Point(30, 40),
                Width = ClientSize.Width - 60,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            Label lblNueva = new Label
            {
                Text = "Nota Técnica",
                Location = new Point(32, 15),
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                ForeColor = Color.White,
                AutoSize = true
            };

            lstNotasUsuario = new CheckedListBox
            {
                Location = new Point(30, 70),
                Size = new Size(ClientSize.Width - 60, 140),
                Font = new Font(fuenteConfig, visualFontSize, estiloConfig),
                CheckOnClick = true,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right),
                BackColor = Color.FromArgb(195, 230, 240),
                ForeColor = Color.Black
            };
            // The list has no check marks yet at this point, so every note is added unchecked.
            // MarcarNotasSeleccionadas restores the saved marks later.
            ActualizarListaNotasUsuario();

            btnAgregarNota = new Button
            {
                Text = "Agregar Nota",
                Location = new Point(30, 220),
                Size = new Size(120, 36),
                BackColor = Color.RoyalBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            btnAgregarNota.Click += BtnAgregarNota_Click;

            btnEliminarSeleccionadas = new Button
            {
                Text = "Eliminar",
                Location = new Point(160, 220),
                Size = new Size(140, 36),
                BackColor = Color.IndianRed,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            btnEliminarSeleccionadas.Click += BtnEliminarSeleccionadas_Click;

            btnEditarNota = new Button
            {
                Text = "Editar Nota",
                Location = new Point(310, 220),
                Size = new Size(120, 36),
                BackColor = Color.SeaGreen,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            btnEditarNota.Click += BtnEditarNota_Click;

            btnSeleccionarTodo = new Button
            {
                Text = "Seleccionar todo",
                Location = new Point(30, 265),
                Size = new Size(140, 34),
                BackColor = Color.FromArgb(70, 170, 70),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
            };
            // Each SetItemChecked also raises ItemCheck, which queues a deferred save. The
            // explicit save afterwards runs at once.
            btnSeleccionarTodo.Click += (s, e) =>
            {
                for (int i = 0; i < lstNotasUsuario.Items.Count; i++)
                    lstNotasUsuario.SetItemChecked(i, true);
                GuardarNotasDeUsuarioEnSettings();
            };

            btnDeseleccionarTodo = new Button
            {
                Text = "Deseleccionar todo",
                Location = new Point(180, 265),
                Size = new Size(170, 34),
                BackColor = Color.FromArgb(160, 160, 70),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,                
            };
            btnDeseleccionarTodo.Click += (s, e) =>
            {
                for (int i = 0; i < lstNotasUsuario.Items.Count; i++)
                    lstNotasUsuario.SetItemChecked(i, false);
                GuardarNotasDeUsuarioEnSettings();
            };

            // No Anchor is set, so it keeps the default top-left anchoring and does not move on
            // resize.
            btnSubir = new Button
            {
                Text = "▲",
                Location = new Point(440, 220),
                Size = new Size(45, 36),
                BackColor = Color.FromArgb(80, 80, 120),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold)
            };
            btnSubir.Click += BtnSubir_Click;

            btnBajar = new Button
            {
                Text = "▼",
                Location = new Point(495, 220),
                Size = new Size(45, 36),
                BackColor = Color.FromArgb(80, 80, 120),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold)
            };
            btnBajar.Click += BtnBajar_Click;

            // The starting Left is only provisional. AjustarComponentes sets it to 30 px from the
            // right edge.
            btnInsertar = new Button
            {
                Text = "Insertar",
                Location = new Point(ClientSize.Width - 210, 220),
                Size = new Size(180, 36),
                BackColor = Color.FromArgb(30, 34, 43),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnInsertar.Click += BtnInsertar_Click;

            btnExpandirPredefinidas = new Button
            {
                Text = "▼ Notas Predefinidas",
                Location = new Point(16, 320),
                Size = new Size(ClientSize.Width - 32, 38),
                BackColor = Color.FromArgb(36, 171, 204),
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            btnExpandirPredefinidas.FlatAppearance.BorderColor = Color.DarkGray;
            btnExpandirPredefinidas.FlatAppearance.BorderSize = 1;
            btnExpandirPredefinidas.Click += BtnExpandirPredefinidas_Click;

            // Starts hidden with zero height. Its height is computed only while it is expanded.
            panelPredefinidas = new Panel
            {
                Location = new Point(16, 360),
                Size = new Size(ClientSize.Width - 32, 0),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(75, 170, 190),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = true,
                Visible = false
            };

            // It has no Location. AjustarBotonConfig positions it from the client height.
            btnConfigTexto = new Button
            {
                Text = "⚙ Configuración de Texto",
                Size = new Size(240, 40),
                BackColor = Color.FromArgb(30, 34, 43),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnConfigTexto.Click += BtnConfigTexto_Click;
    

            Controls.Add(lblNueva);
            Controls.Add(txtNotaNueva);
            Controls.Add(lstNotasUsuario);
            Controls.Add(btnAgregarNota);
            Controls.Add(btnEliminarSeleccionadas);
            Controls.Add(btnEditarNota);
            Controls.Add(btnSeleccionarTodo);
            Controls.Add(btnDeseleccionarTodo);
            Controls.Add(btnSubir);
            Controls.Add(btnBajar);
            Controls.Add(btnInsertar);
            Controls.Add(btnExpandirPredefinidas);
            Controls.Add(panelPredefinidas);
            Controls.Add(btnConfigTexto);

            // Called only after every control has been created, because it reads
            // btnConfigTexto.Height and the other control sizes.
            AjustarComponentes();

        }
        /// <summary>
        /// Opens the AutoCAD color dialog preset to the given ACI index. It returns the index the
        /// dialog reports on OK, and the unchanged input on any other result.
        /// </summary>
        private short SelectColor(short currentColorIndex)
        {
            Autodesk.AutoCAD.Windows.ColorDialog dlg = new Autodesk.AutoCAD.Windows.ColorDialog();
            dlg.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, currentColorIndex);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                return dlg.Color.ColorIndex;
            }
            return currentColorIndex;
        }

        /// <summary>
        /// Paints the button in the color and chooses readable text. Brightness uses the
        /// 0.299/0.587/0.114 luma weights on 0–255 channels. For example, pure yellow (255,255,0)
        /// gives 0.886, so the text is black, and pure blue (0,0,255) gives 0.114, so the text is
        /// white.
        /// </summary>
        private void UpdateColorButton(Button btn, short colorIndex)
        {
            Autodesk.AutoCAD.Colors.Color c = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
            System.Drawing.Color dotNetColor = c.ColorValue;
            btn.BackColor = dotNetColor;
            btn.Text = $"{c.ColorNameForDisplay} (ACI {colorIndex})";
            double brightness = (0.299 * dotNetColor.R + 0.587 * dotNetColor.G + 0.114 * dotNetColor.B) / 255;
            btn.ForeColor = brightness < 0.5 ? System.Drawing.Color.White : System.Drawing.Color.Black;
            btn.Invalidate();
        }

        private void AjustarBotonConfig()
        {
            // Mantiene el botón siempre visible en la esquina inferior izquierda
            btnConfigTexto.Top = ClientSize.Height - btnConfigTexto.Height - 20;
            btnConfigTexto.Left = 16;
        }

        /// <summary>
        /// The 60 px width reduction leaves a 30 px margin on each side, and the 32 px reduction
        /// leaves 16 px on each side. The expanded panel fills the space down to above the config
        /// button with a 40 px gap. For example, a client height of 600 with the panel top at 360
        /// and a 40 px button gives 600 − 360 − 40 − 40 = 160. When collapsed, the panel's height
        /// is left unchanged.
        /// </summary>
        private void AjustarComponentes()
        {
            txtNotaNueva.Width = ClientSize.Width - 60;
            lstNotasUsuario.Width = ClientSize.Width - 60;
            btnInsertar.Left = ClientSize.Width - btnInsertar.Width - 30;
            btnExpandirPredefinidas.Width = ClientSize.Width - 32;
            panelPredefinidas.Width = ClientSize.Width - 32;
            if (predefinidasExpandido)
                panelPredefinidas.Height = ClientSize.Height - panelPredefinidas.Top - btnConfigTexto.Height - 40;
            AjustarBotonConfig();
        }

        /// <summary>
        /// The layout is adjusted before the rows are rebuilt because the rows size themselves from
        /// the panel's client width, which AjustarComponentes has just set.
        /// </summary>
        private void BtnExpandirPredefinidas_Click(object sender, EventArgs e)
        {
            predefinidasExpandido = !predefinidasExpandido;
            btnExpandirPredefinidas.Text = predefinidasExpandido
                ? "▲ Notas Predefinidas"
                : "▼ Notas Predefinidas";
            panelPredefinidas.Visible = predefinidasExpandido;
            AjustarComponentes();
            ActualizarPanelPredefinidas();
        }

        /// <summary>
        /// Rows are rebuilt from scratch on every toggle. Collapsing only removes them.
        /// </summary>
        private void ActualizarPanelPredefinidas()
        {
            // The rows removed here are disposed with their fonts, which each row set itself.
            foreach (Control ctrl in panelPredefinidas.Controls.Cast<Control>().ToList())
            {
                Font fuenteFila = ctrl.Font;
                ctrl.Dispose();
                fuenteFila.Dispose();
            }
            panelPredefinidas.Controls.Clear();
            // When collapsed, the panel is left empty.
            if (!predefinidasExpandido) return;
            int y = 10;
            // Reserves 170 px on the right for the 120 px button placed 140 px from the right
            // edge. For example, a client width of 850 gives 680 px of text and puts the button at
            // x = 710. Label width never drops below 400.
            int textoWidth = panelPredefinidas.ClientSize.Width - 170;
            foreach (var nota in NotasPredefinidas)
            {
                Label lblNota = new Label
                {
                    Text = nota,
                    AutoSize = false,
                    Width = textoWidth > 400 ? textoWidth : 400,
                    Height = 40,
                    Location = new Point(10, y),
                    Font = new Font(fuenteConfig, visualFontSize, FontStyle.Italic),
                    ForeColor = Color.FromArgb(30, 34, 43),
                    Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
                };
                Button btnAdd = new Button
                {
                    Text = "Agregar",
                    Location = new Point(panelPredefinidas.ClientSize.Width - 140, y - 2),
                    Size = new Size(120, 36),
                    BackColor = Color.SeaGreen,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                };
                // The lambda captures the current note for each iteration, so each button adds its
                // own row's text.
                btnAdd.Click += (s, e2) =>
                {
                    NotasUsuario.Add(nota);
                    ActualizarListaNotasUsuario();
                    GuardarNotasDeUsuarioEnSettings();
                };
                panelPredefinidas.Controls.Add(lblNota);
                panelPredefinidas.Controls.Add(btnAdd);
                // 52 px per row: a 40 px label plus spacing. The button sits 2 px higher so it
                // lines up with the label.
                y += 52;
            }
        }

        /// <summary>
        /// The list is rebuilt from NotasUsuario, keeping check marks by text. An item is checked
        /// if any previously checked item had the same text. All notes with equal text therefore
        /// share one check state, and a note whose text has just changed comes back unchecked.
        /// </summary>
        private void ActualizarListaNotasUsuario()
        {
            var checkedList = lstNotasUsuario.CheckedItems.Cast<string>().ToList();
            lstNotasUsuario.Items.Clear();
            foreach (var nota in NotasUsuario)
                lstNotasUsuario.Items.Add(nota, checkedList.Contains(nota));
        }

        private void BtnAgregarNota_Click(object sender, EventArgs e)
        {
            // The text is trimmed first. Blank input adds nothing and leaves the box as it is; the
            // box is cleared only after a successful add.
            string nueva = txtNotaNueva.Text.Trim();
            if (!string.IsNullOrEmpty(nueva))
            {
                NotasUsuario.Add(nueva);
                ActualizarListaNotasUsuario();
                GuardarNotasDeUsuarioEnSettings();
                txtNotaNueva.Text = "";
            }
        }

        private void BtnEliminarSeleccionadas_Click(object sender, EventArgs e)
        {
            // Removal works by text. Each checked entry removes the first note with the same text
            // from NotasUsuario.
            var seleccionadas = lstNotasUsuario.CheckedItems.Cast<string>().ToList();
            if (seleccionadas.Count == 0)
            {
                MessageBox.Show("No hay ninguna nota seleccionada para eliminar.", "Eliminar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult confirm = MessageBox.Show(
                $"¿Está seguro que desea eliminar las {seleccionadas.Count} notas seleccionadas?\n\nEsta acción no se puede deshacer.",
                "Confirmar eliminación",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm == DialogResult.Yes)
            {
                foreach (var nota in seleccionadas)
                    NotasUsuario.Remove(nota);
                ActualizarListaNotasUsuario();
                GuardarNotasDeUsuarioEnSettings();
            }
        }

        private void BtnEditarNota_Click(object sender, EventArgs e)
        {
            // Exactly one note must be checked. The highlighted selection does not count here.
            if (lstNotasUsuario.CheckedItems.Count == 1)
            {
                string notaOriginal = lstNotasUsuario.CheckedItems[0].ToString();
                using (Form editForm = new Form())
                {
                    editForm.Text = "Editar Nota Técnica";
                    editForm.Size = new Size(650, 240);
                    editForm.StartPosition = FormStartPosition.CenterParent;
                    editForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    editForm.BackColor = Color.FromArgb(24, 117, 153);

                    TextBox txtEdit = new TextBox
                    {
                        Multiline = true,
                        Text = notaOriginal,
                        Font = new Font(fuenteConfig, visualFontSize, estiloConfig),
                        Location = new Point(20, 20),
                        Size = new Size(580, 80)
                    };
                    Button btnAcept = new Button
                    {
                        Text = "Aceptar",
                        Location = new Point(120, 120),
                        Size = new Size(120, 40),
                        BackColor = Color.SeaGreen,
                        ForeColor = Color.White,
                        Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold)
                    };
                    btnAcept.Click += (s2, e2) =>
                    {
                        string nuevaNota = txtEdit.Text.Trim();
                        if (!string.IsNullOrEmpty(nuevaNota))
                        {
                            // IndexOf finds the first note with the original text. Because the
                            // list mirrors NotasUsuario in order, this index also addresses the
                            // list item after the rebuild. If the text is blank or not found, the
                            // dialog stays open and nothing changes.
                            int idx = NotasUsuario.IndexOf(notaOriginal);
                            if (idx != -1)
                            {
                                NotasUsuario[idx] = nuevaNota;
                                ActualizarListaNotasUsuario();
                                // Needed because the rebuild matches check marks by text, and the
                                // edited text was not checked before. This call also raises
                                // ItemCheck, which queues a further save.
                                lstNotasUsuario.SetItemChecked(idx, true);
                                GuardarNotasDeUsuarioEnSettings();
                                editForm.DialogResult = DialogResult.OK;
                                editForm.Close();
                            }
                        }
                    };
                    Button btnCancel = new Button
                    {
                        Text = "Cancelar",
                        Location = new Point(340, 120),
                        Size = new Size(120, 40),
                        BackColor = Color.IndianRed,
                        ForeColor = Color.White,
                        Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold)
                    };
                    btnCancel.Click += (s3, e3) =>
                    {
                        editForm.DialogResult = DialogResult.Cancel;
                        editForm.Close();
                    };
                    editForm.Controls.Add(txtEdit);
                    editForm.Controls.Add(btnAcept);
                    editForm.Controls.Add(btnCancel);
                    editForm.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show("Selecciona una sola nota (con check) para editar.", "Editar Nota", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnInsertar_Click(object sender, EventArgs e)
        {
            // Only checked notes are inserted, in list order.
            var seleccionadas = lstNotasUsuario.CheckedItems.Cast<string>().ToList();
            if (seleccionadas.Count == 0)
            {
                MessageBox.Show("Marca con check al menos una nota antes de insertar.", "Insertar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Pregunta por el tipo de inserción
            DialogResult insercion = MessageBox.Show(
                "¿Cómo desea insertar las notas?\n\nSí: Encima del cajetín al lado izquierdo\nNo: Seleccionar manualmente el punto de inserción\nCancelar: Cancelar",
                "Opciones de Inserción",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            if (insercion == DialogResult.Cancel)
                return;

            // The Font carries the configured family, height and style. The saved settings are
            // written after insertion, and the dialog then closes with OK.
            Font fuente = new Font(fuenteConfig, tamanoConfig, estiloConfig);
            // The last argument repeats the size as a float alongside the Font. The Yes answer
            // means placement above the title block; No means a picked point. The prompts run while
            // this dialog is still up, so the drawing is opened to user interaction around them.
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // With no active document, the using statement receives null, which C# allows, and the
            // insertion call still runs.
            using (doc?.Editor.StartUserInteraction(this))
                InsertarNotasPlano.Insertar(seleccionadas, fuente, colorAciConfig, insercion == DialogResult.Yes, tamanoConfig);
            GuardarNotasDeUsuarioEnSettings();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Works on the highlighted item, not the checked ones. The note is moved within
        /// NotasUsuario, the list is rebuilt, and the selection and the note's former check state
        /// are reapplied at the new index. The first item cannot move up.
        /// </summary>
        private void BtnSubir_Click(object sender, EventArgs e)
        {
            if (lstNotasUsuario.SelectedIndices.Count == 1)
            {
                int idx = lstNotasUsuario.SelectedIndex;
                if (idx > 0)
                {
                    bool isChecked = lstNotasUsuario.GetItemChecked(idx);
                    string nota = NotasUsuario[idx];
                    NotasUsuario.RemoveAt(idx);
                    NotasUsuario.Insert(idx - 1, nota);
                    ActualizarListaNotasUsuario();
                    lstNotasUsuario.SelectedIndex = idx - 1;
                    lstNotasUsuario.SetItemChecked(idx - 1, isChecked);
                    GuardarNotasDeUsuarioEnSettings();
                }
            }
        }

        /// <summary>
        /// Mirror of BtnSubir_Click. The bound idx &lt; Count − 1 keeps the last note in place.
        /// </summary>
        private void BtnBajar_Click(object sender, EventArgs e)
        {
            if (lstNotasUsuario.SelectedIndices.Count == 1)
            {
                int idx = lstNotasUsuario.SelectedIndex;
                if (idx < NotasUsuario.Count - 1)
                {
                    bool isChecked = lstNotasUsuario.GetItemChecked(idx);
                    string nota = NotasUsuario[idx];
                    NotasUsuario.RemoveAt(idx);
                    NotasUsuario.Insert(idx + 1, nota);
                    ActualizarListaNotasUsuario();
                    lstNotasUsuario.SelectedIndex = idx + 1;
                    lstNotasUsuario.SetItemChecked(idx + 1, isChecked);
                    GuardarNotasDeUsuarioEnSettings();
                }
            }
        }

        /// <summary>
        /// Builds a modal settings dialog. The font, height and style are committed only by
        /// Aceptar. A color picked with btnColor is written to colorAciConfig immediately, so
        /// Cancelar does not revert it, and it is stored on the next save.
        /// </summary>
        private void BtnConfigTexto_Click(object sender, EventArgs e)
        {
            using (Form configForm = new Form())
            {
                configForm.Text = "Configuración de Texto";
                configForm.Size = new Size(420, 340);
                configForm.StartPosition = FormStartPosition.CenterParent;
                configForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                configForm.BackColor = Color.FromArgb(24, 117, 153);

                Label lbColor = new Label { Text = "Color ACI:", Location = new Point(24, 32), AutoSize = true, ForeColor = Color.White };
                Button btnColor = new Button
                {
                    Location = new Point(110, 28),
                    Size = new Size(200, 30),
                    FlatStyle = FlatStyle.Flat
                };
                btnColor.FlatAppearance.BorderSize = 1;
                btnColor.UseVisualStyleBackColor = false;
                btnColor.Click += (s, ev) =>
                {
                    colorAciConfig = SelectColor(colorAciConfig);
                    UpdateColorButton(btnColor, colorAciConfig);
                };
                UpdateColorButton(btnColor, colorAciConfig);

                Label lblFuente = new Label { Text = "Fuente:", Location = new Point(24, 80), AutoSize = true, ForeColor = Color.White };
                ComboBox cbFuente = new ComboBox { Location = new Point(110, 77), Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
                // Lists every installed font family by name.
                foreach (FontFamily ff in FontFamily.Families)
                    cbFuente.Items.Add(ff.Name);
                // If the saved family is not among the installed names, nothing is selected, and
                // Aceptar then falls back to fuenteConfig.
                cbFuente.SelectedItem = fuenteConfig;

                Label lblTamano = new Label { Text = "Tamaño:", Location = new Point(24, 130), AutoSize = true, ForeColor = Color.White };
                // NumericUpDown throws if Value lies outside Minimum and Maximum, so the saved
                // height must be between 0.1 and 1000.
                NumericUpDown nudTamano = new NumericUpDown
                {
                    Location = new Point(110, 127),
                    Width = 70,
                    Minimum = 0.1M,
                    Maximum = 1000,
                    DecimalPlaces = 2,
                    Increment = 0.1M,
                    Value = (decimal)tamanoConfig
                };

                Label lblEstilo = new Label { Text = "Estilo:", Location = new Point(24, 180), AutoSize = true, ForeColor = Color.White };
                ComboBox cbEstilo = new ComboBox { Location = new Point(110, 177), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
                // Only the single enum names are listed. A saved combined style such as "Bold,
                // Italic" matches no item, leaving the box empty until the user picks one.
                cbEstilo.Items.AddRange(Enum.GetNames(typeof(FontStyle)));
                cbEstilo.SelectedItem = estiloConfig.ToString();

                Button btnAcept = new Button
                {
                    Text = "Aceptar",
                    Location = new Point(70, 260),
                    Size = new Size(110, 38),
                    BackColor = Color.SeaGreen,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold)
                };
                btnAcept.Click += (s, e2) =>
                {
                    try
                    {
                        // Parsing throws if no style is selected, and so does the font if its
                        // family lacks the style. The warning is shown, the dialog stays open and
                        // the settings are kept. With no family selected the saved font is kept.
                        string fuente = cbFuente.SelectedItem as string ?? fuenteConfig;
                        FontStyle estilo = (FontStyle)Enum.Parse(typeof(FontStyle), cbEstilo.Text);
                        // The trial font uses the screen size, so only the family and style
                        // combination is checked here. The height's range is enforced by
                        // nudTamano.
                        new Font(fuente, visualFontSize, estilo).Dispose();
                        fuenteConfig = fuente;
                        tamanoConfig = (float)nudTamano.Value;
                        estiloConfig = estilo;
                    }
                    catch
                    {
                        MessageBox.Show("La combinación de fuente/estilo/tamaño no es válida.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Fonts are refreshed before saving, so the list, text box and panel labels
                    // already show the committed family and style.
                    AplicarFuenteNotas();
                    GuardarNotasDeUsuarioEnSettings();
                    configForm.DialogResult = DialogResult.OK;
                    configForm.Close();
                };
                Button btnCancel = new Button
                {
                    Text = "Cancelar",
                    Location = new Point(220, 260),
                    Size = new Size(110, 38),
                    BackColor = Color.IndianRed,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", visualFontSize, FontStyle.Bold)
                };
                btnCancel.Click += (s, e2) =>
                {
                    configForm.DialogResult = DialogResult.Cancel;
                    configForm.Close();
                };

                configForm.Controls.Add(lbColor);
                configForm.Controls.Add(btnColor);
                configForm.Controls.Add(lblFuente);
                configForm.Controls.Add(cbFuente);
                configForm.Controls.Add(lblTamano);
                configForm.Controls.Add(nudTamano);
                configForm.Controls.Add(lblEstilo);
                configForm.Controls.Add(cbEstilo);
                configForm.Controls.Add(btnAcept);
                configForm.Controls.Add(btnCancel);
                configForm.ShowDialog();
            }
        }

        /// <summary>
        /// Both lists are stored as one string joined with "||", so a note containing "||" is read
        /// back as several notes. Blank or whitespace-only text yields an empty list.
        /// StringSplitOptions.None keeps empty pieces, so "A||||B" gives "A", "", "B".
        /// </summary>
        private void CargarNotasDeUsuarioDesdeSettings()
        {
            string raw = SettingsManager.NotasUsuarioSerializadas;
            NotasUsuario = string.IsNullOrWhiteSpace(raw) ? new List<string>() : raw.Split(new string[] { "||" }, StringSplitOptions.None).ToList();
            string seleccionadas = SettingsManager.NotasSeleccionadasSerializadas;
            NotasSeleccionadas = string.IsNullOrWhiteSpace(seleccionadas) ? new List<string>() : seleccionadas.Split(new string[] { "||" }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// Saves everything on each call. The check marks come from the live list rather than
        /// NotasSeleccionadas, so the list must already exist.
        /// </summary>
        private void GuardarNotasDeUsuarioEnSettings()
        {
            SettingsManager.NotasUsuarioSerializadas = string.Join("||", NotasUsuario);
            var seleccionadas = lstNotasUsuario.CheckedItems.Cast<string>().ToList();
            SettingsManager.NotasSeleccionadasSerializadas = string.Join("||", seleccionadas);
            SettingsManager.NotasFuente = fuenteConfig;
            SettingsManager.NotasTamano = tamanoConfig;
            SettingsManager.NotasEstilo = estiloConfig;
            SettingsManager.NotasColorAci = colorAciConfig;
            SettingsManager.SaveSettings();
        }

        /// <summary>
        /// Marks items whose text appears in the saved selection.
        /// </summary>
        private void MarcarNotasSeleccionadas()
        {
            for (int i = 0; i < lstNotasUsuario.Items.Count; i++)
            {
                string item = lstNotasUsuario.Items[i].ToString();
                lstNotasUsuario.SetItemChecked(i, NotasSeleccionadas.Contains(item));
            }
            // ItemCheck fires before the item's check state changes. Deferring the save with
            // BeginInvoke lets it read CheckedItems after the change has been applied.
            lstNotasUsuario.ItemCheck += (s, e) =>
            {
                BeginInvoke(new Action(() => { GuardarNotasDeUsuarioEnSettings(); }));
            };
        }

        /// <summary>
        /// The list and the text box share one Font at the screen size. Panel labels each receive
        /// their own italic font in the same family, matching how ActualizarPanelPredefinidas
        /// builds them. The panel buttons keep their own fonts.
        /// </summary>
        private void AplicarFuenteNotas()
        {
            var fuente = new Font(fuenteConfig, visualFontSize, estiloConfig);
            lstNotasUsuario.Font = fuente;
            txtNotaNueva.Font = fuente;
            foreach (Control ctrl in panelPredefinidas.Controls)
            {
                if (ctrl is Label)
                    ctrl.Font = new Font(fuenteConfig, visualFontSize, FontStyle.Italic);
            }
        }
    }
}
