/*
 * Two AutoCAD commands that label a picked polyline with MText. DistanciaAreaPoligono takes a
 * closed lightweight or 3D polyline. It writes the area of its XY projection in red at the
 * centroid and labels every edge, including the closing one, with its length, pushed away from the
 * centroid. DistanciasLineaAbierta takes an open polyline and labels each consecutive segment on
 * the left side of its direction, with text height scaled by segment length. Each command reads
 * the vertices, adds every label inside one transaction and commits at the end. A return before
 * Commit leaves the using block, so the transaction is disposed without committing and no labels
 * are written. The static shoelace helpers supply the signed area and the centroid used by the
 * polygon command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;


namespace ALNOTRO
{
   /// <summary>
   /// Polygon command plus shoelace helpers; the helpers are static and public, so they need no
   /// command instance.
   /// </summary>
   public class DistanciaAreaPoligonoCmd
    {
        /// <summary>
        /// Validates the selection, sizes the text from the area, adds the area title, then adds
        /// one length label per edge.
        /// </summary>
        [CommandMethod("DistanciaAreaPoligono")]
        public void DistanciaYAreaPoligono()
        {
            // 1) Contexto AutoCAD
            Autodesk.AutoCAD.ApplicationServices.Document        doc = Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Database                 db = doc.Database;
            Autodesk.AutoCAD.EditorInput.Editor                        ed = doc.Editor;

            // 2) Selección de la polilínea cerrada (2D o 3D)
            PromptEntityOptions peo = new PromptEntityOptions("\nSeleccione un polígono (polilínea cerrada):");
            peo.SetRejectMessage("\nSolo se permiten polilíneas 2D o 3D cerradas.");
            // exactMatch false also accepts subclasses; old-style Polyline2d entities are not in
            // the allowed list and are rejected by the prompt itself.
            peo.AddAllowedClass(typeof(Polyline), false);
            peo.AddAllowedClass(typeof(Polyline3d), false);
            PromptEntityResult per = ed.GetEntity(peo);
            // Cancel or an empty pick exits before any transaction is opened, so nothing is
            // touched.
            if (per.Status != PromptStatus.OK)
                return;

            // 3) Iniciar transacción
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable btbl = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Labels always go to model space, even when a layout is current; the
                // open-polyline command uses the current space instead.
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                                                  btbl[BlockTableRecord.ModelSpace],
                                                  OpenMode.ForWrite);

                // ========== PROCESAR POLYLINE (2D) ==========
                Polyline pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                // The as-cast yields null for a Polyline3d, which routes it to the 3D branch
                // below.
                if (pl != null)
                {
                    // A polyline whose last vertex merely coincides with the first but whose
                    // Closed flag is off is rejected, and fewer than three vertices cannot enclose
                    // an area.
                    if (!pl.Closed || pl.NumberOfVertices < 3)
                    {
                        ed.WriteMessage("\nDebe seleccionar una polilínea cerrada con al menos 3 vértices.");
                        return;
                    }

                    // 4) Calcular área y centroide en 2D
                    double area2d = Math.Abs(pl.Area);
                    // The centroid uses only the vertex positions, so bulge arcs are treated as
                    // straight chords while pl.Area includes them.
                    Point3d centro2d = CalcularCentroide(pl);

                    // 5) Definir tamaños “inteligentes”
                    double alturaTituloPoly = Math.Min(8.0,
                                      0.15 * Math.Pow(area2d, 0.41));
                    // Worked sizes for area 100: title = 0.15·100^0.41 ≈ 0.99; raw = 0.22·100^0.27
                    // ≈ 0.76; min(0.76, 0.99·0.45 ≈ 0.45) = 0.45, raised to the 0.7 floor; offset
                    // = 0.63. The title stops growing at 8 once the area reaches about 16,300. The
                    // 0.7 floor can make edge labels taller than the title on small areas; for
                    // example, area 10 gives a title of about 0.39.
                    double raw = 0.22 * Math.Pow(area2d, 0.27);
                    double alturaTextoPoly = Math.Max(0.7,
                                      Math.Min(raw, alturaTituloPoly * 0.45));
                    double offsetInicialPoly = alturaTextoPoly * 0.9;

                    // 6) Insertar el título del área en el centroide
                    MText mtAreaPoly = new MText();
                    // "F2" formats with the current culture, so the decimal separator follows the
                    // machine's regional settings.
                    mtAreaPoly.Contents = area2d.ToString("F2") + "m²";
                    mtAreaPoly.Location = centro2d;
                    mtAreaPoly.TextHeight = alturaTituloPoly;
                    mtAreaPoly.Attachment = AttachmentPoint.MiddleCenter;
                    mtAreaPoly.Color = Color.FromColor(System.Drawing.Color.Red);

                    // Append to the block record first, then register with the transaction so the
                    // new entity is committed or discarded with it.
                    modelSpace.AppendEntity(mtAreaPoly);
                    tr.AddNewlyCreatedDBObject(mtAreaPoly, true);

                    // 7) Recorrer cada segmento y etiquetar con su longitud
                    int numVerts = pl.NumberOfVertices;
                    // The modulo wraps the last index back to 0, so a 4-vertex polygon gets 4
                    // labels, the last one for edge 3→0.
                    for (int i = 0; i < numVerts; i++)
                    {
                        Point3d pt1 = pl.GetPoint3dAt(i);
                        Point3d pt2 = pl.GetPoint3dAt((i + 1) % numVerts);

                        // Straight distance between the vertices, so an arc segment is reported by
                        // its chord length.
                        double dist = pt1.DistanceTo(pt2);

                        Point3d midPoint = new Point3d(
                          (pt1.X + pt2.X) / 2.0,
                          (pt1.Y + pt2.Y) / 2.0,
                          (pt1.Z + pt2.Z) / 2.0);

                        Vector2d dir2d = new Vector2d(
                                               pt2.X - pt1.X,
                                               pt2.Y - pt1.Y);
                        // Left-hand unit perpendicular to the edge in XY; its side is corrected
                        // just below.
                        Vector2d normal2d = new Vector2d(-dir2d.Y, dir2d.X).GetNormal();

                        // Forzar apuntar hacia afuera del centroide
                        Point2d seg2d = new Point2d(midPoint.X, midPoint.Y);
                        Point2d centro2d2 = new Point2d(centro2d.X, centro2d.Y);
                        Vector2d toCentro = new Vector2d(
                            centro2d2.X - seg2d.X,
                            centro2d2.Y - seg2d.Y);
                        // A positive dot product means the normal points toward the centroid.
                        // Flipping it puts the label outside. For square (0,0)-(10,10), edge
                        // (0,0)→(10,0) gives normal (0,1), toCentro (0,5) and dot 5, so the label
                        // moves to (5,-0.63).
                        if (normal2d.DotProduct(toCentro) > 0.0)
                            normal2d = normal2d.Negate();

                        // The label keeps the midpoint's Z and is offset only in XY.
                        Point3d offsetPointPoly = new Point3d(
                             midPoint.X + normal2d.X * offsetInicialPoly,
                             midPoint.Y + normal2d.Y * offsetInicialPoly,
                             midPoint.Z);

                        MText mtLenPoly = new MText();
                        mtLenPoly.Contents = dist.ToString("F2") + "m";
                        mtLenPoly.Location = offsetPointPoly;
                        mtLenPoly.TextHeight = alturaTextoPoly;
                        mtLenPoly.Attachment = AttachmentPoint.MiddleCenter;

                        double ang = Math.Atan2(
                                        pt2.Y - pt1.Y,
                                        pt2.X - pt1.X);
                        // Directions pointing left are turned 180° so text never reads upside
                        // down; for example, edge (10,0)→(0,0) gives π, which becomes 2π, the same
                        // as 0. Exactly ±π/2 is left unchanged.
                        if (ang > Math.PI / 2 || ang < -Math.PI / 2)
                            ang += Math.PI;
                        mtLenPoly.Rotation = ang;

                        modelSpace.AppendEntity(mtLenPoly);
                        tr.AddNewlyCreatedDBObject(mtLenPoly, true);
                    }
                }
                else
                {
                    // ========== PROCESAR POLYLINE3D (3D) ==========
                    Polyline3d pl3d = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline3d;
                    if (pl3d != null)
                    {
                        // 4) Extraer posiciones de los vértices 3D
                        List<Point3d> pts3d = new List<Point3d>();
                        // Enumerating a Polyline3d yields the ObjectIds of its vertex subentities,
                        // which must each be opened to read their positions.
                        foreach (ObjectId vid in pl3d)
                        {
                            PolylineVertex3d v3 = tr.GetObject(vid, OpenMode.ForRead)
                                                     as PolylineVertex3d;
                            pts3d.Add(v3.Position);
                        }
                        // Validation happens only after reading, because the vertex count is known
                        // only after enumeration.
                        if (pts3d.Count < 3 || !pl3d.Closed)
                        {
                            ed.WriteMessage("\nDebe seleccionar una polilínea 3D cerrada con al menos 3 vértices.");
                            return;
                        }

                        // 5) Calcular área y centroide proyectado en XY
                        List<Point2d> pts2d = new List<Point2d>();
                        foreach (Point3d p3 in pts3d)
                            pts2d.Add(new Point2d(p3.X, p3.Y));
                        // Area of the XY projection, not of a sloped surface; Abs removes the sign
                        // that comes from vertex order.
                        double area2d = Math.Abs(CalcularArea2D(pts2d));
                        Point2d centro2d = CalcularCentroide2D(pts2d);
                        // Centroide 3D para conservar Z
                        double sum = 0.0;
                        foreach (Point3d p in pts3d)
                            sum += p.Z;
                        // At least three vertices are guaranteed here, so the division is safe;
                        // the mean Z lifts the title to the polygon's average height.
                        double avgZ = sum / pts3d.Count;
                        Point3d centro3d = new Point3d(
                            centro2d.X,
                            centro2d.Y,
                            avgZ);

                        // 6) Definir tamaños INTELIGENTES (igual que en Polyline)
                        double alturaTitulo = Math.Min(8.0,
                                          0.15 * Math.Pow(area2d, 0.41));

                        // 7) Calcular altura inteligente del texto de longitud
                        double raw = 0.22 * Math.Pow(area2d, 0.27);
                        // Same sizing rule as the 2D branch, so both polyline kinds give equal
                        // text for equal projected areas.
                        double alturaTexto = Math.Max(0.7,
                                            Math.Min(raw, alturaTitulo * 0.45));

                        // 8) Offset de etiquetas
                        double offsetInicial = alturaTexto * 0.9;

                        // 9) Insertar el título del área en la Z del centroide
                        MText mtArea = new MText();
                        mtArea.Contents = area2d.ToString("F2") + "m²";
                        mtArea.Location = centro3d;
                        mtArea.TextHeight = alturaTitulo;
                        mtArea.Attachment = AttachmentPoint.MiddleCenter;
                        mtArea.Color = Color.FromColor(System.Drawing.Color.Red);

                        modelSpace.AppendEntity(mtArea);
                        tr.AddNewlyCreatedDBObject(mtArea, true);

                        // 10) Recorrer cada segmento y etiquetar la longitud en 3D
                        int nVerts = pts3d.Count;
                        for (int i = 0; i < nVerts; i++)
                        {
                            Point3d pt1 = pts3d[i];
                            Point3d pt2 = pts3d[(i + 1) % nVerts];
                            // True 3D distance, so edges with a Z change show their sloped length
                            // even though the area is planar.
                            double dist = pt1.DistanceTo(pt2);

                            Point3d midPoint = new Point3d(
                                (pt1.X + pt2.X) / 2.0,
                                (pt1.Y + pt2.Y) / 2.0,
                                (pt1.Z + pt2.Z) / 2.0);

                            Vector2d dir2d = new Vector2d(
                                                     pt2.X - pt1.X,
                                                     pt2.Y - pt1.Y);
                            Vector2d normal2d = new Vector2d(-dir2d.Y, dir2d.X).GetNormal();

                            // Forzar apuntar hacia afuera del centroide
                            Point2d seg = new Point2d(midPoint.X, midPoint.Y);
                            Vector2d toCentro = new Vector2d(centro2d.X - seg.X,
                                                             centro2d.Y - seg.Y);
                            // Outward flip tested in XY only, using the projected centroid.
                            if (normal2d.DotProduct(toCentro) > 0.0)
                                normal2d = normal2d.Negate();

                            Point3d offsetPoint = new Point3d(
                                 midPoint.X + normal2d.X * offsetInicial,
                                 midPoint.Y + normal2d.Y * offsetInicial,
                                 midPoint.Z);

                            MText mtLen = new MText();
                            mtLen.Contents = dist.ToString("F2") + "m";
                            mtLen.Location = offsetPoint;
                            mtLen.TextHeight = alturaTexto;
                            mtLen.Attachment = AttachmentPoint.MiddleCenter;

                            double ang = Math.Atan2(
                                                pt2.Y - pt1.Y,
                                                pt2.X - pt1.X);
                            if (ang > Math.PI / 2 || ang < -Math.PI / 2)
                                ang += Math.PI;
                            mtLen.Rotation = ang;

                            modelSpace.AppendEntity(mtLen);
                            tr.AddNewlyCreatedDBObject(mtLen, true);
                        }
                    }
                    else
                    {
                        // Si no es ninguno de los dos tipos, no hacemos nada
                        ed.WriteMessage("\nEntidad no soportada.");
                    }
                }

                // 11) Confirmar todo
                tr.Commit();
                // Reached after both branches, and also after the unsupported-entity message.
                ed.WriteMessage("\n✅ Distancias y área insertadas.");
            }
        }

        // === MÉTODOS AUXILIARES ===

        // Centroide usando Shoelace (versión 2D para Polyline)
        public static Point3d CalcularCentroide(Polyline pl)
        {
            // Polygon centroid formula: each edge adds its cross product to the doubled area and
            // weights it by the sum of its endpoints. For square (0,0),(10,0),(10,10),(0,10), the
            // crosses are 0, 100, 100, 0, so A = 100, cx = 3000 and cx/(6A) = 5.
            int n = pl.NumberOfVertices;
            double cx = 0.0, cy = 0.0, A = 0.0;
            for (int i = 0; i < n; i++)
            {
                Point2d p1 = pl.GetPoint2dAt(i);
                Point2d p2 = pl.GetPoint2dAt((i + 1) % n);
                double cross = p1.X * p2.Y - p2.X * p1.Y;
                cx += (p1.X + p2.X) * cross;
                cy += (p1.Y + p2.Y) * cross;
                A += cross;
            }
            A *= 0.5;
            // Collinear or zero-area vertices would make the division blow up, so the first vertex
            // is returned instead.
            if (Math.Abs(A) < 1e-8)
                return pl.GetPoint3dAt(0);

            // Dividing by the signed A makes the result the same for clockwise and
            // counter-clockwise vertex order.
            double cxR = cx / (6.0 * A);
            double cyR = cy / (6.0 * A);

            // Z comes from the first vertex.
            return new Point3d(cxR, cyR, pl.GetPoint3dAt(0).Z);
        }

        // Shoelace en 2D (lista de Point2d)
        public static double CalcularArea2D(List<Point2d> pts)
        {
            // Signed shoelace area: positive for counter-clockwise order, negative for clockwise;
            // an empty list returns 0 because the loop never runs.
            double area = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d p1 = pts[i];
                // The modulo closes the ring by pairing the last point with the first.
                Point2d p2 = pts[(i + 1) % n];
                area += p1.X * p2.Y - p2.X * p1.Y;
            }
            return 0.5 * area;
        }

        // Centroide en 2D (lista de Point2d)
        public static Point2d CalcularCentroide2D(List<Point2d> pts)
        {
            // Same centroid formula as CalcularCentroide but on a plain point list; the caller
            // must pass at least one point, because the degenerate fallback reads pts[0].
            double cx = 0.0, cy = 0.0, A = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d p1 = pts[i];
                Point2d p2 = pts[(i + 1) % n];
                double cross = p1.X * p2.Y - p2.X * p1.Y;
                cx += (p1.X + p2.X) * cross;
                cy += (p1.Y + p2.Y) * cross;
                A  += cross;
            }
            A *= 0.5;
            // Below 1e-8 the polygon is treated as degenerate and its first point is used.
            if (Math.Abs(A) < 1e-8)
                return pts[0];

            double cxR = cx / (6.0 * A);
            double cyR = cy / (6.0 * A);

            return new Point2d(cxR, cyR);
        }
    }
   /// <summary>
   /// Open-polyline command; it shares no code with the polygon command and repeats the labelling
   /// steps inline.
   /// </summary>
   public class DistanciasLineaAbiertaCmd
    {
        /// <summary>
        /// Labels each segment between consecutive vertices; there is no area or centroid step.
        /// </summary>
        [CommandMethod("DistanciasLineaAbierta")]
        public void DistanciasEnLineaAbierta()
        {
            // 1) Contexto AutoCAD
            Autodesk.AutoCAD.ApplicationServices.Document        doc = Autodesk.AutoCAD.ApplicationServices.Core
                  .Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Database                 db  = doc.Database;
            Autodesk.AutoCAD.EditorInput.Editor                        ed  = doc.Editor;

            // 2) Selección de la polilínea abierta (2D o 3D)
            PromptEntityOptions peo = new PromptEntityOptions("\nSeleccione una polilínea abierta (Polyline o Polyline3d):");
            peo.SetRejectMessage("\nSolo se permiten polilíneas abiertas.");
            peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline),    exactMatch: false);
            peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d),  exactMatch: false);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
                return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // CurrentSpaceId puts labels in whichever space is active, model or a paper
                // layout.
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // ==========  PROCESAR POLYLINE (2D) ==========
                Polyline pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                if (pl != null)
                {
                    // Closed polylines are rejected here, the reverse of the polygon command; two
                    // vertices are enough for one segment.
                    if (pl.Closed || pl.NumberOfVertices < 2)
                    {
                        ed.WriteMessage("\nDebe seleccionar una polilínea ABIERTA con al menos 2 vértices.");
                        return;
                    }

                    int numVerts = pl.NumberOfVertices;
                    // Stops at numVerts-1, so no closing segment is labelled; three vertices give
                    // two labels.
                    for (int i = 0; i < numVerts - 1; i++)
                    {
                        Point3d pt1   = pl.GetPoint3dAt(i);
                        Point3d pt2   = pl.GetPoint3dAt(i + 1);
                        double   dist  = pt1.DistanceTo(pt2);

                        // Tamaño de texto según la longitud del segmento
                        double alturaTexto   = 0.1 + 0.53 * Math.Log10(Math.Max(dist, 1.0));
                        double offsetInicial = alturaTexto * 0.9;

                        // Punto medio del segmento
                        Point3d midP = new Point3d(
                            (pt1.X + pt2.X) / 2.0,
                            (pt1.Y + pt2.Y) / 2.0,
                            (pt1.Z + pt2.Z) / 2.0);

                        // Dirección y normal en 2D
                        Vector2d dir2d    = new Vector2d(pt2.X - pt1.X, pt2.Y - pt1.Y);
                        // Always the left-hand side of the travel direction, with no centroid
                        // check. A left-to-right segment gets its label above the line, and a
                        // right-to-left one gets it below.
                        Vector2d normal2d = new Vector2d(-dir2d.Y, dir2d.X).GetNormal();

                        // Offset del texto (siempre sobre la línea)
                        Point3d offsetPoint = new Point3d(
                            midP.X + normal2d.X * offsetInicial,
                            midP.Y + normal2d.Y * offsetInicial,
                            midP.Z);

                        // MText con la longitud
                        MText mtHorizontal = new MText();
                        mtHorizontal.Contents = dist.ToString("F2") + "m";
                        mtHorizontal.Location = offsetPoint;
                        mtHorizontal.TextHeight = alturaTexto;
                        mtHorizontal.Attachment = AttachmentPoint.MiddleCenter;

                        // Rotación para que el texto siga la línea
                        double angH = Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);
                        // Keeps text readable; the offset side does not change with this rotation.
                        if (angH > Math.PI / 2 || angH < -Math.PI / 2)
                            angH += Math.PI;  // Giro de 180° si está al revés
                        mtHorizontal.Rotation = angH;

                        modelSpace.AppendEntity(mtHorizontal);
                        tr.AddNewlyCreatedDBObject(mtHorizontal, true);
                    }
                }
                else
                {
                    // ========== PROCESAR POLYLINE3D (3D) ==========
                    Polyline3d pl3d = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline3d;
                    if (pl3d != null)
                    {
                        // 3) Extraer posiciones de los vértices (coordenadas 3D)
                        List<Point3d> pts3d = new List<Point3d>();
                        // Vertex ObjectIds are opened one by one to collect positions in drawing
                        // order.
                        foreach (ObjectId vid in pl3d)
                        {
                            PolylineVertex3d v3 = tr.GetObject(vid, OpenMode.ForRead) as PolylineVertex3d;
                            pts3d.Add(v3.Position);
                        }

                        // Checked after reading, because the count is only known once the vertices
                        // are enumerated.
                        if (pl3d.Closed || pts3d.Count < 2)
                        {
                            ed.WriteMessage("\nDebe seleccionar una polilínea 3D ABIERTA con al menos 2 vértices.");
                            return;
                        }

                        // 4) Para cada par consecutivo, dibujar longitud en 3D
                        int numVerts = pts3d.Count;
                        for (int i = 0; i < numVerts - 1; i++)
                        {
                            Point3d pt1   = pts3d[i];
                            Point3d pt2   = pts3d[i + 1];
                            // 3D length including any Z change, while the rotation below uses only
                            // the XY direction.
                            double   dist  = pt1.DistanceTo(pt2);

                            // Tamaño de texto según la longitud del segmento
                            double alturaTexto  = 0.1 + 0.53 * Math.Log10(Math.Max(dist, 1.0));
                            double offsetInicial = alturaTexto * 0.9;

                            // Punto medio del segmento (en 3D)
                            Point3d midP = new Point3d(
                                (pt1.X + pt2.X) / 2.0,
                                (pt1.Y + pt2.Y) / 2.0,
                                (pt1.Z + pt2.Z) / 2.0);

                            // Dirección horizontal y normal XY
                            Vector2d dir2d2   = new Vector2d(pt2.X - pt1.X, pt2.Y - pt1.Y);
                            Vector2d normal2d2 = new Vector2d(-dir2d2.Y, dir2d2.X).GetNormal();

                            // Offset del texto (siempre sobre la línea)
                            Point3d offsetPoint2 = new Point3d(
                                midP.X + normal2d2.X * offsetInicial,
                                midP.Y + normal2d2.Y * offsetInicial,
                                midP.Z);

                            // MText con la longitud
                            MText mtHorizontal2 = new MText();
                            mtHorizontal2.Contents = dist.ToString("F2") + "m";
                            mtHorizontal2.Location = offsetPoint2;
                            mtHorizontal2.TextHeight = alturaTexto;
                            mtHorizontal2.Attachment = AttachmentPoint.MiddleCenter;

                            // Rotación para seguir la proyección en XY
                            double angH2 = Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);
                            if (angH2 > Math.PI / 2 || angH2 < -Math.PI / 2)
                                angH2 += Math.PI;  // Giro de 180° si está al revés

                            mtHorizontal2.Rotation = angH2;
                            modelSpace.AppendEntity(mtHorizontal2);
                            tr.AddNewlyCreatedDBObject(mtHorizontal2, true);
                        }
                    }
                    else
                    {
                        // No transaction changes were made, but the code still falls through to
                        // Commit and the success message.
                        ed.WriteMessage("\nEntidad no soportada.");
                    }
                }

                // Commits all labels at once; an early return above skips this and nothing is
                // saved.
                tr.Commit();
                ed.WriteMessage("\n✅ Distancias insertadas.");
            }
        }
    }
}
