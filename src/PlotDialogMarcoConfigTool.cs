/*
 * An AutoCAD command that lets the user pick a title-block frame, derives the paper size and plot
 * scale from the block's name, writes those plot settings into the current layout and then opens
 * the PLOT dialog. Control runs through plotter installation and its report, the pick with a
 * name-prefix check and the frame's extents, the scale parsed from an "ESC" token, and then a
 * second transaction. That transaction copies the layout's settings into a working PlotSettings,
 * sets the plotter and paper, window, centring, custom scale and rotation, and copies the result
 * back. The helper methods keep no state of their own between calls.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Specialized; // Añadido para StringCollection
using System.Globalization;

namespace ALNOTRO
{
    public class PlotDialogMarcoConfigTool
    {
        /// <summary>
        /// The selected block's name must start with this text, compared case-insensitively.
        /// </summary>
        private const string PREFIJO_NOMBRE_BLOQUE_MARCO = "MARCO_CAJETIN_ESTANDAR_V1";
        private const string TARGET_PLOTTER_NAME = "PDF_ALNOTRO.pc3";
        // Papel predeterminado robusto para usar si la detección por nombre falla.
        // Este nombre debe ser exactamente como aparece en la lista de tu .pc3
        private const string DEFAULT_TARGET_PAPER_NAME = "AGRIMESURA CAD COSTARICA (240.00 x 340.00 MM)" ; 

        /// <summary>
        /// Numbers parsed from the block name are multiplied by this factor, so P22x32 becomes 220
        /// x 320 mm of content.
        /// </summary>
        private const double DIMENSION_PARSE_FACTOR = 10;
        /// <summary>
        /// Added once to each content dimension to get the paper sought: 220 x 320 mm of content
        /// looks for 240 x 340 mm paper.
        /// </summary>
        private const double PAPER_SIZE_OFFSET_MM = 20;
        private const double DIMENSION_MATCH_TOLERANCE_MM = 1.5;
        /// <summary>
        /// Tolerance in mm, used both when matching plotter paper sizes and when testing for a
        /// preferred portrait sheet.
        /// </summary>
        private const double PLOT_DIMENSION_TOLERANCE = 1.5; // Para comparar dimensiones reales vs nombres

        // Función TryParseDimensionsFromBlockName
        private bool TryParseDimensionsFromBlockName(string blockName, out double width, out double height)
        {
            // The outputs are zeroed first, so callers see 0 x 0 on failure. If only the second
            // parse fails, width may already hold a value even though the method returns false.
            width = 0; height = 0;
            // Finds the first "P<number>x<number>" anywhere in the name, case-insensitively and
            // with dot or comma decimals: "..._P22x32_..." gives 22 and 32, and "p44,5X64" gives
            // 44.5 and 64.
            var match = Regex.Match(blockName, @"P(\d+(?:[.,]\d+)?)x(\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups.Count == 3 &&
                double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out width) &&
                double.TryParse(match.Groups[2].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out height))
            {
                return true;
            }
            return false;
        }

        // Función FindPaperByCalculatedDimensions
        private string FindPaperByCalculatedDimensions(PlotSettings workingPlotSettings, PlotSettingsValidator psv, double derivedContentWidthMM, double derivedContentHeightMM, Editor ed)
        {
            // The target is the content plus the fixed margin, for example 220 + 20 = 240 mm.
            double targetPaperWidthMM = derivedContentWidthMM + PAPER_SIZE_OFFSET_MM;
            double targetPaperHeightMM = derivedContentHeightMM + PAPER_SIZE_OFFSET_MM;

            ed.WriteMessage($"\nDEBUG: Dimensiones de contenido derivadas: {derivedContentWidthMM:F2}mm x {derivedContentHeightMM:F2}mm");
            ed.WriteMessage($"\nDEBUG: Dimensiones de PAPEL OBJETIVO calculadas (contenido + {PAPER_SIZE_OFFSET_MM}mm): {targetPaperWidthMM:F2}mm x {targetPaperHeightMM:F2}mm");

            // The list belongs to the plotter already set on the working settings; with no names
            // there is nothing to measure, so null is returned and the caller uses its fallback.
            StringCollection availableMediaNames = psv.GetCanonicalMediaNameList(workingPlotSettings);
            if (availableMediaNames == null || availableMediaNames.Count == 0)
            {
                ed.WriteMessage("\nDEBUG: No se encontraron nombres de medios canónicos para el plotter: " + workingPlotSettings.PlotConfigurationName);
                return null;
            }
            
            // The loop reads each paper's size by making it the current media on the shared
            // working settings, so the original media is kept here and restored afterwards.
            string originalMedia = workingPlotSettings.CanonicalMediaName; 
            string bestPaperMatch = null;
            string swappedPaperMatch = null; // Para guardar si encontramos una coincidencia con W/H invertidos

            foreach (string canonicalMediaName in availableMediaNames)
            {
                double currentPaperWidthMM = 0;
                double currentPaperHeightMM = 0;

                try
                {
                    // Setting the media is the only way this code learns the paper size; each
                    // candidate overwrites the previous one on the working settings.
                    psv.SetCanonicalMediaName(workingPlotSettings, canonicalMediaName);
                    Point2d paperSizeFromSetName = workingPlotSettings.PlotPaperSize;
                    PlotPaperUnit paperUnitFromSetName = workingPlotSettings.PlotPaperUnits;

                    currentPaperWidthMM = paperSizeFromSetName.X;
                    currentPaperHeightMM = paperSizeFromSetName.Y;

                    // Normalización de unidades basada en la convención de nombre si es fiable
                    if (canonicalMediaName.EndsWith("MM)", StringComparison.OrdinalIgnoreCase))
                    {
                        if (paperUnitFromSetName == PlotPaperUnit.Inches) 
                        {
                            ed.WriteMessage($"\nDEBUG:   Papel '{canonicalMediaName}' (MM en nombre), API reportó 'Inches'. " +
                                          $"Valores ({paperSizeFromSetName.X:F2}, {paperSizeFromSetName.Y:F2}). Asumiendo que YA SON MM.");
                        }
                            // currentPaperWidthMM, currentPaperHeightMM ya están en MM según el nombre.
                    }
                    else if (canonicalMediaName.EndsWith("Inches)", StringComparison.OrdinalIgnoreCase))
                    {
                        // Converts inches to mm, for example 11 in × 25.4 = 279.4 mm.
                        currentPaperWidthMM *= 25.4;    // Convertir a MM asumiendo que era Pulgadas según nombre
                        currentPaperHeightMM *= 25.4;
                        if (paperUnitFromSetName == PlotPaperUnit.Millimeters)
                        {
                            ed.WriteMessage($"\nDEBUG:   Papel '{canonicalMediaName}' (Inches en nombre), API reportó 'MM'. " +
                                          $"Valores ({paperSizeFromSetName.X:F2}, {paperSizeFromSetName.Y:F2}). Convirtiendo a MM como si fueran pulgadas.");
                        }
                    }
                    else // Sin convención clara en el nombre, nos basamos en PlotPaperUnits
                    {
                        // Without a unit suffix the reported unit decides: inches are converted,
                        // millimetres are kept, and pixel-based paper cannot be compared, so it is
                        // skipped.
                        if (paperUnitFromSetName == PlotPaperUnit.Inches)
                        {
                            currentPaperWidthMM *= 25.4;
                            currentPaperHeightMM *= 25.4;
                        }
                        else if (paperUnitFromSetName == PlotPaperUnit.Pixels)
                        {
                            ed.WriteMessage($"\nDEBUG:   Papel '{canonicalMediaName}' en Píxeles, omitiendo.");
                            continue;
                        }
                    }
                    
                    ed.WriteMessage($"\nDEBUG:   Evaluando papel: '{canonicalMediaName}' (Calculado como: {currentPaperWidthMM:F2}mm x {currentPaperHeightMM:F2}mm)");

                    // Comparación directa (W,H con W,H)
                    if (Math.Abs(currentPaperWidthMM - targetPaperWidthMM) <= PLOT_DIMENSION_TOLERANCE &&
                        Math.Abs(currentPaperHeightMM - targetPaperHeightMM) <= PLOT_DIMENSION_TOLERANCE)
                    {
                        ed.WriteMessage($"DEBUG:     ===> ¡COINCIDENCIA DIRECTA ENCONTRADA!: '{canonicalMediaName}'");
                        bestPaperMatch = canonicalMediaName;
                        break; // Salimos del bucle, esta es la mejor opción
                    }
                    // Comparación cruzada (W,H con H,W) - guardar como opción si no encontramos la directa
                    else if (bestPaperMatch == null && swappedPaperMatch == null && // Solo si no hemos encontrado un match directo o cruzado aún
                             Math.Abs(currentPaperWidthMM - targetPaperHeightMM) <= PLOT_DIMENSION_TOLERANCE &&
                             Math.Abs(currentPaperHeightMM - targetPaperWidthMM) <= PLOT_DIMENSION_TOLERANCE)
                    {
                        ed.WriteMessage($"DEBUG:     ===> COINCIDENCIA INTERCAMBIADA ENCONTRADA: '{canonicalMediaName}' (se guardará como opción)");
                        swappedPaperMatch = canonicalMediaName;
                        // No hacemos break aquí todavía, para ver si aparece una coincidencia directa más adelante
                    }
                }
                catch (System.Exception ex) // Capturar cualquier excepción con el tipo completo
                {
                    ed.WriteMessage($"\nDEBUG:   Advertencia al procesar papel '{canonicalMediaName}': {ex.Message}. Omitiendo.");
                    continue;
                }
            }

            // Restaurar el medio original al final de la función
            try
            {
                // The original media is restored only if it is still listed, and any failure here
                // is ignored, so the caller gets its answer either way.
                if (!string.IsNullOrEmpty(originalMedia) && availableMediaNames.Contains(originalMedia))
                    psv.SetCanonicalMediaName(workingPlotSettings, originalMedia);
            }
            catch { /* Ignorar si el original no está o hay error */ }
            
            // A direct match is preferred over a rotated one. Null means neither was found and the
            // caller falls back to its default paper.
            if (bestPaperMatch != null)
            {
                ed.WriteMessage("\nDEBUG: Selección final (priorizando directa): '" + bestPaperMatch + "'");
                return bestPaperMatch;
            }
            else if (swappedPaperMatch != null)
            {
                ed.WriteMessage("\nDEBUG: Selección final (usando intercambiada como fallback): '" + swappedPaperMatch + "'");
                return swappedPaperMatch;
            }
            else
            {
                ed.WriteMessage("\nDEBUG: No se encontró ningún papel con las dimensiones exactas calculadas (+20mm).");
                return null;
            }
        }

        // Función para obtener las dimensiones de los formatos portrait preferidos
        private List<Tuple<double, double>> GetPortraitPreferredDimensions()
        {
            // Width and height pairs in mm, each taller than wide. Each equals one of the form's
            // sizes converted to mm and enlarged by the margin, for example 22 x 32 cm → 240 x
            // 340.
            return new List<Tuple<double, double>>
            {
                Tuple.Create(240.0, 340.0),
                Tuple.Create(340.0, 460.0),
                Tuple.Create(460.0, 660.0),
                Tuple.Create(660.0, 900.0),
                Tuple.Create(900.0, 1300.0)
            };
        }

        // Función para comparar dimensiones con tolerancia
        private bool IsDimensionMatch(double dim1, double dim2, double targetDimA, double targetDimB, double tolerance)
        {
            // Matches in either orientation: 340 x 240 matches a 240 x 340 target as well as 240 x
            // 340 does.
            bool match1 = Math.Abs(dim1 - targetDimA) <= tolerance && Math.Abs(dim2 - targetDimB) <= tolerance;
            bool match2 = Math.Abs(dim1 - targetDimB) <= tolerance && Math.Abs(dim2 - targetDimA) <= tolerance;
            return match1 || match2;
        }

        [CommandMethod("ABRIRPLOTDIALOGMARCO")]
        public void AbrirPlotDialogParaMarcoSeleccionado()
        {
            // Without an active document there is no editor or database, so the command ends
            // silently.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;
            Database db = doc.Database;

            // --- Instalación de plotters ---
            var resultado = PlotterInstaller.InstalarPlotters();
            // Install results are only reported; errors do not stop the command.
            if (resultado.Errors.Count > 0)
            {
                foreach (var err in resultado.Errors)
                    ed.WriteMessage($"\n[ERROR instalación plotter] {err}");
            }

            if (resultado.Success.Count > 0)
            {
                foreach (var ok in resultado.Success)
                    ed.WriteMessage($"\n[OK instalación plotter] {ok}");
            }
            // ------------------------------

            string blockName = "";

            // This transaction covers the pick and the extents. The layout work further down still
            // runs inside its using block after the commit.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nSeleccione el marco (bloque 'MARCO_CAJETIN_ESTANDAR_V1...') para configurar el trazado: ");
                peo.SetRejectMessage("\nDebe seleccionar un bloque de marco (nombre debe comenzar con 'MARCO_CAJETIN_ESTANDAR_V1').");
                // Exact-class matching limits the pick to plain block references; subclasses of
                // BlockReference are rejected.
                peo.AddAllowedClass(typeof(BlockReference), true);

                PromptEntityResult per = ed.GetEntity(peo);
                // Any status but OK, such as Esc, ends the command without changes.
                if (per.Status != PromptStatus.OK) return;

                ObjectId selId = per.ObjectId;
                BlockReference br = tr.GetObject(selId, OpenMode.ForRead) as BlockReference;
                if (br == null) { ed.WriteMessage("\nEl objeto seleccionado no es una referencia de bloque válida."); return; }

                // For a dynamic block, the reference's own record can be an anonymous copy, so the
                // dynamic definition is opened instead. Its real name is what the prefix check and
                // the name parsing need.
                BlockTableRecord btr = tr.GetObject(br.DynamicBlockTableRecord.IsNull ? br.BlockTableRecord : br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null || !btr.Name.StartsWith(PREFIJO_NOMBRE_BLOQUE_MARCO, StringComparison.OrdinalIgnoreCase))
                {
                    ed.WriteMessage($"\nEl bloque seleccionado ('{btr?.Name}') no es el marco esperado (prefijo: '{PREFIJO_NOMBRE_BLOQUE_MARCO}').");
                    return;
                }
                ed.WriteMessage($"\nMarco seleccionado: {btr.Name}");
                blockName = btr.Name;

                Extents3d blockExtents;
                // The extents later become the plot window, so without them the command cannot go
                // on.
                try { blockExtents = br.GeometricExtents; }
                catch (System.Exception ex) { ed.WriteMessage($"\nError al obtener los límites del bloque: {ex.Message}"); return; }

                // Zero or negative extents only produce a warning; the command continues with
                // them.
                if (blockExtents.MinPoint.X >= blockExtents.MaxPoint.X || blockExtents.MinPoint.Y >= blockExtents.MaxPoint.Y)
                {
                    ed.WriteMessage("\nAdvertencia: Los límites del bloque son inválidos o de área cero.");
                }
                
                // The block name and extents are already held in locals, so nothing more is read
                // through this transaction.
                tr.Commit();
                
                // --- Obtener escala del nombre de bloque ---
                double escala = 1.0;
                // Accepts "ESC1000", "ESC_1000" or "ESC-1000", case-insensitively and with dot or
                // comma decimals, giving 1000. Without such a token the scale stays 1.0.
                var matchEscala = System.Text.RegularExpressions.Regex.Match(blockName, @"ESC[_\-]?(\d+(?:[.,]\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (matchEscala.Success && matchEscala.Groups.Count >= 2 && double.TryParse(matchEscala.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double escalaVal))
                    escala = escalaVal;
                ed.WriteMessage($"\nDEBUG: Escala detectada desde nombre de bloque: {escala}");
                // ---

                try
                {
                    // A regular transaction is needed here because the layout is later upgraded
                    // for writing. Every early return leaves without a commit, so the layout stays
                    // unchanged.
                    using (Transaction trLayout = db.TransactionManager.StartTransaction())
                    {
                        LayoutManager lm = LayoutManager.Current;
                        string currentLayoutName = lm.CurrentLayout;
                        ObjectId layoutId;
                        bool isModelSpaceLayout;

                        // The Model tab's layout is reached through the model space record; paper
                        // layouts are looked up by name. The flag also tells the new PlotSettings
                        // which space it is for.
                        if (currentLayoutName.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        {
                            BlockTableRecord ms = (BlockTableRecord)trLayout.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                            layoutId = ms.LayoutId;
                            isModelSpaceLayout = true;
                        }
                        else
                        {
                            layoutId = lm.GetLayoutId(currentLayoutName);
                            isModelSpaceLayout = false;
                        }

                        Layout layout = trLayout.GetObject(layoutId, OpenMode.ForRead) as Layout;
                        if (layout == null) { ed.WriteMessage("\nError: No se pudo obtener el layout actual."); return; }

                        using PlotSettings workingPlotSettings = new PlotSettings(isModelSpaceLayout);
                        workingPlotSettings.CopyFrom(layout);

                        PlotSettingsValidator psv = PlotSettingsValidator.Current;

                        // The plotter is set first because the media list read next, and every
                        // media name set later, belong to this plotter.
                        psv.SetPlotConfigurationName(workingPlotSettings, TARGET_PLOTTER_NAME, null);
                        ed.WriteMessage($"\nPlotter configurado: {TARGET_PLOTTER_NAME}");
                        
                        StringCollection plotPaperMediaNames = psv.GetCanonicalMediaNameList(workingPlotSettings);
                        if (plotPaperMediaNames == null || plotPaperMediaNames.Count == 0)
                        {
                            ed.WriteMessage($"\nERROR FATAL: No se pudieron obtener los nombres de medios para el plotter {workingPlotSettings.PlotConfigurationName}.");
                            trLayout.Abort(); return;
                        }

                        string paperNameToSet = null;

                        // Intentar obtener dimensiones y encontrar el papel usando la nueva lógica
                        if (TryParseDimensionsFromBlockName(blockName, out double parsedWidthCm, out double parsedHeightCm))
                        {
                            double derivedContentWidthMM = parsedWidthCm * DIMENSION_PARSE_FACTOR;
                            double derivedContentHeightMM = parsedHeightCm * DIMENSION_PARSE_FACTOR;
                            paperNameToSet = FindPaperByCalculatedDimensions(workingPlotSettings, psv, derivedContentWidthMM, derivedContentHeightMM, ed);
                        }

                        // Si FindPaperByCalculatedDimensions no devuelve nada (ni directa ni intercambiada),
                        // o si TryParseDimensionsFromBlockName falla, usar el predeterminado.
                        if (string.IsNullOrEmpty(paperNameToSet))
                        {
                             ed.WriteMessage("\nDEBUG: No se pudo determinar el papel desde el nombre del bloque o FindPaperByCalculatedDimensions devolvió nulo. Usando predeterminado: " + DEFAULT_TARGET_PAPER_NAME);
                             paperNameToSet = DEFAULT_TARGET_PAPER_NAME;
                        }
                        
                        ed.WriteMessage($"\nDEBUG: Nombre de papel final a configurar: '{paperNameToSet}'");


                        // The chosen name is set only if the plotter lists it, ignoring case;
                        // otherwise the first listed media is used instead.
                        if (!string.IsNullOrEmpty(paperNameToSet) && plotPaperMediaNames.Cast<string>().Any(s => s.Equals(paperNameToSet, StringComparison.OrdinalIgnoreCase)))
                        {
                            psv.SetCanonicalMediaName(workingPlotSettings, paperNameToSet);
                            ed.WriteMessage($"\nTamaño de papel configurado: {workingPlotSettings.CanonicalMediaName}");
                        }
                        else
                        {
                            ed.WriteMessage($"\nADVERTENCIA: El tamaño de papel '{(paperNameToSet ?? "NINGUNO SELECCIONADO")}' NO FUE ENCONTRADO en la lista de medios disponibles o no se pudo calcular.");
                            if (plotPaperMediaNames.Count > 0)
                            {
                                psv.SetCanonicalMediaName(workingPlotSettings, plotPaperMediaNames[0]);
                                ed.WriteMessage($"Se usará el primero disponible de la lista: {workingPlotSettings.CanonicalMediaName}.");
                            }
                            else
                            {
                                ed.WriteMessage("\nERROR: No hay tamaños de papel disponibles en 'PDF_ALNOTRO.pc3'.");
                                trLayout.Abort(); return;
                            }
                        }
                        
                        // Establecer el área de trazado al tamaño del bloque/cajetín
                        Extents2d plotArea = new Extents2d(blockExtents.MinPoint.X, blockExtents.MinPoint.Y, blockExtents.MaxPoint.X, blockExtents.MaxPoint.Y);
                        psv.SetPlotWindowArea(workingPlotSettings, plotArea);
                        psv.SetPlotType(workingPlotSettings, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);
                        ed.WriteMessage($"\nÁrea de trazado: Ventana (según bloque seleccionado)");

                        psv.SetPlotCentered(workingPlotSettings, true);
                        ed.WriteMessage($"\nTrazado centrado: Sí");

                        // Escala personalizada: 1 mm papel = escala / 1000 unidades de modelo
                        double mmPaper = 1.0;
                        // One paper mm equals escala/1000 drawing units: ESC_1000 gives 1 mm = 1
                        // unit, ESC_500 gives 0.5, no token gives 0.001, and ESC_0 falls back to
                        // 1.
                        double mmModel = escala / 1000.0;
                        if (escala <= 0) mmModel = 1.0;
                        // Paper units are set first: the ratio is read in the paper units in force,
                        // and a later change of units converts it.
                        psv.SetPlotPaperUnits(workingPlotSettings, PlotPaperUnit.Millimeters); 
                        // Standard scale is switched off so the custom ratio set next takes
                        // effect.
                        psv.SetUseStandardScale(workingPlotSettings, false);
                        psv.SetCustomPrintScale(workingPlotSettings, new Autodesk.AutoCAD.DatabaseServices.CustomScale(mmPaper, mmModel));
                        ed.WriteMessage($"\nDEBUG: Escala personalizada configurada: {mmPaper} mm en papel = {mmModel} unidades en modelo (Plot scale Auto)");

                        // --- INICIO: Lógica de Orientación Ajustada ---
                        var currentPaperSize = workingPlotSettings.PlotPaperSize; // X=Width, Y=Height
                        // The size is read after the media and millimetre units have been set, and
                        // is then normalised by the same name-suffix rules used in the paper
                        // search.
                        double currentPaperWidth = currentPaperSize.X;
                        double currentPaperHeight = currentPaperSize.Y;
                        PlotPaperUnit unitsAfterSetMedia = workingPlotSettings.PlotPaperUnits; // Obtener la unidad AHORA
                        string setMediaName = workingPlotSettings.CanonicalMediaName;


                        if (setMediaName.EndsWith("MM)", StringComparison.OrdinalIgnoreCase))
                        {
                            if (unitsAfterSetMedia == PlotPaperUnit.Inches) 
                            {
                                ed.WriteMessage($"\nDEBUG ORIENT: Papel final '{setMediaName}' (MM en nombre), API reportó 'Inches'. Asumiendo YA SON MM.");
                            }
                            // Si el nombre indica MM, los valores currentPaperWidth/Height se usan directamente.
                        }
                        else if (setMediaName.EndsWith("Inches)", StringComparison.OrdinalIgnoreCase))
                        {
                            currentPaperWidth *= 25.4; // Convertir a MM asumiendo que era Pulgadas según nombre
                            currentPaperHeight *= 25.4;
                            if (unitsAfterSetMedia == PlotPaperUnit.Millimeters)
                            {
                                ed.WriteMessage($"\nDEBUG ORIENT: Papel final '{setMediaName}' (Inches en nombre), API reportó 'MM'. Convirtiendo a MM.");
                            }
                        }
                        else if (unitsAfterSetMedia == PlotPaperUnit.Inches) // Sin indicación clara en nombre, pero la unidad es Pulgadas
                        {
                            currentPaperWidth *= 25.4;
                            currentPaperHeight *= 25.4;
                        }
                        // Si unitsAfterSetMedia es Millimeters y no hay indicación en el nombre, se asume mm.
                        // Píxeles no se manejan para este flujo de orientación.

                        List<Tuple<double, double>> preferredPortraitDimensions = GetPortraitPreferredDimensions();
                        // A paper counts as preferred portrait only when it matches a listed pair
                        // in its own orientation, so a 340 x 240 paper does not qualify.
                        bool isPreferredPortrait = false;

                        foreach (var pref in preferredPortraitDimensions)
                        {
                            double prefWidthFromName = pref.Item1;
                            double prefHeightFromName = pref.Item2;

                            if (Math.Abs(currentPaperWidth - prefWidthFromName) <= PLOT_DIMENSION_TOLERANCE &&
                                Math.Abs(currentPaperHeight - prefHeightFromName) <= PLOT_DIMENSION_TOLERANCE)
                            {
                                isPreferredPortrait = true;
                                break;
                            }
                        }

                        // Preferred sheets on tall paper get 0° and on wide paper 90°; other
                        // sheets get 90° on tall paper and 0° on wide paper.
                        if (isPreferredPortrait)
                        {
                            ed.WriteMessage($"\nDEBUG: El papel '{setMediaName}' ({currentPaperWidth:F2}W x {currentPaperHeight:F2}H) se configurará como Portrait (Vertical).");
                            if (currentPaperHeight > currentPaperWidth)
                            {
                                psv.SetPlotRotation(workingPlotSettings, PlotRotation.Degrees000);
                                ed.WriteMessage("\nOrientación configurada: Portrait (Rotación 0° sobre papel portrait)");
                            }
                            else
                            {
                                psv.SetPlotRotation(workingPlotSettings, PlotRotation.Degrees090);
                                ed.WriteMessage("\nOrientación configurada: Portrait (Rotación 90° sobre papel landscape)");
                            }
                        }
                        else
                        {
                            ed.WriteMessage($"\nDEBUG: El papel '{setMediaName}' ({currentPaperWidth:F2}W x {currentPaperHeight:F2}H) se configurará como Landscape (Horizontal).");
                            if (currentPaperHeight > currentPaperWidth)
                            {
                                psv.SetPlotRotation(workingPlotSettings, PlotRotation.Degrees090);
                                ed.WriteMessage("\nOrientación configurada: Landscape (Rotación 90° sobre papel portrait)");
                            }
                            else
                            {
                                psv.SetPlotRotation(workingPlotSettings, PlotRotation.Degrees000);
                                ed.WriteMessage("\nOrientación configurada: Landscape (Rotación 0° sobre papel landscape)");
                            }
                        }
                        // --- FIN: Lógica de Orientación Ajustada ---

                        ed.WriteMessage("\nConfiguración de tabla de estilos omitida (usará el predeterminado del layout/plotter).");
                        
                        // ---- Restaurar Valoraciones de línea y Estilos de Trazado
                        workingPlotSettings.PrintLineweights      = true;   // activa grosores
                        workingPlotSettings.PlotPlotStyles        = true;   // activa tabla de estilos
                        
                        // ---- aplicar cambios a la layout ----
                        layout.UpgradeOpen();
                        // The layout was opened ForRead, so it is upgraded to copy every working
                        // setting in, then downgraded again.
                        layout.CopyFrom(workingPlotSettings);
                        layout.DowngradeOpen();

                        // Committing before PLOT is queued lets the dialog open with the new
                        // settings.
                        trLayout.Commit();
                        ed.WriteMessage("\nConfiguración de trazado aplicada al layout actual.");

                        // The string is queued and runs only after this command returns; the "_."
                        // prefix asks for the built-in English PLOT command.
                        doc.SendStringToExecute("_.PLOT\n", false, false, false);
                        ed.WriteMessage("\nAbriendo diálogo de trazado...");
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure during layout setup is reported with its type, message and stack
                    // trace. The layout transaction was not committed, so its changes are
                    // discarded.
                    ed.WriteMessage($"\nError durante la configuración del trazado: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}");
                }
            }
        }
    }
} 
