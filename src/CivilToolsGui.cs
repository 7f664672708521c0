/*
 * Provides a dockable AutoCAD palette for working with TIN surfaces. A command opens one shared
 * palette set that holds a single control, and that control's buttons call static helpers that
 * create, import, export, contour, measure, profile and slope-map surfaces. The control mirrors
 * CurrentSurfaceManager: the combo box lists AllSurfaces in order, picking an entry makes that
 * surface active, and the status label shows the active surface's vertex and triangle counts.
 * After each helper call, a handler refreshes the combo, the label, or both, so they match the
 * manager's state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ALNOTRO
{
    /// <summary>
    /// Palette content: a vertical stack of WinForms controls built in code by InitializeComponent,
    /// whose handlers keep the combo and status label in step with CurrentSurfaceManager.
    /// </summary>
    public class CivilToolsControl : UserControl
    {
        /// <summary>
        /// Holds surface names in the same order as AllSurfaces, so a combo index equals a list
        /// index; GetSelectedTIN maps the chosen name back to a surface.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbTINs;
        private System.Windows.Forms.Button btnCreateTIN;
        private System.Windows.Forms.Button btnImportLandXML;
        private System.Windows.Forms.Button btnGenerateContours;
        private System.Windows.Forms.Button btnOpenSettings;
        private System.Windows.Forms.Button btnCalculateArea;
        private System.Windows.Forms.Button btnCalculateVolume;
        private System.Windows.Forms.Button btnExportLandXML;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnSetOriginalGround;
        private System.Windows.Forms.Button btnSetDesignSurface;
        private System.Windows.Forms.Button btnDeleteTIN;
        private System.Windows.Forms.Button btnGenerateProfiles;
        private System.Windows.Forms.Button btnSlopeMap;

        /// <summary>
        /// Its initial state comes from SettingsManager.EnableRefineSurface, and each toggle writes
        /// the new state back there.
        /// </summary>
        private System.Windows.Forms.CheckBox chkRefineSurface;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent must run first: it creates cmbTINs and lblStatus and wires the
        /// SelectedIndexChanged handler that the list refresh relies on to set the active surface.
        /// </summary>
        public CivilToolsControl()
        {
            InitializeComponent();

            ActualizarListaTIN();
            UpdateStatusLabel();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds the combo from AllSurfaces and reselects the active surface by its list
        /// position. If no surface is active but surfaces exist, index 0 is selected, and that
        /// selection reaches cmbTINs_SelectedIndexChanged, which makes the first surface active.
        /// With three surfaces and the second active, IndexOf returns 1 and entry 1 is selected.
        /// </summary>
        public void ActualizarListaTIN()
        {
            cmbTINs.Items.Clear();
            foreach (var tin in CurrentSurfaceManager.AllSurfaces)
                cmbTINs.Items.Add(tin.Name);

            if (CurrentSurfaceManager.ActiveTinSurface != null)
            {
                // The range check covers an active surface that is not in AllSurfaces: IndexOf
                // then gives -1, and the selection stays at -1 after the Clear.
                int index = CurrentSurfaceManager.AllSurfaces.IndexOf(CurrentSurfaceManager.ActiveTinSurface);
                if (index >= 0 && index < cmbTINs.Items.Count)
                    cmbTINs.SelectedIndex = index;
            }
            else if (cmbTINs.Items.Count > 0)
            {
                cmbTINs.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows the active surface as, for example, "TIN Activo: Terreno (120 V, 220 T)"; a null
        /// active surface or one with an empty name falls back to "Ninguno".
        /// </summary>
        public void UpdateStatusLabel()
        {
            if (CurrentSurfaceManager.ActiveTinSurface != null && !string.IsNullOrEmpty(CurrentSurfaceManager.ActiveTinSurface.Name))
            {
                lblStatus.Text = $"TIN Activo: {CurrentSurfaceManager.ActiveTinSurface.Name} " +
                                 $"({CurrentSurfaceManager.ActiveTinSurface.Vertices.Count} V, " +
                                 $"{CurrentSurfaceManager.ActiveTinSurface.Triangles.Count} T)";
            }
            else
            {
                lblStatus.Text = "TIN Activo: Ninguno";
            }
        }
        /// <summary>
        /// The list is refreshed before the label because the refresh can change the active surface
        /// through the selection event, and the label reads that active surface.
        /// </summary>
        private void btnCreateTIN_Click(object sender, EventArgs e)
        {
            CivilActions.CreateTINFromPoints();
            ActualizarListaTIN();
            UpdateStatusLabel();
        }

        private void btnImportLandXML_Click(object sender, EventArgs e)
        {
            CivilActions.ImportTINFromLandXML();
            ActualizarListaTIN();
            UpdateStatusLabel();
        }

        /// <summary>
        /// Contours, area and volume leave the set of surfaces unchanged, so only the status label
        /// is refreshed, not the combo.
        /// </summary>
        private void btnGenerateContours_Click(object sender, EventArgs e)
        {
            CivilActions.GenerateContours();
            UpdateStatusLabel();
        }

        private void btnOpenSettings_Click(object sender, EventArgs e)
        {
            ShowContourSettingsDialog();
        }

        private void btnCalculateArea_Click(object sender, EventArgs e)
        {
            CalculosExactosTIN.CalcularAreaTIN();
            UpdateStatusLabel();
        }

        private void btnCalculateVolume_Click(object sender, EventArgs e)
        {
            CalculosExactosTIN.CalcularVolumenTINvsTIN();
            UpdateStatusLabel();
        }

        /// <summary>
        /// Asks for a format name, matched without regard to case or surrounding spaces, so " dxf "
        /// resolves to DXF. Cancelling the input box returns an empty string, which ends the export
        /// silently, while an unknown name shows the supported list and exports nothing.
        /// </summary>
        private void btnExportLandXML_Click(object sender, EventArgs e)
        {
            var tin = GetSelectedTIN();
            if (tin == null)
            {
                MessageBox.Show("No hay TIN seleccionada para exportar.", "Civil Tools", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Pregunta formato al usuario
            string formatoInput = Microsoft.VisualBasic.Interaction.InputBox(
                "Formato de exportación (LandXML/DXF/CSV/TXT/OBJ/STL):", "Exportar Superficie", "LandXML");

            if (string.IsNullOrWhiteSpace(formatoInput)) return;
            formatoInput = formatoInput.Trim().ToUpperInvariant();

            // The initial value is only a default for the compiler; every path that reaches the
            // export assigns format in the switch.
            var format = SurfaceExporter.ExportFormat.LandXML;
            switch (formatoInput)
            {
                case "LANDXML": format = SurfaceExporter.ExportFormat.LandXML; break;
                case "DXF": format = SurfaceExporter.ExportFormat.DXF; break;
                case "CSV": format = SurfaceExporter.ExportFormat.CSV; break;
                case "TXT": format = SurfaceExporter.ExportFormat.TXT; break;
                case "OBJ": format = SurfaceExporter.ExportFormat.OBJ; break;
                case "STL": format = SurfaceExporter.ExportFormat.STL; break;
                default:
                    MessageBox.Show("Formato no soportado. Usa: LandXML, DXF, CSV, TXT, OBJ o STL.", "Formato no soportado");
                    return;
            }

            SurfaceExporter.ExportSurface(tin, format);
            UpdateStatusLabel();
        }

        /// <summary>
        /// The surface is handed to the manager by reference, so the original-ground and design
        /// roles follow the object itself, not its name.
        /// </summary>
        private void btnSetOriginalGround_Click(object sender, EventArgs e)
        {
            var tin = GetSelectedTIN();
            if (tin != null)
            {
                CurrentSurfaceManager.SetOriginalSurface(tin);
                MessageBox.Show($"Superficie '{tin.Name}' fijada como Terreno Original.", "Civil Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("No hay TIN seleccionada para fijar como Terreno Original.", "Civil Tools", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnSetDesignSurface_Click(object sender, EventArgs e)
        {
            var tin = GetSelectedTIN();
            if (tin != null)
            {
                CurrentSurfaceManager.SetDesignSurface(tin);
                MessageBox.Show($"Superficie '{tin.Name}' fijada como Superficie de Diseño.", "Civil Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("No hay TIN seleccionada para fijar como Superficie de Diseño.", "Civil Tools", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Runs for user picks and also for SelectedIndex assignments in ActualizarListaTIN. When
        /// nothing is selected, the active surface is left unchanged.
        /// </summary>
        private void cmbTINs_SelectedIndexChanged(object sender, EventArgs e)
        {
            var tin = GetSelectedTIN();
            if (tin != null)
            {
                CurrentSurfaceManager.SetActiveSurface(tin);
                UpdateStatusLabel();
            }
        }


        /// <summary>
        /// Requires a selection and a Yes confirmation. It then erases the surface's entities and
        /// layers in the open drawing and drops the surface from the manager and the
        /// manual-boundary record. The manager and boundary cleanup runs even when no document is
        /// open, and the combo and label are rebuilt last so they no longer show the removed
        /// surface.
        /// </summary>
        private void btnDeleteTIN_Click(object sender, EventArgs e)
        {
            var tin = GetSelectedTIN();
            if (tin == null)
            {
                MessageBox.Show("No hay TIN seleccionada para eliminar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"¿Eliminar la superficie '{tin.Name}' y sus capas?", "Confirmar eliminación", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // The palette runs outside a command, so the document must be locked before the
                // transaction can write to the database.
                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var db = doc.Database;
                        // The surface's own layer shares its name with the surface. The boundary
                        // layer name is fixed and shared by every surface, so on "TIN_Boundary"
                        // only this surface's outline is erased, and the layer only when no other
                        // outline or anything else is left on it.
                        var layersToDelete = new[] { tin.Name, "TIN_Boundary" };
                        // Set when another surface's outline is found on the shared boundary
                        // layer, which keeps that layer from being erased in the second pass.
                        bool otrosContornos = false;

                        // Borrar entidades en esas capas
                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        // Only the current space is scanned. Entities on these layers in other
                        // layouts or blocks are not erased here. Each entity is read first and
                        // opened for write only when it is erased, so entities on locked layers
                        // elsewhere in the drawing are left alone.
                        foreach (ObjectId id in space)
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null || !layersToDelete.Contains(ent.Layer)) continue;
                            // On the shared boundary layer, only the entity whose ObjectId matches
                            // this surface's BoundaryId is erased; every other outline there is
                            // kept and flagged.
                            if (ent.Layer == "TIN_Boundary" && ent.ObjectId != tin.BoundaryId)
                            {
                                otrosContornos = true;
                                continue;
                            }
                            // The read-to-write upgrade happens only for entities that are
                            // actually erased.
                            ent.UpgradeOpen();
                            ent.Erase();
                        }

                        // Borrar capas completas
                        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        // The layer table is opened for write while the layer records are erased,
                        // then returned to read before the commit.
                        lt.UpgradeOpen();
                        foreach (string layerName in layersToDelete)
                        {
                            // The surface's own layer is always erased if it exists.
                            // "TIN_Boundary" is erased only when no other outline was seen on it,
                            // so if two surfaces share it, deleting one keeps the layer and the
                            // other outline.
                            if (lt.Has(layerName) && !(layerName == "TIN_Boundary" && otrosContornos))
                            {
                                var ltr = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
                                ltr.Erase(true); // Erase with forced=true
                            }
                        }
                        lt.DowngradeOpen();
                        tr.Commit();
                    }
                }
            }

            CurrentSurfaceManager.RemoveSurface(tin);
            CivilActions.RemoveManualBoundary(tin.Name);
            ActualizarListaTIN();
            UpdateStatusLabel();
        }


        /// <summary>
        /// Looks the surface up by the displayed name; if two surfaces share a name, the first
        /// match in AllSurfaces is returned.
        /// </summary>
        private TinSurface GetSelectedTIN()
        {
            if (cmbTINs.SelectedItem == null)
                return null;
            string tinName = cmbTINs.SelectedItem.ToString();
            return CurrentSurfaceManager.AllSurfaces.FirstOrDefault(s => s.Name == tinName);
        }

        /// <summary>
        /// Builds a modal dialog in code, placing each label/control row below the previous one by
        /// adding vSpacing to the control's Bottom. Numeric values are copied into SettingsManager
        /// only by Guardar or the labelling button. Colour picks, however, are written to
        /// SettingsManager as soon as they are chosen, so Cancelar does not undo them in memory.
        /// </summary>
        private void ShowContourSettingsDialog()
        {
            using (Form settingsDialog = new Form())
            {
                settingsDialog.Text = "Configuración Completa Curvas";
                settingsDialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                settingsDialog.StartPosition = FormStartPosition.CenterParent;
                settingsDialog.MaximizeBox = false;
                settingsDialog.MinimizeBox = false;
                settingsDialog.Padding = new Padding(10);

                int top = 10, margen = 10;
                int ctrlWidth = 180, numWidth = 150;
                // labelOffset pushes each label down 3 pixels so its text lines up with the taller
                // input beside it at the same top.
                int vSpacing = 20, labelOffset = 3;

                // --- Texto label/color ---
                System.Windows.Forms.Label lblTamTexto = new System.Windows.Forms.Label()
                {
                    Text = "Tamaño texto:",
                    Left = margen,
                    Top = top + labelOffset,
                    AutoSize = true
                };
                // Value is assigned after Minimum and Maximum, so the stored size must already lie
                // between 0.01 and 100, or the control rejects it.
                System.Windows.Forms.NumericUpDown nudTamTexto = new System.Windows.Forms.NumericUpDown()
                {
                    Left = ctrlWidth,
                    Top = top,
                    Width = numWidth,
                    DecimalPlaces = 2,
                    Minimum = 0.01M,
                    Maximum = 100M,
                    Increment = 0.1M,
                    Value = (decimal)SettingsManager.TamanoTextoEtiqueta
                };
                settingsDialog.Controls.AddRange(new Control[] { lblTamTexto, nudTamTexto });
                top = nudTamTexto.Bottom + vSpacing;

                System.Windows.Forms.Label lblOffsetTexto = new System.Windows.Forms.Label()
                {
                    Text = "Distancia texto a curva (m):",
                    Left = margen,
                    Top = top + labelOffset,
                    AutoSize = true
                };
                System.Windows.Forms.NumericUpDown nudOffsetTexto = new System.Windows.Forms.NumericUpDown()
                {
                    Left = ctrlWidth,
                    Top = top,
                    Width = numWidth,
                    DecimalPlaces = 2,
                    Minimum = 0M,
                    Maximum = 100M,
                    Increment = 0.01M,
                    Value = (decimal)SettingsManager.DistanciaTextoEtiqueta
                };
                settingsDialog.Controls.AddRange(new Control[] { lblOffsetTexto, nudOffsetTexto });
                top = nudOffsetTexto.Bottom + vSpacing;

                System.Windows.Forms.Label lblColorTexto = new System.Windows.Forms.Label()
                {
                    Text = "Color texto (ACI):",
                    Left = margen,
                    Top = top + labelOffset,
                    AutoSize = true
                };
                System.Windows.Forms.Button btnColorTexto = new System.Windows.Forms.Button()
                {
                    Text = "Seleccionar...",
                    Left = ctrlWidth,
                    Top = top,
                    Width = numWidth
                };
                // Preview swatch: it converts the stored ACI index to a screen colour and is
                // repainted whenever a new colour is picked.
                System.Windows.Forms.Label lblColorPreviewTexto = new System.Windows.Forms.Label()
                {
                    Left = btnColorTexto.Right + 10,
                    Top = top,
                    Width = 30,
                    Height = btnColorTexto.Height,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, SettingsManager.ColorTextoEtiqueta).ColorValue
                };
                settingsDialog.Controls.AddRange(new Control[] { lblColorTexto, btnColorTexto, lblColorPreviewTexto });

                top = btnColorTexto.Bottom + vSpacing;

                // Opens a grid of one flat button per ACI index from 1 to 255. Index 0 and 256 are
                // not offered, so the value written back always names a fixed colour. Clicking a
                // swatch stores its index, repaints the preview and closes the grid.
                btnColorTexto.Click += (s, e) =>
                {
                    using (Form selector = new Form())
                    using (ToolTip tooltip = new ToolTip())
                    {
                        selector.Text = "Seleccione Color ACI para Etiqueta";
                        selector.Size = new System.Drawing.Size(500, 400);
                        selector.StartPosition = FormStartPosition.CenterParent;
                        selector.FormBorderStyle = FormBorderStyle.FixedDialog;
                        selector.MaximizeBox = false; selector.MinimizeBox = false;
                        FlowLayoutPanel panel = new FlowLayoutPanel()
                        {
                            Dock = DockStyle.Fill,
                            AutoScroll = true,
                            Padding = new Padding(5)
                        };
                        for (short ci = 1; ci <= 255; ci++)
                        {
                            Autodesk.AutoCAD.Colors.Color color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, ci);
                            Button btnColor = new Button()
                            {
                                BackColor = color.ColorValue,
                                Width = 30,
                                Height = 30,
                                Margin = new Padding(2),
                                Tag = ci,
                                FlatStyle = FlatStyle.Flat
                            };
                            btnColor.FlatAppearance.BorderSize = 1;
                            tooltip.SetToolTip(btnColor, $"ACI: {ci}");
                            btnColor.Click += (b, evArgs) =>
                            {
                                // Tag holds a boxed short, and unboxing needs the exact type, so
                                // the cast to short works only because ci is declared short.
                                SettingsManager.ColorTextoEtiqueta = (short)((Button)b).Tag;
                                lblColorPreviewTexto.BackColor = ((Button)b).BackColor;
                                selector.Close();
                            };
                            panel.Controls.Add(btnColor);
                        }
                        selector.Controls.Add(panel);
                        selector.ShowDialog(settingsDialog);
                    }
                };

                // --- Etiquetado/Color ---
                System.Windows.Forms.Label lblIntervaloEtiqColor = new System.Windows.Forms.Label()
                {
                    Text = "Intervalo etiqueta/color (m):",
                    Left = margen,
                    Top = top + labelOffset,
                    AutoSize = true
                };
                // Minimum is 1, so the stored interval must be at least 1 m to load; it can be
                // changed in 0.5 m steps.
                System.Windows.Forms.NumericUpDown nudIntervaloEtiqColor = new System.Windows.Forms.NumericUpDown()
                {
                    Left = ctrlWidth,
                    Top = top,
                    Width = numWidth,
                    DecimalPlaces = 1,
                    Minimum = 1M,
                    Maximum = 100M,
                    Increment = 0.5M,
                    Value = (decimal)SettingsManager.IntervaloEtiquetaColor
                };
                settingsDialog.Controls.AddRange(new Control[] { lblIntervaloEtiqColor, nudIntervaloEtiqColor });
                top = nudIntervaloEtiqColor.Bottom + vSpacing;

                // --- Color línea curva de nivel ---
                System.Windows.Forms.Label lblColorLinea = new System.Windows.Forms.Label()
                {
                    Text = "Color de línea (ACI):",
                    Left = margen,
                    Top = top + labelOffset,
                    AutoSize = true
                };
                System.Windows.Forms.Button btnColorLinea = new System.Windows.Forms.Button()
                {
                    Text = "Seleccionar...",
                    Left = ctrlWidth,
                    Top = top,
                    Width = numWidth
                };
                System.Windows.Forms.Label lblColorPreviewLinea = new System.Windows.Forms.Label()
                {
                    Left = btnColorLinea.Right + 10,
                    Top = top,
                    Width = 30,
                    Height = btnColorLinea.Height,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, SettingsManager.ColorCurvaNivel).ColorValue
                };
                settingsDialog.Controls.AddRange(new Control[] { lblColorLinea, btnColorLinea, lblColorPreviewLinea });

                top = btnColorLinea.Bottom + vSpacing;

                // Same picker as for the label colour, but it writes ColorCurvaNivel and updates
                // the line preview.
                btnColorLinea.Click += (s, e) =>
                {
                    using (Form selectorLinea = new Form())
                    using (ToolTip tooltip = new ToolTip())
                    {
                        selectorLinea.Text = "Seleccione Color ACI para Línea de Curva";
                        selectorLinea.Size = new System.Drawing.Size(500, 400);
                        selectorLinea.StartPosition = FormStartPosition.CenterParent;
                        selectorLinea.FormBorderStyle = FormBorderStyle.FixedDialog;
                        selectorLinea.MaximizeBox = false; selectorLinea.MinimizeBox = false;
                        FlowLayoutPanel panel = new FlowLayoutPanel()
                        {
                            Dock = DockStyle.Fill,
                            AutoScroll = true,
                            Padding = new Padding(5)
                        };
                        for (short ci = 1; ci <= 255; ci++)
                        {
                            Autodesk.AutoCAD.Colors.Color color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, ci);
                            Button btnColor = new Button()
                            {
                                BackColor = color.ColorValue,
                                Width = 30,
                                Height = 30,
                                Margin = new Padding(2),
                                Tag = ci,
                                FlatStyle = FlatStyle.Flat
                            };
                            btnColor.FlatAppearance.BorderSize = 1;
                            tooltip.SetToolTip(btnColor, $"ACI: {ci}");
                            btnColor.Click += (b, evArgs) =>
                            {
                                SettingsManager.ColorCurvaNivel = (short)((Button)b).Tag;
                                lblColorPreviewLinea.BackColor = ((Button)b).BackColor;
                                selectorLinea.Close();
                            };
                            panel.Controls.Add(btnColor);
                        }
                        selectorLinea.Controls.Add(panel);
                        selectorLinea.ShowDialog(settingsDialog);
                    }
                };

                // --- Suavizado ---
                System.Windows.Forms.Label lblSuavizado = new System.Windows.Forms.Label()
                {
                    Text = "Nivel de suavizado:",
                    Left = margen,
                    Top = top + labelOffset,
                    AutoSize = true
                };
                System.Windows.Forms.ComboBox cmbSuavizado = new System.Windows.Forms.ComboBox()
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Left = ctrlWidth,
                    Top = top,
                    Width = numWidth
                };
                cmbSuavizado.Items.AddRange(new object[] { "Sin suavizado", "Suavizado medio", "Suavizado alto" });
                // The list has three entries, so the stored smoothing level must be 0, 1 or 2; any
                // other value makes this assignment throw.
                cmbSuavizado.SelectedIndex = SettingsManager.NivelSuavizadoCurvas;
                settingsDialog.Controls.AddRange(new Control[] { lblSuavizado, cmbSuavizado });
                top = cmbSuavizado.Bottom + vSpacing;

                // ---------- BOTÓN: ETIQUETAR CURVAS EXISTENTES ----------
                System.Windows.Forms.Button btnEtiquetarCurvasExistentes = new System.Windows.Forms.Button()
                {
                    Text = "Etiquetar curvas de nivel existentes",
                    Width = 220,
                    Left = margen,
                    Top = top,
                    Height = 32
                };
                // Saves the current dialog values first so the labelling routine reads them, then
                // closes the dialog. Close without a DialogResult makes ShowDialog return Cancel,
                // so the Guardar branch and its message are skipped on this path.
                btnEtiquetarCurvasExistentes.Click += (s, e) =>
                {
                    // Guarda antes de ejecutar, para que lea nuevos settings:
                    SettingsManager.TamanoTextoEtiqueta = (double)nudTamTexto.Value;
                    SettingsManager.DistanciaTextoEtiqueta = (double)nudOffsetTexto.Value;
                    SettingsManager.IntervaloEtiquetaColor = (double)nudIntervaloEtiqColor.Value;
                    SettingsManager.NivelSuavizadoCurvas = cmbSuavizado.SelectedIndex;
                    SettingsManager.SaveSettings();

                    CivilActions.EtiquetarCurvasDeNivelExistentes();
                    settingsDialog.Close();
                };
                settingsDialog.Controls.Add(btnEtiquetarCurvasExistentes);
                top = btnEtiquetarCurvasExistentes.Bottom + vSpacing;
                // --------------------------------------------------------------

                System.Windows.Forms.Button btnOk = new System.Windows.Forms.Button()
                { Text = "Guardar", Width = 90, Top = top, DialogResult = DialogResult.OK };
                System.Windows.Forms.Button btnCancel = new System.Windows.Forms.Button()
                { Text = "Cancelar", Width = 90, Top = top, DialogResult = DialogResult.Cancel };

                // The width is at least 380; with the values above, 180 + 150 + 6 × 10 = 390 is
                // used. The two buttons (90 + 90 + 10 gap = 190) are centred, so OK starts at (390
                // − 190) / 2 = 100 and Cancel at 200.
                int clientW = Math.Max(380, ctrlWidth + numWidth + margen * 6);
                settingsDialog.ClientSize = new System.Drawing.Size(clientW, btnOk.Bottom + 30);
                int totalBtnW = btnOk.Width + btnCancel.Width + 10;
                btnOk.Left = (settingsDialog.ClientSize.Width - totalBtnW) / 2;
                btnCancel.Left = btnOk.Right + 10;

                settingsDialog.Controls.Add(btnOk);
                settingsDialog.Controls.Add(btnCancel);
                settingsDialog.AcceptButton = btnOk;
                settingsDialog.CancelButton = btnCancel;

                // Only Guardar returns OK; then the four numeric and list values are copied into
                // SettingsManager and saved together.
                if (settingsDialog.ShowDialog() == DialogResult.OK)
                {
                    SettingsManager.TamanoTextoEtiqueta = (double)nudTamTexto.Value;
                    SettingsManager.DistanciaTextoEtiqueta = (double)nudOffsetTexto.Value;
                    SettingsManager.IntervaloEtiquetaColor = (double)nudIntervaloEtiqColor.Value;
                    SettingsManager.NivelSuavizadoCurvas = cmbSuavizado.SelectedIndex;
                    SettingsManager.SaveSettings();
                    MessageBox.Show("Configuración completa guardada.", "Curvas de Nivel");
                }
            }
        }

        private void btnGenerateProfiles_Click(object sender, EventArgs e)
        {
            PerfilGenerator.GenerarPerfilesDesdeTIN();
        }

        private void btnSlopeMap_Click(object sender, EventArgs e)
        {
            SlopeMapGenerator.GenerarMapaPendientes();
        }

        /// <summary>
        /// Lays the controls out top to bottom at x = 15. posY advances by each control's height
        /// plus 8, and the final posY sets the control's height, so adding or reordering controls
        /// means moving the posY steps with them.
        /// </summary>
        private void InitializeComponent()
        {
            // Posición inicial
            int posX = 15;         // Left para todos los controles
            int width = 200;       // Ancho uniforme de botones y la lista
            int height = 23;       // Altura de cada botón o combo
            int spacing = 8;       // Separación vertical entre controles

            int posY = 10;         // Y de inicio

            // cmbTINs
            this.cmbTINs = new System.Windows.Forms.ComboBox()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, 21) // sólo el combo, separado de los botones
            };
            this.cmbTINs.SelectedIndexChanged += new System.EventHandler(this.cmbTINs_SelectedIndexChanged);
            posY += cmbTINs.Height + spacing; // dejar margen

            // btnCreateTIN
            this.btnCreateTIN = new System.Windows.Forms.Button()
            {
                Text = "Crear TIN desde Puntos",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnCreateTIN.Click += new System.EventHandler(this.btnCreateTIN_Click);
            posY += height + spacing;

            // btnImportLandXML
            this.btnImportLandXML = new System.Windows.Forms.Button()
            {
                Text = "Importar TIN",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnImportLandXML.Click += new System.EventHandler(this.btnImportLandXML_Click);
            posY += height + spacing;

            // btnGenerateContours
            this.btnGenerateContours = new System.Windows.Forms.Button()
            {
                Text = "Generar Curvas de Nivel",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnGenerateContours.Click += new System.EventHandler(this.btnGenerateContours_Click);
            posY += height + spacing;

            // btnOpenSettings
            this.btnOpenSettings = new System.Windows.Forms.Button()
            {
                Text = "Configuración Completa...",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnOpenSettings.Click += new System.EventHandler(this.btnOpenSettings_Click);
            posY += height + spacing;

            // btnCalculateArea
            this.btnCalculateArea = new System.Windows.Forms.Button()
            {
                Text = "Calcular Área 2D/3D",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnCalculateArea.Click += new System.EventHandler(this.btnCalculateArea_Click);
            posY += height + spacing;

            // btnCalculateVolume
            this.btnCalculateVolume = new System.Windows.Forms.Button()
            {
                Text = "Calcular Volumen (2 TINs)",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnCalculateVolume.Click += new System.EventHandler(this.btnCalculateVolume_Click);

            posY += height + spacing;

            this.btnSetOriginalGround = new System.Windows.Forms.Button();
            this.btnSetOriginalGround.Text = "Fijar como T. Original";
            this.btnSetOriginalGround.Location = new Point(posX, posY);
            this.btnSetOriginalGround.Size = new System.Drawing.Size(95, 38);
            this.btnSetOriginalGround.Click += new EventHandler(this.btnSetOriginalGround_Click);

            this.btnSetDesignSurface = new System.Windows.Forms.Button();
            this.btnSetDesignSurface.Text = "Fijar como T. Diseño";
            this.btnSetDesignSurface.Location = new Point(posX + 105, posY);
            this.btnSetDesignSurface.Size = new System.Drawing.Size(95, 38);
            this.btnSetDesignSurface.Click += new EventHandler(this.btnSetDesignSurface_Click);


            posY += 38 + spacing;

            // btnExportLandXML
            this.btnExportLandXML = new System.Windows.Forms.Button()
            {
                Text = "Exportar TIN",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnExportLandXML.Click += new System.EventHandler(this.btnExportLandXML_Click);
            posY += height + spacing;


            // Botón Eliminar TIN
            this.btnDeleteTIN = new System.Windows.Forms.Button()
            {
                Text = "Eliminar TIN Seleccionada",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnDeleteTIN.Click += new System.EventHandler(this.btnDeleteTIN_Click);
            posY += height + spacing;

            // btngenerar Perfiles
            this.btnGenerateProfiles = new System.Windows.Forms.Button()
            {
                Text = "Generar Perfiles",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnGenerateProfiles.Click += new System.EventHandler(this.btnGenerateProfiles_Click);
            posY += height + spacing;

            // btngenerarMapaPendientes
            this.btnSlopeMap = new System.Windows.Forms.Button()
            {
                Text = "Generar Mapa de Pendientes",
                Location = new System.Drawing.Point(posX, posY),
                Size = new System.Drawing.Size(width, height)
            };
            this.btnSlopeMap.Click += new System.EventHandler(this.btnSlopeMap_Click);
            posY += height + spacing;


            this.chkRefineSurface = new System.Windows.Forms.CheckBox()
            {
                Text = "Refinar superficie",
                Location = new System.Drawing.Point(posX, posY),
                AutoSize = true,
                // Usa el settings guardado:
                Checked = SettingsManager.EnableRefineSurface
            };
            this.chkRefineSurface.CheckedChanged += (s, e) =>
            {
                SettingsManager.EnableRefineSurface = this.chkRefineSurface.Checked;
                // Aplicar en vivo:
                if (chkRefineSurface.Checked)
                    CivilActions.RefineActiveSurface(SettingsManager.RefineBorderSpacing);
            };
            posY += chkRefineSurface.Height + spacing;

            // lblStatus
            this.lblStatus = new System.Windows.Forms.Label()
            {
                Text = "TIN Activo: Ninguno",
                Location = new System.Drawing.Point(posX, posY),
                AutoSize = true
            };
            posY += lblStatus.Height + spacing;

            // Finalmente agregar todos a Controls:
            this.Controls.AddRange(new System.Windows.Forms.Control[]{
            this.cmbTINs,
            this.btnCreateTIN,
            this.btnImportLandXML,
            this.btnGenerateContours,
            this.btnOpenSettings,
            this.btnCalculateArea,
            this.btnCalculateVolume,
            this.btnSetOriginalGround,
            this.btnSetDesignSurface,
            this.btnExportLandXML,
            this.btnDeleteTIN,
            this.btnGenerateProfiles,
            this.btnSlopeMap,
            this.chkRefineSurface,
            this.lblStatus
        });

            // Otros ajustes propios del UserControl
            this.Name = "CivilToolsControl";
            this.Size = new System.Drawing.Size(230, posY + 40);
        }
    }

    /// <summary>
    /// Wraps one AutoCAD PaletteSet; because the set and its control are static, every instance
    /// shows the same palette.
    /// </summary>
    public class CivilToolsPalette
    {
        private static PaletteSet _ps;
        private static CivilToolsControl _control;

        /// <summary>
        /// Creates the palette set and its CivilToolsControl only the first time; later instances
        /// reuse both and add nothing.
        /// </summary>
        public CivilToolsPalette()
        {
            // Siempre comprueba si ya existe el paletteset para no duplicar
            if (_ps == null)
            {
                // The GUID comes from the plugin type, so AutoCAD sees the same palette set
                // identity each time it is created.
                _ps = new PaletteSet(
                    "Herramientas Civiles ALNOTRO",
                    typeof(CivilToolsPlugin).GUID
                );
                // Menú de propiedades, ocultación automática y botón de cierre
                _ps.Style =
                    PaletteSetStyles.ShowPropertiesMenu |
                    PaletteSetStyles.ShowAutoHideButton |
                    PaletteSetStyles.ShowCloseButton;
                // Keeps the palette at least as wide as the 230-pixel control so the 200-pixel
                // buttons are not clipped.
                _ps.MinimumSize = new System.Drawing.Size(240, 300);

                _control = new CivilToolsControl();
                _ps.Add("Principal", _control);
            }
        }

        /// <summary>
        /// Reads false while no palette set exists; setting it before one exists does nothing.
        /// </summary>
        public bool Visible
        {
            get => _ps?.Visible ?? false;
            set { if (_ps != null) _ps.Visible = value; }
        }
    }

    /// <summary>
    /// Loads with the assembly and registers the command that shows the palette; the palette itself
    /// is built lazily on the first command call.
    /// </summary>
    public class CivilToolsPlugin : IExtensionApplication
    {
        private static CivilToolsPalette _palette;

        public void Initialize()
        {
            // At load time there may be no open drawing, so the message is written only when a
            // document is active.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage("\nCargando CivilToolsPlugin por ALNOTRO (v.corregida)...");
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Session flag: the command runs in the application context, not tied to one document. Its
        /// first run creates the palette and every run shows it; an exception is reported on the
        /// command line if an editor is available.
        /// </summary>
        [CommandMethod("CIVILTOOLSMENU", CommandFlags.Session)]
        public static void ShowCivilToolsMenu()
        {
            // Declared outside the try block so the catch can still write to the editor if it was
            // obtained before the failure.
            Autodesk.AutoCAD.EditorInput.Editor ed = null;
            try
            {
                ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                if (_palette == null)
                {
                    _palette = new CivilToolsPalette();
                }
                _palette.Visible = true;
            }
            catch (System.Exception error)
            {
                ed?.WriteMessage($"\nError al mostrar la paleta: {error.Message}");
            }
        }
    }
}
