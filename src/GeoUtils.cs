/*
 * Converts points between grid northing/easting (transverse Mercator series), geodetic
 * latitude/longitude in degrees, and Earth-centred X/Y/Z, and between degrees-minutes-seconds text
 * and decimal degrees. The public pipelines chain the same steps. They go from geodetic on WGS-84
 * to geocentric, then through the seven-parameter shift in MolodenskyBadekas_Oficial, back to
 * geodetic on GRS-80, and finally to grid. Only the first pipeline starts from grid coordinates.
 * No state is kept beyond constants. Angles pass between methods in degrees, and each method
 * converts them to radians inside.
 */
using System;
using System.Globalization;

namespace ALNOTRO
{
    public static class GeoUtils
    {
        // Parámetros Helmert
        private const double Tx = -0.16959;
        private const double Ty = +0.35312;
        private const double Tz = +0.51846;

        /// <summary>
        /// Rotations are stored in arcseconds and the scale in parts per million;
        /// MolodenskyBadekas_Oficial converts both to plain numbers on every call.
        /// </summary>
        private const double Rx_sec = -0.03385;
        private const double Ry_sec = +0.16325;
        private const double Rz_sec = -0.03446;

        private const double k_ppm = 0.03693; // [×10⁻⁶]

        // Vector cero (rotación nula)
        private const double X0 = 0.0;
        private const double Y0 = 0.0;
        private const double Z0 = 0.0;

        // WGS‑84              (a, f)
        private const double a_wgs = 6378137.0;
        /// <summary>
        /// a_wgs equals a_grs, so changing ellipsoid in the pipelines acts only through the
        /// slightly different flattening.
        /// </summary>
        private const double f_wgs = 1d / 298.257223563;

        // GRS‑80 (destino)    (a, f)
        internal const double a_grs = 6378137.0;
        internal const double f_grs = 1d / 298.257222101;

        /// <summary>
        /// The grid input is unprojected with WGS-84 flattening and reprojected with GRS-80
        /// flattening. altitud enters the geocentric step as ellipsoidal height, and altitud_sirgas
        /// is the height recomputed on GRS-80 after the shift.
        /// </summary>
        public static void CRTM05_Proyectado_a_SIRGAS2014_59(double norte, double este,double altitud, out double norte_sirgas, out double este_sirgas, out double altitud_sirgas)
        {
            //      CRTM05 proyectado  ->  Geográficas (WGS84)

            CRTM05_Proyectadas_a_Geograficas(norte, este, a_wgs, f_wgs, out double lat, out double lon);


            //      Geográficas  ->  Geocéntricas (WGS84)

            GeodeticasToGeocentricas(lat, lon, altitud, a_wgs, f_wgs, out double X_grs, out double Y_grs, out double Z_grs);


            //      Transformación Molodensky-Badekas 2D → 3D (GRS80)

            MolodenskyBadekas_Oficial(X_grs, Y_grs, Z_grs, out double X_sirgas, out double Y_sirgas, out double Z_sirgas);

            //      Geocéntricas (GRS80) → Geográficas

            GeocentricasToGeodeticas(X_sirgas, Y_sirgas, Z_sirgas, a_grs, f_grs, out double lat_sirgas, out double lon_sirgas, out double h_sirgas);

            //      Geográficas → CRTM05 proyectado

            Geograficas_a_CRTM05_Proyectado(lat_sirgas, lon_sirgas, a_grs, f_grs, out norte_sirgas, out este_sirgas);

            altitud_sirgas = h_sirgas;
        }

