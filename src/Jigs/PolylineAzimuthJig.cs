using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace ALNOTRO.Jigs
{
    /// <summary>
    /// Muestra en tiempo real la polilínea que se formará siguiendo los
    /// azimuts y distancias de los tramos recibidos.
    /// </summary>
    public class PolylineAzimuthJig : DrawJig
    {
        private Point3d _basePt;
        private readonly List<TramoAzimut> _tramos;

        /// <summary>Punto base (ancla) actualmente aceptado</summary>
        public Point3d BasePointActual => _basePt;

        private readonly Point3dCollection _pts = new Point3dCollection();

        public PolylineAzimuthJig(List<TramoAzimut> tramos)
        {
            // The list is kept by reference, so changes the caller makes to it show in later
            // previews.
            _tramos = tramos ?? throw new ArgumentNullException(nameof(tramos));

            // arrancamos en el origen
            _basePt = Point3d.Origin;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opts = new JigPromptPointOptions("\nEspecifique punto inicial (vista previa en tiempo real):")
            {
                BasePoint = _basePt,
                // sin línea elástica desde el punto base
                UseBasePoint = false
            };

            PromptPointResult res = prompts.AcquirePoint(opts);

            // Any non-OK status, including Esc, ends the jig as cancelled.
            if (res.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // Returning NoChange for an unmoved cursor skips a redraw that would draw the same
            // outline again.
            if (res.Value.IsEqualTo(_basePt))           // mismo sitio -> no hay 
                return SamplerStatus.NoChange;          //  redibujado extra

            _basePt = res.Value;                        // nuestro punto base
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            // The collection is rebuilt on every redraw; without clearing, vertices from earlier
            // cursor positions would pile up.
            _pts.Clear();

            Point3d cur = _basePt;
            _pts.Add(cur);

            foreach (var tramo in _tramos)
            {
                // Azimuth is read in degrees clockwise from north (+Y), so sine gives the east (X)
                // step and cosine the north (Y) step: azimuth 90 with distance 10 moves from (0,0)
                // to (10,0).
                double rad = tramo.AzimutDecimal * Math.PI / 180.0;
                cur = new Point3d(
                    cur.X + tramo.Distancia * Math.Sin(rad),
                    cur.Y + tramo.Distancia * Math.Cos(rad),
                    cur.Z
                );
                _pts.Add(cur);
            }

            // dibujamos las líneas en wireframe
            for (int i = 0; i < _pts.Count - 1; i++)
                draw.Geometry.WorldLine(_pts[i], _pts[i + 1]);

            return true;
        }
    }
}
