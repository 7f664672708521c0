/*
 * The AutoCAD command GenerarDerrotero annotates a closed polyline as a traverse: vertex symbols
 * with numbers, a coordinate table giving each vertex's side length or azimuth, and an area label.
 * All layout sizes are settings in paper millimetres, scaled by DerroteroSettings.EscalaDerrotero.
 * The table is built with its top-left corner at the origin, then moved either under the top inner
 * line of a title-block frame found by BuscarMarco or to a point the user drags it to. The
 * annotations are written in one transaction; after the commit, InsertarCopiaPoligono and
 * ExportarCsv run as optional follow-up steps, each on its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ALNOTRO
{
    public partial class DerroteroCommands
    {
        // Capa de los textos de la tabla: es la que lee CHECKDERROTEROS (DerroteroNotas.CapasPermitidas)
        private const string CAPA_TEXTO_DERROTERO = "TW_Texto_Derrotero";
        // Bloque de marco y cajetín que inserta AGREGARPLANOCAJETIN
        private const string PREFIJO_BLOQUE_MARCO = "MARCO_CAJETIN_ESTANDAR_V1";
        /// <summary>
        /// Segment count passed to WipeoutCircular.CrearWipeoutCircularMemoria to build the
        /// circular wipeout around each vertex.
        /// </summary>
        private const int SEGMENTOS_WIPEOUT_VERTICE = 36;

        // ----------------------------------------------------------------------------------
        // Comando GenerarDerrotero: símbolos y números de vértice, tabla de coordenadas y área
        // ----------------------------------------------------------------------------------
        [CommandMethod("GenerarDerrotero")]
        public void GenerarDerrotero()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the command ends silently.
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            var peo = new PromptEntityOptions("\nSeleccione la polilínea cerrada del derrotero: ");
            peo.SetRejectMessage("\nDebe seleccionar una polilínea.");
            // The true argument asks for an exact class match, so only Polyline is accepted and
            // classes derived from it are rejected.
            peo.AddAllowedClass(typeof(Polyline), true);
            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            // Escala en vista: las medidas de la tabla y los factores están en mm de papel
            double escala = DerroteroSettings.EscalaDerrotero / 1000.0;
            // Example: EscalaDerrotero 500 gives escala 0.5 (1 mm of paper = 0.5 drawing units)
            // and cm = 5.
            double cm = DerroteroSettings.EscalaDerrotero / 100.0;     // 1 cm de papel en unidades de dibujo
            bool enAzimut = DerroteroSettings.DerroteroEnAzimuth;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var poly = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                // Returning here disposes the transaction without a commit, so the drawing is left
                // untouched.
                if (!poly.Closed || poly.NumberOfVertices < 3)
                {
                    ed.WriteMessage("\nLa polilínea debe estar cerrada y tener al menos 3 vértices.");
                    return;
                }

                int n = poly.NumberOfVertices;
                // distancias[i] and azimuts[i] go with vertex i; the table shows them as the side
                // leaving that vertex.
                var vertices = Enumerable.Range(0, n).Select(poly.GetPoint3dAt).ToList();
                var distancias = CalcularDistancias(vertices);
                var azimuts = CalcularAzimuts(vertices);

                // Sentido de giro por el área con signo (negativa = horario)
                double areaConSigno = 0;
                // Shoelace sum. Example: (0,0),(0,1),(1,1),(1,0) gives 0 − 1 − 1 + 0 = −2, which
                // is negative, so the polygon is clockwise.
                for (int i = 0; i < n; i++)
                    areaConSigno += vertices[i].X * vertices[(i + 1) % n].Y - vertices[(i + 1) % n].X * vertices[i].Y;
                bool sentidoHorario = areaConSigno < 0;

                // === SÍMBOLOS Y NÚMEROS DE VÉRTICE ===
                double rW = RADIO_SIMBOLO_VERTICE_FACTOR * escala;
                double hVert = ALTURA_TEXTO_VERTICE_FACTOR * escala;
                // Clearance between the symbol's edge and the number: the smaller text offset
                // factor, scaled, minus the symbol radius.
                double margen = Math.Min(OFFSET_X_TEXTO_VERTICE_FACTOR, OFFSET_Y_TEXTO_VERTICE_FACTOR) * escala - rW;
                // The same list is passed to every PosicionTexto call, so each placement runs with
                // the boxes from earlier vertices.
                var ocupados = new List<Extents3d>();
                var numerosVertice = new List<DBText>();
                for (int i = 0; i < n; i++)
                {
                    string num = (i + 1).ToString(CultureInfo.InvariantCulture);
                    Point3d centro = PosicionTexto(poly, i, num, hVert, rW, margen, ocupados, sentidoHorario);
                    // PosicionTexto devuelve el centro de la caja estimada (0.6·h por carácter)
                    double wEst = hVert * 0.6 * num.Length;
                    var txt = new DBText
                    {
                        TextString = num,
                        Height = hVert,
                        Position = new Point3d(centro.X - wEst / 2, centro.Y - hVert / 2, 0)
                    };
                    // Defaults are applied before the colour is set, so they cannot override it.
                    txt.SetDatabaseDefaults();
                    txt.Color = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorTextoVertice);
                    numerosVertice.Add(txt);
                }

                // === TABLA DE COORDENADAS (armada con su esquina superior izquierda en el origen) ===
                double anchoTotal = DerroteroSettings.AnchoTabla * escala;
                double altoTitulo = DerroteroSettings.AltoFilaTitulo * escala;
                double altoEncabezado = DerroteroSettings.AltoFilaEncabezado * escala;
                double altoDatos = DerroteroSettings.AltoFilaDatos * escala;
                // Vertical room kept under the table for the area label: its gap plus its text
                // height.
                double espacioArea = (DerroteroSettings.SeparacionTextoAreaDeTabla + DerroteroSettings.AlturaTextoArea) * escala;

                // Marco del plano: la tabla cuelga de su línea interna superior; sin marco, el usuario la ubica
                bool hayMarco = BuscarMarco(tr, db, vertices[0], cm, out Extents3d marco, out double yLinea);
                // Without a frame, all vertices go in a single table.
                int filasPorTabla = n;
                if (hayMarco)
                {
                    // Las filas que invadirían el cajetín (y el texto del área) pasan a otra tabla a la derecha
                    double disponible = yLinea - (marco.MinPoint.Y + altoCajetinOriginalProporcionesCm * cm) - espacioArea;
                    // Example: 100 units available, title 8, header 6 and rows 5 give floor(86 /
                    // 5) = 17 rows, so 40 vertices become tables of 17, 17 and 6. If the frame
                    // leaves no room, Math.Max still keeps 1 row per table.
                    filasPorTabla = Math.Max(1, (int)Math.Floor((disponible - altoTitulo - altoEncabezado) / altoDatos));
                }

                // Columnas: N˚, Este, Norte y la medida del lado (ancha como una coordenada)
                double[] proporciones = {
                    DerroteroSettings.ProporcionColumnaPunto,
                    DerroteroSettings.ProporcionColumnaEste,
                    DerroteroSettings.ProporcionColumnaNorte,
                    DerroteroSettings.ProporcionColumnaEste
                };
                // The fourth column reuses the Este proportion. Example: proportions 1, 2, 2, 2
                // over anchoTotal 70 give widths 10, 20, 20, 20.
                double sumProp = proporciones.Sum();
                double[] anchos = proporciones.Select(p => p / sumProp * anchoTotal).ToArray();
                string[] encabezados = {
                    DerroteroSettings.EncabezadoColumnaPunto,
                    DerroteroSettings.EncabezadoColumnaEste,
                    DerroteroSettings.EncabezadoColumnaNorte,
                    enAzimut ? "AZIMUT" : "DISTANCIA (m)"
                };
                string fCoord = "F" + DerroteroSettings.DecimalesCoordenadas;
                string fDist = "F" + DerroteroSettings.DecimalesDistancia;

                var tabla = new List<Entity>();
                short colorTexto = DerroteroSettings.ColorTextoTabla;
                Color colorLineas = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorLineasTabla);
                // Both helpers only collect entities in tabla. They are added to the drawing after
                // the final position is known, and their layer is created at write time if it is
                // missing.
                void Linea(double x1, double y1, double x2, double y2) =>
                    tabla.Add(new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)) { Color = colorLineas, Layer = CAPA_TEXTO_DERROTERO });
                void Texto(string contenido, double altura, double ancho, double x, double y)
                {
                    // The MiddleCenter attachment plus the cell width keep each text centred in
                    // its cell.
                    var mt = new MText { Contents = contenido, TextHeight = altura, Width = ancho, Attachment = AttachmentPoint.MiddleCenter, Location = new Point3d(x, y, 0) };
                    mt.SetDatabaseDefaults();
                    mt.Layer = CAPA_TEXTO_DERROTERO;
                    mt.Color = Color.FromColorIndex(ColorMethod.ByAci, colorTexto);
                    tabla.Add(mt);
                }

                // desde is the first vertex of the current table and t is the table's index. Each
                // further table starts one table width plus SEPARACION_TABLAS_H_CM to the right.
                for (int desde = 0, t = 0; desde < n; desde += filasPorTabla, t++)
                {
                    int filas = Math.Min(filasPorTabla, n - desde);
                    double x0 = t * (anchoTotal + SEPARACION_TABLAS_H_CM * cm);
                    // Y values of the horizontal lines, going down from 0: top, under the title,
                    // under the header, then one under each data row, which makes 3 + filas
                    // values.
                    var yFilas = new List<double> { 0, -altoTitulo, -altoTitulo - altoEncabezado };
                    for (int k = 1; k <= filas; k++) yFilas.Add(-altoTitulo - altoEncabezado - k * altoDatos);
                    double yFin = yFilas[yFilas.Count - 1];

                    foreach (double y in yFilas) Linea(x0, y, x0 + anchoTotal, y);
                    // The outer sides span the title too, while the column dividers start at
                    // yFilas[1], so the title row is one merged cell.
                    Linea(x0, 0, x0, yFin);
                    Linea(x0 + anchoTotal, 0, x0 + anchoTotal, yFin);
                    double xc = x0;
                    for (int c = 0; c < anchos.Length - 1; c++) { xc += anchos[c]; Linea(xc, yFilas[1], xc, yFin); }

                    Texto(DerroteroSettings.TituloTabla, DerroteroSettings.AlturaTextoTitulo * escala, anchoTotal, x0 + anchoTotal / 2, (yFilas[0] + yFilas[1]) / 2);
                    // Row fila lies between yFilas[fila + 2] and yFilas[fila + 3]: −1 is the
                    // header band (indices 1–2) and 0 is the first data row (2–3).
                    for (int fila = -1; fila < filas; fila++)
                    {
                        // fila -1: encabezados; luego un punto por fila, con la medida del lado que sale de él
                        int i = desde + fila;
                        string[] celdas = fila < 0 ? encabezados : new[] {
                            (i + 1).ToString(CultureInfo.InvariantCulture),
                            vertices[i].X.ToString(fCoord, CultureInfo.InvariantCulture),
                            vertices[i].Y.ToString(fCoord, CultureInfo.InvariantCulture),
                            enAzimut ? DecimalToDMS(azimuts[i]) : distancias[i].ToString(fDist, CultureInfo.InvariantCulture)
                        };
                        double altura = (fila < 0 ? DerroteroSettings.AlturaTextoEncabezado : DerroteroSettings.AlturaTextoDatos) * escala;
                        double yCentro = (yFilas[fila + 2] + yFilas[fila + 3]) / 2;
                        xc = x0;
                        for (int c = 0; c < anchos.Length; c++) { Texto(celdas[c], altura, anchos[c], xc + anchos[c] / 2, yCentro); xc += anchos[c]; }
                    }
                }

                // Texto del área, centrado bajo la primera tabla
                string area = poly.Area.ToString("F" + DerroteroSettings.DecimalesArea, CultureInfo.InvariantCulture);
                // Centred under the first table and hung from its bottom by TopCenter. Math.Min(n,
                // filasPorTabla) is that table's row count.
                var textoArea = new MText
                {
                    Contents = $"{DerroteroSettings.PrefijoArea}{area} {DerroteroSettings.SufijoArea}".Trim(),
                    TextHeight = DerroteroSettings.AlturaTextoArea * escala,
                    Attachment = AttachmentPoint.TopCenter,
                    Location = new Point3d(anchoTotal / 2, -altoTitulo - altoEncabezado - Math.Min(n, filasPorTabla) * altoDatos - DerroteroSettings.SeparacionTextoAreaDeTabla * escala, 0)
                };
                textoArea.SetDatabaseDefaults();
                textoArea.Layer = CAPA_TEXTO_DERROTERO;
                textoArea.Color = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorTextoArea);
                var estilos = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                // If the configured text style is absent, the label keeps its default style.
                if (estilos.Has(DerroteroSettings.EstiloTextoArea))
                    textoArea.TextStyleId = estilos[DerroteroSettings.EstiloTextoArea];
                tabla.Add(textoArea);

                // === UBICACIÓN: contra el marco o donde indique el usuario ===
                Point3d insercion;
                if (hayMarco)
                {
                    // Since the table was built around its top-left corner at the origin, this
                    // point becomes that corner: the frame's left edge plus MargenIzquierdoMarco
                    // cm, at the inner line.
                    insercion = new Point3d(marco.MinPoint.X + DerroteroSettings.MargenIzquierdoMarco * cm, yLinea, 0);
                }
                else
                {
                    // The user drags the still-unwritten table from the origin; cancelling ends
                    // the command with nothing written.
                    var jig = new EntitiesJig(tabla, Point3d.Origin);
                    if (ed.Drag(jig).Status != PromptStatus.OK) return;
                    insercion = jig.InsertedPoint;
                }

                // === ESCRITURA EN EL DIBUJO ===
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The layer is created before any entity that uses it is appended.
                if (!lt.Has(CAPA_TEXTO_DERROTERO))
                {
                    lt.UpgradeOpen();
                    var capa = new LayerTableRecord { Name = CAPA_TEXTO_DERROTERO };
                    lt.Add(capa);
                    tr.AddNewlyCreatedDBObject(capa, true);
                }

                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Appends to the current space (model or paper) and registers the new entity with
                // the transaction.
                void Agregar(Entity e) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }

                Color colorRelleno = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorRellenoVertice);
                foreach (var v in vertices)
                {
                    // Símbolo de vértice: wipeout (círculo visible) y relleno sólido al centro
                    var wip = WipeoutCircular.CrearWipeoutCircularMemoria(v, rW, SEGMENTOS_WIPEOUT_VERTICE);
                    wip.Color = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorWipeoutVertice);
                    Agregar(wip);
                    var circ = new Circle(v, Vector3d.ZAxis, rW * 0.5);
                    circ.SetDatabaseDefaults();
                    circ.Color = colorRelleno;
                    Agregar(circ);
                    var relleno = new Hatch();
                    relleno.SetDatabaseDefaults();
                    relleno.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    relleno.Color = colorRelleno;
                    Agregar(relleno);
                    // The circle was appended first, so it has the ObjectId the hatch loop refers
                    // to.
                    relleno.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { circ.ObjectId });
                    relleno.EvaluateHatch(true);
                }
                // Vertex numbers are already in drawing coordinates, so unlike the table they are
                // not displaced.
                foreach (var txt in numerosVertice) Agregar(txt);

                // A single displacement moves every table entity from the origin to insercion.
                var desplazamiento = Matrix3d.Displacement(insercion - Point3d.Origin);
                foreach (var e in tabla)
                {
                    e.TransformBy(desplazamiento);
                    Agregar(e);
                }

                // Copia interactiva del polígono (con sus números) en el color del polígono
                List<Entity> copia = null;
                if (DerroteroSettings.CopiarPoligonoPortapapeles)
                {
                    // The copy is prepared inside this transaction but inserted after the commit,
                    // with its own jig.
                    var polyCopia = (Polyline)poly.Clone();
                    polyCopia.Color = Color.FromColorIndex(ColorMethod.ByAci, DerroteroSettings.ColorPoligono);
                    copia = PolygonCopyJig.PrepararEntidadesParaJig(new List<Entity> { polyCopia }.Concat(numerosVertice).ToList());
                }
                tr.Commit();

                ed.WriteMessage($"\nDerrotero generado: {n} vértices, área {area}.");
                // InsertarCopiaPoligono uses vertices[0] as its base point and opens its own
                // transaction.
                if (copia != null) InsertarCopiaPoligono(db, ed, copia, vertices[0]);
                if (DerroteroSettings.ExportarCsvAutomatico) ExportarCsv(db, ed, vertices, distancias, azimuts);
            }
        }

        /// <summary>
        /// Busca el marco (bloque MARCO_CAJETIN_ESTANDAR_V1...) que contiene el punto dado. Devuelve su
        /// extensión y la Y de la línea interna superior, buscada a DistanciaVerticalMarco cm bajo el
        /// borde superior; si el bloque no la tiene, usa DISTANCIA_VERTICAL_MARCO_FALLBACK_CM.
        /// </summary>
        private static bool BuscarMarco(Transaction tr, Database db, Point3d dentro, double cm, out Extents3d marco, out double yLinea)
        {
            // These defaults are what the caller gets when no frame contains the point.
            marco = default;
            yLinea = 0;
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Only block references whose name starts with PREFIJO_BLOQUE_MARCO, ignoring
                // case, are considered.
                if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference br) ||
                    !br.Name.StartsWith(PREFIJO_BLOQUE_MARCO, StringComparison.OrdinalIgnoreCase))
                    continue;
                var ext = br.GeometricExtents;
                // The point must lie within the frame's plan extents, borders included; the first
                // frame that matches is used.
                if (dentro.X < ext.MinPoint.X || dentro.X > ext.MaxPoint.X || dentro.Y < ext.MinPoint.Y || dentro.Y > ext.MaxPoint.Y)
                    continue;

                marco = ext;
                // Example: frame top at 300, DistanciaVerticalMarco 2 and cm 5 give yBuscada 290.
                double yBuscada = ext.MaxPoint.Y - DerroteroSettings.DistanciaVerticalMarco * cm;
                double tolerancia = TOLERANCIA_BUSQUEDA_LINEA_CM * cm;
                // The fallback is set before the search, so a frame with no matching line still
                // returns true with this Y.
                yLinea = ext.MaxPoint.Y - DISTANCIA_VERTICAL_MARCO_FALLBACK_CM * cm;
                var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                foreach (ObjectId idDef in def)
                {
                    // Only open curves in the block definition count. Their ends are moved into
                    // drawing coordinates by BlockTransform, and both must fall within the
                    // tolerance of yBuscada.
                    if (!(tr.GetObject(idDef, OpenMode.ForRead) is Curve c) || c.Closed) continue;
                    Point3d a = c.StartPoint.TransformBy(br.BlockTransform), b = c.EndPoint.TransformBy(br.BlockTransform);
                    if (Math.Abs(a.Y - yBuscada) < tolerancia && Math.Abs(b.Y - yBuscada) < tolerancia)
                    {
                        yLinea = a.Y;
                        break;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>El usuario ubica la copia del polígono (líneas y números) con PolygonCopyJig.</summary>
        private static void InsertarCopiaPoligono(Database db, Editor ed, List<Entity> copia, Point3d puntoBase)
        {
            // Cancelling the drag leaves the copy out of the drawing.
            var jig = new PolygonCopyJig(copia, puntoBase);
            if (ed.Drag(jig).Status != PromptStatus.OK) return;
            // A new transaction is needed because the command's transaction has already committed.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var e in copia)
                {
                    ms.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
            }
            ed.WriteMessage("\nCopia del polígono insertada.");
        }

        /// <summary>
        /// Escribe el derrotero (punto, este, norte, distancia y azimut decimal del lado) junto al
        /// dibujo, o en Mis Documentos si el dibujo no se ha guardado.
        /// </summary>
        private static void ExportarCsv(Database db, Editor ed, List<Point3d> vertices, List<double> distancias, List<double> azimuts)
        {
            // Every column is untyped, and every value is pre-formatted as text with the invariant
            // culture, so decimals use a dot and do not clash with the comma delimiter.
            var tabla = new DataTable();
            foreach (var col in new[] { "Punto", "Este", "Norte", "Distancia", "Azimut" }) tabla.Columns.Add(col);
            string fCoord = "F" + DerroteroSettings.DecimalesCoordenadas;
            for (int i = 0; i < vertices.Count; i++)
                tabla.Rows.Add((i + 1).ToString(CultureInfo.InvariantCulture),
                               vertices[i].X.ToString(fCoord, CultureInfo.InvariantCulture),
                               vertices[i].Y.ToString(fCoord, CultureInfo.InvariantCulture),
                               distancias[i].ToString("F" + DerroteroSettings.DecimalesDistancia, CultureInfo.InvariantCulture),
                               azimuts[i].ToString("F" + DerroteroSettings.DecimalesAzimut, CultureInfo.InvariantCulture));

            string carpeta = string.IsNullOrEmpty(db.Filename)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(db.Filename);
            // The timestamp down to the second gives each export its own file name.
            string ruta = Path.Combine(carpeta, $"Derrotero_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            ExportarPolCSV.ExportarDataTableA_CSV(tabla, ruta, ",");
            ed.WriteMessage($"\nCSV del derrotero exportado: {ruta}");
        }
    }
}