        /// <summary>
        /// Convierte desde WGS‑84 (Lat/Lon/Alt) hasta CRTM05 Proyectado.
        /// </summary>
        public static void WGS84_a_CRTM05_Proyectado(double lat, double lon,double altitud, out double norte, out double este,out double alt_out)
        {
            //      Geodésicas (WGS84) → Geocéntricas (WGS84)

            GeodeticasToGeocentricas(lat, lon, altitud, a_wgs, f_wgs, out double X_wgs, out double Y_wgs, out double Z_wgs);


            //      Transformación Molodensky-Badekas 2D (WGS84 → GRS80)

            MolodenskyBadekas_Oficial(X_wgs, Y_wgs, Z_wgs, out double X_grs, out double Y_grs, out double Z_grs);

            //      Geocéntricas (GRS80) → Geodésicas (GRS80)

            GeocentricasToGeodeticas(X_grs, Y_grs, Z_grs, a_grs, f_grs, out double lat_grs, out double lon_grs,out double h_grs);

            //      Geodésicas (GRS80) → CRTM05 Proyectado

            Geograficas_a_CRTM05_Proyectado(lat_grs, lon_grs, a_grs, f_grs, out norte, out este);
            // alt_out is the height after the shift on GRS-80, not the input altitude.
            alt_out =h_grs;
        }

        /// <summary>
        /// Convierte desde WGS‑84 (Lat/Lon/Alt) hasta SIRGAS‑2014 (S59) Proyectado.
        /// </summary>
        public static void WGS84_a_SIRGAS2014_59_Proyectado( double lat, double lon, double altitud, out double norte_sirgas, out double este_sirgas, out double altitud_sirgas)
        {
            //      Geodésicas (WGS84) → Geocéntricas (WGS84)

            GeodeticasToGeocentricas(lat, lon, altitud, a_wgs, f_wgs, out double X_wgs, out double Y_wgs, out double Z_wgs);


            //      Transformación Molodensky-Badekas 2D (WGS84 → GRS80)

            MolodenskyBadekas_Oficial(X_wgs, Y_wgs, Z_wgs, out double X_grs, out double Y_grs, out double Z_grs);

            //      Geocéntricas (GRS80) → Geodésicas (GRS80)

            GeocentricasToGeodeticas(X_grs, Y_grs, Z_grs, a_grs, f_grs, out double lat_grs, out double lon_grs, out double h_grs);

            //      Geodésicas (GRS80) → CRTM05 Proyectado

            Geograficas_a_CRTM05_Proyectado(lat_grs, lon_grs, a_grs, f_grs, out norte_sirgas, out este_sirgas);

            // The steps match WGS84_a_CRTM05_Proyectado one for one, so both methods give
            // identical results for the same input.
            altitud_sirgas = h_grs;
        }

