/*
 * Pairs an azimuth with a distance as a plain data holder.
 */
namespace ALNOTRO
{
    public class TramoAzimut
    {
        public double AzimutDecimal { get; set; } // en grados decimales.
        public double Distancia { get; set; }
    }
}
