using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ALNOTRO
{
    public static class WipeoutCircular
    {
        /// <summary>
        /// Crea en memoria (sin agregarlo a la base de datos) un Wipeout circular: un polígono
        /// regular de "segmentos" lados inscrito en el círculo; el último punto repite el primero
        /// para cerrar el contorno.
        /// </summary>
        public static Wipeout CrearWipeoutCircularMemoria(Point3d centro, double radio, int segmentos)
        {
            var puntos = new Point2dCollection();
            for (int i = 0; i <= segmentos; i++)
            {
                double ang = 2 * Math.PI * i / segmentos;
                puntos.Add(new Point2d(centro.X + radio * Math.Cos(ang), centro.Y + radio * Math.Sin(ang)));
            }

            var wip = new Wipeout();
            wip.SetDatabaseDefaults();
            wip.SetFrom(puntos, Vector3d.ZAxis);
            return wip;
        }
    }
}