        // Transformación Molodensky–Badekas con rotaciones pequeñas
        public static void MolodenskyBadekas_Oficial(double X, double Y, double Z, out double X2, out double Y2, out double Z2)
        {
            // Coeficientes en RADIANES
            double rx = Rx_sec * (Math.PI / 180.0) / 3600.0;
            // Arcseconds become radians through π/180/3600; for example Rx_sec -0.03385 gives
            // about -1.641e-7 rad.
            double ry = Ry_sec * (Math.PI / 180.0) / 3600.0;
            double rz = Rz_sec * (Math.PI / 180.0) / 3600.0;
            // k_ppm 0.03693 gives k ≈ 3.693e-8, which stretches a coordinate of 6378137 m by about
            // 0.236 m.
            double k = k_ppm * 1e-6;      // escala

            // Transformación directa
            X2 = Tx + (1 + k) * X + (+rz) * Y - (+ry) * Z;
            // Together with the X2 line this applies the small-angle matrix [[1+k, rz, -ry], [-rz,
            // 1+k, rx], [ry, -rx, 1+k]] to X, Y, Z and then adds the translation. Products of
            // angles are dropped, which holds only while the rotations stay tiny.
            Y2 = Ty - (+rz) * X + (1 + k) * Y + (+rx) * Z;
            Z2 = Tz + (+ry) * X - (+rx) * Y + (1 + k) * Z;
        }
        //      Transformaciones
        //| Desde                       | Hacia                   | Función(es) |
        //| --------------------------- | ----------------------- | ----------- |
        //| CRTM05 Proyectado (Norte,Este) | Geodésicas(Lat,Lon) | `CRTM05_Proyectadas_a_Geograficas` |
        //| Geodésicas(Lat,Lon)             | Geocéntricas(X,Y,Z)     | `GeodeticasToGeocentricas`  |
        //| Geocéntricas(X,Y,Z)            | Geodésicas(Lat,Lon)     | `GeocentricasToGeodeticas`  |
        //| Geodésicas(Lat,Lon) → CRTM05   | CRTM05 Proyectado       | `Geograficas_a_CRTM05_Proyectado` |
        public static void CRTM05_Proyectadas_a_Geograficas(double norte, double este, double a, double f, out double lat, out double lon)
        {
            // er2 is the first eccentricity squared, 2f − f²; for GRS-80 it is about 0.00669438.
            double er2 = 2 * f - f * f;
            // Removes the 500000 offset that Geograficas_a_CRTM05_Proyectado adds, so ep is the
            // signed easting from the central line.
            double ep = este - 500000.0;
            // phRaiz is the rectifying latitude: northing divided by 0.9999 and by a times the
            // same leading arc coefficient used for S in the forward method.
            double phRaiz = (norte - 0.0) / (0.9999) / (a * (1 - er2 / 4 - 3 * er2 * er2 / 64 - 5 * er2 * er2 * er2 / 256));
            // r comes from √(1−e²), and lam1 to lam4 are its series coefficients. They turn phRaiz
            // into the footpoint latitude theta, whose meridian arc equals the unscaled northing.
            double r = ((1 - Math.Sqrt(1 - er2)) / (1 + Math.Sqrt(1 - er2)));
            double lam1 = 3 * r / 2 - (27 * Math.Pow(r, 3) / 32);
            double lam2 = 21 * Math.Pow(r, 2) / 16 - 55 * Math.Pow(r, 4) / 32;
            double lam3 = 151 * Math.Pow(r, 3) / 96;
            double lam4 = 1097 * Math.Pow(r, 4) / 512;
            double theta = (phRaiz + lam1 * Math.Sin(2 * phRaiz) + lam2 * Math.Sin(4 * phRaiz) + lam3 * Math.Sin(6 * phRaiz) + lam4 * Math.Sin(8 * phRaiz));
            double ep2 = er2 / (1 - er2);
            double C = ep2 * Math.Cos(theta) * Math.Cos(theta);
            double t = Math.Tan(theta) * Math.Tan(theta);
            // M and N are the meridian and prime-vertical radii of curvature, both evaluated at
            // theta rather than at the final latitude.
            double M = a * (1 - er2) / Math.Pow((1 - er2 * Math.Sin(theta) * Math.Sin(theta)), (3d / 2d));
            double N = a / Math.Sqrt(1 - (er2 * Math.Sin(theta) * Math.Sin(theta)));
            // D is the easting in units of the scaled radius N. With este = 500000, D = 0, so lat
            // equals theta and lon is just the built-in constant in degrees.
            double D = ep / (N * 0.9999);
            // Latitude is theta minus a correction in even powers of D up to D⁶, all in radians
            // before the conversion below.
            lat = theta - ((N * Math.Tan(theta)) / M) * ((D * D) / 2 - ((5 + 3 * t + 10 * C - 4 * C * C - 9 * ep2) * Math.Pow(D, 4)) / 24 + ((61 + 90 * t + 298 * C + 45 * t * t - 252 * ep2 - 3 * C * C) * Math.Pow(D, 6)) / 720);
            lat = lat * 180d / Math.PI;
            // The odd-power series in D, divided by cos(theta), is added to the same radian
            // constant that the forward method subtracts, so the two methods invert each other.
            lon = -1.4660765716752369 + ((D - ((1 + 2 * t + C) * Math.Pow(D, 3)) / 6 + (5 - 2 * C + 28 * t - 3 * C * C + 8 * ep2 + 24 * t * t) * Math.Pow(D, 5) / 120) / Math.Cos(theta));
            lon = lon * 180d / Math.PI;
        }
        public static void Geograficas_a_CRTM05_Proyectado(double lat, double lon, double a, double f, out double norte, out double este)
        {
            double er2 = 2 * f - f * f;
            double phi = lat * Math.PI / 180d; // P
            double gma = lon * Math.PI / 180d; // L
            // N is the prime-vertical radius at phi; t is tan²φ and C is the second eccentricity
            // squared times cos²φ.
            double N = a / Math.Sqrt(1 - er2 * Math.Sin(phi) * Math.Sin(phi));
            double t = Math.Tan(phi) * Math.Tan(phi);
            double C = er2 / (1 - er2) * Math.Cos(phi) * Math.Cos(phi);
            // A is the longitude offset from the constant in radians, scaled by cos φ; the double
            // minus subtracts a negative constant.
            double A = (gma - -1.4660765716752369d) * Math.Cos(phi);
            // S is the meridian arc length from the equator to phi. At lat = 0, S = 0 and norte =
            // 0. At the constant's longitude, A = 0, so este is exactly 500000 and norte is
            // 0.9999·S.
            double S = a * ((1 - er2 / 4 - 3 * er2 * er2 / 64 - 5 * er2 * er2 * er2 / 256) * phi - (3 * er2 / 8 + 3 * er2 * er2 / 32 + 45 * er2 * er2 * er2 / 1024) * Math.Sin(2 * phi) + (15 * er2 * er2 / 256 + 45 * er2 * er2 * er2 / 1024) * Math.Sin(4 * phi) - (35 * er2 * er2 * er2 / 3072) * Math.Sin(6 * phi));

            este = 500000 + (0.9999 * N) * (A + ((1 - t + C) * Math.Pow(A, 3) / 6) + (5 - 18 * t + t * t + 72 * C - 58 * ((er2) / (1 - er2))) * Math.Pow(A, 5) / 120);
            norte = 0 + 0.9999 * (S + N * Math.Tan(phi) * (A * A / 2 + (5 - t + 9 * C + 4 * C * C) * Math.Pow(A, 4) / 24 + (61 - 58 * t + t * t + 600 * C - 330 * ((er2) / (1 - er2))) * Math.Pow(A, 6) / 720));
        }

