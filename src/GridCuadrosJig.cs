/*
 * Lets the user drag a list of entities, drawn relative to a fixed base point, and pick an
 * insertion point. Only temporary displaced copies are drawn. Sampler stores the cursor, WorldDraw
 * renders copies moved by the cursor minus the base, and InsertedPoint returns the final pick.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace ALNOTRO
{
    public class GridCuadrosJig : DrawJig
    {
        private readonly List<Entity> _entities;
        private readonly Point3d _basePoint;
        private Point3d _currentPoint;

        // Propiedad para obtener el punto insertado por el usuario
        public Point3d InsertedPoint => _currentPoint;

        public GridCuadrosJig(List<Entity> entities, Point3d basePoint)
        {
            _entities = entities;
            _basePoint = basePoint;
            _currentPoint = basePoint;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions opts = new JigPromptPointOptions
            {
                Message = "\nIndique el punto de inserción:",
                Cursor = CursorType.RubberBand
            };

            PromptPointResult res = prompts.AcquirePoint(opts);
            if (res.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // A move shorter than 1e-6 drawing units counts as no movement, so tiny cursor jitter
            // does not trigger a redraw.
            if (res.Value.DistanceTo(_currentPoint) < 1e-6)
                return SamplerStatus.NoChange;

            _currentPoint = res.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            Vector3d move = _currentPoint - _basePoint;

            foreach (var ent in _entities)
            {
                // Each clone is displaced, drawn and disposed, so the entities in the list are
                // never moved.
                if (ent.Clone() is Entity clone)
                {
                    clone.TransformBy(Matrix3d.Displacement(move));
                    draw.Geometry.Draw(clone);
                    clone.Dispose();
                }
            }
            return true;
        }
    }
}
