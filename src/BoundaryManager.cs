using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNOTRO
{
    /// <summary>
    /// Boundaries is a process-wide static list shared by every caller; nothing removes entries and
    /// duplicates are kept.
    /// </summary>
    public static class BoundaryManager
    {
        public static List<TinBoundary> Boundaries { get; } = new List<TinBoundary>();

        public static void AddBoundary(TinBoundary boundary)
        {
            Boundaries.Add(boundary);
        }

        public static List<TinBoundary> GetBoundariesForTin(string tinName)
        {
            return Boundaries.Where(b => b.TinName == tinName).ToList();
        }

        // Calcula el casco convexo de una lista de Point2d
        public static List<Point2d> CalcularCascoConvexo(List<Point2d> puntos)
        {
            // Distinct plus the X-then-Y sort is the precondition of the monotone chain; with
            // duplicates left in, a zero-length edge gives Cross 0 and corrupts the pops.
            puntos = puntos.Distinct()
                           .OrderBy(p => p.X)
                           .ThenBy(p => p.Y)
                           .ToList();

            List<Point2d> casco = new List<Point2d>();
            // Construir la mitad inferior
            foreach (Point2d p in puntos)
            {
                // Cross <= 0 pops collinear and clockwise turns, so only strict left turns remain
                // on the lower hull and collinear edge points are dropped.
                while (casco.Count >= 2 && Cross(casco[casco.Count - 2], casco[casco.Count - 1], p) <= 0)
                    casco.RemoveAt(casco.Count - 1);
                casco.Add(p);
            }
            // Construir la mitad superior
            int t = casco.Count + 1;
            // The upper hull walks the same sorted list backwards; t keeps the lower hull intact,
            // so pops stop one point above it.
            for (int i = puntos.Count - 1; i >= 0; i--)
            {
                Point2d p = puntos[i];
                while (casco.Count >= t && Cross(casco[casco.Count - 2], casco[casco.Count - 1], p) <= 0)
                    casco.RemoveAt(casco.Count - 1);
                // The last point added equals the first sorted point, which is why one trailing
                // element is removed afterwards; an empty input list makes that RemoveAt throw.
                casco.Add(p);
            }
            // Remover el punto repetido al final
            casco.RemoveAt(casco.Count - 1);
            return casco;
        }

        /// <summary>
        /// Calcula una frontera cóncava a partir de un conjunto de puntos usando un método AlphaShape mejorado.
        /// </summary>
        /// <param name="pts">Lista de puntos 2D</param>
        /// <param name="kMin">Número mínimo de vecinos a considerar (default: 10)</param>
        /// <returns>Lista de puntos que forman la frontera cóncava</returns>
        public static List<Point2d> CalcularFronteraConcava(List<Point2d> pts, int kMin = 10)
        {
            // Fewer than three points, or null, come back as the same reference, unclosed and
            // unchanged.
            if (pts == null || pts.Count < 3)
                return pts;

            // Encontrar el punto más a la izquierda (en caso de empate, el que tiene menor Y)
            Point2d inicio = pts.Aggregate((p, q) =>
                (p.X < q.X || (Math.Abs(p.X - q.X) < 1e-9 && p.Y < q.Y)) ? p : q);

            List<Point2d> polígono = new List<Point2d> { inicio };
            HashSet<Point2d> usados = new HashSet<Point2d> { inicio };

            // Vector de referencia inicial (apunta hacia la izquierda)
            Point2d referenciaAnterior = new Point2d(inicio.X - 1, inicio.Y);
            Point2d current = inicio;

            // Límite de seguridad para evitar bucles infinitos
            int maxIterations = pts.Count * 5;
            int iteration = 0;

            while (iteration < maxIterations)
            {
                iteration++;
                // With fewer points than kMin the search starts at all the others.
                int kActual = Math.Min(kMin, pts.Count - 1);
                Point2d mejorPunto = Point2d.Origin;
                bool puntoValidoEncontrado = false;

                // Intentar con k vecinos creciente hasta encontrar un candidato válido
                while (!puntoValidoEncontrado && kActual < pts.Count)
                {
                    // Seleccionar los k vecinos más cercanos no utilizados
                    var vecinosCandidatos = pts.Where(p => !usados.Contains(p))
                                               .OrderBy(p => (p - current).Length)
                                               .Take(kActual)
                                               .ToList();

                    double mejorÁngulo = double.MaxValue;

                    // Evaluar cada candidato para encontrar el punto que minimiza el ángulo de giro
                    foreach (Point2d candidato in vecinosCandidatos)
                    {
                        // Calcular vectores
                        Vector2d vectorDirección = current - referenciaAnterior;
                        Vector2d vectorCandidato = candidato - current;

                        // Calcular ángulo entre los vectores usando el producto cruz (z-coordinate) y el producto punto
                        double crossZ = vectorDirección.X * vectorCandidato.Y - vectorDirección.Y * vectorCandidato.X;
                        double dot = vectorDirección.X * vectorCandidato.X + vectorDirección.Y * vectorCandidato.Y;

                        // Calcular el ángulo en el rango [0, 2π)
                        double angulo = Math.Atan2(crossZ, dot);
                        // Folding Atan2 into [0, 2π) makes a turn of -10° rank as 350°, so the
                        // smallest value is the sharpest counterclockwise turn from the incoming
                        // direction.
                        if (angulo < 0)
                            angulo += 2 * Math.PI;

                        // Buscamos el ángulo mínimo (que representa el giro más cerrado en sentido horario)
                        if (angulo < mejorÁngulo)
                        {
                            // Verificar que el segmento no cruce con el polígono existente
                            bool cruzaConPolígono = CortaPoligono(current, candidato, polígono);

                            if (!cruzaConPolígono)
                            {
                                mejorÁngulo = angulo;
                                mejorPunto = candidato;
                                puntoValidoEncontrado = true;
                            }
                        }
                    }

                    // Si no encontramos un punto válido, ampliar k y reintentar
                    kActual += 2;
                }

                // Si no podemos encontrar un punto válido, rompemos el ciclo
                if (!puntoValidoEncontrado || mejorPunto.Equals(inicio))
                    break;

                // Añadir el mejor punto encontrado al polígono
                polígono.Add(mejorPunto);
                usados.Add(mejorPunto);
                // From the third point on, the start is a candidate again, so the ring can close.
                if (polígono.Count == 3)
                    usados.Remove(inicio);

                // Actualizar la referencia para la siguiente iteración
                referenciaAnterior = current;
                current = mejorPunto;
            }

            // Asegurar que el polígono está cerrado
            if (!polígono.First().Equals(polígono.Last()))
                polígono.Add(polígono.First());

            return polígono;
        }

        // Función auxiliar para verificar si un segmento corta el polígono existente
        // A is the polygon's last point, so the last edge, which ends at A, is not tested: it
        // always touches the new segment there. Nor is the first edge when B is the start point
        // that closes the ring.
        private static bool CortaPoligono(Point2d A, Point2d B, List<Point2d> pol)
        {
            for (int i = B.Equals(pol[0]) ? 1 : 0; i < pol.Count - 2; i++)
            {
                if (SegmentIntersect(A, B, pol[i], pol[i + 1], out Point2d intersection))
                    return true;
            }
            return false;
        }

        // Función auxiliar para determinar si dos segmentos se intersectan
        // y calcular la intersección en caso afirmativo
        private static bool SegmentIntersect(Point2d p1, Point2d p2, Point2d q1, Point2d q2, out Point2d I)
        {
            I = Point2d.Origin;
            double denominador = (p2.X - p1.X) * (q2.Y - q1.Y) - (p2.Y - p1.Y) * (q2.X - q1.X);
            // Parallel or collinear segments give a near-zero denominator and are treated as not
            // intersecting, even when they overlap.
            if (Math.Abs(denominador) < 1e-9)
                return false;

            double s = ((q1.X - p1.X) * (q2.Y - q1.Y) - (q1.Y - p1.Y) * (q2.X - q1.X)) / denominador;
            double t = ((q1.X - p1.X) * (p2.Y - p1.Y) - (q1.Y - p1.Y) * (p2.X - p1.X)) / denominador;

            // s and t are the fractions along each segment; the closed range [0, 1] counts shared
            // endpoints as intersections.
            if (s < 0 || s > 1 || t < 0 || t > 1)
                return false;

            I = new Point2d(p1.X + s * (p2.X - p1.X), p1.Y + s * (p2.Y - p1.Y));
            return true;
        }

        // Función auxiliar para el producto cruz
        private static double Cross(Point2d O, Point2d A, Point2d B)
        {
            return (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);
        }
     }
}
