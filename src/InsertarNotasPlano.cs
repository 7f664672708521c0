/*
 * Builds a block of plan notes as MText and places it in the current space on the NOTAS_PLANO
 * layer. Insertar validates the input, prefixes the text with an inline font code from
 * ObtenerCodigoFuenteMText and makes sure the layer exists. It then either computes a position
 * from a selected title-block reference and inserts directly, or lets the user drag the text with
 * the nested MTextJig. Everything runs inside one document lock and one transaction, so a
 * cancelled pick or drag leaves the drawing unchanged.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace ALNOTRO
{
    public static class InsertarNotasPlano
    {
        /// <summary>
        /// notas supplies the lines, font the face and bold/italic flags, colorAci the ACI color
        /// index, juntoAlMarco chooses title-block placement over dragging, and alturaTextoUsuario
        /// the text height, which also sizes the small offset added in title-block placement.
        /// </summary>
        public static void Insertar(List<string> notas, Font font, short colorAci, bool juntoAlMarco, double alturaTextoUsuario)
        {
            if (notas == null || notas.Count == 0)
            {
                MessageBox.Show("No hay notas para insertar.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (alturaTextoUsuario <= 0)
            {
                MessageBox.Show("La altura del texto debe ser mayor que cero.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string fontCode = ObtenerCodigoFuenteMText(font);
            // For notes "A" and "B" in regular Arial, the contents become "\fArial|b0|i0;➤
            // NOTAS:\n⇛ A\n⇛ B\n" before trimming, and the single font code applies to every line.
            string textoCompleto = fontCode + "➤ NOTAS:\n";

            foreach (var linea in notas)
            {
                textoCompleto += "⇛ " + linea + "\n";
            }

            // Removes the newline left after the last note, along with any trailing whitespace in
            // that note, so the MText has no empty last line.
            textoCompleto = textoCompleto.TrimEnd();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                MessageBox.Show("No hay documento de AutoCAD activo.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Editor ed = doc.Editor;
            Database db = doc.Database;

            Color colorEntidad = Color.FromColorIndex(ColorMethod.ByAci, colorAci);

            // The lock lets the database be modified while this runs. Returning before Commit
            // disposes the transaction uncommitted, which also rolls back a layer created here.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                const string layerName = "NOTAS_PLANO";
                // The layer is ensured before either branch so both can assign it to the new
                // MText.
                if (!LayerExiste(db, layerName, tr))
                    CrearLayer(db, tr, layerName);

                Point3d pt;

                if (juntoAlMarco)
                {
                    PromptEntityOptions peo = new PromptEntityOptions("\nSelecciona el bloque de CAJETÍN (NO el marco general):");
                    peo.SetRejectMessage("\n¡Debe seleccionar un bloque de cajetín!");
                    // Passing true requires an exact BlockReference; other picks are rejected with
                    // the reject message.
                    peo.AddAllowedClass(typeof(BlockReference), true);
                    PromptEntityResult per = ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK) return;

                    ObjectId entId = per.ObjectId;
                    if (entId.ObjectClass == RXObject.GetClass(typeof(BlockReference)))
                    {
                        BlockReference blockRef = tr.GetObject(per.ObjectId, OpenMode.ForRead) as BlockReference;
                        // A dynamic block's anonymous definition has a generated name, so the name
                        // is read from the dynamic definition.
                        BlockTableRecord br = (BlockTableRecord)tr.GetObject(blockRef.IsDynamicBlock ? blockRef.DynamicBlockTableRecord : blockRef.BlockTableRecord, OpenMode.ForRead);
                        // Default escala, kept when the block name has no ESC_ part.
                        double escala = 1000.0;
                        string blockName = br.Name;
                        string prefix = "ESC_";
                        // The number after ESC_ runs up to the next underscore or the end of the
                        // name: "CAJ_ESC_500_A" gives "500" and "CAJ_ESC_250" gives "250".
                        int indexStart = blockName.IndexOf(prefix);
                        if (indexStart >= 0)
                        {
                            int indexEnd = blockName.IndexOf('_', indexStart + prefix.Length);
                            if (indexEnd == -1) indexEnd = blockName.Length;
                            string escalaStr = blockName.Substring(indexStart + prefix.Length, indexEnd - (indexStart + prefix.Length));
                            escalaStr = escalaStr.Replace('_', '.');
                            // A failed parse sets escala to 0, which the next check turns back
                            // into 1000, as it does any value below 0.1.
                            double.TryParse(escalaStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out escala);
                            if (escala < 0.1) escala = 1000.0;
                        }
                        // Offsets grow linearly with escala. At 1000 the X and Y offsets are 2.82
                        // each and the upward shift is 45.28, so before the nudge the text starts
                        // 2.82 right of and 48.10 above the block's insertion point.
                        double baseX_estatico = 10 * 0.00028199999999999997;
                        double offsetX_mm_fijo = baseX_estatico * escala;
                        double baseY_estatico = 10 * 0.00028199999999999997;
                        double offsetY_mm_fijo = baseY_estatico * escala;
                        double baseSubir_estatico = 160 * 0.00028299999999999996;
                        double offsetSubir_mm_fijo = baseSubir_estatico * escala;
                        Point3d cajPos = blockRef.Position;
                        double dinamicoX = cajPos.X + offsetX_mm_fijo;
                        double dinamicoY = cajPos.Y + offsetY_mm_fijo + offsetSubir_mm_fijo;
                        // The nudge scales with text height: at a height of 2.5 the text moves a
                        // further 1.75 right and 1.5 up.
                        double nudgeX = alturaTextoUsuario * 0.7;
                        double nudgeY = alturaTextoUsuario * 0.6;
                        // Z is set to 0 whatever the block's elevation.
                        pt = new Point3d(dinamicoX + nudgeX, dinamicoY + nudgeY, 0);

                        // Uses whichever space is current, model or paper.
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                        MText mtext = new MText();

                        mtext.Location = pt;
                        mtext.TextHeight = alturaTextoUsuario;
                        mtext.Color = colorEntidad; // Usar la variable convertida
                        mtext.Contents = textoCompleto;
                        mtext.Layer = layerName;
                        // Bottom-left attachment makes the computed point the lower-left corner of
                        // the text, so the notes grow upward from it.
                        mtext.Attachment = AttachmentPoint.BottomLeft;
                        // Uses the drawing's current text style, and the inline font code in
                        // Contents overrides its font.
                        mtext.TextStyleId = db.Textstyle;

                        ms.AppendEntity(mtext);
                        tr.AddNewlyCreatedDBObject(mtext, true);

                        // In this branch the MText is committed straight away, with no drag.
                        tr.Commit();
                        ed.WriteMessage("\nNotas insertadas correctamente en el cajetín.");
                    }
                    else { MessageBox.Show("Debe seleccionar el BLOQUE del cajetín, no la polilínea del marco.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
                else
                {
                    // The drag starts from the center of the current view.
                    ViewTableRecord view = ed.GetCurrentView();
                    double centroX = view.CenterPoint.X;
                    double centroY = view.CenterPoint.Y;
                    pt = new Point3d(centroX, centroY, 0);

                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    MText mtext = new MText();
                    mtext.Location = pt;
                    mtext.TextHeight = alturaTextoUsuario;
                    mtext.Color = colorEntidad; // Usar la variable convertida
                    mtext.Contents = textoCompleto;
                    mtext.Layer = layerName;
                    mtext.Attachment = AttachmentPoint.BottomLeft;
                    mtext.TextStyleId = db.Textstyle;

                    // This resolves to the nested private MTextJig below, which takes precedence
                    // over the public class of the same name inside this class.
                    MTextJig jig = new MTextJig(mtext, pt);
                    var promptResult = ed.Drag(jig);

                    // The MText is added only on a confirmed pick. Otherwise it is disposed
                    // because it never became database-resident, and the transaction ends
                    // uncommitted.
                    if (promptResult.Status == PromptStatus.OK)
                    {
                        // Set from the jig's last sampled point so the stored location matches the
                        // final click.
                        mtext.Location = jig.InsertedPoint;
                        ms.AppendEntity(mtext);
                        tr.AddNewlyCreatedDBObject(mtext, true);
                        tr.Commit();
                        ed.WriteMessage("\nNotas insertadas correctamente.");
                    }
                    else
                    {
                        mtext.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// A read-only check, so the layer table is opened for write only when a layer must be
        /// added.
        /// </summary>
        private static bool LayerExiste(Database db, string nombre, Transaction tr)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            return lt.Has(nombre);
        }

        private static void CrearLayer(Database db, Transaction tr, string nombre)
        {
            // Has is checked again after opening for write, so a name already present is never
            // added twice.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            if (!lt.Has(nombre))
            {
                LayerTableRecord ltr = new LayerTableRecord
                {
                    Name = nombre,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, 7)
                };
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        /// <summary>
        /// Produces an MText inline font code; for example, bold Arial gives "\fArial|b1|i0;".
        /// </summary>
        private static string ObtenerCodigoFuenteMText(Font font)
        {
            string fuente = font.Name;
            string negrita = font.Style.HasFlag(FontStyle.Bold) ? "1" : "0";
            string italica = font.Style.HasFlag(FontStyle.Italic) ? "1" : "0";
            return $"\\f{fuente}|b{negrita}|i{italica};";
        }

        /// <summary>
        /// Drags the given MText by moving its Location on every redraw, so the object itself ends
        /// at the last cursor point. Only Insertar's free-placement branch uses it.
        /// </summary>
        private class MTextJig : DrawJig
        {
            private readonly MText _mtext;
            private Point3d _insertPoint;

            public MTextJig(MText mtext, Point3d basePoint)
            {
                _mtext = mtext;
                _insertPoint = basePoint;
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions jppo = new JigPromptPointOptions("\nMueva y haga clic para insertar las notas:");
                // Because each sample replaces _insertPoint, the rubber-band line is anchored at
                // the previous sample rather than at the starting view center.
                jppo.BasePoint = _insertPoint;
                jppo.UseBasePoint = true;
                jppo.Cursor = CursorType.RubberBand;
                PromptPointResult ppr = prompts.AcquirePoint(jppo);

                if (ppr.Status != PromptStatus.OK)
                    return SamplerStatus.Cancel;

                if (_insertPoint == ppr.Value)
                    return SamplerStatus.NoChange;

                _insertPoint = ppr.Value;
                return SamplerStatus.OK;
            }

            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                _mtext.Location = _insertPoint;
                draw.Geometry.Draw(_mtext);
                return true;
            }

            public Point3d InsertedPoint => _insertPoint;
        }
    }
}
