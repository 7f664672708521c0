using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;

namespace ALNOTRO
{
    /// <summary>
    /// Área y volumen exactos sobre las TIN de CurrentSurfaceManager: cada triángulo es un plano,
    /// así que las sumas por triángulo (y por trozo de triángulo) no aproximan nada.
    /// </summary>
    public static class CalculosExactosTIN
    {
        /// <summary>
        /// Área en planta (2D) y área real de la superficie (3D) de la TIN activa.
        /// </summary>
        public static void CalcularAreaTIN()
        {
            var tin = CurrentSurfaceManager.ActiveTinSurface;
            if (tin == null || tin.Triangles.Count == 0)
            {
                Informar("No hay una superficie TIN activa.", "Área TIN", MessageBoxIcon.Warning);
                return;
            }
            double area2D = 0, area3D = 0;
            foreach (var t in tin.Triangles)
            {
                Vector3d u = t.V2.Coordinates - t.V1.Coordinates, v = t.V3.Coordinates - t.V1.Coordinates;
                area2D += Math.Abs(u.X * v.Y - u.Y * v.X) / 2.0;
                area3D += u.CrossProduct(v).Length / 2.0;
            }
            Informar(string.Format(CultureInfo.InvariantCulture,
                "TIN '{0}': Área 2D = {1:F3} m², Área 3D = {2:F3} m²", tin.Name, area2D, area3D), "Área TIN", MessageBoxIcon.Information);
        }

        /// <summary>
        /// Corte y relleno entre "T. Original" y "T. Diseño" donde ambas existen: cada par de
        /// triángulos que se solapan en planta se recorta al polígono común, y éste se parte por la
        /// línea donde las dos superficies se cruzan. En cada trozo la diferencia es lineal, así que
        /// su volumen es el área por la diferencia en el centroide.
        /// </summary>
        public static void CalcularVolumenTINvsTIN()
        {
            var original = CurrentSurfaceManager.OriginalGroundSurface;
            var diseno = CurrentSurfaceManager.DesignSurface;
            if (original == null || diseno == null)
            {
                Informar("Fije primero el Terreno Original y la Superficie de Diseño.", "Volumen TIN", MessageBoxIcon.Warning);
                return;
            }
            double corte = 0, relleno = 0, areaComun = 0;
            var cajas = original.Triangles.Concat(diseno.Triangles).Distinct().ToDictionary(t => t, Caja);
            foreach (var to in original.Triangles)
                foreach (var td in diseno.Triangles)
                {
                    // Descarte rápido: los rectángulos envolventes en planta no se tocan.
                    var a = cajas[to];
                    var b = cajas[td];
                    if (a.maxX < b.minX || b.maxX < a.minX || a.maxY < b.minY || b.maxY < a.minY) continue;
                    var comun = Vertices2D(to);
                    foreach (var borde in Bordes(td))
                        comun = Recortar(comun, borde);
                    if (comun.Count < 3) continue;
                    // Diferencia diseño − original, lineal en el polígono común.
                    var zo = Plano(to);
                    var zd = Plano(td);
                    Func<Point2d, double> dif = p => zd(p) - zo(p);
                    areaComun += Area(comun);
                    relleno += Volumen(Recortar(comun, dif), dif);
                    corte -= Volumen(Recortar(comun, p => -dif(p)), dif);
                }
            if (areaComun <= 0)
            {
                Informar("Las superficies no se solapan en planta.", "Volumen TIN", MessageBoxIcon.Warning);
                return;
            }
            Informar(string.Format(CultureInfo.InvariantCulture,
                "Volumen '{0}' vs '{1}' sobre {2:F3} m²: Corte = {3:F3} m³, Relleno = {4:F3} m³, Neto = {5:F3} m³",
                original.Name, diseno.Name, areaComun, corte, relleno, relleno - corte), "Volumen TIN", MessageBoxIcon.Information);
        }

        private static void Informar(string texto, string titulo, MessageBoxIcon icono)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + texto);
            MessageBox.Show(texto, titulo, MessageBoxButtons.OK, icono);
        }

        private static (double minX, double minY, double maxX, double maxY) Caja(TinTriangle t)
        {
            var p = Vertices2D(t);
            return (p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));
        }

        private static List<Point2d> Vertices2D(TinTriangle t) =>
            new[] { t.V1, t.V2, t.V3 }.Select(v => new Point2d(v.Coordinates.X, v.Coordinates.Y)).ToList();

        /// <summary>
        /// Los tres semiplanos (función ≥ 0 hacia dentro) cuya intersección es el triángulo.
        /// </summary>
        private static IEnumerable<Func<Point2d, double>> Bordes(TinTriangle t)
        {
            var p = Vertices2D(t);
            double signo = Math.Sign((p[1].X - p[0].X) * (p[2].Y - p[0].Y) - (p[1].Y - p[0].Y) * (p[2].X - p[0].X));
            for (int i = 0; i < 3; i++)
            {
                Point2d a = p[i], b = p[(i + 1) % 3];
                yield return q => signo * ((b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X));
            }
        }

        /// <summary>
        /// Z del plano del triángulo en un punto de planta, a partir de su normal.
        /// </summary>
        private static Func<Point2d, double> Plano(TinTriangle t)
        {
            Point3d p = t.V1.Coordinates, q = t.V2.Coordinates, r = t.V3.Coordinates;
            var n = (q - p).CrossProduct(r - p);
            if (Math.Abs(n.Z) < 1e-12) return _ => p.Z;
            return s => p.Z - (n.X * (s.X - p.X) + n.Y * (s.Y - p.Y)) / n.Z;
        }

        /// <summary>
        /// Sutherland–Hodgman: la parte del polígono convexo donde f ≥ 0 (f lineal).
        /// </summary>
        private static List<Point2d> Recortar(List<Point2d> poligono, Func<Point2d, double> f)
        {
            var res = new List<Point2d>();
            for (int i = 0; i < poligono.Count; i++)
            {
                Point2d a = poligono[i], b = poligono[(i + 1) % poligono.Count];
                double fa = f(a), fb = f(b);
                if (fa >= 0) res.Add(a);
                if ((fa >= 0) != (fb >= 0))
                {
                    double t = fa / (fa - fb);
                    res.Add(new Point2d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)));
                }
            }
            return res;
        }

        private static double Area(List<Point2d> poligono)
        {
            double a = 0;
            for (int i = 0; i < poligono.Count; i++)
            {
                Point2d p = poligono[i], q = poligono[(i + 1) % poligono.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(a) / 2.0;
        }

        /// <summary>
        /// Integral exacta de una función lineal sobre un polígono: área × valor en el centroide,
        /// sumando el abanico de triángulos desde el primer vértice.
        /// </summary>
        private static double Volumen(List<Point2d> poligono, Func<Point2d, double> f)
        {
            double v = 0;
            for (int i = 1; i + 1 < poligono.Count; i++)
            {
                Point2d a = poligono[0], b = poligono[i], c = poligono[i + 1];
                var tri = new List<Point2d> { a, b, c };
                v += Area(tri) * (f(a) + f(b) + f(c)) / 3.0;
            }
            return v;
        }
    }
}
