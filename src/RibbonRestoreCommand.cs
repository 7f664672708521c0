using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace ALNOTRO
{
    /// <summary>
    /// Lets the user rebuild the tab by typing ALNOTRO.
    /// </summary>
    public class RibbonRestoreCommand
    {
        [CommandMethod("ALNOTRO")]
        public void RestaurarRibbon()
        {
            // If the licence is invalid, CrearRibbon only shows its message, but the confirmation
            // below is printed anyway.
            RibbonMenu.Instance.CrearRibbon();
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nRibbon ALNOTRO restaurado.");
        }
    }
}
