/*
 * Defines an AutoCAD command that draws a plan frame with a title block (cajetín) at a chosen
 * scale and lets the user place it with a jig. Sizes come either from palette settings in
 * SettingsManager, where the plan size is given and the paper size is derived, or from the last
 * used paper size plus a prompted scale, where the plan size is derived. Paper centimetres become
 * drawing units by dividing by 100 and multiplying by the scale denominator. The frame and title
 * block geometry is built once per parameter set as a named block definition and reused later.
 * When the palette set the values, the fields of MachoteActual are also written as loose texts.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;

namespace ALNOTRO
{
    /// <summary>
    /// Holds the AGREGARPLANOCAJETIN command and its geometry helpers; it keeps no instance state,
    /// so every size is worked out again on each run.
    /// </summary>
    public class AgregarPlanoCajetin
    {
        /// <summary>
        /// Prefix for generated block names; the parameter suffix added to it decides whether a
        /// definition is reused.
        /// </summary>
        private const string NombreBaseBloqueMarcoCajetin = "MARCO_CAJETIN_ESTANDAR_V1";
        /// <summary>
        /// Gap in paper centimetres between the frame corner and the title block, used for both the
        /// left and the bottom side.
        /// </summary>
        internal const double MARGEN_CAJETIN_CM_DEFAULT = 0.282;

        /// <summary>
        /// Reference width and height against which the fixed offsets of the inner lines are
        /// expressed as fractions, so the lines scale with the real title block size.
        /// </summary>
        private const double anchoCajetinOriginalProporcionesCm = 21.554;
        private const double altoCajetinOriginalProporcionesCm = 4.6;

        /// <summary>
        /// Size of the drawn title block on paper, in centimetres; it is scaled by the denominator,
        /// so at 1:1000 it is 214.77 by 45.28 units.
        /// </summary>
        private const double ANCHO_BASE_CAJETIN_CM = 21.477;
        private const double ALTO_BASE_CAJETIN_CM = 4.528;
        /// <summary>
        /// Corner radius on paper; at 1:1000 it becomes 1.5 units, well below half of either side,
        /// so it is not clamped.
        /// </summary>
        private const double RADIO_ESQUINA_CAJETIN_CM = 0.15;

        /// <summary>
        /// Runs the whole flow in one call: it resolves sizes, builds or finds the block, lets the
        /// user drag it, inserts it and adds texts inside one transaction.
        /// </summary>
        [CommandMethod("AGREGARPLANOCAJETIN")]
        public void InsertarPlanoConCajetin()
        {
            // With no active document there is no editor or database to work on, so the command
            // ends silently.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            double anchoPlano, altoPlano;
            double anchoPapelCm, altoPapelCm;
            double escalaDenominadorUsada;
            short colorMarcoActual, colorCajetinActual;
            double grosorMarcoActualCm, grosorCajetinActualCm;
            // The flag is kept here because the reset below clears it before the texts are placed.
            bool definidoPorPaleta = SettingsManager.DefinidoPorPaleta;

            // Palette path: the plan size is already in drawing units, so the paper size is found
            // by reversing the scale conversion.
            if (definidoPorPaleta)
            {
                anchoPlano = SettingsManager.AnchoPlanoEscalado;
                altoPlano = SettingsManager.AltoPlanoEscalado;
                escalaDenominadorUsada = SettingsManager.EscalaDenominadorSeleccionada;
                colorMarcoActual = SettingsManager.ColorMarcoActual;
                colorCajetinActual = SettingsManager.ColorCajetinActual;
                grosorMarcoActualCm = SettingsManager.GrosorMarcoActualCm;
                grosorCajetinActualCm = SettingsManager.GrosorCajetinActualCm;
                // A stored scale of zero or below would make the divisions below meaningless, so
                // it falls back to the default scale, or to 1 if that is not positive either.
                if (escalaDenominadorUsada <= 0)
                {
                    escalaDenominadorUsada = SettingsManager.EscalaPredeterminadaPlano > 0 ? SettingsManager.EscalaPredeterminadaPlano : 1;
                }
                // For example, a 320 unit wide plan at scale 1000 gives 320 / 1000 × 100 = 32 cm
                // of paper.
                anchoPapelCm = anchoPlano / escalaDenominadorUsada * 100.0;
                altoPapelCm = altoPlano / escalaDenominadorUsada * 100.0;
                // Settings are cleared right after being read, so the next run without the palette
                // falls to the prompt branch. Text insertion further down uses the flag as read
                // above, before this reset.
                SettingsManager.ResetPlanoSettings();
            }
            else
            {
                // Expects text such as "32x44cm"; removing "cm", trimming and splitting on 'x'
                // gives two numbers. These are parsed with the invariant culture, so a dot is the
                // decimal mark.
                string[] partesPapeles = SettingsManager.LastUsedPaperSize.Replace("cm", "").Trim().Split('x');
                if (partesPapeles.Length == 2 && double.TryParse(partesPapeles[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out anchoPapelCm) && double.TryParse(partesPapeles[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out altoPapelCm))
                {
                    // The stored size is read as width by height; for horizontal orientation the
                    // two values are swapped.
                    if (SettingsManager.LastUsedOrientation == "Horizontal")
                    {
                        double temp = altoPapelCm; altoPapelCm = anchoPapelCm; anchoPapelCm = temp;
                    }
                }
                else
                {
                    // When the stored size cannot be parsed, 32 × 44 cm is used instead, and the
                    // orientation swap still applies.
                    anchoPapelCm = 32.0; altoPapelCm = 44.0;
                    if (SettingsManager.LastUsedOrientation == "Horizontal")
                    {
                        double temp = altoPapelCm; altoPapelCm = anchoPapelCm; anchoPapelCm = temp;
                    }
                }

                // Zero and negative values are refused by the prompt itself, so the denominator is
                // always positive in this branch. The default is the configured scale if positive,
                // otherwise 1000.
                PromptDoubleOptions pd = new PromptDoubleOptions("\nIngrese el denominador de la escala (ej. 1000): ")
                { 
                    AllowNegative = false, AllowZero = false,
                    DefaultValue = SettingsManager.EscalaPredeterminadaPlano > 0 ? SettingsManager.EscalaPredeterminadaPlano : 1000.0
                };
                PromptDoubleResult escalaResult = ed.GetDouble(pd);
                // Cancelling here returns before any transaction starts, so nothing is written to
                // the drawing.
                if (escalaResult.Status != PromptStatus.OK) return;
                escalaDenominadorUsada = escalaResult.Value;
                // For example, 32 × 44 cm at 1:1000 gives a 320 by 440 unit plan.
                anchoPlano = (anchoPapelCm / 100.0) * escalaDenominadorUsada;
                altoPlano = (altoPapelCm / 100.0) * escalaDenominadorUsada;
                // Without the palette, the colours and widths come from the stored defaults and
                // not from the current values.
                colorMarcoActual = SettingsManager.ColorMarcoPredeterminado;
                colorCajetinActual = SettingsManager.ColorCajetinPredeterminado;
                grosorMarcoActualCm = SettingsManager.GrosorMarcoPredeterminadoCm;
                grosorCajetinActualCm = SettingsManager.GrosorCajetinPredeterminadoCm;
            }

            // Line widths are given in paper centimetres and scaled the same way; for example,
            // 0.05 cm at 1:1000 gives a constant width of 0.5 units.
            double anchoConstanteMarco = (grosorMarcoActualCm / 100.0) * escalaDenominadorUsada;
            double anchoConstanteCajetin = (grosorCajetinActualCm / 100.0) * escalaDenominadorUsada;

            // At 1:1000 the 0.282 cm gap becomes 2.82 units from the frame's left and bottom
            // edges.
            double margenIzquierdoCajetin = (MARGEN_CAJETIN_CM_DEFAULT / 100.0) * escalaDenominadorUsada;
            double margenInferiorCajetin = (MARGEN_CAJETIN_CM_DEFAULT / 100.0) * escalaDenominadorUsada;

            // Widths and the gap are formatted with fixed decimals and dots turned into
            // underscores, so equal values always produce the same name text.
            string grosorMarcoStr = grosorMarcoActualCm.ToString("F2", CultureInfo.InvariantCulture).Replace('.', '_');
            string grosorCajetinStr = grosorCajetinActualCm.ToString("F2", CultureInfo.InvariantCulture).Replace('.', '_');
            string margenCajetinStr = MARGEN_CAJETIN_CM_DEFAULT.ToString("F3", CultureInfo.InvariantCulture).Replace('.', '_');
            string cajDimStr = $"{ANCHO_BASE_CAJETIN_CM.ToString("F3", CultureInfo.InvariantCulture).Replace('.', '_')}x{ALTO_BASE_CAJETIN_CM.ToString("F4", CultureInfo.InvariantCulture).Replace('.', '_')}";

            // Every value that affects the geometry is encoded in the name, so a drawing keeps one
            // definition per distinct combination. Running again with the same values reuses the
            // existing block instead of redrawing it.
            string nombreBloqueAUsar = NombreBaseBloqueMarcoCajetin +
                                     $"_P{anchoPapelCm.ToString(CultureInfo.InvariantCulture).Replace('.', '_')}x{altoPapelCm.ToString(CultureInfo.InvariantCulture).Replace('.', '_')}" +
                                     $"_ESC_{escalaDenominadorUsada.ToString(CultureInfo.InvariantCulture).Replace('.', '_')}" +
                                     $"_CM{colorMarcoActual}_CC{colorCajetinActual}_" +
                                     $"GM{grosorMarcoStr}_GC{grosorCajetinStr}_SEP{margenCajetinStr}_CAJ{cajDimStr}";

            double anchoCajetinEscalado = (ANCHO_BASE_CAJETIN_CM / 100.0) * escalaDenominadorUsada;
            double altoCajetinEscalado = (ALTO_BASE_CAJETIN_CM / 100.0) * escalaDenominadorUsada;
            double radioEsquinaCajetinEscalado = (RADIO_ESQUINA_CAJETIN_CM / 100.0) * escalaDenominadorUsada;

            // Distance, 6.014 cm on paper, from the top of the frame down to the inner horizontal
            // line that crosses the full frame width.
            double yOffsetLineaSupEscalado = (6.014 / 100.0) * escalaDenominadorUsada;

            // All database changes, including a newly created block definition, live in this
            // transaction, so an abort on cancel or error leaves the drawing untouched.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Returns the id of an existing definition with this name or builds a new one;
                    // it must run before the reference is created, because the reference needs the
                    // id.
                    ObjectId btrMarcoCajetinId = CrearOObtenerDefBloqueMarcoCajetin(
                        db, tr,
                        nombreBloqueAUsar, anchoPlano, altoPlano,
                        anchoCajetinEscalado, altoCajetinEscalado, radioEsquinaCajetinEscalado,
                        margenIzquierdoCajetin, margenInferiorCajetin,
                        anchoConstanteMarco, anchoConstanteCajetin,
                        colorMarcoActual, colorCajetinActual,
                        yOffsetLineaSupEscalado);

                    // The reference starts at the origin; the jig supplies the final point, which
                    // is then written into Position.
                    BlockReference br = new BlockReference(Point3d.Origin, btrMarcoCajetinId);
                    BlockReferenceJig jig = new BlockReferenceJig(br, tr);
                    // If the drag is not accepted, aborting also discards a block definition
                    // created just above in this transaction.
                    if (ed.Drag(jig).Status != PromptStatus.OK) { tr.Abort(); return; }

                    Point3d puntoInsercion = jig.InsertedPoint;
                    // The current space is opened for writing once and used both for the block
                    // reference and for every text below.
                    var currentSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    br.Position = puntoInsercion;
                    currentSpace.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);

                    // ====== TEXTOS ======
                    if (definidoPorPaleta)
                    {
                        // Texts are added as separate entities in the current space, not inside
                        // the block, so their coordinates are absolute and are offset from the
                        // insertion point.
                        SettingsManager.MachoteData machoteActual = SettingsManager.MachoteActual;
                        if (machoteActual != null)
                        {
                            // The text colour is built from the stored ARGB value and not from an
                            // ACI index like the frame.
                            Color colorTexto = Color.FromColor(System.Drawing.Color.FromArgb(machoteActual.ColorTextoArgb));

                            double textoX_cm = 0.50;
                            double textoY_primera_linea_offset_cm = 0.50;  // igual
                            double espaciado_lineas_texto_cm = 1.50;

                            // The first line starts 0.5 cm to the right of the title block's left
                            // edge and 0.5 cm below its top edge. At 1:1000 with the jig at the
                            // origin that is x = 2.82 + 5 = 7.82 and y = 2.82 + 45.28 − 5 = 43.1.
                            double textoX = puntoInsercion.X + margenIzquierdoCajetin + textoX_cm / 100.0 * escalaDenominadorUsada;
                            double textoY_actual = puntoInsercion.Y + margenInferiorCajetin + altoCajetinEscalado - textoY_primera_linea_offset_cm / 100.0 * escalaDenominadorUsada;
                            // The line pitch of 1.5 cm on paper equals the text height passed to
                            // generarTexto, so at 1:1000 both are 15 units.
                            double espaciado_lineas_en_dibujo = espaciado_lineas_texto_cm / 100.0 * escalaDenominadorUsada;

                            // Each call places one line and the next line moves down by one pitch;
                            // the order of the calls is the top-to-bottom order of the lines.
                            generarTexto("SITUADO EN: " + machoteActual.SituadoEn, textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto(string.Format("{0}° {1}", machoteActual.DistritoNum, machoteActual.DistritoNombre), textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto(string.Format("{0}° {1}", machoteActual.CantonNum, machoteActual.CantonNombre), textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto(string.Format("{0}° {1}", machoteActual.ProvinciaNum, machoteActual.ProvinciaNombre), textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto($"{machoteActual.TipoInscripcion} N°: {machoteActual.FolioRealNum}", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto($"ÁREA REGISTRO: {machoteActual.AreaSegunRegistro}", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto($"ID PREDIAL: {machoteActual.IdentificadorPredial}", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto($"PROFESIONAL: {machoteActual.ProfesionalResponsable}", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            // Null additional information is written as an empty text, so a line
                            // is still placed and the following lines keep their spacing.
                            generarTexto(machoteActual.InfoAdicionalProfesional ?? "", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto("ESCALA: " + machoteActual.EscalaTextoMachote, textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto($"ARCHIVO: {machoteActual.NombreArchivoDWG}", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto($"FECHA: {machoteActual.FechaTexto}", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                            textoY_actual -= espaciado_lineas_en_dibujo;
                            generarTexto($"PROTOCOLO: TOMO {machoteActual.ProtocoloTomo} / FOLIO {machoteActual.ProtocoloFolio}", textoX, textoY_actual, 1.5, escalaDenominadorUsada, tr, currentSpace, colorTexto);
                        }
                    }

                    // Commit happens only after the reference and all texts are added, so a
                    // failure in any text discards the whole insertion.
                    tr.Commit();
                    ed.WriteMessage($"\nBloque '{nombreBloqueAUsar}' insertado. Escala: 1:{escalaDenominadorUsada}. Cajetín (base): {ANCHO_BASE_CAJETIN_CM:F3}cm x {ALTO_BASE_CAJETIN_CM:F4}cm.");
                    // This message uses the same palette flag and the same null check of
                    // MachoteActual as the text block above.
                    if (definidoPorPaleta && SettingsManager.MachoteActual != null) ed.WriteMessage($"\nTextos del machote insertados.");
                }
                catch (System.Exception ex)
                {
                    // The message and stack trace are shown on the command line, and the abort
                    // rolls back everything done in this run.
                    ed.WriteMessage("\nError al insertar marco, cajetín o textos: " + ex.Message + "\n" + ex.StackTrace);
                    tr.Abort();
                }
            }
        }

        /// <summary>
        /// Looks the name up in the block table and returns the existing id without checking its
        /// contents, relying on the name to encode the geometry. Otherwise it builds the frame, the
        /// rounded title block and the inner lines in block coordinates, with the frame's
        /// lower-left corner at the origin.
        /// </summary>
        private ObjectId CrearOObtenerDefBloqueMarcoCajetin(
            Database db, Transaction tr,
            string nombreBloqueAUsar, double anchoPlano, double altoPlano,
            double anchoCajetin, double altoCajetin, double radioEsquinaCajetin,
            double margenIzquierdoCajetin, double margenInferiorCajetin,
            double anchoConstanteMarco, double anchoConstanteCajetin,
            short colorMarcoIndex, short colorCajetinIndex, double yOffsetLineaMarcoSuperiorEscalado)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead, false);
            ObjectId marcoCajetinId;

            // The block table is opened for read and raised to write only when a definition must
            // be added, then lowered again after the add.
            if (!bt.Has(nombreBloqueAUsar))
            {
                bt.UpgradeOpen();
                BlockTableRecord btrMarcoCajetin = new BlockTableRecord { Name = nombreBloqueAUsar, Origin = Point3d.Origin };

                // MARCO
                Polyline marco = new Polyline();
                // The frame runs from (0,0) to (anchoPlano, altoPlano), so the insertion point of
                // the block is the frame's lower-left corner.
                marco.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                marco.AddVertexAt(1, new Point2d(anchoPlano, 0), 0, 0, 0);
                marco.AddVertexAt(2, new Point2d(anchoPlano, altoPlano), 0, 0, 0);
                marco.AddVertexAt(3, new Point2d(0, altoPlano), 0, 0, 0);
                marco.Closed = true;
                marco.Color = Color.FromColorIndex(ColorMethod.ByAci, colorMarcoIndex);
                marco.ConstantWidth = anchoConstanteMarco;
                btrMarcoCajetin.AppendEntity(marco);

                // The inner line is measured down from the frame top; at 1:1000 and 440 units tall
                // it lies at y = 440 − 60.14 = 379.86.
                double yLineaMarcoSuperior = altoPlano - yOffsetLineaMarcoSuperiorEscalado;
                Polyline lineaInternaSuperiorMarco = new Polyline();
                lineaInternaSuperiorMarco.AddVertexAt(0, new Point2d(0, yLineaMarcoSuperior), 0, 0, 0);
                lineaInternaSuperiorMarco.AddVertexAt(1, new Point2d(anchoPlano, yLineaMarcoSuperior), 0, 0, 0);
                lineaInternaSuperiorMarco.Color = Color.FromColorIndex(ColorMethod.ByAci, colorMarcoIndex);
                lineaInternaSuperiorMarco.ConstantWidth = anchoConstanteMarco;
                btrMarcoCajetin.AppendEntity(lineaInternaSuperiorMarco);

                // CAJETÍN
                Point2d esquinaInferiorIzquierdaCajetin = new Point2d(margenIzquierdoCajetin, margenInferiorCajetin);
                double cajetinInferiorX = esquinaInferiorIzquierdaCajetin.X;
                double cajetinInferiorY = esquinaInferiorIzquierdaCajetin.Y;
                double cajetinSuperiorX = cajetinInferiorX + anchoCajetin;
                double cajetinSuperiorY = cajetinInferiorY + altoCajetin;

                Polyline rectanguloCajetin = new Polyline();
                // A bulge equal to the tangent of a quarter of the sweep angle gives 90° arcs,
                // about 0.4142; the positive sign makes the arcs run counter-clockwise.
                double bulge = Math.Tan(Math.PI / 8.0);
                double radio = radioEsquinaCajetin;
                // A radius larger than half of either side is shrunk to 90% of the smaller half so
                // that opposite corner arcs cannot overlap; a result below 1e-6 turns into square
                // corners.
                if (radio > anchoCajetin / 2.0 || radio > altoCajetin / 2.0)
                {
                    radio = Math.Min(anchoCajetin / 2.0, altoCajetin / 2.0) * 0.9;
                    if (radio < 1e-6) radio = 0;
                }

                if (radio > 1e-6)
                {
                    // The eight vertices go counter-clockwise from the left side. Each vertex with
                    // a bulge starts a corner arc that ends on the next vertex, and each straight
                    // side joins one arc end to the next arc start.
                    rectanguloCajetin.AddVertexAt(0, new Point2d(cajetinInferiorX, cajetinInferiorY + radio), bulge, 0, 0);
                    rectanguloCajetin.AddVertexAt(1, new Point2d(cajetinInferiorX + radio, cajetinInferiorY), 0, 0, 0);
                    rectanguloCajetin.AddVertexAt(2, new Point2d(cajetinSuperiorX - radio, cajetinInferiorY), bulge, 0, 0);
                    rectanguloCajetin.AddVertexAt(3, new Point2d(cajetinSuperiorX, cajetinInferiorY + radio), 0, 0, 0);
                    rectanguloCajetin.AddVertexAt(4, new Point2d(cajetinSuperiorX, cajetinSuperiorY - radio), bulge, 0, 0);
                    rectanguloCajetin.AddVertexAt(5, new Point2d(cajetinSuperiorX - radio, cajetinSuperiorY), 0, 0, 0);
                    rectanguloCajetin.AddVertexAt(6, new Point2d(cajetinInferiorX + radio, cajetinSuperiorY), bulge, 0, 0);
                    rectanguloCajetin.AddVertexAt(7, new Point2d(cajetinInferiorX, cajetinSuperiorY - radio), 0, 0, 0);
                }
                else
                {
                    // Plain rectangle, used when the radius is zero or too small to draw.
                    rectanguloCajetin.AddVertexAt(0, new Point2d(cajetinInferiorX, cajetinInferiorY), 0, 0, 0);
                    rectanguloCajetin.AddVertexAt(1, new Point2d(cajetinSuperiorX, cajetinInferiorY), 0, 0, 0);
                    rectanguloCajetin.AddVertexAt(2, new Point2d(cajetinSuperiorX, cajetinSuperiorY), 0, 0, 0);
                    rectanguloCajetin.AddVertexAt(3, new Point2d(cajetinInferiorX, cajetinSuperiorY), 0, 0, 0);
                }
                rectanguloCajetin.Closed = true;
                rectanguloCajetin.Color = Color.FromColorIndex(ColorMethod.ByAci, colorCajetinIndex);
                rectanguloCajetin.ConstantWidth = anchoConstanteCajetin;
                btrMarcoCajetin.AppendEntity(rectanguloCajetin);

                // LÍNEAS INTERNAS
                double lineaVerticalPrimeraX = cajetinInferiorX + (5.366 / anchoCajetinOriginalProporcionesCm) * anchoCajetin;
                double lineaVerticalSegundaX = cajetinInferiorX + (11.94 / anchoCajetinOriginalProporcionesCm) * anchoCajetin;
                double lineaVerticalTerceraX = cajetinInferiorX + (17.582 / anchoCajetinOriginalProporcionesCm) * anchoCajetin;
                double lineaHorizontalIzqY = cajetinInferiorY + (1.965 / altoCajetinOriginalProporcionesCm) * altoCajetin;
                double lineaHorizontalDerYSup = cajetinInferiorY + (2.194 / altoCajetinOriginalProporcionesCm) * altoCajetin;
                double lineaHorizontalDerYInf = cajetinInferiorY + (3.326 / altoCajetinOriginalProporcionesCm) * altoCajetin;

                // Shared helper for every inner segment, giving each the title block colour and
                // width and putting it into the new definition and not into model space.
                Action<Point2d, Point2d> dibujarSegmento = (start, end) =>
                {
                    Polyline p = new Polyline();
                    p.AddVertexAt(0, start, 0, 0, 0);
                    p.AddVertexAt(1, end, 0, 0, 0);
                    p.Color = Color.FromColorIndex(ColorMethod.ByAci, colorCajetinIndex);
                    p.ConstantWidth = anchoConstanteCajetin;
                    btrMarcoCajetin.AppendEntity(p);
                };

                // Three vertical lines cross the full height and split the title block into four
                // columns; the horizontal lines below span only the leftmost, rightmost or third
                // column.
                dibujarSegmento(new Point2d(lineaVerticalPrimeraX, cajetinInferiorY), new Point2d(lineaVerticalPrimeraX, cajetinSuperiorY));
                dibujarSegmento(new Point2d(lineaVerticalSegundaX, cajetinInferiorY), new Point2d(lineaVerticalSegundaX, cajetinSuperiorY));
                dibujarSegmento(new Point2d(lineaVerticalTerceraX, cajetinInferiorY), new Point2d(lineaVerticalTerceraX, cajetinSuperiorY));
                dibujarSegmento(new Point2d(cajetinInferiorX, lineaHorizontalIzqY), new Point2d(lineaVerticalPrimeraX, lineaHorizontalIzqY));
                dibujarSegmento(new Point2d(lineaVerticalTerceraX, lineaHorizontalDerYSup), new Point2d(cajetinSuperiorX, lineaHorizontalDerYSup));
                dibujarSegmento(new Point2d(lineaVerticalTerceraX, lineaHorizontalDerYInf), new Point2d(cajetinSuperiorX, lineaHorizontalDerYInf));
                dibujarSegmento(new Point2d(lineaVerticalSegundaX, lineaHorizontalDerYInf), new Point2d(lineaVerticalTerceraX, lineaHorizontalDerYInf));

                // These values are also paper centimetres measured against the reference
                // proportions, and they set the length and height of three more horizontal
                // segments.
                double anchoTextoPeqLogico = 3.714;
                double anchoTextoInfLogico = 4.451;
                double alturaTextoPeqLogico = 0.8;
                double alturaTextoInfLogico = 0.22;
                double alturaTextoInfSuperiorLogico = 0.385;

                double anchoColumnaIntermedia = lineaVerticalTerceraX - lineaVerticalSegundaX;
                // Centres a segment in its column: start = column left + (column width − segment
                // width) / 2, with the segment width scaled like the other offsets.
                double textoPeqIniX = lineaVerticalSegundaX + (anchoColumnaIntermedia - (anchoTextoPeqLogico / anchoCajetinOriginalProporcionesCm) * anchoCajetin) / 2;
                double textoPeqIniY = cajetinInferiorY + (alturaTextoPeqLogico / altoCajetinOriginalProporcionesCm) * altoCajetin;
                double textoInfIniY = cajetinInferiorY + (alturaTextoInfLogico / altoCajetinOriginalProporcionesCm) * altoCajetin;
                double textoInfSuperiorIniY = cajetinInferiorY + (alturaTextoInfSuperiorLogico / altoCajetinOriginalProporcionesCm) * altoCajetin;
                double anchoColumnaIzquierda = lineaVerticalPrimeraX - cajetinInferiorX;
                double textoInfIniX = cajetinInferiorX + (anchoColumnaIzquierda - (anchoTextoInfLogico / anchoCajetinOriginalProporcionesCm) * anchoCajetin) / 2;

                // Although their names mention text, these three calls draw plain line segments,
                // one in the third column and two in the leftmost column.
                dibujarSegmento(new Point2d(textoPeqIniX, textoPeqIniY), new Point2d(textoPeqIniX + (anchoTextoPeqLogico / anchoCajetinOriginalProporcionesCm) * anchoCajetin, textoPeqIniY));
                dibujarSegmento(new Point2d(textoInfIniX, textoInfIniY), new Point2d(textoInfIniX + (anchoTextoInfLogico / anchoCajetinOriginalProporcionesCm) * anchoCajetin, textoInfIniY));
                dibujarSegmento(new Point2d(textoInfIniX, textoInfSuperiorIniY), new Point2d(textoInfIniX + (anchoTextoInfLogico / anchoCajetinOriginalProporcionesCm) * anchoCajetin, textoInfSuperiorIniY));

                // The definition is added to the block table and registered with the transaction
                // only after all its entities are appended.
                marcoCajetinId = bt.Add(btrMarcoCajetin);
                tr.AddNewlyCreatedDBObject(btrMarcoCajetin, true);
                bt.DowngradeOpen();
            }
            else
            {
                // Existing definition: the indexer returns its id, and no geometry is compared
                // with the current parameters.
                marcoCajetinId = bt[nombreBloqueAUsar];
            }
            return marcoCajetinId;
        }

        /// <summary>
        /// Creates one single-line text whose height is given in paper centimetres, so 1.5 cm at
        /// 1:1000 becomes 15 units. It adds the text to the given space and registers it with the
        /// transaction, so the caller must pass a space already opened for writing.
        /// </summary>
        private static void generarTexto(string contenido, double x_pos, double y_pos, double alturaEnCmParaPapel,
                                       double escalaDenominador, Transaction transaction, BlockTableRecord currentSpace,
                                       Color colorTexto)
        {
            DBText texto = new DBText();
            // The position is the text's insertion point with z set to 0; no alignment is set, so
            // the caller's coordinates are used as given.
            texto.Position = new Point3d(x_pos, y_pos, 0);
            texto.Height = (alturaEnCmParaPapel / 100.0) * escalaDenominador;
            texto.TextString = contenido;
            texto.Color = colorTexto;
            currentSpace.AppendEntity(texto);
            transaction.AddNewlyCreatedDBObject(texto, true);
        }
    }
}
