/*
 * Holds one detected coordinate as three strings: Norte, Este and Altura.
 */
namespace ALNOTRO
{
    public class CoordenadaDetectada
    {
        public string Norte { get; set; }
        public string Este { get; set; }
        public string Altura { get; set; }
    }
}
