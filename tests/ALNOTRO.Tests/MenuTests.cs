using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ALNOTRO.Tests
{
    public class MenuTests
    {
        [Fact]
        public void FeeCalculatorUpdatesTheBaseFeeByTheSavedIndexAndRejectsText()
        {
            string resultado = null;
            CalculoHonorariosMenu menu = null;
            Cad.Start();
            Cad.OnUi(() => { using (menu = new CalculoHonorariosMenu()) return menu.ShowDialog(); },
                f =>
                {
                    if (!(f is CalculoHonorariosMenu)) return false;
                    Cad.Find<TextBox>(f, "txtIndice").Text = "10";
                    Cad.Find<TextBox>(f, "txtBase").Text = "1000";
                    Cad.Find<Button>(f, "btnCalcular").PerformClick();
                    resultado = Cad.Find<Label>(f, "lblResultado").Text;
                    Cad.Find<Button>(f, "btnGuardar").PerformClick();
                    Cad.Find<TextBox>(f, "txtBase").Text = "mil";
                    Cad.Click(f, "Calcular");
                    return true;
                },
                f =>
                {
                    if (f.Text != "Dato inválido") return false;
                    f.BeginInvoke(new System.Action(f.Close));
                    menu.BeginInvoke(new System.Action(menu.Close));
                    return true;
                });
            Assert.Equal("Honorario actualizado: ₡1,100.00", resultado);
            Assert.Equal(10, SettingsManager.IndiceInflacionario);
            Assert.Contains("Dato inválido", Cad.Seen);
        }
    }
}
