/*
 * Imports point rows from a table picked in a modal dialog and draws them in the active drawing.
 * The file name without extension becomes a suffix shared by four layer names and one block name,
 * so repeat imports of the same file reuse them and different files stay apart. A first
 * transaction creates any missing layers and, only if absent, a block with three attributes and a
 * marker circle. It commits before a second transaction looks that block up by name, then inserts
 * a point and a block reference for each row. The view then zooms to extents and the inserted and
 * omitted counts are reported.
 */
using System;
using System.Data;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using ApplicationAutoCad = Autodesk.AutoCAD.ApplicationServices.Application;
using ApplicationDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ALNOTRO
{
    // =========================================================
    //  COMANDO PRINCIPAL
    // =========================================================
    public class ImportarCSV
    {
        /// <summary>
        /// Registered as the ImportarCSV command; everything runs inside the using block so the
        /// dialog is disposed on every exit path.
        /// </summary>
        [CommandMethod("ImportarCSV")]
        public void EjecutarImportacionCsv()
        {
            using (ImportarCsvForm formulario = new ImportarCsvForm())
            {
                // The short-circuit order matters: the null check on TablaImportada runs before
                // Rows.Count is read. A cancelled dialog or an empty table shows a message and
                // leaves the drawing untouched.
                if (ApplicationAutoCad.ShowModalDialog(formulario) != DialogResult.OK ||
                    formulario.TablaImportada == null || formulario.TablaImportada.Rows.Count == 0)
                {
                    MessageBox.Show("No se importaron datos o se canceló la operación.",
                                    "Importación CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Sufijo = nombre del archivo, para distinguir importaciones distintas
                string sufijo = Path.GetFileNameWithoutExtension(formulario.ArchivoSeleccionado);
                DataTable tabla = formulario.TablaImportada;

                // Normalizar encabezados a lo que espera el resto del código
                if (tabla.Columns.Contains("Norte (Y)")) tabla.Columns["Norte (Y)"].ColumnName = "Norte";
                // The later row reads index "Norte" and "Este" directly, so a table without either
                // heading fails there instead of omitting rows.
                if (tabla.Columns.Contains("Este (X)")) tabla.Columns["Este (X)"].ColumnName = "Este";

                // =============================================================
                // ASEGURAR CAPAS
                // =============================================================
                Autodesk.AutoCAD.ApplicationServices.Document doc = ApplicationDoc.DocumentManager.MdiActiveDocument;
                // With no active document the command ends silently, after the dialog has already
                // closed.
                if (doc == null) return;

                Database db = doc.Database;
                Editor ed = doc.Editor;

                double textHeight = SettingsManager.ImportarCsvTextHeight;
                SettingsManager.ImportarCsvTextHeight = textHeight;

                // With a file "levantamiento.csv", for example, the names become
                // PUNTOS_levantamiento, ETIQ_levantamiento, DESC_levantamiento, ALT_levantamiento
                // and block PUNTOS_levantamiento_BLK.
                string capaPuntos = "PUNTOS_" + sufijo;
                string capaEtiqueta = "ETIQ_" + sufijo;
                string capaDescripcion = "DESC_" + sufijo;
                string capaAltitud = "ALT_" + sufijo;
                string bloqueNombre = "PUNTOS_" + sufijo + "_BLK";

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Opened for write because AsegurarCapa may add records; an existing layer
                    // keeps its current color.
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);

                    void AsegurarCapa(string nombre, short colorIndex)
                    {
                        if (!lt.Has(nombre))
                        {
                            LayerTableRecord ltr = new LayerTableRecord
                            {
                                Name = nombre,
                                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
                            };
                            lt.Add(ltr);
                            tr.AddNewlyCreatedDBObject(ltr, true);
                        }
                    }

                    // ACI colors: 7 for points and labels, 1 (red) for descriptions, 6 (magenta)
                    // for altitudes.
                    AsegurarCapa(capaPuntos, 7);
                    AsegurarCapa(capaEtiqueta, 7);
                    AsegurarCapa(capaDescripcion, 1);
                    AsegurarCapa(capaAltitud, 6);

                    // --- CREAR BLOQUE "PUNTOS_<sufijo>_BLK" (solo si no existe) ---
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    // An existing block is left unchanged, so a later text height setting does not
                    // alter the attribute heights of a block created earlier.
                    if (!bt.Has(bloqueNombre))
                    {
                        BlockTableRecord btr = new BlockTableRecord();
                        btr.Name = bloqueNombre;
                        btr.Origin = Point3d.Origin;

                        // The block record is added to the table and registered with the
                        // transaction before any entity is appended to it.
                        bt.Add(btr);
                        tr.AddNewlyCreatedDBObject(btr, true);

                        // Atributo ETIQ
                        AttributeDefinition atEtiq = new AttributeDefinition();
                        atEtiq.Position = new Point3d(1.0, 1.0, 0);
                        atEtiq.Tag = "ETIQ";
                        atEtiq.Prompt = "Etiqueta:";
                        atEtiq.TextString = "";
                        atEtiq.Height = textHeight;
                        // Layer is assigned after SetDatabaseDefaults so the default layer does
                        // not override it.
                        atEtiq.SetDatabaseDefaults();
                        atEtiq.Layer = capaEtiqueta;
                        btr.AppendEntity(atEtiq);
                        tr.AddNewlyCreatedDBObject(atEtiq, true);

                        // Atributo DESC
                        AttributeDefinition atDesc = new AttributeDefinition();
                        // Attributes stack downward by textHeight + 0.5. With a height of 2.5,
                        // ETIQ sits at y = 1, DESC at y = -2 and ALT at y = -5.
                        atDesc.Position = new Point3d(1.0, 1.0 - (textHeight + 0.5), 0);
                        atDesc.Tag = "DESC";
                        atDesc.Prompt = "Descripción:";
                        atDesc.TextString = "";
                        atDesc.Height = textHeight;
                        atDesc.SetDatabaseDefaults();
                        atDesc.Layer = capaDescripcion;
                        btr.AppendEntity(atDesc);
                        tr.AddNewlyCreatedDBObject(atDesc, true);

                        // Atributo ALT
                        AttributeDefinition atAlt = new AttributeDefinition();
                        atAlt.Position = new Point3d(1.0, 1.0 - (2 * (textHeight + 0.5)), 0);
                        atAlt.Tag = "ALT";
                        atAlt.Prompt = "Altitud:";
                        atAlt.TextString = "";
                        atAlt.Height = textHeight;
                        atAlt.SetDatabaseDefaults();
                        atAlt.Layer = capaAltitud;
                        btr.AppendEntity(atAlt);
                        tr.AddNewlyCreatedDBObject(atAlt, true);

                        // A 0.2-radius circle at the block origin marks the point, so it lands
                        // exactly on each insertion point.
                        Circle c = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.2);
                        c.SetDatabaseDefaults();
                        c.Layer = capaPuntos;
                        btr.AppendEntity(c);
                        tr.AddNewlyCreatedDBObject(c, true);
                    }

                    // Committing here makes the layers and block visible to the insertion
                    // transaction below.
                    tr.Commit();
                }

                // =============================================================
                // LECTURA E INSERCIÓN (Row por Row)
                // =============================================================
                int puntosInsertados = 0;
                int puntosOmitidos = 0;

                using (Transaction trInsert = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)trInsert.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // The indexer finds the block by name; the previous transaction has just
                    // ensured it exists.
                    BlockTableRecord btr = (BlockTableRecord)trInsert.GetObject(bt[bloqueNombre], OpenMode.ForRead);
                    // Entities go into the current space, which can be a layout rather than model
                    // space.
                    BlockTableRecord ms = (BlockTableRecord)trInsert.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    foreach (DataRow fila in tabla.Rows)
                    {
                        // Rows whose Norte or Este is missing or not numeric are counted as
                        // omitted and produce no entities. The cells are written and parsed in the
                        // invariant culture with NumberStyles.Any, so "1,234.5" reads as 1234.5
                        // whatever the system's decimal mark. A comma used as a decimal mark is
                        // read as a thousands separator.
                        if (!double.TryParse(Convert.ToString(fila["Norte"], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double norte) ||
                            !double.TryParse(Convert.ToString(fila["Este"], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double este))
                        {
                            puntosOmitidos++;
                            continue;
                        }

                        // Altitud stays 0 when the column is absent; a failed TryParse also sets
                        // it to 0, so bad altitudes never skip a row.
                        double alt = 0;
                        if (tabla.Columns.Contains("Altitud"))
                            double.TryParse(Convert.ToString(fila["Altitud"], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out alt);

                        // Punto
                        DBPoint punto = new DBPoint(new Point3d(este, norte, alt))
                        {
                            Layer = capaPuntos
                        };
                        // The point carries the full elevation, while the block reference below is
                        // always placed at z = 0.
                        ms.AppendEntity(punto);
                        trInsert.AddNewlyCreatedDBObject(punto, true);

                        // Insertar bloque
                        BlockReference refBloque = new BlockReference(new Point3d(este, norte, 0), btr.ObjectId)
                        {
                            Layer = capaPuntos
                        };
                        ms.AppendEntity(refBloque);
                        trInsert.AddNewlyCreatedDBObject(refBloque, true);
                        // Counts rows, not entities; each counted row adds one point and one block
                        // reference.
                        puntosInsertados++;

                        // Rellenar atributos
                        string etiq = tabla.Columns.Contains("Etiqueta") ? fila["Etiqueta"]?.ToString().Trim() ?? "" : "";
                        string desc = tabla.Columns.Contains("Descripción") ? fila["Descripción"]?.ToString().Trim() ?? "" : "";
                        // Only positive altitudes are shown. For example, 12.34567 becomes
                        // "12.346", while 0 or -3.2 leave ALT empty.
                        string altTexto = (tabla.Columns.Contains("Altitud") && alt > 0) ? alt.ToString("0.###", CultureInfo.InvariantCulture) : "";

                        // Walks every entity of the block definition; the circle and any constant
                        // attribute definitions are skipped.
                        foreach (ObjectId atId in btr)
                        {
                            if (trInsert.GetObject(atId, OpenMode.ForRead) is AttributeDefinition attDef && !attDef.Constant)
                            {
                                AttributeReference attRef = new AttributeReference();
                                // Copies the definition's properties and moves its position
                                // through the block transform, so the text follows the insertion
                                // point.
                                attRef.SetAttributeFromBlock(attDef, refBloque.BlockTransform);

                                // Any other tag keeps the definition's empty default text and is
                                // dropped by the check below.
                                switch (attDef.Tag)
                                {
                                    case "ETIQ": attRef.TextString = etiq; break;
                                    case "DESC": attRef.TextString = desc; break;
                                    case "ALT": attRef.TextString = altTexto; break;
                                }

                                // Empty attributes are not appended. Because they were never added
                                // to the database, they must be disposed here explicitly.
                                if (!string.IsNullOrEmpty(attRef.TextString))
                                {
                                    attRef.Layer = attDef.Layer;
                                    refBloque.AttributeCollection.AppendAttribute(attRef);
                                    trInsert.AddNewlyCreatedDBObject(attRef, true);
                                }
                                else
                                    attRef.Dispose();
                            }
                        }
                    }

                    // If an exception occurs before this commit, disposing the transaction
                    // discards every insertion from this import.
                    trInsert.Commit();
                }

                // Runs after the commit so the zoom extents include the new entities.
                ed.Command("._ZOOM", "_E");

                // Inserted plus omitted equals the row count of the table.
                MessageBox.Show(
                    $"Importación finalizada.\nPuntos insertados: {puntosInsertados}.\nOmitidos: {puntosOmitidos}.",
                    "Importación CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
