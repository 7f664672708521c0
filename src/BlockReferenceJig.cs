using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ALNOTRO
{
    /// <summary>
    /// JIG que dibuja bloques en tiempo real (siguiendo el cursor).
    /// NO inserta, solo arrastra para elegir posición.
    /// </summary>
    public class BlockReferenceJig : DrawJig
    {
        private readonly BlockReference _blockRef;
        /// <summary>
        /// The transaction is stored but never used.
        /// </summary>
        private readonly Transaction _tr;
        private Point3d _insertPoint;          // Cursor actual

        // Propiedad para obtener el punto de inserción final después del JIG
        public Point3d InsertedPoint => _insertPoint;

        public BlockReferenceJig(BlockReference blockRef, Transaction tr)
        {
            _blockRef = blockRef;
            _tr = tr;
            // The drag starts at the block's current position.
            _insertPoint = blockRef.Position;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Mensaje ideal para cajetín
            JigPromptPointOptions jppo = new JigPromptPointOptions("\nMueva el cajetín y haga clic para insertar:");
            jppo.UserInputControls = UserInputControls.NoZeroResponseAccepted
                                  | UserInputControls.NoNegativeResponseAccepted
                                  | UserInputControls.Accept3dCoordinates;

            PromptPointResult ppr = prompts.AcquirePoint(jppo);
            if (ppr.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // Si el punto no cambió, no actualizar para evitar flicker innecesario
            if (_insertPoint == ppr.Value)
                return SamplerStatus.NoChange;

            _insertPoint = ppr.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            // Solo mueve el bloque del CAJETÍN
            _blockRef.Position = _insertPoint;
            draw.Geometry.Draw(_blockRef);

            return true;
        }
    }
}
