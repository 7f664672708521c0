using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ALNOTRO
{
    /// <summary>
    /// Comandos de flechas del menú "Flechas y Formas": cada uno pide dos puntos, dibuja la flecha
    /// como una polilínea (las cabezas son tramos con ancho que baja a cero) y rotula la distancia
    /// entre los puntos al lado del fuste, con las medidas de FlechaConstantes.
    /// </summary>
    public class FlechasCommands
    {
        // ↕ : cabeza en ambos extremos
        [CommandMethod("FlechaRecta")]
        public void FlechaRecta() => DibujarFlecha(cabezaInicial: true, zigZag: false);

        // ➝ : una sola cabeza, en el segundo punto
        [CommandMethod("FlechaSimple")]
        public void FlechaSimple() => DibujarFlecha(cabezaInicial: false, zigZag: false);

        // ↭ : fuste en zig-zag, cabeza en ambos extremos
        [CommandMethod("FlechaTorcida")]
        public void FlechaTorcida() => DibujarFlecha(cabezaInicial: true, zigZag: true);

        private static void DibujarFlecha(bool cabezaInicial, bool zigZag)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            PromptPointResult r1 = ed.GetPoint("\nPrimer punto de la flecha:");
            if (r1.Status != PromptStatus.OK)
                return;
            PromptPointOptions ppo = new PromptPointOptions("\nSegundo punto de la flecha:");
            ppo.UseBasePoint = true;
            ppo.BasePoint = r1.Value;
            PromptPointResult r2 = ed.GetPoint(ppo);
            if (r2.Status != PromptStatus.OK)
                return;

            // La flecha se dibuja en el plano XY a la cota del primer punto; la distancia rotulada
            // es la del dibujo (horizontal).
            Point2d a = new Point2d(r1.Value.X, r1.Value.Y);
            Point2d b = new Point2d(r2.Value.X, r2.Value.Y);
            double dist = a.GetDistanceTo(b);
            if (dist < 1e-9)
            {
                ed.WriteMessage("\nLos dos puntos coinciden.");
                return;
            }
            Vector2d u = a.GetVectorTo(b) / dist;          // dirección de la flecha
            Vector2d n = u.GetPerpendicularVector();        // normal a la izquierda
            double L = FlechaConstantes.ArrowHeadLength;
            double W = FlechaConstantes.ArrowHeadWidth;

            // Vértices con el ancho inicial y final del tramo que empieza en cada uno
            var verts = new List<Tuple<Point2d, double, double>>();
            Point2d inicioFuste = a;
            if (cabezaInicial)
            {
                verts.Add(Tuple.Create(a, 0.0, W));
                inicioFuste = a + u * L;
            }
            Point2d finFuste = b - u * L;
            verts.Add(Tuple.Create(inicioFuste, 0.0, 0.0));
            if (zigZag)
            {
                // Dientes de ZigZagWidth de ancho, alternando a cada lado del eje con
                // ZigZagHeight de alto de pico a pico.
                double largo = inicioFuste.GetDistanceTo(finFuste);
                int dientes = Math.Max(1, (int)Math.Round(largo / FlechaConstantes.FlechaTorcida_ZigZagWidth));
                double paso = largo / dientes;
                for (int k = 0; k < dientes; k++)
                {
                    double lado = (k % 2 == 0 ? 1 : -1) * FlechaConstantes.FlechaTorcida_ZigZagHeight / 2.0;
                    verts.Add(Tuple.Create(inicioFuste + u * (paso * (k + 0.5)) + n * lado, 0.0, 0.0));
                }
            }
            verts.Add(Tuple.Create(finFuste, W, 0.0));
            verts.Add(Tuple.Create(b, 0.0, 0.0));

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                Polyline flecha = new Polyline();
                flecha.SetDatabaseDefaults();
                for (int i = 0; i < verts.Count; i++)
                    flecha.AddVertexAt(i, verts[i].Item1, 0, verts[i].Item2, verts[i].Item3);
                flecha.Elevation = r1.Value.Z;
                space.AppendEntity(flecha);
                tr.AddNewlyCreatedDBObject(flecha, true);

                // Rótulo de la distancia, a TextOffsetDist del punto medio hacia la izquierda del fuste
                Point2d medio = a + u * (dist / 2.0) + n * FlechaConstantes.TextOffsetDist;
                MText rotulo = new MText();
                rotulo.SetDatabaseDefaults();
                rotulo.Contents = dist.ToString("F" + FlechaConstantes.DecimalPlaces) + " " + FlechaConstantes.DistanceSuffix;
                rotulo.Location = new Point3d(medio.X, medio.Y, r1.Value.Z);
                rotulo.TextHeight = FlechaConstantes.TextHeight;
                rotulo.Attachment = AttachmentPoint.MiddleCenter;
                // Giro de 180° si el texto quedaría al revés
                double ang = Math.Atan2(u.Y, u.X);
                if (ang > Math.PI / 2 || ang < -Math.PI / 2)
                    ang += Math.PI;
                rotulo.Rotation = ang;
                space.AppendEntity(rotulo);
                tr.AddNewlyCreatedDBObject(rotulo, true);

                tr.Commit();
            }
        }
    }
}