        // `GeodeticasToGeocentricas` – Convierte coordenadas geodésicas (en grados°) a geocéntricas.

        public static void GeodeticasToGeocentricas(double lat, double lon, double h, double a, double f, out double X, out double Y, out double Z)
        {
            double er2 = 2 * f - f * f;
            double phi = lat * Math.PI / 180d; // P
            double gma = lon * Math.PI / 180d; // L
            // Z uses N(1−e²) because the ellipsoid is flattened. Example: lat 0, lon 0, h 0 gives
            // X = 6378137, Y = 0, Z = 0.
            double N = a / Math.Sqrt(1 - er2 * Math.Sin(phi) * Math.Sin(phi));
            X = (N + h) * Math.Cos(phi) * Math.Cos(gma);
            Y = (N + h) * Math.Cos(phi) * Math.Sin(gma);
            Z = (N * (1 - er2) + h) * Math.Sin(phi);
        }

        // `GeocentricasToGeodeticas` – Convierte de geocéntricas a geodésicas (en grados°).

        public static void GeocentricasToGeodeticas(double X, double Y, double Z, double a, double f, out double lat, out double lon, out double h)
        {
            double er2 = 2 * f - f * f;
            // b is the semi-minor axis. ep2 holds the second eccentricity itself (a square root),
            // which is why it appears squared in the latitude formula.
            double b = a * (1 - f);
            double ep2 = Math.Sqrt((a * a - b * b) / (b * b));
            double p = Math.Sqrt(X * X + Y * Y);
            // th is an auxiliary angle from a·Z and b·p. Latitude then follows in one closed-form
            // step using sin³th and cos³th terms, with no iteration.
            double th = Math.Atan2(a * Z, b * p);
            // Atan2 keeps longitude in (−180, 180] and returns 0 when X and Y are both zero.
            lon = Math.Atan2(Y, X) * 180 / Math.PI;//Long
            lat = Math.Atan2((Z + ep2 * ep2 * b * Math.Pow(Math.Sin(th), 3)), (p - er2 * a * Math.Pow(Math.Cos(th), 3))) * 180 / Math.PI;//Lat
            double N = a / Math.Sqrt(1 - er2 * Math.Sin(lat * Math.PI / 180d) * Math.Sin(lat * Math.PI / 180d));
            // Example: X = 6378137, Y = Z = 0 gives p = a, th = 0, lat = 0, N = a and h = 0.
            h = p / Math.Cos(lat * Math.PI / 180d) - N;
        }

