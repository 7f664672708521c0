/*
 * Starts the host with the plugin and checks that, without a licence, its commands are registered
 * and plain drawing commands still run. Nothing opens a palette or adds a ribbon tab.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.Windows;
using Xunit;

namespace ALNOTRO.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostLoadsThePluginAndAnEmptyKeyOrCancelLeavesNeitherPaletteNorRibbon()
        {
            Cad.Start();
            // The activation window and then the "Licencia requerida" warning must both appear, in
            // this order, during start-up.
            Assert.Equal(new[] { "Activación de Licencia - ALNOTRO", "Licencia requerida" }, Cad.StartWindows);
            Assert.Contains("Debes ingresar tu clave de licencia o usar la prueba.", Cad.StartLicenceLabels);
            var output = Cad.Run("FlechaSimple\n0,0\n30,40\nLIST");
            foreach (var c in new[] { "MENUCR", "AGREGARPLANOCAJETIN", "InsertarDatosCajetin", "AzimuthPut", "ExportarPolCSV", "ALNOTRO_GenerarCurvas", "DistanciaAreaPoligono" })
                Assert.Contains(c, Host.Commands, System.StringComparer.OrdinalIgnoreCase);
            Assert.Empty(ComponentManager.Ribbon.Tabs);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible);
            // From 0,0 to 30,40 is a 3-4-5 triangle scaled by 10, so the arrow's text reads 50.00
            // m even though no licence was entered.
            Assert.Contains("texto=\"50.00 m\"", output);
        }

        [Fact]
        public void MenuCrWithoutLicenceOpensNoPalette()
        {
            // Running the palette command with no licence shows the warning, and no form is left
            // visible.
            var output = Cad.Run("MENUCR");
            Assert.Contains("Licencia requerida", Cad.Seen);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible);
        }
    }
}
