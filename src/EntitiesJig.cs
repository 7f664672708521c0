/*
 * Previews a set of entities being dragged from a fixed base point to the cursor, so a caller can
 * pick where they go without adding anything to the database. Sampler records each new cursor
 * point and WorldDraw redraws displaced copies, leaving the supplied entities where they are.
 * After the drag the caller reads InsertedPoint.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Collections.Generic;

namespace ALNOTRO
{
    public class EntitiesJig : DrawJig
    {
        private readonly List<Entity> _entidades;
        private Point3d _basePoint;
        private Point3d _movePoint;
        public Point3d InsertedPoint => _movePoint;

        public EntitiesJig(List<Entity> entidades, Point3d basePoint)
        {
            _entidades = entidades;
            _basePoint = basePoint;
            _movePoint = basePoint;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jppo = new JigPromptPointOptions("\nMueva la tabla o derrotero. Clic para insertar:");
            jppo.BasePoint = _basePoint;
            jppo.UseBasePoint = true;
            jppo.UserInputControls = UserInputControls.NoZeroResponseAccepted
                                  | UserInputControls.NoNegativeResponseAccepted
                                  | UserInputControls.Accept3dCoordinates;

            var result = prompts.AcquirePoint(jppo);
            if (result.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // An unmoved cursor matches exactly and returns NoChange, which skips a redraw.
            if (_movePoint == result.Value)
                return SamplerStatus.NoChange;

            _movePoint = result.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            // Offset applied to every copy: with the base at (0,0) and the cursor at (5,3), each
            // entity is drawn 5 units right and 3 up.
            Vector3d move = _movePoint - _basePoint;
            foreach (var ent in _entidades)
            {
                if (ent == null) continue;

                // Cloning keeps the originals at their source position. Each clone is disposed
                // right after drawing because it never joins the database.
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
