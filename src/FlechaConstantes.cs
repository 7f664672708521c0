namespace ALNOTRO
{
    /// <summary>
    /// Parámetros comunes que usarán todos los comandos
    /// de dibujo / importación / exportación de flechas.
    /// </summary>
    public static class FlechaConstantes
    {
        /// <summary>
        /// Arrow and text sizes are in drawing units; text height matches the head width.
        /// </summary>
        public const double ArrowHeadLength = 2.5;
        public const double ArrowHeadWidth = 1.5; // Ancho de la cabeza de flecha
        public const double TextHeight = 1.5;
        public const double TextOffsetDist = 6.0;
        public const string DistanceSuffix = "m";
        /// <summary>
        /// Distance labels are rounded to this many decimals and followed by the suffix.
        /// </summary>
        public const int DecimalPlaces = 2;
        public const double FlechaTorcida_ZigZagWidth = 2.0; // Ancho reducido para los zigzags
        public const double FlechaTorcida_ZigZagHeight = 1.5; // Altura de los zigzags
    }
}
