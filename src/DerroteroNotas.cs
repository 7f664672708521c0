/*
 * Runs an AutoCAD command, CHECKDERROTEROS, that places checkbox blocks beside the numbered rows
 * of derrotero tables in the current space, lets the user tick them, and then inserts a distance
 * note. The command first sweeps earlier temporaries, collects numeric texts on the allowed
 * layers, makes sure the OFF/ON checkbox block definitions exist, and then loops over picks.
 * Picking a checkbox swaps its reference between the two blocks. When exactly two boxes are
 * ticked, the range between them may be filled. Picking an element mapped to a button sums the
 * segment distances and drags an MText note into place. All state lives in static dictionaries
 * that are rekeyed on every swap, and BorrarTemporales erases the tracked entities and resets
 * these maps before and after each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace ALNOTRO
{
    /// <summary>Administra checkboxes, selección y nota de distancia.</summary>
    public partial class DerroteroNotas
    {
        //--------------------------------------------------------------
        #region CAMPOS ESTÁTICOS
        private static readonly HashSet<string> CapasPermitidas =
            new HashSet<string> { "TW_Texto_Derrotero", "0", "Notas", "TXT_TABLE" };

        /// <summary>
        /// Keyed by the current ObjectId of each checkbox reference. Every toggle removes the old
        /// id and adds the id of the replacement reference, so callers must not keep old ids after
        /// a toggle.
        /// </summary>
        private static readonly Dictionary<ObjectId, bool> chkEstado =
            new Dictionary<ObjectId, bool>();                 // true = check marcado

        /// <summary>
        /// Maps a button id to the checkbox ids of its derrotero. The lists are edited in place on
        /// each toggle, and membership in a list is how CambiarEstadoCheck and
        /// PreguntarRellenarRango find the owning button.
        /// </summary>
        private static readonly Dictionary<ObjectId, List<ObjectId>> chkPorBoton =
    new Dictionary<ObjectId, List<ObjectId>>();           // todos los checkboxes del derrotero

        /// <summary>
        /// For each button, the texts whose nearest-to-checkbox entry supplies a row number through
        /// int.Parse. CrearNota also takes the X of the first entry as the reference N˚ column, so
        /// the order of each list matters.
        /// </summary>
        private static readonly Dictionary<ObjectId, List<Entity>> txtPorBoton =
            new Dictionary<ObjectId, List<Entity>>();// todos los textos N˚/Y/X/Dist del derrotero

        /// <summary>
        /// Ids erased by BorrarTemporales; CambiarEstadoCheck adds every replacement checkbox
        /// reference here.
        /// </summary>
        private static readonly List<ObjectId> elementosTemp =
            new List<ObjectId>();                                          // todo lo creado en esta sesión

        /// <summary>
        /// Null means the Si/No question has not been answered yet. It is reset at command start
        /// and set only when the prompt returns OK.
        /// </summary>
        private static bool? preferenciaAutoRelleno = null;            // recordar respuesta 

        public static Point3d[] verticesPoligono = null; // Guarda el polígono en memoria (X1 Y1, X2 Y2...)

        /// <summary>
        /// Links a clickable element to its button id; a pick found here ends the selection loop by
        /// creating the note.
        /// </summary>
        private static readonly Dictionary<ObjectId, ObjectId> botonPorElemento =
    new Dictionary<ObjectId, ObjectId>();
        /// <summary>
        /// Set when a box is ticked and cleared when the last ticked box of that derrotero is
        /// unticked or on BorrarTemporales; while set, boxes of any other derrotero cannot be
        /// ticked.
        /// </summary>
        private static ObjectId? derroteroActivo = null;   // Botón cuyo derrotero tiene puntos marcados
        #endregion

        //--------------------------------------------------------------
        #region CHECK-BOX
        private const string BLOQUE_OFF = "_CHK_OFF";
        private const string BLOQUE_ON = "_CHK_ON";
        /// <summary>
        /// Used as the end coordinate of the tick's second stroke inside the unit-square ON block.
        /// </summary>
        private const double TAM_CHK_CM = 0.8;          // 8 mm

        [CommandMethod("CHECKDERROTEROS")]
        public void CheckDerroteros()
        {
            // Forget the earlier answer so this run asks about filling intermediate points once
            // again.
            preferenciaAutoRelleno = null;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db=doc.Database; var ed=doc.Editor;

            // Erases leftovers of an earlier run and empties every static map, so the controls
            // below are built from scratch.
            BorrarTemporales(db);          // barrido inicial

            List<Entity> numericos;  // declaradas ANTES del using
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // Accepts values such as " 12 " or "1,234.5" under the invariant culture, where
                // the comma is read as a thousands separator (1234.5).
                var estilosNum = System.Globalization.NumberStyles.Float
                    | System.Globalization.NumberStyles.AllowLeadingWhite
                    | System.Globalization.NumberStyles.AllowTrailingWhite
                    | System.Globalization.NumberStyles.AllowThousands;

                // Non-text entities give an empty plain text, which fails the parse, so only text
                // whose content is a number on an allowed layer survives.
                numericos = ms.Cast<ObjectId>()
                                .Select(id => tr.GetObject(id, OpenMode.ForRead) as Entity)
                                .Where(e =>
                                    e != null &&
                                    CapasPermitidas.Contains(e.Layer) &&
                                    double.TryParse(
                                        ObtenerTextoPlano(e).Trim(),
                                        estilosNum,
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        out _))     // nuevo filtro numérico
                                .ToList();

                tr.Commit();                        // ← cierra la tx
            }

            // With no numeric text there is nothing to attach checkboxes to; clean up and stop.
            if (numericos.Count == 0)
            {
                ed.WriteMessage("\nNo se encontraron Derrotero (CREA UN DERROTERO ANTES DE USAR ESTA OPCION).");
                BorrarTemporales(db);               // limpieza final
                return;
            }

            // Only the OFF id is needed here because new checkboxes start unticked; the ON
            // definition is created as a side effect for later swaps.
            ObjectId idChkOff;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                (idChkOff, _) = AsegurarBloquesCheckbox(db, tr);
                tr.Commit();
            }

            // la primera vez coloca solo los check-box
            if (chkEstado.Count == 0)
                InsertarControles(db, numericos, idChkOff);

            // bucle de selección ON/OFF
            while (true)
            {
                // Block references cover the checkboxes; MText, Hatch and Polyline are allowed for
                // elements that may be in botonPorElemento. A pick matching neither map is ignored
                // and the prompt repeats.
                var pEnt = new PromptEntityOptions("\nSeleccione check-box o INSERTAR NOTA [Enter=Salir]: ");
                pEnt.SetRejectMessage("\nDebe elegir un check-box o el botón INSERTAR NOTA.");
                pEnt.AddAllowedClass(typeof(BlockReference), true);
                pEnt.AddAllowedClass(typeof(MText), true);
                pEnt.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Hatch), true);
                pEnt.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);

                var res = ed.GetEntity(pEnt);
                // Enter or Esc gives a non-OK status and ends the loop.
                if (res.Status != PromptStatus.OK) break;           // ← fin

                if (chkEstado.ContainsKey(res.ObjectId))
                {
                    CambiarEstadoCheck(db, res.ObjectId);

                    // ¿dos check están ON? → relleno
                    var activos = chkEstado.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
                    if (activos.Count == 2)
                        PreguntarRellenarRango(db, activos[0], activos[1]);
                }
                else if (botonPorElemento.TryGetValue(res.ObjectId, out var btnId))
                {
                    // Creating the note ends the command; temporaries are erased right away, and
                    // the later sweep then finds an empty list.
                    CrearNota(db, btnId);
                    BorrarTemporales(db);
                    break;
                }
            }

            BorrarTemporales(db);               // limpieza al final
        }

        #region Helpers Bloques / Estados

        /// <summary>
        /// Returns the OFF and ON definition ids, creating any that are missing. Both draw a unit
        /// square (0..1) with a grey solid hatch, and ON adds a green tick. The drawn size comes
        /// from each reference's scale factors, which CambiarEstadoCheck carries over on every
        /// swap.
        /// </summary>
        private (ObjectId idOff, ObjectId idOn) AsegurarBloquesCheckbox(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            // Reuses an existing definition by name. Otherwise it adds the record and registers it
            // with the transaction before the callback appends entities to it.
            ObjectId Crear(string nombre, Action<BlockTableRecord> rellenar)
            {
                if (bt.Has(nombre)) return bt[nombre];

                // The first creation opens the table for write; a second creation finds it already
                // writable and skips the upgrade.
                if (!bt.IsWriteEnabled) bt.UpgradeOpen();                  // ya abierta si se creó el otro bloque

                var btrChk = new BlockTableRecord { Name = nombre };
                var id = bt.Add(btrChk);
                tr.AddNewlyCreatedDBObject(btrChk, true);
                rellenar(btrChk);
                return id;
            }

            // ---------------- Bloque OFF ----------------
            var idOff = Crear(BLOQUE_OFF, btr =>
            {
                // --- rectángulo ---
                var rect = new Polyline();
                rect.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                rect.AddVertexAt(1, new Point2d(1, 0), 0, 0, 0);
                rect.AddVertexAt(2, new Point2d(1, 1), 0, 0, 0);
                rect.AddVertexAt(3, new Point2d(0, 1), 0, 0, 0);
                // The closed polyline is the hatch boundary. It is appended before the hatch so it
                // has an ObjectId to pass to AppendLoop.
                rect.Closed = true;
                btr.AppendEntity(rect); tr.AddNewlyCreatedDBObject(rect, true);

                // --- relleno SOLID para ser interior ---
                var hat = new Autodesk.AutoCAD.DatabaseServices.Hatch();
                hat.SetDatabaseDefaults();
                hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hat.AppendLoop(
                                HatchLoopTypes.Default,
                                new ObjectIdCollection { rect.ObjectId });
                // Computes the fill from the loop so the solid hatch is drawn inside the square.
                hat.EvaluateHatch(true);
                hat.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);   // gris
                hat.Transparency = new Transparency(230); // 10 % transparente
                btr.AppendEntity(hat); tr.AddNewlyCreatedDBObject(hat, true);
            });

            // ---------------- Bloque ON ----------------
            var idOn = Crear(BLOQUE_ON, btr =>
            {
                // Same square and hatch as the OFF block, so the two swap without any visible
                // shift.
                var r = new Polyline();
                r.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                r.AddVertexAt(1, new Point2d(1, 0), 0, 0, 0);
                r.AddVertexAt(2, new Point2d(1, 1), 0, 0, 0);
                r.AddVertexAt(3, new Point2d(0, 1), 0, 0, 0);
                r.Closed = true;
                btr.AppendEntity(r); tr.AddNewlyCreatedDBObject(r, true);

                // --- relleno SOLID para ser interior ---
                var hat = new Autodesk.AutoCAD.DatabaseServices.Hatch();
                hat.SetDatabaseDefaults();
                hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hat.AppendLoop(
                                HatchLoopTypes.Default,
                                new ObjectIdCollection { r.ObjectId });
                hat.EvaluateHatch(true);
                hat.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);   // gris
                hat.Transparency = new Transparency(230); // 10 % transparente
                btr.AppendEntity(hat); tr.AddNewlyCreatedDBObject(hat, true);

                // palomita verde
                var l1 = new Line(new Point3d(0.2, 0.55, 0), new Point3d(0.45, 0.2, 0));
                var l2 = new Line(new Point3d(0.45, 0.2, 0), new Point3d(TAM_CHK_CM, TAM_CHK_CM, 0));
                l1.Color = l2.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);    // verde
                btr.AppendEntity(l1); tr.AddNewlyCreatedDBObject(l1, true);
                btr.AppendEntity(l2); tr.AddNewlyCreatedDBObject(l2, true);
            });

            return (idOff, idOn);
        }

        /// <summary>
        /// Toggles one checkbox by erasing its reference and inserting the other block at the same
        /// position, scale and layer, then rekeys every map. Precondition: chkId must belong to
        /// some button's list, otherwise First throws.
        /// </summary>
        private void CambiarEstadoCheck(Database db, ObjectId chkId)
        {
            /* 1 ─ Averiguar qué botón posee a este check (derrotero) */
            ObjectId idBoton = chkPorBoton.First(
                                   kv => kv.Value.Contains(chkId)).Key;

            /* 2 ─ Si se intenta activarlo y ya existe otro derrotero activo → bloquear */
            bool activar = !chkEstado[chkId];
            // Only ticking is locked; unticking is always allowed, so the user can clear the
            // active derrotero.
            if (activar && derroteroActivo.HasValue && derroteroActivo.Value != idBoton)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                    "\nYa existe un derrotero activo. Desmarque sus puntos antes de seleccionar otro.");
                return;      // se rechaza la acción
            }

            /* 3 ─ Reemplazar bloque */
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Position, scale and layer are read before the erase because the old object is
                // not used after it.
                var brOld = (BlockReference)tr.GetObject(chkId, OpenMode.ForRead);
                Point3d pos = brOld.Position;
                Scale3d escala = brOld.ScaleFactors;
                ObjectId capa = brOld.LayerId;

                brOld.UpgradeOpen(); brOld.Erase();

                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                string nuevo = activar ? BLOQUE_ON : BLOQUE_OFF;

                var ms = (BlockTableRecord)
                         tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var br = new BlockReference(pos, bt[nuevo])
                {
                    ScaleFactors = escala,
                };
                br.LayerId = capa;
                ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);

                // The state map is rekeyed to the new reference; the picked id is gone from it
                // from here on.
                chkEstado.Remove(chkId); chkEstado[br.ObjectId] = activar;
                elementosTemp.Add(br.ObjectId);

                // Remove followed by Add moves the new id to the end of its button's list, so list
                // order does not follow row order.
                foreach (var kv in chkPorBoton)
                    if (kv.Value.Remove(chkId))
                        kv.Value.Add(br.ObjectId);

                tr.Commit();
            }

            /* 4 ─ Ajustar la marca de derrotero activo */
            if (activar)
            {
                derroteroActivo = idBoton;   // ahora este derrotero manda
            }
            else
            {
                /* si ya no queda ningún punto marcado en este derrotero,
                   libera el bloqueo para que otro pueda activarse               */
                bool quedanOn = chkPorBoton[idBoton]
                                 .Any(id => chkEstado.TryGetValue(id, out var v) && v);
                if (!quedanOn) derroteroActivo = null;
            }
        }
        #endregion

        #region Relleno de puntos intermedios (ACL)

        /// <summary>
        /// Finds the derrotero of the two ticked boxes, reads their row numbers, and if rows lie
        /// strictly between them, asks once per run and then ticks every unticked box in that
        /// range.
        /// </summary>
        private void PreguntarRellenarRango(Database db,
                                            ObjectId chk1,
                                            ObjectId chk2)
        {
            // 1. Localiza el derrotero que contiene estos dos checkboxes
            var par = chkPorBoton.FirstOrDefault(
                          kv => kv.Value.Contains(chk1));          // basta con uno

            // A default pair has a null list, meaning no button owns chk1.
            if (par.Equals(default(KeyValuePair<ObjectId, List<ObjectId>>))) return;

            ObjectId idBoton = par.Key;
            List<ObjectId> all = par.Value;

            // N˚ del texto más cercano al checkbox
            int LeerNumeroDe(ObjectId idChk)
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var br = (BlockReference)tr.GetObject(idChk, OpenMode.ForRead);
                    return int.Parse(ObtenerTextoPlano(txtPorBoton[idBoton]
                                     .OrderBy(t => ObtenerPos(t).DistanceTo(br.Position))
                                     .First()));
                }
            }

            // 2. Determina los números N˚ de ambos extremos
            int n1 = LeerNumeroDe(chk1);
            int n2 = LeerNumeroDe(chk2);

            // Example: rows 3 and 4 have nothing between them; rows 3 and 7 give 4, 5 and 6.
            if (Math.Abs(n1 - n2) <= 1) return;   // no hay intermedios

            // 3. Pregunta solo la primera vez
            bool rellenar;
            // With a saved answer no prompt is shown.
            if (preferenciaAutoRelleno.HasValue)
                rellenar = preferenciaAutoRelleno.Value;
            else
            {
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                var pko = new PromptKeywordOptions(
                              "\n¿Auto-seleccionar puntos intermedios?")
                { AllowNone = false };
                pko.Keywords.Add("Si", "S", "Si", true, true);
                pko.Keywords.Add("No", "N", "No", true, true);

                var resp = ed.GetKeywords(pko);
                // On Esc the result is not "Si", so nothing is filled, and the answer is not
                // remembered because the status is not OK.
                rellenar = resp.StringResult == "Si";
                if (resp.Status == PromptStatus.OK) preferenciaAutoRelleno = rellenar;   // Esc no se recuerda
            }
            if (!rellenar) return;

            // 4. Selecciona y marca los checkboxes (y sus textos) intermedios
            int min = Math.Min(n1, n2), max = Math.Max(n1, n2);

            var intermedios = new List<ObjectId>();
            // The endpoints are read too, but the strict bounds exclude them, as well as any box
            // already ticked.
            foreach (var id in all)
            {
                int num = LeerNumeroDe(id);
                if (num > min && num < max && !chkEstado[id])
                    intermedios.Add(id);
            }

            // These boxes belong to the active derrotero, so the lock in CambiarEstadoCheck lets
            // each one through.
            foreach (var id in intermedios)
                CambiarEstadoCheck(db, id);
        }
        #endregion
        #endregion

        //--------------------------------------------------------------
        #region NOTA DE DISTANCIA
        private class NotaJig : DrawJig
        {
            /// <summary>
            /// The same MText is moved on every frame rather than copied, so after Drag it already
            /// sits at the last sampled point.
            /// </summary>
            private readonly MText _mtext;
            private Point3d _pt;

            public NotaJig(MText mt, Point3d basePt)
            {
                _mtext = mt;
                _pt = basePt;
            }

            /// <summary>
            /// Reports NoChange when the cursor has not moved, which skips a redraw; a non-OK point
            /// returns Cancel, which Drag passes on to its caller.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts pr)
            {
                var opts = new JigPromptPointOptions("\nMueva y clic para fijar la nota:")
                {
                    BasePoint = _pt,
                    UseBasePoint = true,
                    Cursor = CursorType.RectangularCursor
                };
                var res = pr.AcquirePoint(opts);
                if (res.Status != PromptStatus.OK) return SamplerStatus.Cancel;
                if (res.Value == _pt) return SamplerStatus.NoChange;

                _pt = res.Value;
                return SamplerStatus.OK;
            }

            /// <summary>
            /// Places the text at the sampled point before drawing it as the preview.
            /// </summary>
            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                _mtext.Location = _pt;
                return draw.Geometry.Draw(_mtext);
            }

            /// <summary>
            /// Point where the user clicked; CrearNota uses it as the final location.
            /// </summary>
            public Point3d PuntoFinal => _pt;
        }

        #endregion

        //--------------------------------------------------------------
        #region CREAR NOTA

        /// <summary>Calcula, pregunta tipo + texto y coloca MText editable.</summary>
        private void CrearNota(Database db, ObjectId idBoton)
        {
            // Sums the distance from the lowest to the highest ticked row of this derrotero, asks
            // for the frontage type, lets the user edit the text, and drags the MText into place.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // 1 ─ Checkboxes (filas) activados
            var chkSel = chkPorBoton[idBoton]
                         .Where(id => chkEstado.TryGetValue(id, out var v) && v)
                         .ToList();
            // After this early return the caller still sweeps the temporaries and ends the
            // command.
            if (chkSel.Count < 2) { ed.WriteMessage("\nSeleccione al menos dos puntos."); return; }

            // Keyed by the row number read from the first cell of each row.
            var punto = new Dictionary<int, Point2d>();   // N˚ → XY
            var dist = new Dictionary<int, double>();   // N˚ → Dist.

            double total = 0;
            int primero, ultimo;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // N˚ del texto más cercano al checkbox
                int LeerNumeroDe(ObjectId chkId)
                {
                    var br = (BlockReference)tr.GetObject(chkId, OpenMode.ForRead);
                    return int.Parse(ObtenerTextoPlano(txtPorBoton[idBoton]
                                     .OrderBy(t => ObtenerPos(t).DistanceTo(br.Position))
                                     .First()));
                }

                /* ---------- leer SOLO de ESTE derrotero ---------- */

                // 1) columna N˚ de referencia y ventana 2 × altura-de-fila
                double xRef = ObtenerPos(txtPorBoton[idBoton].First()).X;
                // The reference column is the X of the first stored text. Rows count only if their
                // leftmost text lies within tolX of it; for example AlturaTextoDatos 2.5 gives
                // 0.005 drawing units.
                double tolX = 2.0 * DerroteroSettings.AlturaTextoDatos / 1000.0;   // 2 filas

                /* 2) Textos en capas permitidas */
                var filasValidas = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                                     .Cast<ObjectId>()
                                     .Select(o => tr.GetObject(o, OpenMode.ForRead) as Entity)
                                     .Where(e => e != null && CapasPermitidas.Contains(e.Layer))
                                     .ToList();

                /* tol para redondear Y a la fila */
                double tolY = 0.001;                                   // 1 mm

                // Rows are grouped by Y/0.001 rounded, so 12.3452 and 12.3448 both become 12345
                // and share a row. Each row is sorted left to right and needs at least three
                // cells, read as N˚, then X or text, then Y or distance.
                foreach (var f in filasValidas
                                 .GroupBy(t => Math.Round(ObtenerPos(t).Y / tolY))   // ← redondeo
                                 .Select(g => g.OrderBy(c => ObtenerPos(c).X).ToList())
                                 .Where(g => g.Count >= 3 &&
                                             Math.Abs(ObtenerPos(g.First()).X - xRef) < tolX)
                                 .ToList())
                {
                    // Header rows whose first cell is not an integer are skipped.
                    if (!int.TryParse(ObtenerTextoPlano(f[0]).Trim(), out int num))
                        continue;

                    // Decimal commas become dots, so "1234,56" parses as 1234.56. When both cells
                    // parse, the row is a coordinate row.
                    if (double.TryParse(ObtenerTextoPlano(f[1]).Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out double x) &&
                        double.TryParse(ObtenerTextoPlano(f[2]).Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out double y))
                    {
                        punto[num] = new Point2d(x, y);
                    }
                    else
                    {
                        // Otherwise the first run of digits, dots and commas in the third cell is
                        // read as the distance of segment num to num+1; for example "15,20 m"
                        // becomes 15.20. No match gives an empty value that fails to parse.
                        var mNum = Regex.Match(ObtenerTextoPlano(f[2]), @"[\d\.,]+");
                        if (double.TryParse(mNum.Value.Replace(',', '.'),
                                             System.Globalization.NumberStyles.Float,
                                             System.Globalization.CultureInfo.InvariantCulture,
                                             out double d))
                            dist[num] = d;
                    }
                }

                // rango
                var ordenado = chkSel.Select(LeerNumeroDe).OrderBy(k => k).ToArray();
                // Only the lowest and highest ticked rows matter; every segment between them is
                // summed whether or not the boxes in between are ticked.
                primero = ordenado.First();
                ultimo = ordenado.Last();

                // Example: punto[3]=(0,0) and punto[4]=(3,4) add 5. If punto[5] is missing but
                // dist[4]=2.5, the total becomes 7.5. A segment with neither value aborts with
                // total 0.
                for (int s = primero; s < ultimo; s++)
                {
                    if (punto.TryGetValue(s, out var p1) &&
                        punto.TryGetValue(s + 1, out var p2))
                    {
                        total += p1.GetDistanceTo(p2);
                    }
                    else if (dist.TryGetValue(s, out var dDirecta))
                    {
                        total += dDirecta;   // usar la distancia escrita
                    }
                    else
                    {
                        ed.WriteMessage(
                            $"\nFalta la distancia del tramo {s}-{s + 1}.");
                        total = 0;
                        break;
                    }
                }

                tr.Commit();
            }

            // Also catches the missing-segment abort, which set the total to zero.
            if (total <= 0) return;

            // Two decimals in the current culture, for example 7.5 becomes "7.50 m".
            string distStr = $"{total:F2} m";
            // tipo 
            var pk = new PromptKeywordOptions("\nTipo de frente [Calle Pública/Servidumbre/Acceso Excepcional]:")
            { AllowNone = false, AppendKeywordsToMessage = false };
            pk.Keywords.Add("Calle"); pk.Keywords.Add("Servidumbre"); pk.Keywords.Add("Acceso");
            var r = ed.GetKeywords(pk); if (r.Status != PromptStatus.OK) return;

            // Any answer other than Calle or Acceso maps to Servidumbre, which is then refined by
            // the next prompt.
            string tipo = r.StringResult switch
            {
                "Calle" => "Calle Pública",
                "Acceso" => "Acceso Excepcional",
                _ => "Servidumbre"
            };
            if (r.StringResult == "Servidumbre")
            {
                var pk2 = new PromptKeywordOptions("\nTipo de servidumbre [Paso/Agrícola]:")
                { AllowNone = false, AppendKeywordsToMessage = false };
                pk2.Keywords.Add("Paso"); pk2.Keywords.Add("Agrícola");
                var rs = ed.GetKeywords(pk2); if (rs.Status != PromptStatus.OK) return;
                tipo = rs.StringResult == "Paso"
                        ? "Servidumbre de Paso" : "Servidumbre Agrícola";
            }
            // Example: "Distancia Frente a Calle Pública del Vértice N˚3 al N˚5 = 7.50 m".
            string automatico =
                $"Distancia Frente a {tipo} del Vértice N˚{primero} al N˚{ultimo} = {distStr}";
            var ps = new PromptStringOptions("\nEdite la nota (ENTER para aceptar): ")
            {
                DefaultValue = automatico,
                UseDefaultValue = true,
                AllowSpaces = true
            };
            var pr = ed.GetString(ps);
            if (pr.Status != PromptStatus.OK) return;
            // A blank reply falls back to the generated text.
            string texto = string.IsNullOrWhiteSpace(pr.StringResult)
                                   ? automatico : pr.StringResult;

            // ------------------------------------------------------------------
            //  Mostrar una NOTA (color 4, Arial negrita)
            //  y dejar que el usuario la coloque con un jig de preview.
            // ------------------------------------------------------------------
            string contenido = $@"\C4;\fArial|b1;{texto}";

            // Example: AlturaTextoDatos 2.5 and EscalaDerrotero 500 give a height of 1.25.
            double altura = DerroteroSettings.AlturaTextoDatos
                          * (DerroteroSettings.EscalaDerrotero / 1000.0);   // en metros

            // ---------- objeto temporal ----------
            var mt = new MText
            {
                Contents = contenido,
                TextHeight = altura,
                Attachment = AttachmentPoint.BottomLeft
            };
            mt.Layer = "0";            // capa estándar

            // The preview starts at the center of the current view.
            var vista = ed.GetCurrentView();

            // ---------- jig: seguir cursor y fijar tras clic ----------
            var jig = new NotaJig(
                          mt,
                          new Point3d(vista.CenterPoint.X, vista.CenterPoint.Y, 0));

            // A cancelled drag leaves the MText outside the database, so it is disposed here.
            if (ed.Drag(jig).Status != PromptStatus.OK)
            {
                mt.Dispose();     // cancelado → liberar objeto temporal y salir
                return;
            }

            // ---------- transacción final: dejar la nota donde se hizo clic ----------
            using (var tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms =
                      (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // The location is set again from the jig's last point before the text is added to
                // the current space.
                mt.Location = jig.PuntoFinal;     // posición definitiva
                ms.AppendEntity(mt);
                tr.AddNewlyCreatedDBObject(mt, true);

                tr.Commit();
            }
        }
        #endregion

        //--------------------------------------------------------------
        #region UTIL
        private void BorrarTemporales(Database db)
        {
            // Iterates over a copy of the list. Ids that are null or already erased are skipped,
            // and the object is opened without erased objects.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Borrar todo lo que sigue existiendo y se creó en esta corrida
                foreach (var id in elementosTemp.ToList())
                {
                    if (!id.IsNull && !id.IsErased)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        if (ent != null && !ent.IsErased)
                            ent.Erase();
                    }
                }
                tr.Commit();
            }

            // Dejar estructuras en memoria listas para otra corrida
            elementosTemp.Clear();
            // Resets every map and the lock. preferenciaAutoRelleno is reset only at command
            // start.
            chkEstado.Clear();
            chkPorBoton.Clear();
            txtPorBoton.Clear();
            derroteroActivo = null;
            botonPorElemento.Clear();
        }

        #region Helpers internos
        /// <summary>
        /// Returns the nearest DBText or MText above a numeric text in the same column. Example:
        /// height 2.5 allows |dx| &lt; 1.5 and 0 &lt; dy &lt; 10; the smallest dy wins, and the
        /// result is null if none qualify.
        /// </summary>
        private static Entity EncontrarEncabezado(Entity num, Transaction tr)
        {
            // 1 ─ Obtén ordenadas y altura del texto numérico
            var ms = (BlockTableRecord)tr.GetObject(num.OwnerId, OpenMode.ForRead);
            double alturaNum = ObtenerAltura(num);
            double maxDX = alturaNum * 0.6;        // misma columna
            double maxDY = alturaNum * 4.0;        // hasta 4 filas arriba

            Point3d pNum = ObtenerPos(num);

            // 2 ─ Busca el texto más cercano arriba dentro de la ventana
            Entity mejor = null;
            double mejorDY = double.MaxValue;

            foreach (ObjectId id in ms)
            {
                // The class is checked on the id, so only text objects are opened.
                if (id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(DBText))) ||
                    id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(MText))))
                {
                    Entity t = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    Point3d pC = ObtenerPos(t);
                    double dx = Math.Abs(pC.X - pNum.X);
                    double dy = pC.Y - pNum.Y;

                    if (dx < maxDX && dy > 0 && dy < maxDY && dy < mejorDY)
                    {
                        mejor = t;
                        mejorDY = dy;
                    }
                }
            }
            return mejor;
        }

        /// <summary>
        /// Non-text entities yield the origin.
        /// </summary>
        private static Point3d ObtenerPos(Entity e) =>
            e is DBText dbt ? dbt.Position :
            e is MText mt ? mt.Location : Point3d.Origin;

        /// <summary>
        /// Non-text entities yield a height of 1.0, which sizes the search window in
        /// EncontrarEncabezado.
        /// </summary>
        private static double ObtenerAltura(Entity e) =>
            e is DBText dbt ? dbt.Height :
            e is MText mt ? mt.TextHeight : 1.0;

        /// <summary>
        /// Strips MText format codes and braces. For example "\fArial|b1;12" becomes "12" and
        /// "{\C4;7}" becomes "7"; other entities give an empty string.
        /// </summary>
        private static string ObtenerTextoPlano(Entity e)
        {
            string raw = e is DBText dbt ? dbt.TextString :
                         e is MText mt ? mt.Contents : "";

            // quita bloques \tag; … y \tag … sin ';' (si hubiera)
            string sinCodigos = Regex.Replace(raw, @"\\[A-Za-z][^\\{}]*;", "");
            // Removes two-character codes left without a semicolon, such as \P, so "12\P3" becomes
            // "123".
            sinCodigos = Regex.Replace(sinCodigos, @"\\[A-Za-z]", "");   // código suelto
            return sinCodigos.Replace("{", "").Replace("}", "");
        }
        #endregion
        #endregion
    }
}
