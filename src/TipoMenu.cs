/*
 * Enumerates two menu kinds, Grafico and Ribbon, with implicit values 0 and 1.
 */
namespace ALNOTRO
{
    public enum TipoMenu
    {
        Grafico,
        Ribbon
    }
}
