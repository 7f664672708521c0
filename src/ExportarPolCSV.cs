/*
 * Adds an AutoCAD command that opens a dialog, builds a table of labelled points from polylines,
 * and writes that table as a delimited text file. The dialog fills TablaAExportar in one of two
 * ways. A window selection walks each polyline's vertices, and its midpoints if asked. Otherwise
 * the user picks points one at a time and is prompted for a label, height and description. The
 * numbering checkbox and the preview grid both work on that same table, and Export trims it to the
 * checked columns before the dialog closes with OK. The command then reads the table and separator
 * from the form before disposing it and passes them to ExportarDataTableA_CSV.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CsvHelper;
using MaterialSkin;
using MaterialSkin.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ALNOTRO
{
    /// <summary>
    /// Holds the command entry point and the static routine that turns the finished table into text
    /// lines.
    /// </summary>
    public class ExportarPolCSV
    {
        /// <summary>
        /// Registers the ExportarPolCSV command. The form is read after ShowModalDialog returns but
        /// inside the using block, so its table and separator are still available. Any exception
        /// from the dialog, the save dialog or the write ends in the single error box at the end.
        /// </summary>
        [CommandMethod("ExportarPolCSV")]
        public void EjecutarExportarPolCSV()
        {
            try
            {
                // A new form is built on each run of the command, so every run starts with no
                // table and the default options.
                using (ExportarPolCsvForm frm = new ExportarPolCsvForm())
                {
                    // Only the Export button carries DialogResult.OK. Cancel or closing the window
                    // returns here without asking for a file.
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(frm) != DialogResult.OK)
                        return;

                    var dt = frm.TablaAExportar;
                    // Reached when Export is pressed before any selection, or after a selection
                    // that produced no rows.
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        MessageBox.Show("No hay datos para exportar.", "Exportar Polígonos/Polilíneas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    SaveFileDialog sfd = new SaveFileDialog
                    {
                        Title = "Guardar CSV de polilíneas/polígonos",
                        Filter = "Archivo CSV (*.csv)|*.csv",
                        FileName = "PoligonosExportados.csv"
                    };
                    // Cancelling the save dialog exits without a message. The form is still
                    // disposed by the enclosing using block.
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        // The separator is the combo box item text, so choosing the tab entry puts
                        // a real tab character between fields.
                        ExportarDataTableA_CSV(dt, sfd.FileName, frm.SeparadorSeleccionado);
                        MessageBox.Show("Archivo CSV exportado correctamente a:\n" + sfd.FileName, "Exportación Completa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error inesperado:\n" + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes one line per DataRow in UTF-8 and overwrites any existing file, because append is
        /// false. Only row values are written, so column names do not appear in the output. Each
        /// value is quoted if needed, and the line is then cut after its last non-empty field.
        /// </summary>
        public static void ExportarDataTableA_CSV(DataTable tabla, string ruta, string separador)
        {
            using (var writer = new StreamWriter(ruta, false, System.Text.Encoding.UTF8))
            {
                foreach (DataRow row in tabla.Rows)
                {
                    // 1. Extrae los valores como string (escapa si es necesario)
                    string[] campos = row.ItemArray.Select(val =>
                    {
                        // DBNull.Value turns into an empty string here, the same as an empty
                        // description, so the trailing-field trim below treats both alike.
                        string s = val?.ToString() ?? "";
                        // A field is wrapped in quotes only when it contains the separator or a
                        // quote, and inner quotes are doubled. With ',' the label A,"B" becomes
                        // "A,""B""". Numbers formatted with F4 and the invariant culture use a
                        // dot, so they never need quotes for ',' or ';'.
                        if (s.Contains(separador) || s.Contains("\""))
                            s = "\"" + s.Replace("\"", "\"\"") + "\"";
                        return s;
                    }).ToArray();

                    // 2. Quita las columnas vacías al final de la fila
                    int lastNonEmpty = campos.Length - 1;
                    // A quoted field is never empty, so only values that are really empty are
                    // dropped. Example with ',': P1, 10.0000, 20.0000, 0.0000 and an empty
                    // description give P1,10.0000,20.0000,0.0000 with no trailing comma. Empty
                    // fields before the last filled one are kept, so earlier positions stay
                    // aligned.
                    while (lastNonEmpty >= 0 && string.IsNullOrEmpty(campos[lastNonEmpty]))
                        lastNonEmpty--;
                    // A row whose fields are all empty writes no line at all instead of a blank
                    // line.
                    if (lastNonEmpty >= 0)
                    {
                        // Solo escribe si hay al menos un dato
                        writer.WriteLine(string.Join(separador, campos.Take(lastNonEmpty + 1)));
                    }
                }
            }
        }
    }

    #region --- Formulario de opciones ---

    /// <summary>
    /// Options dialog that owns the working table. Each selection button replaces TablaAExportar
    /// with a fresh five-column table. The numbering handler and the preview read that table, and
    /// the Export button swaps it for a trimmed copy just before the dialog closes.
    /// </summary>
    public class ExportarPolCsvForm : MaterialForm
    {
        /// <summary>
        /// Null until a selection builds a table. After a successful Export it holds only the
        /// checked columns.
        /// </summary>
        public DataTable TablaAExportar { get; private set; }
        /// <summary>
        /// Falls back to a comma when nothing is selected, although the constructor preselects
        /// index 0, which is also the comma.
        /// </summary>
        public string SeparadorSeleccionado => cmbSeparador.SelectedItem?.ToString() ?? ",";

        private MaterialComboBox cmbSeparador;
        private CheckedListBox clbCampos;
        private MaterialButton btnSeleccionAutomatica;
        private MaterialButton btnSeleccionManual;
        private MaterialButton btnExportar;
        private MaterialButton btnCancelar;
        private MaterialCheckbox chkPuntosMedio;
        private MaterialCheckbox chkEnumerarEtiquetas;
        private DataGridView dgvVistaPrevia;

        // Ajusta los campos principales
        private string[] columnasDisponibles = { "Etiqueta", "Norte", "Este", "Altura", "Descripcion" };

        // --- Campos privados para selección manual ---
        private Polyline _ultimaPolylineManual = null;
        private Polyline2d _ultimaPolyline2dManual = null;
        private Point3dCollection _verticesUltimaPolyline = null;

        /// <summary>
        /// Builds every control at fixed positions on a 1200×750 client area, wires the handlers,
        /// then clears the table and grid. Export and Cancel carry DialogResult values, so a click
        /// on either closes the modal form after its Click handlers run, unless a handler sets
        /// DialogResult back to None.
        /// </summary>
        public ExportarPolCsvForm()
        {
            // Skin
            var skinManager = MaterialSkinManager.Instance;
            // MaterialSkinManager is a shared instance, so setting the theme and colours here
            // affects every form it manages, not just this one. The form leaves it when disposed.
            skinManager.AddFormToManage(this);
            this.Disposed += (s, e) => skinManager.RemoveFormToManage(this);
            skinManager.Theme = MaterialSkinManager.Themes.LIGHT;
            skinManager.ColorScheme = new ColorScheme(
                MaterialSkin.Primary.BlueGrey800, MaterialSkin.Primary.BlueGrey900,
                MaterialSkin.Primary.BlueGrey500, MaterialSkin.Accent.LightBlue200, TextShade.WHITE
            );

            // --- Formulario general ---
            this.Text = "Exportar Polígonos/Polilíneas a CSV";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(1200, 750);

            // Every control has a fixed location and size, so a resized window would not move or
            // stretch them.
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // --- Separador ---
            var lblSep = new MaterialLabel { Text = "Separador CSV", Location = new Point(30, 80), Width = 160 };
            // DropDownList stops the user typing a custom separator, so only the listed items can
            // be chosen.
            cmbSeparador = new MaterialComboBox
            {
                Location = new Point(200, 76),
                Width = 120,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The four items are comma, semicolon, pipe and tab. The selected item's text is
            // passed to the writer as the separator.
            cmbSeparador.Items.AddRange(new object[] { ",", ";", "|", "\t" });
            cmbSeparador.SelectedIndex = 0;

            // --- Campos ---
            var lblCampos = new MaterialLabel { Text = "Orden de columnas", Location = new Point(30, 125), Width = 160 };
            clbCampos = new CheckedListBox
            {
                Location = new Point(30, 155),
                Width = 220,
                Height = 150,
                CheckOnClick = true,
                Font = new Font("Segoe UI", 11)
            };
            // All fields start checked, so without changes Export keeps all five columns in list
            // order: Etiqueta, Norte, Este, Altura, Descripcion.
            clbCampos.Items.AddRange(columnasDisponibles);
            for (int i = 0; i < clbCampos.Items.Count; i++)
                clbCampos.SetItemChecked(i, true);
            clbCampos.SelectedIndex = 0;

            // --- Opciones ---
            chkPuntosMedio = new MaterialCheckbox
            {
                Text = "Incluir puntos-medios",
                Location = new Point(30, 320),
                Width = 420,
                Checked = true
            };
            // Off by default, so generated labels such as Pol1-INICIO are kept unless the user
            // turns numbering on.
            chkEnumerarEtiquetas = new MaterialCheckbox
            {
                Text = "Enumerar etiquetas automáticamente",
                Location = new Point(30, 360),
                Width = 350,
                Checked = false
            };

            btnSeleccionAutomatica = new MaterialButton
            {
                Text = "Selección Automática",
                Location = new Point(30, 420),
                Size = new Size(220, 42),
                HighEmphasis = true,
                Type = MaterialButton.MaterialButtonType.Contained
            };
            btnSeleccionManual = new MaterialButton
            {
                Text = "Selección Manual",
                Location = new Point(280, 420),
                Size = new Size(220, 42),
                HighEmphasis = true,
                Type = MaterialButton.MaterialButtonType.Contained
            };

            // --- Vista previa y DataGridView (a la derecha) ---
            var lblVista = new MaterialLabel { Text = "Vista previa de los datos a exportar", Location = new Point(520, 80), Width = 300 };
            // ReadOnly is false and the grid is bound straight to TablaAExportar, so edits
            // committed in the preview change the table that gets exported. Rows cannot be added
            // or deleted from the grid.
            dgvVistaPrevia = new DataGridView
            {
                Location = new Point(520, 110),
                Width = 640,
                Height = 500,
                ReadOnly = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BorderStyle = BorderStyle.FixedSingle,
                BackgroundColor = Color.WhiteSmoke,
                GridColor = Color.LightGray,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle()
                {
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    BackColor = Color.White,
                    ForeColor = Color.Black,
                },
            };

            // BOTONES DE EXPORTAR/CANCELAR por debajo del DataGridView:
            btnExportar = new MaterialButton
            {
                Text = "Exportar CSV",
                Location = new Point(1000, 630),   // A la derecha, bajo el DataGridView
                Size = new Size(160, 48),
                HighEmphasis = true,
                Type = MaterialButton.MaterialButtonType.Contained,
                DialogResult = DialogResult.OK
            };
            btnCancelar = new MaterialButton
            {
                Text = "Cancelar",
                Location = new Point(820, 630),    // A la izquierda de Exportar
                Size = new Size(160, 48),
                HighEmphasis = true,
                Type = MaterialButton.MaterialButtonType.Contained,
                DialogResult = DialogResult.Cancel
            };

            // Añadir controles
            this.Controls.Add(lblSep);
            this.Controls.Add(cmbSeparador);
            this.Controls.Add(lblCampos);
            this.Controls.Add(clbCampos);
            this.Controls.Add(chkPuntosMedio);
            this.Controls.Add(chkEnumerarEtiquetas);
            this.Controls.Add(btnSeleccionAutomatica);
            this.Controls.Add(btnSeleccionManual);
            this.Controls.Add(lblVista);
            this.Controls.Add(dgvVistaPrevia);
            // Añade los botones de exportar/cancelar una sola vez:
            this.Controls.Add(btnExportar);
            this.Controls.Add(btnCancelar);

            // Eventos
            btnSeleccionAutomatica.Click += BtnSeleccionAutomatica_Click;
            btnSeleccionManual.Click += BtnSeleccionManual_Click;
            // Cancel has no handler and closes through its DialogResult alone.
            btnExportar.Click += BtnExportar_Click;

            // Reordenar tabla si cambia el switch
            chkEnumerarEtiquetas.CheckedChanged += (s, e) => AplicarEnumeracionEtiquetas();

            // Starts with no table, so pressing Export at once leaves TablaAExportar null, and the
            // command reports that there is nothing to export.
            PrepararOpciones();
        }

        private void PrepararOpciones()
        {
            TablaAExportar = null;
            dgvVistaPrevia.DataSource = null;
        }

        /// <summary>
        /// Builds a new table from every selected polyline, numbering them from 1 in the order the
        /// selection set returns them. Rows are labelled PolN-INICIO, PolN-MEDIOi and
        /// PolN-VERTICEk, plus PolN-FINAL for open polylines. Coordinates are stored as text with
        /// four decimals, Norte being Y and Este being X. If the prompt is cancelled or empty, the
        /// previous table stays in place.
        /// </summary>
        private void BtnSeleccionAutomatica_Click(object sender, EventArgs e)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;
                // The prompts run while this modal dialog is up, so the drawing must take input.
                using var interaccion = ed.StartUserInteraction(this);
                PromptSelectionOptions pso = new PromptSelectionOptions()
                {
                    MessageForAdding = "\nSeleccione una o más polilíneas/polígonos:",
                    SingleOnly = false
                };
                // Filtrar solo polilíneas y polígonos
                TypedValue[] filterlist = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE")
                };
                // The DXF filter limits the prompt to LWPOLYLINE and POLYLINE entities. POLYLINE
                // also matches 3D polylines and meshes, which fail both casts below and are
                // skipped.
                var ssPrompt = ed.GetSelection(pso, new SelectionFilter(filterlist));
                if (ssPrompt.Status != PromptStatus.OK || ssPrompt.Value.Count == 0)
                {
                    MessageBox.Show("No se seleccionaron polilíneas/polígonos.", "Selección", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Columns added by name alone are string columns, so every value goes in as
                // already formatted text.
                DataTable dt = new DataTable();
                foreach (var col in columnasDisponibles)
                    dt.Columns.Add(col);

                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // polCount grows only at the end of a processed polyline, so skipped entities
                    // leave no gaps in the PolN numbers.
                    int polCount = 1;
                    foreach (SelectedObject selObj in ssPrompt.Value)
                    {
                        if (selObj == null) continue;
                        var ent = tr.GetObject(selObj.ObjectId, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        Polyline pl = ent as Polyline;
                        // Old-style 2D polylines are copied into an in-memory Polyline that is
                        // never added to the drawing. Their X/Y, bulge and elevation are copied, so
                        // every point from this path has Z = the polyline's elevation.
                        if (pl == null && ent is Polyline2d pl2d)
                        {
                            pl = ConvertirPolyline2dA_LWPolyline(pl2d, tr);
                            if (pl == null) continue;
                        }

                        if (pl == null)
                            continue;

                        // GetPoint3dAt returns world coordinates, so every row below is written in
                        // world X, Y and Z.
                        bool cerrada = pl.Closed;
                        int nVert = pl.NumberOfVertices;
                        int verticeIdx = 1;
                        Point3d inicio = pl.GetPoint3dAt(0);

                        // Values follow the column order Etiqueta, Norte, Este, Altura,
                        // Descripcion, so Y is written before X and the description is left empty.
                        dt.Rows.Add(
                            $"Pol{polCount}-INICIO",
                            inicio.Y.ToString("F4", CultureInfo.InvariantCulture),
                            inicio.X.ToString("F4", CultureInfo.InvariantCulture),
                            inicio.Z.ToString("F4", CultureInfo.InvariantCulture),
                            ""
                        );

                        // The loop starts at 1 because vertex 0 was already written as INICIO. The
                        // last vertex of an open polyline is written only as FINAL below. For an
                        // open polyline with 3 vertices and midpoints on, the rows are INICIO,
                        // MEDIO1, VERTICE1, MEDIO2, FINAL.
                        for (int i = 1; i < nVert; i++)
                        {
                            Point3d pt = pl.GetPoint3dAt(i);

                            if (chkPuntosMedio.Checked)
                            {
                                // The midpoint is the plain average of the two vertex positions,
                                // and segment bulge plays no part. Example: (0,0,0) and (10,4,0)
                                // give (5,2,0).
                                Point3d prev = pl.GetPoint3dAt(i - 1);
                                Point3d medio = new Point3d(
                                    (prev.X + pt.X) / 2,
                                    (prev.Y + pt.Y) / 2,
                                    (prev.Z + pt.Z) / 2
                                );
                                // MEDIO numbers follow the end vertex of the segment, so MEDIO1
                                // lies between vertex 0 and vertex 1.
                                dt.Rows.Add(
                                    $"Pol{polCount}-MEDIO{i}",
                                    medio.Y.ToString("F4", CultureInfo.InvariantCulture),
                                    medio.X.ToString("F4", CultureInfo.InvariantCulture),
                                    medio.Z.ToString("F4", CultureInfo.InvariantCulture),
                                    ""
                                );
                            }
                            // For an open polyline this stops after the last segment's midpoint
                            // but before a VERTICE row for the last vertex, since the FINAL row
                            // below writes that point.
                            if (!cerrada && i == nVert - 1)
                                break;
                            dt.Rows.Add(
                                $"Pol{polCount}-VERTICE{verticeIdx}",
                                pt.Y.ToString("F4", CultureInfo.InvariantCulture),
                                pt.X.ToString("F4", CultureInfo.InvariantCulture),
                                pt.Z.ToString("F4", CultureInfo.InvariantCulture),
                                ""
                            );
                            verticeIdx++;
                        }
                        // A closed polyline gets one more segment, from the last vertex back to
                        // vertex 0. With 4 vertices and midpoints on, the rows are INICIO, MEDIO1,
                        // VERTICE1, MEDIO2, VERTICE2, MEDIO3, VERTICE3, MEDIO4.
                        if (cerrada)
                        {
                            if (chkPuntosMedio.Checked)
                            {
                                Point3d prev = pl.GetPoint3dAt(nVert - 1);
                                Point3d medio = new Point3d(
                                    (prev.X + inicio.X) / 2,
                                    (prev.Y + inicio.Y) / 2,
                                    (prev.Z + inicio.Z) / 2
                                );
                                dt.Rows.Add(
                                    $"Pol{polCount}-MEDIO{nVert}",
                                    medio.Y.ToString("F4", CultureInfo.InvariantCulture),
                                    medio.X.ToString("F4", CultureInfo.InvariantCulture),
                                    medio.Z.ToString("F4", CultureInfo.InvariantCulture),
                                    ""
                                );
                            }
                            // En polilíneas cerradas no se repite el punto final
                        }
                        else
                        {
                            // For an open polyline with a single vertex the loop does not run, so
                            // FINAL repeats the INICIO point.
                            Point3d fin = pl.GetPoint3dAt(nVert - 1);
                            dt.Rows.Add(
                                $"Pol{polCount}-FINAL",
                                fin.Y.ToString("F4", CultureInfo.InvariantCulture),
                                fin.X.ToString("F4", CultureInfo.InvariantCulture),
                                fin.Z.ToString("F4", CultureInfo.InvariantCulture),
                                ""
                            );
                        }
                        // The in-memory copy of an old-style polyline is released once read.
                        if (ent is Polyline2d) pl.Dispose();
                        polCount++;
                    }
                    // The transaction only reads, so committing it ends it without changing the
                    // drawing.
                    tr.Commit();
                }
                // The new table replaces any earlier one from either selection mode rather than
                // adding to it.
                TablaAExportar = dt;
                // Numbering is applied if checked, and the preview is rebound either way.
                AplicarEnumeracionEtiquetas();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error en selección automática: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lets the user pick one polyline and then any number of points, which need not lie on it.
        /// Each point gets a temporary red circle, a label, a typed height and a description, and
        /// becomes one row. A cancelled label, height or description prompt falls back to its
        /// default. A cancelled point prompt, a cancelled continue prompt or an answer of N ends
        /// the loop. The markers are erased afterwards.
        /// </summary>
        private void BtnSeleccionManual_Click(object sender, EventArgs e)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;
                // The prompts run while this modal dialog is up, so the drawing must take input.
                using var interaccion = ed.StartUserInteraction(this);

                PromptEntityOptions peo = new PromptEntityOptions("\nSeleccione la polilínea/polígono para trabajar manual:");
                peo.SetRejectMessage("\nSolo se permiten polilíneas.");
                // The false argument asks for an exact type match, so only these two classes are
                // accepted and Polyline3d is rejected.
                peo.AddAllowedClass(typeof(Polyline), false);
                peo.AddAllowedClass(typeof(Polyline2d), false);
                var per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;

                // Inicializa la tabla de datos antes de empezar
                TablaAExportar = new DataTable();
                foreach (var col in columnasDisponibles)
                    TablaAExportar.Columns.Add(col);

                Polyline pl = null;
                Polyline2d pl2d = null;
                Point3dCollection vertices = new Point3dCollection();

                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;

                    if (ent is Polyline)
                    {
                        pl = ent as Polyline;
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                            vertices.Add(pl.GetPoint3dAt(i));
                    }
                    else if (ent is Polyline2d)
                    {
                        pl2d = ent as Polyline2d;
                        foreach (ObjectId vId in pl2d)
                        {
                            var v2d = tr.GetObject(vId, OpenMode.ForRead) as Vertex2d;
                            vertices.Add(v2d.Position);
                        }
                    }
                    tr.Commit();
                }
                // These fields are only stored here. IndiceVerticePolilinea is never given them, so
                // picked points are not matched to vertices.
                _ultimaPolylineManual = pl;
                _ultimaPolyline2dManual = pl2d;
                _verticesUltimaPolyline = vertices;

                // count is the number of rows added so far. It sets the point number shown in the
                // prompts and decides whether the first-label prompt is used.
                int count = 0;
                string etiqueta = null;
                List<ObjectId> marcadores = new List<ObjectId>();
                // The radius is in drawing units, so the marker's size on screen depends on the
                // drawing's scale.
                double radioCirculo = 0.6; // Un valor pequeño para el círculo marcador

                while (true)
                {
                    PromptPointResult ppr = ed.GetPoint($"\nSeleccione punto #{count + 1}:");
                    if (ppr.Status != PromptStatus.OK)
                        break;

                    // The picked point is in the current UCS; markers and rows take world coordinates.
                    Point3d punto = ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    ObjectId circuloId = ObjectId.Null;

                    using (Transaction tr2 = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Each marker is added to the current space in its own committed
                        // transaction, so it exists in the drawing while the remaining prompts
                        // run.
                        BlockTableRecord btr = (BlockTableRecord)tr2.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                        Circle c = new Circle(punto, Vector3d.ZAxis, radioCirculo);
                        c.ColorIndex = 1; // Rojo
                        circuloId = btr.AppendEntity(c);
                        tr2.AddNewlyCreatedDBObject(c, true);
                        tr2.Commit();
                    }
                    if (circuloId != ObjectId.Null)
                        marcadores.Add(circuloId);

                    // --- ETIQUETA/NOMBRE ---
                    string etiquetaActual;
                    // The first label has no previous label, so it is asked for with 1 as the
                    // default. Later labels are suggested from the one before.
                    if (count == 0)
                    {
                        // Primer punto siempre pide nombre/etiqueta real
                        PromptStringOptions pso = new PromptStringOptions("\nEtiqueta/nombre para el primer punto (ejemplo 1 o LINDERO):")
                        {
                            AllowSpaces = true,
                            DefaultValue = "1"
                        };
                        var psr = ed.GetString(pso);
                        // A cancelled or blank answer falls back to 1.
                        if (psr.Status != PromptStatus.OK)
                            etiquetaActual = "1";
                        else
                            etiquetaActual = string.IsNullOrWhiteSpace(psr.StringResult) ? "1" : psr.StringResult;
                        etiqueta = etiquetaActual;
                    }
                    else
                    {
                        // The suggestion comes from the label actually used for the previous
                        // point, including one the user typed over an earlier suggestion. After L7
                        // the suggestion is L8.
                        string sugerida = SiguienteEtiquetaInteligente(etiqueta);
                        PromptStringOptions pso = new PromptStringOptions($"\nEtiqueta para el punto #{count + 1} <{sugerida}>:")
                        {
                            AllowSpaces = true,
                            DefaultValue = sugerida
                        };
                        var psr = ed.GetString(pso);
                        if (psr.Status != PromptStatus.OK)
                            etiquetaActual = sugerida;
                        else
                            etiquetaActual = string.IsNullOrWhiteSpace(psr.StringResult) ? sugerida : psr.StringResult;
                        etiqueta = etiquetaActual;
                    }

                    // --- ALTURA ---
                    double altura = 0.0;
                    // The height is typed by the user, not taken from the picked point's Z. A
                    // cancelled prompt leaves it at 0.
                    PromptDoubleOptions pdo = new PromptDoubleOptions("\nAltura para el punto <0>:")
                    {
                        AllowNegative = true,
                        AllowZero = true,
                        DefaultValue = 0.0
                    };
                    var pdr = ed.GetDouble(pdo);
                    if (pdr.Status == PromptStatus.OK)
                        altura = pdr.Value;

                    // --- DESCRIPCIÓN ---
                    PromptStringOptions pdescr = new PromptStringOptions("\nDescripción para el punto:")
                    {
                        AllowSpaces = true
                    };
                    // If this prompt is cancelled, the description cell is left empty and the loop
                    // still continues.
                    var pdesc = ed.GetString(pdescr);

                    // --- AGREGAR FILA ---
                    TablaAExportar.Rows.Add(
                        etiquetaActual,
                        punto.Y.ToString("F4", CultureInfo.InvariantCulture),
                        punto.X.ToString("F4", CultureInfo.InvariantCulture),
                        altura.ToString("F4", CultureInfo.InvariantCulture),
                        pdesc.Status == PromptStatus.OK ? pdesc.StringResult : ""
                    );

                    count++;

                    // --- ¿Seguir agregando? ---
                    PromptStringOptions pnext = new PromptStringOptions("\n¿Desea agregar otro punto? (S/N) [S]:")
                    {
                        AllowSpaces = false,
                        DefaultValue = "S"
                    };
                    var pres = ed.GetString(pnext);
                    // ToUpper makes the check case-insensitive, so any answer but N or n
                    // continues. A cancel also ends the loop, and the row for the current point
                    // has already been added by then.
                    if (pres.Status != PromptStatus.OK || pres.StringResult.ToUpper() == "N")
                        break;

                }
                // Markers stay in the drawing for the whole loop and are erased together here.
                if (marcadores.Count > 0)
                {
                    using (Transaction trErase = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId marcadorId in marcadores)
                        {
                            // A marker that is already erased makes GetObject throw, because
                            // openErased is false. The empty catch skips it, so the other markers
                            // are still erased.
                            try
                            {
                                Entity ent = trErase.GetObject(marcadorId, OpenMode.ForWrite, false) as Entity;
                                if (ent != null) ent.Erase();
                            }
                            catch { }
                        }
                        trErase.Commit();
                    }
                }

                // Same ending as the automatic selection: numbering if checked, then the preview
                // refresh.
                AplicarEnumeracionEtiquetas();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error en selección manual: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Detecta y suma siempre el siguiente número si la etiqueta termina en número.
        // Si no hay número en la etiqueta, concatena "1" por defecto.
        private string SiguienteEtiquetaInteligente(string anterior)
        {
            // A null or empty previous label restarts the sequence at 1.
            if (string.IsNullOrEmpty(anterior)) return "1";
            // Walks back over trailing digits so that i ends on the last non-digit. For PT12,
            // baseStr is PT, numeroStr is 12, and the result is PT13. Leading zeros are not kept,
            // so L009 gives L10.
            int i = anterior.Length - 1;
            while (i >= 0 && char.IsDigit(anterior[i])) i--;
            string baseStr = anterior.Substring(0, i + 1); // prefijo (puede estar vacío)
            string numeroStr = anterior.Substring(i + 1);

            // Si terminaba en número, lo incrementa
            if (numeroStr.Length > 0)
            {
                // A digit run too long for int fails to parse and falls through to the append at
                // the end, so L99999999999 becomes L999999999991.
                if (int.TryParse(numeroStr, out int num))
                    return baseStr + (num + 1).ToString();
            }
            else
            {
                // Reached only when the label does not end in a digit. int.TryParse still accepts
                // a number followed by whitespace, so 5 with a trailing space gives 6.
                if (int.TryParse(anterior, out int num2))
                    return (num2 + 1).ToString();
            }
            // Si tenía etiqueta tipo "LINDERO", simplemente concatena 1
            return anterior + "1";
        }

        /// <summary>
        /// Returns the index of the first vertex within tolerancia of pt, measured as 3D distance,
        /// or -1 when none is close enough. If several vertices are in range, the lowest index
        /// wins.
        /// </summary>
        private int IndiceVerticePolilinea(Point3d pt, Point3dCollection vertices, double tolerancia)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                if (pt.DistanceTo(vertices[i]) <= tolerancia)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// When numbering is on, replaces every Etiqueta with 1, 2, 3 and so on in row order.
        /// Turning it off later does not bring back the earlier labels, because they were
        /// overwritten in the table; it only refreshes the preview.
        /// </summary>
        private void AplicarEnumeracionEtiquetas()
        {
            if (TablaAExportar == null) return;
            if (chkEnumerarEtiquetas.Checked)
            {
                int n = 1;
                foreach (DataRow row in TablaAExportar.Rows)
                {
                    row["Etiqueta"] = n.ToString();
                    n++;
                }
            }
            RefrescarVistaPrevia();
        }

        // Botón para exportar (No muestra SaveFileDialog aquí)
        private void BtnExportar_Click(object sender, EventArgs e)
        {
            // With no table the handler does nothing, the button's DialogResult still closes the
            // form, and the command then reports that there is nothing to export.
            if (TablaAExportar == null) return;

            // Solo columnas marcadas
            List<string> camposElegidos = clbCampos.CheckedItems.Cast<string>().ToList();
            // With no column checked, setting DialogResult back to None stops the Export button
            // from closing the form, so the user can check a column.
            if (camposElegidos.Count == 0)
            {
                MessageBox.Show("Seleccione al menos una columna para exportar.", "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // Genera nueva tabla con solo los campos seleccionados
            DataTable tablaExport = new DataTable();
            // CheckedItems come in list index order, so exported columns keep the fixed order of
            // columnasDisponibles minus the unchecked ones.
            foreach (string col in camposElegidos)
                tablaExport.Columns.Add(col);

            // Values are copied by column name with their text unchanged. The form closes right
            // after, so the preview is not rebound to the trimmed table.
            foreach (DataRow row in TablaAExportar.Rows)
            {
                DataRow newRow = tablaExport.NewRow();
                foreach (string col in camposElegidos)
                {
                    newRow[col] = row[col];
                }
                tablaExport.Rows.Add(newRow);
            }

            // TablaAExportar ya está lista para el archivo
            TablaAExportar = tablaExport;
        }

        /// <summary>
        /// Clearing DataSource first makes the grid rebuild its columns and rows even when the same
        /// table object is assigned again.
        /// </summary>
        private void RefrescarVistaPrevia()
        {
            dgvVistaPrevia.DataSource = null;
            if (TablaAExportar != null)
                dgvVistaPrevia.DataSource = TablaAExportar;
        }

        // --- UTILIDAD PARA CONVERTIR POLYLINE2D A LWPolyline ---
        private Polyline ConvertirPolyline2dA_LWPolyline(Polyline2d pl2d, Transaction tr)
        {
            // The new Polyline is not added to any database. The caller reads it and then disposes
            // it.
            Polyline nueva = new Polyline();
            int idx = 0;
            // Iterating a Polyline2d gives its vertex ObjectIds in order. Entries that are not
            // Vertex2d are skipped, and idx advances only for added vertices, so the indices stay
            // contiguous.
            foreach (ObjectId vId in pl2d)
            {
                var vtx = tr.GetObject(vId, OpenMode.ForRead) as Vertex2d;
                if (vtx == null) continue;
                // Start and end widths are set to 0, so the source vertices' widths are not
                // copied. Only position and bulge carry over.
                nueva.AddVertexAt(idx++, new Point2d(vtx.Position.X, vtx.Position.Y), vtx.Bulge, 0, 0);
            }
            nueva.Closed = pl2d.Closed;
            nueva.Elevation = pl2d.Elevation;
            return nueva;
        }
    }

    #endregion
}
