/*
 * Fills the data fields of a title-block frame already placed in the drawing with single-line
 * texts taken from a manual-entry form. The command shows the form, then InsertarDesdeFormulario
 * asks the user to pick the frame's block reference, reads the drawing scale from its block
 * definition name and offsets an origin from the insertion point. Each field is then drawn through
 * InsertarTextoEnCajetin, which turns a cell given in sheet centimetres relative to that origin
 * into drawing units and centres the text in it. The CAJETIN_DATOS layer, any new text style and
 * all texts are created in one transaction committed at the end. The area value with its raised
 * "m2" also opens a nested transaction, used only to measure text widths.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Linq;

namespace ALNOTRO
{
    public class InsertarCajetinDatos
    {
        /// <summary>
        /// Registered as an AutoCAD command; data is inserted only when the dialog closes with OK,
        /// so cancelling or closing the form leaves the drawing untouched.
        /// </summary>
        [CommandMethod("InsertarDatosCajetin")]
        public void Ejecutar()
        {
            using var formulario = new FormularioCajetinManual();
            if (formulario.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // DatosCapturados is read after ShowDialog returns but before the using declaration
            // disposes the form at the end of the method.
            InsertarDesdeFormulario(formulario.DatosCapturados);
        }

        /// <summary>
        /// Can also be called directly with a filled CajetinManualInfo. Returns silently when there
        /// is no active document, the pick is cancelled, the picked object is not a block reference
        /// or its definition cannot be opened; a name without a scale tag prints a message and
        /// returns. Nothing reaches the drawing until the single Commit at the end of the
        /// transaction.
        /// </summary>
        public static void InsertarDesdeFormulario(CajetinManualInfo datos)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 1. Selección del Cajetín Maestro (MARCO_CAJETIN_ESTANDAR_V1)
            PromptEntityOptions peo = new PromptEntityOptions("\nSeleccione el bloque del cajetín (MARCO_CAJETIN_ESTANDAR_V1): ");
            peo.SetRejectMessage("\nSolo se permiten bloques de referencia.");
            // The false argument also admits types derived from BlockReference, which is why the
            // object is later cast with "as" and checked for null.
            peo.AddAllowedClass(typeof(BlockReference), false);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Opened ForRead: the frame itself is never modified, only its position and
                // definition name are used.
                BlockReference br = tr.GetObject(per.ObjectId, OpenMode.ForRead) as BlockReference;
                if (br == null) return;

                // Obtener el nombre exacto de la definición de bloque dinámico.
                // En bloques dinámicos, br.Name suele ser *U32 mientras que
                // la definición real contiene el parámetro ESC.
                BlockTableRecord btr;
                if (br.IsDynamicBlock)
                {
                    btr = tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }
                else
                {
                    btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }

                if (btr == null) return;

                // Name of the definition that carries the scale tag; for a dynamic block this is
                // the named master definition, not the anonymous one.
                string nombreBloque = btr.Name;

                // Detectar Escala desde el nombre del bloque (soporta ESC_1000 y ESC_2000)
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(nombreBloque, @"ESC_(\d+(\.\d+)?)_");
                // The pattern needs an underscore after the number: "MARCO_ESC_1000_V1" yields
                // group 1 = "1000" and "ESC_2.5_" yields "2.5", while a name ending in "ESC_1000"
                // with no trailing underscore does not match and the command stops here.
                if (!match.Success)
                {
                    ed.WriteMessage($"\nNo se pudo detectar la escala desde el nombre del bloque '{nombreBloque}'. Asegúrate que el formato sea correcto (ej. ...ESC_1000_...).");
                    return;
                }
                // InvariantCulture keeps the dot as decimal separator whatever the system locale,
                // matching the regex. Every sheet measure below becomes drawing units as cm / 100
                // * escala, so at escala 1000 one sheet centimetre is 10 units.
                double escala = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                // The regex admits only digits, so the value cannot be negative, but a tag such as
                // "ESC_0_" parses to zero; that falls back to 1 so positions and heights do not
                // collapse to zero.
                if (escala <= 0) escala = 1;

                // El marco V1 tiene "O" alejado del punto de inserción del bloque.
                double margenIzquierdoCajetin = AgregarPlanoCajetin.MARGEN_CAJETIN_CM_DEFAULT / 100.0 * escala;
                // Both margins come from the same default centimetre value of AgregarPlanoCajetin
                // converted to drawing units; a default of M cm at escala 1000 moves the origin M
                // * 10 units right of and above the insertion point.
                double margenInferiorCajetin = AgregarPlanoCajetin.MARGEN_CAJETIN_CM_DEFAULT / 100.0 * escala;

                // origenCajetin is the reference point for every cell coordinate below; Z is taken
                // from the block so the texts lie in its plane.
                Point3d origenCajetin = new Point3d(br.Position.X + margenIzquierdoCajetin, br.Position.Y + margenInferiorCajetin, br.Position.Z);

                // 2. Asegurar la tabla de Layers
                string layerCajetin = "CAJETIN_DATOS";
                // The layer is created inside the main transaction, so it is kept only together
                // with the texts when the final Commit runs.
                if (!LayerExiste(db, layerCajetin, tr))
                {
                    CrearLayer(db, tr, layerCajetin);
                }

                // Texts go into the current space, not into the block definition, so they are
                // separate entities laid over the frame; the record is opened ForWrite once and
                // passed to every call below.
                BlockTableRecord espacioActual = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // 3. Obtener el estilo de texto seleccionado en CajetinManual
                string styleName = datos.TipoFuente;
                if (string.IsNullOrWhiteSpace(styleName))
                {
                    // A blank font choice falls back to the stored setting, and to "Arial" when
                    // that setting is null.
                    styleName = SettingsManager.Cajetin_TextStyleName ?? "Arial";
                }

                // The same style id is applied to every text below. Cells in the following calls
                // are (x0, y0, x1, y1) in sheet centimetres from origenCajetin; the left column
                // spans x 0 to 5.366 and splits y 1.965 to 4.6 into four rows of (4.6 - 1.965) / 4
                // = 0.65875 cm, holding Situado, Distrito, Canton and Provincia from top to
                // bottom.
                ObjectId customTextStyleId = ObtenerOCrearTextStyleId(db, tr, styleName);

                // =========================================================
                // COORDENADAS RELATIVAS AL O EN CENTÍMETROS (A DENTRO)
                // =========================================================

                // --- LADO IZQUIERDO ---
                // T_SITUADO
                InsertarTextoEnCajetin(datos.Situado, 0.0, 1.965 + ((4.6-1.965)/4)*3, 5.366, 4.6, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);
                
                // T_DISTRITO
                InsertarTextoEnCajetin(datos.Distrito, 0.0, 1.965 + ((4.6-1.965)/4)*2, 5.366, 1.965 + ((4.6-1.965)/4)*3, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                // T_CANTON
                InsertarTextoEnCajetin(datos.Canton, 0.0, 1.965 + ((4.6-1.965)/4)*1, 5.366, 1.965 + ((4.6-1.965)/4)*2, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                // T_PROVINCIA
                InsertarTextoEnCajetin(datos.Provincia, 0.0, 1.965, 5.366, 1.965 + ((4.6-1.965)/4)*1, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                // --- PARTE SUPERIOR (REGISTRAL / DUMMY BLOCK) ---

                // SUPERIOR IZQ: T_NUMERO_FOLIO y cajas de AREA SEGÚN REGISTRO
                double innerX0_cm = 0.0;
                // The upper block splits a 4.6 cm span in four, innerW_cm = 1.15. Although named
                // x, these values are passed in the y slots of InsertarTextoEnCajetin, so they set
                // vertical bands inside the column from x 5.366 to 11.798.
                double innerX1_cm = 4.6;
                double innerW_cm = (innerX1_cm - innerX0_cm) / 4.0;
                double margin_cm = innerW_cm / 2.0;       // 0.575 cm de margen
                double sepLine_cm = 0.25;                 // Línea de separación vertical interna

                // Exact, case-sensitive comparison: any other TipoInscripcion, including null,
                // takes the else layout with cédula fields and slightly larger heights.
                if (datos.TipoInscripcion == "Folio Real")
                {
                    // D3: Celda 1 (D0-D0.9) -> "INFORMACION DE REGISTRO"
                    double d3_x0 = innerX0_cm + innerW_cm * 3.0 + margin_cm;
                    // Band from 3 * 1.15 + 0.575 = 4.025 up to 4.6 cm, so the text centres at
                    // 4.3125 cm; a blank InfoRegistro prints the default label.
                    double d3_x1 = innerX1_cm;
                    InsertarTextoEnCajetin(string.IsNullOrWhiteSpace(datos.InfoRegistro) ? "INFORMACION DE REGISTRO" : datos.InfoRegistro, 5.366, d3_x0, 11.798, d3_x1, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                    // D2: Celda 2 (D0.9-D2.3) -> "FOLIO REAL Nº"
                    double d2_x0 = innerX0_cm + innerW_cm * 2.0 + margin_cm;
                    // The D2 band runs from 2.875 to 3.45 cm, centre 3.1625 cm.
                    double d2_x1 = innerX0_cm + innerW_cm * 3.0; // D3 start
                    InsertarTextoEnCajetin("FOLIO REAL Nº", 5.366, d2_x0, 11.798, d2_x1, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                    // D1: Celda 3 (D2.3-D3.5) -> "NUMERO_INSCRIPCION" [Mueve a la izquierda para dejar espacio a las sub-cajas de superficie]
                    double d1_x0 = d2_x0 - 0.15; 
                    // d1_x0 = 2.725 and d1_x1 = 2.875, a 0.15 cm band centred at 2.8 cm right
                    // under the FOLIO REAL label; a blank number is still added as an empty
                    // DBText.
                    double d1_x1 = d2_x0;      // D2 start
                    InsertarTextoEnCajetin(string.IsNullOrWhiteSpace(datos.NumeroInscripcion) ? "" : datos.NumeroInscripcion, 5.366, d1_x0, 11.798, d1_x1, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);


                    // --- SUB-CAJA DE AREA SEGÚN REGISTRO (D1) ---
                    // Etiqueta Superior
                    double areaLabel_x0 = innerX0_cm + innerW_cm * 1.0 + margin_cm - sepLine_cm + 0.01;
                    // Band from 1.15 + 0.575 - 0.25 + 0.01 = 1.485 to 2.3 - 0.25 + 0.01 = 2.06 cm,
                    // centre 1.7725 cm.
                    double areaLabel_x1 = innerX0_cm + innerW_cm * 2.0 - sepLine_cm + 0.01;
                    InsertarTextoEnCajetin("AREA SEGUN REGISTRO", 5.366, areaLabel_x0, 11.798, areaLabel_x1, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                    // Texto de valor (en su propia caja, medido en tiempo de ejecución)
                    string areaTexto = string.IsNullOrWhiteSpace(datos.AreaRegistro) ? "" : datos.AreaRegistro.Trim();
                    // The value group is centred horizontally on the same 5.366 to 11.798 cell,
                    // centre 8.582 cm.
                    double areaCajaX0_cm = 5.366;
                    double areaCajaX1_cm = 11.798;
                    // areaValueX evaluates to (1.15 + 1.15 + 0.575) / 2 - 0.25 + 0.01 = 1.1975 and
                    // is used on the next line as the vertical offset in sheet centimetres; at
                    // escala 1000 the row sits 11.975 units above the origin.
                    double areaValueX = (innerX0_cm + innerW_cm * 1.0 + innerX0_cm + innerW_cm * 1.0 + margin_cm) / 2.0 - sepLine_cm + 0.01;
                    double areaValueY = origenCajetin.Y + (areaValueX / 100.0 * escala);
                    double areaValueHeight = 0.0022 * escala;
                    // At escala 1000 the value is 2.2 units tall, "m" 2.42 and the exponent
                    // 1.7424, lifted 0.847 units above the value's middle line.
                    double m2Height = areaValueHeight * 1.1;
                    double exponentHeight = m2Height * 0.72;
                    double exponentYOffset = m2Height * 0.35;

                    // Medir el ancho de cada componente con una transacción temporal
                    double textW = 0;
                    double mW = 0;
                    double superW = 0;
                    // A blank area is replaced by a single space so there is always a string to
                    // draw and measure.
                    string actualAreaText = string.IsNullOrWhiteSpace(areaTexto) ? " " : areaTexto;

                    // The three parts are placed side by side, so their widths are needed first,
                    // and GeometricExtents depends on the resolved font; throwaway copies are
                    // appended to the current space in a transaction nested in tr, measured,
                    // erased and committed, leaving no visible entities.
                    using (Transaction tempTr = db.TransactionManager.StartTransaction())
                    {
                        BlockTableRecord tempSpace = (BlockTableRecord)tempTr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        DBText tempText = new DBText { Height = areaValueHeight, TextString = actualAreaText, TextStyleId = customTextStyleId };
                        DBText tempM = new DBText { Height = m2Height, TextString = "m", TextStyleId = customTextStyleId };
                        DBText tempSuper = new DBText { Height = exponentHeight, TextString = "2", TextStyleId = customTextStyleId };

                        tempSpace.AppendEntity(tempText);
                        tempTr.AddNewlyCreatedDBObject(tempText, true);
                        tempSpace.AppendEntity(tempM);
                        tempTr.AddNewlyCreatedDBObject(tempM, true);
                        tempSpace.AppendEntity(tempSuper);
                        tempTr.AddNewlyCreatedDBObject(tempSuper, true);

                        tempTr.TransactionManager.QueueForGraphicsFlush();
                        // Width is the X span of the extents box, which matches the text advance
                        // because these texts are unrotated.
                        textW = tempText.GeometricExtents.MaxPoint.X - tempText.GeometricExtents.MinPoint.X;
                        mW = tempM.GeometricExtents.MaxPoint.X - tempM.GeometricExtents.MinPoint.X;
                        superW = tempSuper.GeometricExtents.MaxPoint.X - tempSuper.GeometricExtents.MinPoint.X;

                        tempText.Erase();
                        tempM.Erase();
                        tempSuper.Erase();
                        tempTr.Commit();
                    }

                    // Gaps scale with height, 0.22 and about 0.087 units at escala 1000; totalW is
                    // the whole value + gap + m + gap + 2 width used to centre the group.
                    double compGap = areaValueHeight * 0.1;
                    double superGap = exponentHeight * 0.05;
                    double totalW = textW + compGap + mW + superGap + superW;

                    // Centro horizontal de la caja de valor (areaCajaX0_cm a areaCajaX1_cm)
                    double centerX_rel = (areaCajaX0_cm + areaCajaX1_cm) / 2.0;

                    // Posiciones x absolutas en el documento
                    double actualInsertX_text = origenCajetin.X + (centerX_rel / 100.0 * escala) - totalW / 2.0;
                    // Left-justified parts are chained left to right: with textW 10 and mW 2 at
                    // escala 1000 the value starts at origin X + 85.82 - totalW / 2, "m" 10.22
                    // units further right and the exponent 2.087 units after that.
                    double actualInsertX_m = actualInsertX_text + textW + compGap;
                    double actualInsertX_super = actualInsertX_m + mW + superGap;

                    // --- Dibujar componente del texto numérico (centrado) ---
                    DBText areaText = new DBText
                    {
                        Height = areaValueHeight,
                        TextString = actualAreaText
                    };
                    // ACI colour from the form when positive; zero or negative falls back to 7,
                    // the same rule used for every text in this class.
                    areaText.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, datos.ColorTextoAci > 0 ? datos.ColorTextoAci : (short)7);
                    areaText.HorizontalMode = TextHorizontalMode.TextLeft;
                    areaText.VerticalMode = TextVerticalMode.TextVerticalMid;
                    areaText.Position = new Point3d(actualInsertX_text, areaValueY, origenCajetin.Z);
                    areaText.TextStyleId = customTextStyleId;
                    areaText.Layer = layerCajetin;
                    // With TextVerticalMid the justification is not left/baseline, so AutoCAD
                    // places the text from AlignmentPoint, which is set to the same point as
                    // Position.
                    areaText.AlignmentPoint = areaText.Position;
                    espacioActual.AppendEntity(areaText);
                    tr.AddNewlyCreatedDBObject(areaText, true);

                    // --- Dibujar "m" ---
                    DBText mText = new DBText
                    {
                        Height = m2Height,
                        TextString = "m"
                    };
                    mText.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, datos.ColorTextoAci > 0 ? datos.ColorTextoAci : (short)7);
                    mText.HorizontalMode = TextHorizontalMode.TextLeft;
                    mText.VerticalMode = TextVerticalMode.TextVerticalMid;
                    mText.Position = new Point3d(actualInsertX_m, areaValueY, origenCajetin.Z);
                    mText.TextStyleId = customTextStyleId;
                    mText.Layer = layerCajetin;
                    mText.AlignmentPoint = mText.Position;
                    espacioActual.AppendEntity(mText);
                    tr.AddNewlyCreatedDBObject(mText, true);

                    // --- Dibujar exponente "2" (elevado) ---
                    DBText superText = new DBText
                    {
                        Height = exponentHeight,
                        TextString = "2"
                    };
                    superText.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, datos.ColorTextoAci > 0 ? datos.ColorTextoAci : (short)7);
                    superText.HorizontalMode = TextHorizontalMode.TextLeft;
                    superText.VerticalMode = TextVerticalMode.TextBase; // Ajuste en Y relativo a la línea base para elevarlo
                    // Left/baseline is the default justification, so Position alone places the
                    // exponent and no AlignmentPoint is assigned; its baseline sits
                    // exponentYOffset above the value's middle line.
                    superText.Position = new Point3d(actualInsertX_super, areaValueY + exponentYOffset, origenCajetin.Z);
                    superText.TextStyleId = customTextStyleId;
                    superText.Layer = layerCajetin;
                    espacioActual.AppendEntity(superText);
                    tr.AddNewlyCreatedDBObject(superText, true);

                }
                else
                {
                    // D3: Celda 1 (D0-D0.9) -> "INFORMACION DE REGISTRO"
                    double d3_x0 = innerX0_cm + innerW_cm * 3.0 + margin_cm;
                    double d3_x1 = innerX1_cm;
                    // Same D3 band as in the Folio Real branch, 4.025 to 4.6 cm, but at 0.0025 *
                    // escala, 2.5 units at escala 1000.
                    InsertarTextoEnCajetin(string.IsNullOrWhiteSpace(datos.InfoRegistro) ? "INFORMACION DE REGISTRO" : datos.InfoRegistro, 5.366, d3_x0, 11.798, d3_x1, 0.0025 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                    // D2: Celda 2 (D0.9-D2.3) -> "EN POSESION" (por defecto o valor parametrizado)
                    double d2_x0 = innerX0_cm + innerW_cm * 2.0 + margin_cm;
                    double d2_x1 = innerX0_cm + innerW_cm * 3.0;
                    InsertarTextoEnCajetin(string.IsNullOrWhiteSpace(datos.EnPosesion) ? "EN POSESION" : datos.EnPosesion, 5.366, d2_x0, 11.798, d2_x1, 0.0024 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                    // D1: Celda 3 (D2.3-D3.5) -> "Nombre: NUMERO_INSCRIPCION"
                    double d1_x0 = d2_x0 - 0.3; 
                    double d1_x1 = d2_x0;      
                    // The band here is 2.575 to 2.875 cm, twice as tall as in the Folio Real
                    // branch; an entered number gets a leading space, while a blank one prints
                    // "Nombre:".
                    InsertarTextoEnCajetin(string.IsNullOrWhiteSpace(datos.NumeroInscripcion) ? "Nombre:" : " " + datos.NumeroInscripcion, 5.366, d1_x0, 11.798, d1_x1, 0.0024 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                    // Celdas Extra de Cédula
                    double cedula_x0 = innerX0_cm + margin_cm * 2.4;
                    double cedula_x1 = innerX0_cm + margin_cm * 2.7;
                    // Cédula title band from 2.4 * 0.575 = 1.38 to 2.7 * 0.575 = 1.5525 cm.
                    InsertarTextoEnCajetin(string.IsNullOrWhiteSpace(datos.CedulaTitulo) ? "CEDULA" : datos.CedulaTitulo, 5.366, cedula_x0, 11.798, cedula_x1, 0.0024 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                    double cedulaNum_x0 = innerX0_cm + margin_cm * 1.4;
                    double cedulaNum_x1 = innerX0_cm + margin_cm * 1.8;
                    // Number band 0.805 to 1.035 cm; a blank value prints "Numero: " and an
                    // entered one gets a leading space.
                    InsertarTextoEnCajetin(string.IsNullOrWhiteSpace(datos.Cedula) ? "Numero: " : " " + datos.Cedula, 5.366, cedulaNum_x0, 11.798, cedulaNum_x1, 0.0024 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);
                }

                // TEXTO: Identificador Predial (Folio Real)
                if (datos.TipoInscripcion == "Folio Real")
                {
                    // Band 0 to 0.575 cm, centre 0.2875 cm, at the smallest height used in the
                    // title block, 0.0018 * escala.
                    InsertarTextoEnCajetin(datos.IdentificadorPredial, 5.366, innerX0_cm, 11.798, innerX0_cm + margin_cm, 0.0018 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                        ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);
                }

                // INFERIOR DERECHA: "PARA: RECTIFICAR" y "Responsable"
                InsertarTextoEnCajetin(datos.ParaRectificar, 11.798, 3.326, 17.582, 4.6, 0.0024 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);
                    
                // TEXTO: Responsable
                double separacion_responsable_cm = 0.25;
                double responsable_y = 3.326 - separacion_responsable_cm;
                InsertarTextoEnCajetin(datos.Responsable, 11.798, responsable_y, 17.582, responsable_y, 0.0020 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextTop, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                double alturaTopografo = 0.0020 * escala;
                double desplazamiento_cm = 0.245;

                // The height term converts the text height back to sheet centimetres: 0.0020 *
                // escala * 100 / (2 * escala) = 0.1 whatever the scale, so the band is 0.455 to
                // 0.655 cm and the name centres at 0.555 cm.
                double inferiorControl_y0 = 0.8 - (alturaTopografo * 100.0) / (2.0 * escala) - desplazamiento_cm;
                double inferiorControl_y1 = 0.8 + (alturaTopografo * 100.0) / (2.0 * escala) - desplazamiento_cm;
                    
                // NOMBRE TOPÓGRAFO
                InsertarTextoEnCajetin(
                    datos.NombreTopografo, 
                    11.798, inferiorControl_y0, 
                    17.582, inferiorControl_y1, 
                    alturaTopografo,
                    TextHorizontalMode.TextMid, 
                    TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual
                );

                // INFO ADICIONAL
                double adicionalY = inferiorControl_y0 - 0.21;
                double alturaInfoAdicional = 0.002 * escala;
                // Same conversion: adicionalY = 0.455 - 0.21 = 0.245, the final bounds are 0.145
                // and 0.345, so InfoAdicional centres at 0.245 cm, 0.31 cm below the topógrafo
                // name.
                double adicionalY_final = adicionalY - (alturaInfoAdicional * 100.0) / (2.0 * escala);
                double adicionalY_max = adicionalY_final + ((alturaInfoAdicional * 100.0) / escala);

                InsertarTextoEnCajetin(datos.InfoAdicional, 
                    11.798, adicionalY_final,
                    17.582, adicionalY_max,             
                    alturaInfoAdicional, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                // COLUMNA DERECHA (Fecha, Escala)
                InsertarTextoEnCajetin(datos.Escala, 17.582, 3.326, 21.554, 4.6, 0.0020 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);
                    
                // Fecha takes 2.194 to 3.326 cm, right under the 3.326 to 4.6 Escala band in the
                // same 17.582 to 21.554 column.
                InsertarTextoEnCajetin(datos.Fecha, 17.582, 2.194, 21.554, 3.326, 0.0020 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 
                    ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                // COLUMNA DERECHA (Protocolo, Tomo, Folio)
                double pie_x0 = 17.582;
                double pie_x1 = 21.554;
                double pie_y0 = 0.0;
                double pie_y1 = 2.194;
                double pie_h = pie_y1 - pie_y0; 
                // The footer from 0 to 2.194 cm is cut into three rows of about 0.7313 cm:
                // Protocolo on top, Tomo in the middle, Folio at the bottom.
                double pie_stepY = pie_h / 3.0;

                InsertarTextoEnCajetin(datos.Protocolo, pie_x0, pie_y0 + pie_stepY * 2.0, pie_x1, pie_y1, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);
                InsertarTextoEnCajetin(datos.Tomo, pie_x0, pie_y0 + pie_stepY * 1.0, pie_x1, pie_y0 + pie_stepY * 2.0, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);
                InsertarTextoEnCajetin(datos.Folio, pie_x0, pie_y0, pie_x1, pie_y0 + pie_stepY * 1.0, 0.0022 * escala, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, ref datos, tr, ref escala, ref origenCajetin, ref customTextStyleId, ref layerCajetin, ref espacioActual);

                // One commit stores the layer, a new text style and all texts together; the
                // success message is printed only after it.
                tr.Commit();
                ed.WriteMessage("\nDatos del cajetín insertados correctamente.");
            }
        }

        // --- FUNCIONES AUXILIARES ---
        private static bool LayerExiste(Database db, string nombre, Transaction tr)
        {
            // Read-only check; the table is opened for write only in CrearLayer when the name is
            // missing.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            return lt.Has(nombre);
        }

        private static void CrearLayer(Database db, Transaction tr, string nombre)
        {
            // Has is checked again under write so a call for an existing name adds nothing. A new
            // record must be added to the table and registered with the transaction to be stored
            // on commit.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            if (!lt.Has(nombre))
            {
                LayerTableRecord ltr = new LayerTableRecord();
                ltr.Name = nombre;
                ltr.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7); // Blanco/Negro default
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        /// <summary>
        /// Returns the id of a style whose name matches either the raw or the .ttf-stripped name,
        /// ignoring case, and otherwise creates one. Example: "Arial.ttf" is looked up as "Arial"
        /// or "Arial.ttf" and, if neither exists, a style named "Arial" with FileName "Arial.ttf"
        /// is added.
        /// </summary>
        private static ObjectId ObtenerOCrearTextStyleId(Database db, Transaction tr, string styleName)
        {
            TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

            // Normalizar quitando la extensión .ttf si el usuario la incluyó
            string normalizedName = styleName;
            if (normalizedName.EndsWith(".ttf", System.StringComparison.OrdinalIgnoreCase))
                normalizedName = normalizedName.Substring(0, normalizedName.Length - 4);

            // Buscar si ya existe el estilo o su fuente en la tabla de estilos ACAD
            foreach (ObjectId testId in tst)
            {
                // Matching is by style name only; the font of an existing style is not compared,
                // so a style with this name is reused whatever font it holds.
                TextStyleTableRecord testRec = (TextStyleTableRecord)tr.GetObject(testId, OpenMode.ForRead);
                if (testRec.Name.Equals(normalizedName, System.StringComparison.OrdinalIgnoreCase) || testRec.Name.Equals(styleName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return testId;
                }
            }

            // No existe, lo creamos declarando la fuente primaria TTF explícitamente
            tst.UpgradeOpen();
            // The table was upgraded from ForRead to write just above, as Add requires; the new
            // record's name keeps no .ttf suffix.
            var newStyle = new TextStyleTableRecord
            {
                Name = normalizedName,
                // Asignar como FileName la fuente font con extensión .ttf fuerza a AutoCAD a resolverla nativamente sin popups MTEXT.shx
                FileName = normalizedName + ".ttf"
            };

            ObjectId id = tst.Add(newStyle);
            // Registering the new record with tr ties it to the same commit as the texts that
            // reference it.
            tr.AddNewlyCreatedDBObject(newStyle, true);

            return id;
        }

        // --- HELPER: INSERTAR TEXTO CENTRADO ---
        private static void InsertarTextoEnCajetin(string texto, double caja_x0_cm, double caja_y0_cm, double caja_x1_cm, double caja_y1_cm, double alturaPersonalizada, 
                                                 TextHorizontalMode hMode, TextVerticalMode vMode, 
                                                 ref CajetinManualInfo datos, Transaction tr, ref double escala, ref Point3d origenCajetin, ref ObjectId customTextStyleId, ref string layerCajetin, ref BlockTableRecord espacioActual)
        {
            // Cell corners are sheet centimetres relative to origenCajetin and the midpoint is
            // scaled by escala / 100: the 5.366 to 11.798 cell at escala 1000 centres 85.82 units
            // right of the origin. The ref parameters are only read here, never reassigned.
            double centerX_rel = (caja_x0_cm + caja_x1_cm) / 2.0;
            double centerY_rel = (caja_y0_cm + caja_y1_cm) / 2.0;

            double insertX = origenCajetin.X + (centerX_rel / 100.0 * escala);
            double insertY = origenCajetin.Y + (centerY_rel / 100.0 * escala);

            DBText dbText = new DBText
            {
                Height = alturaPersonalizada
            };
            dbText.TextString = texto ?? "";
            dbText.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, datos.ColorTextoAci > 0 ? datos.ColorTextoAci : (short)7);
            dbText.HorizontalMode = hMode;
            dbText.VerticalMode = vMode;

            dbText.Position = new Point3d(insertX, insertY, origenCajetin.Z);
            // For any justification other than left/baseline AutoCAD places DBText from
            // AlignmentPoint, so it has to be set; in the default mode it stays unset and Position
            // is used.
            if (hMode != TextHorizontalMode.TextLeft || vMode != TextVerticalMode.TextBase)
            {
                dbText.AlignmentPoint = new Point3d(insertX, insertY, origenCajetin.Z);
            }

            dbText.TextStyleId = customTextStyleId;
            dbText.Layer = layerCajetin;

            // Blank or null text skips the fit step and is still added, as an empty string.
            if (!string.IsNullOrWhiteSpace(texto))
            {
                double cajaAnchoUnidades = (caja_x1_cm - caja_x0_cm) / 100.0 * escala;
                double hOriginal = dbText.Height;
                double widthUnits = 0;
                // Width is estimated per character, not measured: wide letters count 1.0, narrow
                // ones 0.45, the rest 0.75, and the sum is multiplied by height * 0.6. "ABC" at
                // height 2.2 gives 3 * 0.75 * 2.2 * 0.6 = 2.97 units.
                foreach (char c in texto)
                {
                    if ("WQÑMHmw".Contains(c)) widthUnits += 1.0;
                    else if ("il.:,.'\"|".Contains(c)) widthUnits += 0.45;
                    else widthUnits += 0.75;
                }
                widthUnits = widthUnits * dbText.Height * 0.6; // aproximación de anchura real de fuente por altura

                // Fitting only shrinks: a box of 40 units against an estimate of 50 gives ratio
                // 0.8, so height 2.2 becomes 1.76; at a ratio of 0.70 or less the height stops at
                // 70 % of the requested one.
                if (widthUnits > cajaAnchoUnidades)
                {
                    double ratio = cajaAnchoUnidades / widthUnits;
                    if (ratio < 1.0 && ratio > 0.70)
                    {
                        dbText.Height = hOriginal * ratio;
                    }
                    else if (ratio <= 0.70)
                    {
                        dbText.Height = hOriginal * 0.70;
                    }
                }
            }

            espacioActual.AppendEntity(dbText);
            tr.AddNewlyCreatedDBObject(dbText, true);
        }
    }

    /// <summary>
    /// Plain data holder for the result of an online licence check, with settable properties for
    /// status, message, expiry text, user and remaining device count.
    /// </summary>
    public class ResultadoLicenciaOnline
    {
        public bool Ok { get; set; }
        public string Mensaje { get; set; }
        public string Expira { get; set; }
        public string Usuario { get; set; }
        public int DispositivosRestantes { get; set; }
    }
}
