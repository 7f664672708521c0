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
        public void HostLoadsThePluginAndWithoutLicenceShowsNeitherPaletteNorRibbon()
        {
            Cad.Start();
            Assert.Equal(new[] { "Activación de Licencia - ALNOTRO", "Licencia requerida" }, Cad.StartWindows);
            var output = Cad.Run("LIST");
            foreach (var c in new[] { "MENUCR", "AGREGARPLANOCAJETIN", "InsertarDatosCajetin", "AzimuthPut", "ExportarPolCSV", "ALNOTRO_GenerarCurvas", "DistanciaAreaPoligono" })
                Assert.Contains(c, Host.Commands, System.StringComparer.OrdinalIgnoreCase);
            Assert.Empty(ComponentManager.Ribbon.Tabs);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible);
            Assert.Contains("Comando:", output);
        }

        [Fact]
        public void MenuCrWithoutLicenceOpensNoPalette()
        {
            var output = Cad.Run("MENUCR");
            Assert.Contains("Licencia requerida", Cad.Seen);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible);
        }
    }
}
