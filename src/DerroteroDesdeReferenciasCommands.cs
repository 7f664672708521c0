/*
 * An AutoCAD command that lets the user place named reference markers one at a time, then builds a
 * three-column table of their names and X/Y positions. Each marker, and later the table, is first
 * built as free-standing entities around the origin and previewed through EntitiesJig. Only after
 * the drag succeeds are clones moved by the picked point and appended to the current space in a
 * transaction. All sizes are DerroteroSettings values multiplied by EscalaDerrotero/1000, and each
 * name with a trailing number suggests the next name. Markers already committed stay in the
 * drawing even if the table drag is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ALNOTRO
{
    /// <summary>
    /// Holds only the command and its geometry constants; every run starts from fresh locals, so no
    /// state carries over between calls.
    /// </summary>
    public class DerroteroDesdeReferenciasCommands
    {
        // Factores para geometría de referencia (wipeout, cruz, flecha)
        private const double RADIO_WIPEOUT_FACTOR = 1.0;
        /// <summary>
        /// Each arm of the cross is this many scale units long; with EscalaDerrotero 500 the scale
        /// is 0.5 and an arm is 0.6.
        /// </summary>
        private const double ARROW_LENGTH_FACTOR = 1.2;
        /// <summary>
        /// Used both as the distance the arrowhead base sits back from the tip and as the
        /// half-width of that base.
        /// </summary>
        private const double ARROW_HEAD_FACTOR = 0.3;
        private const double ALTURA_TEXTO_FACTOR = 2.0;
        /// <summary>
        /// Passed as the segment count when building the circular wipeout.
        /// </summary>
        private const int WIP_SEGMENTS = 36;

        // Comando principal
        [CommandMethod("GenerarDerroteroDesdeReferencias")]
        public void GenerarDerroteroDesdeReferencias()
        {
            // With no active document the command returns without any message.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 1) Obtener escala de trabajo (en metros)
            double escala = DerroteroSettings.EscalaDerrotero / 1000.0;
            // Example: AnchoTabla 100 with EscalaDerrotero 500 gives a scale of 0.5 and a table 50
            // units wide.
            double anchoTotal = DerroteroSettings.AnchoTabla * escala;

            // === CAPTURA DE REFERENCIAS CON JIG ===
            bool continuar = true;
            // Stays null until the first name is entered, so the first prompt offers no default.
            string nombreBase = null;
            int contador = 1;
            var referencias = new List<(string Nombre, Point3d Posicion)>();
            while (continuar)
            {
                // With spaces disallowed, pressing space ends the input like Enter.
                var pso = new PromptStringOptions("\nNombre de la referencia: ")
                {
                    AllowSpaces = false,
                    UseDefaultValue = nombreBase != null
                };
                if (nombreBase != null)
                {
                    // The suggested name is shown in brackets and returned if the user just
                    // presses Enter.
                    pso.Message = $"\nNombre de la referencia [{nombreBase}{contador}]: ";
                    pso.DefaultValue = nombreBase + contador.ToString();
                }
                var res = ed.GetString(pso);
                // Cancelling the name prompt ends capture; markers placed before it are already in
                // the drawing.
                if (res.Status != PromptStatus.OK) break;

                string nombreRef = res.StringResult;
                // Actualizar base y contador
                var m = System.Text.RegularExpressions.Regex.Match(nombreRef, @"^(.*?)(\d+)$");
                // A digit run too long for an int is taken as part of the name, not as the counter.
                if (m.Success && int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out contador))
                {
                    // Example: "P12" gives base "P" and counter 12, incremented to 13, so the next
                    // default is "P13".
                    nombreBase = m.Groups[1].Value;
                    contador++;
                }
                else
                {
                    // Example: "Norte" becomes the base and the next default is "Norte1".
                    // Resetting to 1 also undoes the 0 that a failed TryParse writes into
                    // contador.
                    nombreBase = nombreRef;
                    contador = 1;
                }
                // Crear entidades de referencia (usando jig de AutoCAD)
                double radioWip = RADIO_WIPEOUT_FACTOR * escala;
                // Every preview entity is built around the origin, so the drag displacement equals
                // the picked point.
                var entitiesRef = new List<Entity>();
                // Crear Wipeout circular usando la función estática
                var wip = WipeoutCircular.CrearWipeoutCircularMemoria(Point3d.Origin, radioWip, WIP_SEGMENTS);
                wip.Color = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorWipeoutVertice);
                entitiesRef.Add(wip);
                // Cruz y flecha (como líneas sueltas)
                double arrowLen = ARROW_LENGTH_FACTOR * escala;
                double arrowHead = ARROW_HEAD_FACTOR * escala;
                // One arm with an arrowhead is drawn in each of the four axis directions.
                double[] angulos = { 0, Math.PI/2, Math.PI, 3*Math.PI/2 };
                foreach (var ang in angulos)
                {
                    var dir = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0);
                    var p2 = Point3d.Origin + dir * arrowLen;
                    var line = new Line(Point3d.Origin, p2);
                    line.SetDatabaseDefaults();
                    line.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
                    entitiesRef.Add(line);
                    var perp = new Vector3d(-dir.Y, dir.X, 0);
                    // Example with scale 1 and the east arm: tip (1.2,0), base centre (0.9,0),
                    // barbs from (0.9,0.3) and (0.9,-0.3) to the tip; perp is dir turned 90
                    // degrees.
                    var peak = p2 - dir * arrowHead;
                    var p3 = peak + perp * arrowHead;
                    var p4 = peak - perp * arrowHead;
                    var l1 = new Line(p3, p2);
                    l1.SetDatabaseDefaults();
                    l1.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
                    entitiesRef.Add(l1);
                    var l2 = new Line(p4, p2);
                    l2.SetDatabaseDefaults();
                    l2.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
                    entitiesRef.Add(l2);
                }
                // Círculo pequeño en el centro
                var circ = new Circle(Point3d.Origin, Vector3d.ZAxis, radioWip*0.2);
                // The centre circle has a fifth of the wipeout radius and later becomes the
                // boundary of the solid fill.
                circ.SetDatabaseDefaults();
                circ.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                entitiesRef.Add(circ);
                // Hatching sólido en el interior
                var hatch = new Hatch();
                // The hatch has no boundary yet; it only gets one after the centre circle is in
                // the database.
                hatch.SetDatabaseDefaults();
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hatch.Associative = false;
                hatch.Color = Color.FromColorIndex(ColorMethod.ByAci,1);
                entitiesRef.Add(hatch);
                // Texto con nombre (arriba a la derecha)
                double offset = radioWip * 1.1;
                // The label sits diagonally just outside the wipeout, 1.1 radii up and right;
                // bottom-left attachment makes the text grow away from the marker.
                var textRef = new MText
                {
                    Contents = nombreRef,
                    TextHeight = ALTURA_TEXTO_FACTOR * escala,
                    Attachment = AttachmentPoint.BottomLeft,
                    Location = new Point3d(offset, offset, 0)
                };
                textRef.SetDatabaseDefaults();
                textRef.Color = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorTextoVertice);
                entitiesRef.Add(textRef);

                // Ejecutar jig de referencia (posición arrastrada)
                var jigRef = new EntitiesJig(entitiesRef, Point3d.Origin);
                // On any non-OK drag result the preview entities are disposed and capture ends.
                var statusRef = ed.Drag(jigRef);
                if (statusRef.Status != PromptStatus.OK)
                {
                    foreach (var ent in entitiesRef) ent.Dispose();
                    break;
                }

                // Because the preview was built at the origin, this vector is simply the picked
                // point.
                Vector3d desplazRef = jigRef.InsertedPoint - Point3d.Origin;
                // Generar objetos finales con desplazamiento
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // CurrentSpaceId is whichever space is active, model or paper.
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    ObjectId centerCircleId = ObjectId.Null;
                    Hatch hatchObj = null;
                    foreach (var ent in entitiesRef)
                    {
                        if (ent is Hatch oldHatch)
                        {
                            // The hatch clone is held back because a hatch loop needs the ObjectId
                            // of a boundary that is already in the database.
                            hatchObj = (Hatch)oldHatch.Clone();
                        }
                        else
                        {
                            var newEnt = (Entity)ent.Clone();
                            newEnt.TransformBy(Matrix3d.Displacement(desplazRef));
                            btr.AppendEntity(newEnt);
                            tr.AddNewlyCreatedDBObject(newEnt, true);
                            // ReferenceEquals picks out the clone made from the centre circle so
                            // its new ObjectId can serve as the hatch boundary.
                            if (ReferenceEquals(ent, circ))
                                centerCircleId = newEnt.ObjectId;
                        }
                    }
                    // The hatch is appended after the loop, so it works whatever its position in
                    // the list relative to the circle.
                    if (hatchObj != null && !centerCircleId.IsNull)
                    {
                        hatchObj.TransformBy(Matrix3d.Displacement(desplazRef));
                        btr.AppendEntity(hatchObj);
                        tr.AddNewlyCreatedDBObject(hatchObj, true);
                        var loop = new ObjectIdCollection();
                        loop.Add(centerCircleId);
                        // The loop is added only after the hatch is itself in the database;
                        // EvaluateHatch then computes the fill. Because Associative is false,
                        // later edits to the circle do not reshape the fill.
                        hatchObj.AppendLoop(HatchLoopTypes.Outermost, loop);
                        hatchObj.EvaluateHatch(true);
                    }
                    tr.Commit();
                }
                // The preview entities were only drawn by the jig; their clones are in the drawing.
                foreach (var ent in entitiesRef) ent.Dispose();
                // The stored point is the marker centre; these coordinates feed the table rows.
                referencias.Add((nombreRef, jigRef.InsertedPoint));

                // ¿Agregar más referencias?
                var opts = new PromptKeywordOptions("\n¿Desea colocar otra referencia? [Si/No] ", "Si No")
                {
                    AllowNone = false
                };
                // AllowNone is false so an empty Enter is not accepted; a cancel ends capture just
                // like answering No.
                var resp = ed.GetKeywords(opts);
                if (resp.Status != PromptStatus.OK || resp.StringResult == "No")
                    continuar = false;
            }
            // Reached when the first name prompt or the first drag is cancelled.
            if (referencias.Count == 0)
            {
                ed.WriteMessage("\nNo se capturó ninguna referencia.");
                return;
            }

            // === CONSTRUIR TABLA DEL DERROTERO ===
            // Parámetros de fila
            double altoTitulo = DerroteroSettings.AltoFilaTitulo * escala;
            // Each row height is a setting scaled like everything else.
            double altoEncabezado = DerroteroSettings.AltoFilaEncabezado * escala;
            double altoDatos = DerroteroSettings.AltoFilaDatos * escala;
            int n = referencias.Count;
            // Anchos de columnas normalizados
            double[] proporciones = {
                DerroteroSettings.ProporcionColumnaPunto,
                DerroteroSettings.ProporcionColumnaEste,
                DerroteroSettings.ProporcionColumnaNorte
            };
            // Proportions not summing to 1 are normalised. Example: 1, 2, 2 sum to 5 and become
            // 0.2, 0.4, 0.4, so a 50-wide table gets columns 10, 20, 20.
            double sumProp = proporciones[0] + proporciones[1] + proporciones[2];
            if (Math.Abs(sumProp - 1.0) > 1e-6)
            {
                for (int i = 0; i < 3; i++) proporciones[i] /= sumProp;
            }
            double[] anchos = {
                proporciones[0] * anchoTotal,
                proporciones[1] * anchoTotal,
                proporciones[2] * anchoTotal
            };
            // Coordenadas Y de filas (fila 0 título, 1 encabezado, 2..2+n-1 datos)
            var yFilas = new List<double> {
                0, 
                -altoTitulo, 
                -altoTitulo - altoEncabezado
            };
            // yFilas holds n+3 boundaries descending from 0. Example: title 10, header 8, data 6
            // and n=2 give 0, -10, -18, -24, -30.
            for (int i = 1; i <= n; i++)
                yFilas.Add(-altoTitulo - altoEncabezado - i*altoDatos);

            // === GENERAR LÍNEAS (LÍNEAS SUELTAS) ===
            var entitiesTabla = new List<Entity>();
            // Líneas horizontales
            short colorLine = DerroteroSettings.ColorLineasTabla;
            // One horizontal line for each boundary, spanning the full width.
            foreach (double y in yFilas)
            {
                var lh = new Line(new Point3d(0, y, 0), new Point3d(anchoTotal, y, 0));
                lh.Color = Color.FromColorIndex(ColorMethod.ByAci, colorLine);
                entitiesTabla.Add(lh);
            }
            // Líneas verticales exteriores
            var lv1 = new Line(new Point3d(0, yFilas[0], 0), new Point3d(0, yFilas[yFilas.Count-1], 0));
            // The outer verticals run from the top boundary to the bottom one.
            var lv2 = new Line(new Point3d(anchoTotal, yFilas[0], 0), new Point3d(anchoTotal, yFilas[yFilas.Count-1], 0));
            lv1.Color = lv2.Color = Color.FromColorIndex(ColorMethod.ByAci, colorLine);
            entitiesTabla.Add(lv1);
            entitiesTabla.Add(lv2);
            // Líneas verticales intermedias (en la zona de datos)
            double xAcum = 0;
            // Only the two inner dividers are drawn, starting at yFilas[1], so the title row stays
            // one merged cell. With widths 10, 20, 20 they fall at x=10 and x=30.
            for (int c = 0; c < 2; c++)
            {
                xAcum += anchos[c];
                var lv = new Line(new Point3d(xAcum, yFilas[1], 0), new Point3d(xAcum, yFilas[yFilas.Count-1], 0));
                lv.Color = Color.FromColorIndex(ColorMethod.ByAci, colorLine);
                entitiesTabla.Add(lv);
            }

            // === GENERAR TEXTOS ===
            short colorText = DerroteroSettings.ColorTextoTabla;
            // Título (fusionado)
            var textTitulo = new MText
            {
                Contents = DerroteroSettings.TituloTabla,
                TextHeight = DerroteroSettings.AlturaTextoTitulo * escala,
                Width = anchoTotal,
                Attachment = AttachmentPoint.MiddleCenter,
                Location = new Point3d(anchoTotal/2.0, (yFilas[0]+yFilas[1])/2.0, 0)
            };
            // The title is centred in row 0 and wraps within the full table width.
            textTitulo.SetDatabaseDefaults();
            textTitulo.Color = Color.FromColorIndex(ColorMethod.ByAci, colorText);
            entitiesTabla.Add(textTitulo);
            // Encabezados
            xAcum = 0;
            // Headers are centred vertically between boundaries 1 and 2.
            double yEncabezado = (yFilas[1] + yFilas[2]) / 2.0;
            string[] encabezados = { 
                DerroteroSettings.EncabezadoColumnaPunto,
                DerroteroSettings.EncabezadoColumnaEste,
                DerroteroSettings.EncabezadoColumnaNorte
            };
            // xAcum advances by each column width so every header is centred in its own column.
            for (int c = 0; c < 3; c++)
            {
                var textEnc = new MText
                {
                    Contents = encabezados[c],
                    TextHeight = DerroteroSettings.AlturaTextoEncabezado * escala,
                    Width = anchos[c],
                    Attachment = AttachmentPoint.MiddleCenter,
                    Location = new Point3d(xAcum + anchos[c]/2.0, yEncabezado, 0)
                };
                textEnc.SetDatabaseDefaults();
                textEnc.Color = Color.FromColorIndex(ColorMethod.ByAci, colorText);
                entitiesTabla.Add(textEnc);
                xAcum += anchos[c];
            }
            // Datos de filas
            for (int i = 0; i < n; i++)
            {
                var (nombreRef, posicion) = referencias[i];
                // Data row i lies between boundaries i+2 and i+3, after the title and header rows.
                double yCentro = (yFilas[i+2] + yFilas[i+3]) / 2.0;
                // Columna 1 (nombre)
                xAcum = 0;
                var textNombre = new MText
                {
                    Contents = nombreRef,
                    TextHeight = DerroteroSettings.AlturaTextoDatos * escala,
                    Width = anchos[0],
                    Attachment = AttachmentPoint.MiddleCenter,
                    Location = new Point3d(xAcum + anchos[0]/2.0, yCentro, 0)
                };
                textNombre.SetDatabaseDefaults();
                textNombre.Color = Color.FromColorIndex(ColorMethod.ByAci, colorText);
                entitiesTabla.Add(textNombre);
                // The next two columns show X (east) then Y (north), formatted with
                // DecimalesCoordenadas fixed decimals under the invariant culture. Example: 3
                // decimals turns 1234.5 into "1234.500" with a dot.
                xAcum += anchos[0];
                // Columna 2 (Este)
                var textEste = new MText
                {
                    Contents = posicion.X.ToString($"F{DerroteroSettings.DecimalesCoordenadas}", CultureInfo.InvariantCulture),
                    TextHeight = DerroteroSettings.AlturaTextoDatos * escala,
                    Width = anchos[1],
                    Attachment = AttachmentPoint.MiddleCenter,
                    Location = new Point3d(xAcum + anchos[1]/2.0, yCentro, 0)
                };
                textEste.SetDatabaseDefaults();
                textEste.Color = Color.FromColorIndex(ColorMethod.ByAci, colorText);
                entitiesTabla.Add(textEste);
                xAcum += anchos[1];
                // Columna 3 (Norte)
                var textNorte = new MText
                {
                    Contents = posicion.Y.ToString($"F{DerroteroSettings.DecimalesCoordenadas}", CultureInfo.InvariantCulture),
                    TextHeight = DerroteroSettings.AlturaTextoDatos * escala,
                    Width = anchos[2],
                    Attachment = AttachmentPoint.MiddleCenter,
                    Location = new Point3d(xAcum + anchos[2]/2.0, yCentro, 0)
                };
                textNorte.SetDatabaseDefaults();
                textNorte.Color = Color.FromColorIndex(ColorMethod.ByAci, colorText);
                entitiesTabla.Add(textNorte);
            }

            // === JIG DE LA TABLA Y TRANSACCIÓN FINAL ===
            var jigTabla = new EntitiesJig(entitiesTabla, Point3d.Origin);
            // The table was built with its top-left corner at the origin, so the picked point
            // becomes that corner. A cancel disposes the previews and leaves the markers without a
            // table.
            var statusTabla = ed.Drag(jigTabla);
            if (statusTabla.Status != PromptStatus.OK)
            {
                foreach (var ent in entitiesTabla) ent.Dispose();
                return;
            }
            Vector3d displTabla = jigTabla.InsertedPoint - Point3d.Origin;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var ent in entitiesTabla)
                {
                    // Each preview is cloned, moved and appended, then disposed at once because
                    // only the clone belongs to the drawing.
                    var newEnt = (Entity)ent.Clone();
                    newEnt.TransformBy(Matrix3d.Displacement(displTabla));
                    btr.AppendEntity(newEnt);
                    tr.AddNewlyCreatedDBObject(newEnt, true);
                    ent.Dispose();
                }
                tr.Commit();
            }
            // Reported only after the table transaction has committed.
            ed.WriteMessage("\nDerrotero generado correctamente con JIG de puntos y tabla.");
        }
    }
}