        /// <summary>
        /// Parses text like 9°56'30.5" with spaces ignored. Degrees and minutes must be integers,
        /// and seconds use a dot as decimal separator. A missing ° or ' throws FormatException, and
        /// so do empty seconds such as 9°56'. The closing quote is optional, and anything after it
        /// is ignored.
        /// </summary>
        public static double ConvertirGradosADecimal(string gms)
        {
            if (string.IsNullOrWhiteSpace(gms))
                throw new ArgumentException("Cadena vacía", nameof(gms));

            // Quitar espacios
            gms = gms.Replace(" ", "");

            // Separar por los símbolos ° ' "
            string[] partes = gms.Split('°');
            if (partes.Length < 2)
                throw new FormatException("Falta °");

            int grados = int.Parse(partes[0], CultureInfo.InvariantCulture);

            // Minutos
            string[] minSeg = partes[1].Split('\'');
            if (minSeg.Length < 2)
                throw new FormatException("Falta '");
            int minutos = int.Parse(minSeg[0], CultureInfo.InvariantCulture);

            // Segundos
            string[] seg = minSeg[1].Split('"');
            if (seg.Length < 1)
                throw new FormatException("Falta \"");
            double segundos = double.Parse(seg[0], CultureInfo.InvariantCulture);

            // Si hay signo negativo
            if (partes[0].StartsWith("-"))
            {
                // A leading minus applies to the whole value, so -9°30'0" gives −9 − 0.5 = −9.5.
                // The test reads the text, so -0°30'0" still gives −0.5 although grados parses as
                // 0.
                minutos = -Math.Abs(minutos);
                segundos = -Math.Abs(segundos);
            }

            // Conversión
            return grados + (minutos / 60d) + (segundos / 3600d);
        }

        public static string ConvertirDecimalAGrados(double dec)
        {
            // Separar entero y decimal
            int grados = (int)dec;
            // The cast truncates toward zero, so −9.5 gives grados −9 and resto 0.5, printed as
            // -9°30'0".
            double resto = Math.Abs(dec - grados);
            int minutos = (int)(resto * 60);
            // Seconds are rounded to the printed precision first, so 60 carries into the minutes
            // and 60 minutes into the degrees.
            double segundos = Math.Round((resto * 60 - minutos) * 60, 3);
            if (segundos >= 60) { segundos = 0; minutos++; }
            // Example: 10.99999999 gives minutes 59 and seconds rounding to 60.000. That carries
            // to 0 seconds and 60 minutes, then to 0 minutes and grados 11, printed as 11°0'0".
            if (minutos >= 60) { minutos = 0; grados += dec < 0 ? -1 : 1; }

            // Formato bonito con signo en grados; between -1° and 0° the degrees are 0, so the
            // sign is written before them.
            return $"{(dec < 0 && grados == 0 ? "-" : "")}{grados}°{Math.Abs(minutos)}'{Math.Abs(segundos):0.###}\"";
        }
    }
}
