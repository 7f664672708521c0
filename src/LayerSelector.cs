/*
 * Asks on the active drawing's command line for a layer name and returns the typed text, or an
 * empty string when the prompt is cancelled or fails.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace ALNOTRO
{
    internal static class LayerSelector
    {
        public static string PromptForLayerName()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptResult res = ed.GetString(new PromptStringOptions("Nombre de capa: "));
            if (res.Status != PromptStatus.OK)
                return string.Empty;
            return res.StringResult;
        }
    }
}
