/*
 * Turns lines, texts, polylines and circles into a preview set of lines and text copies, then lets
 * the user drag that set to an insertion point. PrepararEntidadesParaJig runs first, breaking
 * polylines into segments and circles into chords, so the jig only has to move Line and DBText
 * objects. The constructor saves each entity's starting coordinates, Sampler reapplies the cursor
 * offset to those saved coordinates on every move, and WorldDraw draws the result. InsertedPoint
 * holds the last accepted point once the drag ends.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace ALNOTRO
{
    public class PolygonCopyJig : DrawJig
    {
        private readonly List<Entity> _entities;
        private readonly Point3d _basePointOriginal;
        private Point3d _currentInsertPoint;
        /// <summary>
        /// Pairs each entity with its starting points: two for a line, one for a text, none for
        /// anything else, which is still drawn but never moves.
        /// </summary>
        private readonly List<(Entity ent, List<Point3d> puntos)> _originales; // Guarda los puntos de cada entidad

        public Point3d InsertedPoint => _currentInsertPoint;

        /// <summary>
        /// Entity types other than the four handled here are left out of the returned list.
        /// </summary>
        public static List<Entity> PrepararEntidadesParaJig(List<Entity> entidades, int segmentosCirculo = 36)
        {
            var nuevas = new List<Entity>();
            foreach (var ent in entidades)
            {
                if (ent is Line || ent is DBText)
                {
                    // Cloning means the jig later moves copies, leaving the passed-in lines and
                    // texts where they were.
                    nuevas.Add(ent.Clone() as Entity);
                }
                else if (ent is Polyline poly)
                {
                    int n = poly.NumberOfVertices;
                    // An open polyline with n vertices gives n-1 segments and a closed one gives
                    // n, so a closed square yields 4 lines.
                    for (int i = 0; i < (poly.Closed ? n : n - 1); i++)
                    {
                        Point3d p1 = poly.GetPoint3dAt(i);
                        // The modulo joins the last vertex back to the first; that closing segment
                        // is drawn only when the source is closed.
                        Point3d p2 = poly.GetPoint3dAt((i + 1) % n);
                        Line line = new Line(p1, p2);
                        // Only colors set by index carry over; any other color method falls back
                        // to index 1.
                        line.Color = poly.Color.IsByAci ? poly.Color : Color.FromColorIndex(ColorMethod.ByAci, 1); // Rojo por defecto
                        nuevas.Add(line);
                    }
                }
                else if (ent is Circle circle)
                {
                    // With the default 36 segments each step is 10 degrees; the loop runs up to
                    // the count inclusive, so the final point at a full turn meets the first and
                    // closes the ring.
                    double angleStep = 2 * Math.PI / segmentosCirculo;
                    Point3d first = circle.Center + new Vector3d(circle.Radius, 0, 0);
                    Point3d lastPt = first;
                    for (int i = 1; i <= segmentosCirculo; i++)
                    {
                        double angle = i * angleStep;
                        Point3d pt = circle.Center + new Vector3d(
                            circle.Radius * Math.Cos(angle),
                            circle.Radius * Math.Sin(angle),
                            0);
                        Line line = new Line(lastPt, pt);
                        line.Color = circle.Color.IsByAci ? circle.Color : Color.FromColorIndex(ColorMethod.ByAci, 1); // Rojo por defecto
                        nuevas.Add(line);
                        lastPt = pt;
                    }
                }
            }
            return nuevas;
        }

        public PolygonCopyJig(List<Entity> entities, Point3d basePoint)
        {
            _entities = entities;
            _basePointOriginal = basePoint;
            // Starting at the base point means a first sample taken there reports no change.
            _currentInsertPoint = basePoint;

            // Guarda los puntos originales de cada entidad para evitar movimientos incrementales
            _originales = new List<(Entity, List<Point3d>)>();
            foreach (var ent in _entities)
            {
                List<Point3d> puntos = new List<Point3d>();
                if (ent is Line line)
                {
                    puntos.Add(line.StartPoint);
                    puntos.Add(line.EndPoint);
                }
                else if (ent is DBText txt)
                {
                    puntos.Add(txt.Position);
                }
                _originales.Add((ent, puntos));
            }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jigOpts = new JigPromptPointOptions("\nMueva el conjunto y haga clic para insertar:");
            jigOpts.BasePoint = _basePointOriginal;
            jigOpts.UseBasePoint = true;
            jigOpts.Cursor = CursorType.RectangularCursor;

            PromptPointResult res = prompts.AcquirePoint(jigOpts);
            // Any non-OK result, such as Escape, ends the jig.
            if (res.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            Point3d newInsert = res.Value;

            // Solo actualizar si cambió la posición
            if (newInsert.DistanceTo(_currentInsertPoint) < 1e-6)
                return SamplerStatus.NoChange;

            // The offset is taken from the original base point, not the previous cursor position:
            // with base (0,0) and cursor (5,2), a line saved from (1,1) lands at (6,3) however
            // many samples came before.
            var offset = _basePointOriginal.GetVectorTo(newInsert);

            // SIEMPRE respecto a la posición original
            for (int i = 0; i < _originales.Count; i++)
            {
                var (ent, puntos) = _originales[i];
                if (ent is Line line)
                {
                    line.StartPoint = puntos[0] + offset;
                    line.EndPoint = puntos[1] + offset;
                }
                else if (ent is DBText txt)
                {
                    txt.Position = puntos[0] + offset;
                }
            }

            // Kept so the next sample can tell whether the cursor has moved.
            _currentInsertPoint = newInsert;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            foreach (var ent in _entities)
            {
                // The entities are edited in place by Sampler, so they are drawn at their latest
                // position.
                draw.Geometry.Draw(ent);
            }
            return true;
        }
    }
}
