/*
 * Drags an existing MText with the cursor and reports the chosen point; the MText itself is
 * repositioned, not a copy. Sampler stores each new cursor point, WorldDraw moves the text there
 * and draws it, and InsertedPoint gives the last sample for the caller to read after the drag.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ALNOTRO
{
    public class MTextJig : DrawJig
    {
        private MText _mtext;
        private Point3d _insertPoint;

        public MTextJig(MText mtext, Point3d basePoint)
        {
            _mtext = mtext;
            _insertPoint = basePoint;
        }
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jppo = new JigPromptPointOptions("\nMueva y haga clic para insertar las notas:");
            jppo.UserInputControls = UserInputControls.NoZeroResponseAccepted
                                  | UserInputControls.NoNegativeResponseAccepted
                                  | UserInputControls.Accept3dCoordinates;

            PromptPointResult ppr = prompts.AcquirePoint(jppo);
            if (ppr.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // An unchanged point returns NoChange, so an unmoved cursor causes no redraw.
            if (_insertPoint == ppr.Value)
                return SamplerStatus.NoChange;

            _insertPoint = ppr.Value;
            return SamplerStatus.OK;
        }
        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            _mtext.Location = _insertPoint;
            draw.Geometry.Draw(_mtext);
            return true;
        }

        public Point3d InsertedPoint => _insertPoint;
    }
}
