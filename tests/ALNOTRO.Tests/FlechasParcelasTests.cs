/*
 * Tests the arrow, length and area labelling, and parcel division commands by typing them at the
 * host's command line. Pline draws the input polyline and returns its handle from the "Creado"
 * output. Rotulos reads the numbers back out of the labels in the LIST dump, and Entidades reads
 * the current space for counts and geometry. Parcel division answers its dialog through the
 * Dividir handler. The menu test opens the arrows menu and types only the answers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace ALNOTRO.Tests
{
    /// <summary>Arrows, distance/area labels and parcel division (issue 4).</summary>
    public class FlechasParcelasTests
    {
        static void Nuevo() => Cad.OnUi(() => Host.NewDrawing());

        /// <summary>Draws a polyline (or with 3DPOLY a 3D one) at the prompt and returns its handle.</summary>
        static string Pline(string puntos, string orden = "PLINE") =>
            Regex.Match(Cad.Run(orden + "\n" + puntos.Replace(" ", "\n") + "\n"), @"Creado (\w+)").Groups[1].Value;

        /// <summary>
        /// Returns every entity in the current space, including the input polyline, which the
        /// counts below take into account.
        /// </summary>
        static Entity[] Entidades()
        {
            var db = HostApplicationServices.WorkingDatabase;
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray();
        }

        /// <summary>The numbers of the MText labels LIST printed, e.g. texto="12.35 m".</summary>
        static double[] Rotulos(string salida, string sufijo) =>
            Regex.Matches(salida, "MTEXT .*texto=\"([0-9.]+) ?" + sufijo + "\"")
                .Cast<Match>().Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Each row gives a command, whether it has a head at the first point too, and whether its
        /// shaft zig-zags.
        /// </summary>
        [Theory]
        [InlineData("FlechaRecta", true, false)]
        [InlineData("FlechaSimple", false, false)]
        [InlineData("FlechaTorcida", true, true)]
        public void ArrowFromTwoPointsIsDrawnHeadedAndLabelledWithTheDistance(string comando, bool cabezaInicial, bool zigZag)
        {
            Nuevo();
            // From 1,1 to 8.41,10.88 is dx 7.41, dy 9.88, so the length is sqrt(54.9081 + 97.6144)
            // = 12.35; the midpoint 4.705, 5.94 is where the label is measured from.
            var salida = Cad.Run($"{comando}\n1,1\n8.41,10.88\nLIST");
            Assert.Contains("texto=\"12.35 m\"", salida);
            var pl = Entidades().OfType<Polyline>().Single();
            var texto = Entidades().OfType<MText>().Single();
            int n = pl.NumberOfVertices;
            Assert.Equal(new Autodesk.AutoCAD.Geometry.Point2d(1, 1), pl.GetPoint2dAt(0));
            Assert.Equal(8.41, pl.GetPoint2dAt(n - 1).X, 9);
            Assert.Equal(10.88, pl.GetPoint2dAt(n - 1).Y, 9);
            // the head at the second point narrows from the head width to a point over the head length
            Assert.Equal(FlechaConstantes.ArrowHeadWidth, pl.GetStartWidthAt(n - 2));
            Assert.Equal(0, pl.GetEndWidthAt(n - 2));
            Assert.Equal(FlechaConstantes.ArrowHeadLength, pl.GetPoint2dAt(n - 2).GetDistanceTo(pl.GetPoint2dAt(n - 1)), 9);
            Assert.Equal(cabezaInicial ? FlechaConstantes.ArrowHeadWidth : 0, pl.GetEndWidthAt(0));
            // a straight shaft has no vertex off the line between the points; the zig-zag has one per tooth
            Assert.Equal(zigZag, n > 4);
            // the label lies at the text offset from the middle of the shaft
            Assert.Equal(FlechaConstantes.TextOffsetDist, texto.Location.DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(4.705, 5.94, 0)), 9);

            // Escaping after the first point must draw nothing, leaving only the earlier arrow and
            // its label.
            Cad.Run($"{comando}\n1,1\nESC");
            Assert.Equal(2, Entidades().Length);
        }

        [Fact]
        public void PolygonGetsItsAreaAtTheCentroidAndOneLengthPerSideAndAnOpenLineIsRefused()
        {
            Nuevo();
            // This is a 30-40-50 right triangle: its area is 600, and its centroid is the mean of
            // its vertices, (0 + 30 + 30) / 3 = 20 and (0 + 0 + 40) / 3 = 13.3333.
            var h = Pline("0,0 30,0 30,40 C");
            var salida = Cad.Run($"DistanciaAreaPoligono\n{h}\nLIST");
            Assert.Contains("en X=20 Y=13.3333 Z=0 altura=", salida);
            Assert.Equal(new[] { 600.0 }, Rotulos(salida, "m²"));
            // Sides are listed in vertex order, with the closing side, 50, last.
            Assert.Equal(new[] { 30.0, 40, 50 }, Rotulos(salida, "m"));

            Nuevo();
            // Without C the same points stay open; the command must refuse them, leaving only the
            // polyline.
            h = Pline("0,0 30,0 30,40");
            salida = Cad.Run($"DistanciaAreaPoligono\n{h}");
            Assert.Contains("Debe seleccionar una polilínea cerrada", salida);
            Assert.Single(Entidades());
        }

        [Fact]
        public void OpenLineGetsOneLengthPerSegment()
        {
            Nuevo();
            var h = Pline("0,0 30,0 30,40 0,40");
            var salida = Cad.Run($"DistanciasLineaAbierta\n{h}\nLIST");
            // Three segments give three labels, since an open line gets no closing side back to
            // 0,0.
            Assert.Equal(new[] { 30.0, 40, 30 }, Rotulos(salida, "m"));

            // a segment shorter than one unit still gets a label with a positive height, in 2D and in 3D
            Nuevo();
            // The last segment, from 10,0 to 10.5,0, is 0.5 long.
            Cad.Run($"DistanciasLineaAbierta\n{Pline("0,0 10,0 10.5,0")}");
            // In 3D the last segment has dx 0.3 and dz 0.4, so it is 0.5 long; two segments in
            // each drawing make four labels.
            Cad.Run($"DistanciasLineaAbierta\n{Pline("0,5,0 10,5,0 10.3,5,0.4", "3DPOLY")}");
            Assert.Equal(4, Entidades().OfType<MText>().Count());
            Assert.All(Entidades().OfType<MText>(), t => Assert.True(t.TextHeight > 0, t.Contents));
        }

        /// <summary>Answers the parcel dialog: parcels, then the mode's radio button, then Aceptar.</summary>
        static Func<Form, bool> Dividir(int parcelas, string modo, decimal area = 0) => f =>
        {
            if (!(f is DividirParcelasForm)) return false;
            // The part count is set before the mode; the fixed area is set even in equal-area
            // mode, where it gets 0.
            Cad.Find<NumericUpDown>(f, "nudParcelas").Value = parcelas;
            Cad.Find<RadioButton>(f, modo).Checked = true;
            Cad.Find<NumericUpDown>(f, "nudAreaFija").Value = area;
            // Aceptar is clicked through BeginInvoke, so the click happens after this handler
            // returns.
            Cad.Click(f, "Aceptar");
            return true;
        };

        [Fact]
        public void ParcelDivisionInEqualAreasAndByFixedAreaAndCancelDrawsNothing()
        {
            Nuevo();
            // The lot is 40 x 30 = 1200, so three equal parts are 400 each.
            var h = Pline("0,0 40,0 40,30 0,30 C");
            var salida = Cad.Run($"DividirParcelas\n{h}\nLIST", Dividir(3, "rbAreasIguales"));
            var cortes = Entidades().OfType<Line>().ToArray();
            Assert.Equal(2, cortes.Length);
            // Both cuts span the full height of 30 and lie strictly inside the lot.
            Assert.All(cortes, l => { Assert.Equal(30, l.Length, 9); Assert.InRange(l.StartPoint.X, 1, 39); });
            // A cut at 400 may miss by 0.5%, that is 2, and a cut at 800 by 4, so the middle part
            // can be off by 6: hence the range 394 to 406.
            var areas = Rotulos(salida, "m²");
            Assert.Equal(3, areas.Length);
            Assert.Equal(1200, areas.Sum(), 1);
            // each cut closes its cumulative area (400, 800) within the bisection's 0.5%
            Assert.All(areas, a => Assert.InRange(a, 394, 406));

            Nuevo();
            h = Pline("0,0 40,0 40,30 0,30 C");
            // With a fixed area of 500, the first two parts are each 500 within 0.5%, so 497.5 to
            // 502.5, and the rest, 200, becomes the third part.
            salida = Cad.Run($"DividirParcelas\n{h}\nLIST", Dividir(3, "rbAreaFija", 500));
            areas = Rotulos(salida, "m²");
            Assert.Equal(3, areas.Length);
            Assert.Equal(1200, areas.Sum(), 1);
            Assert.InRange(areas[0], 497.5, 502.5);
            Assert.InRange(areas[1], 497.5, 502.5);
            Assert.Contains("Se han creado 3 parcelas.", salida);

            Nuevo();
            h = Pline("0,0 40,0 40,30 0,30 C");
            // With a fixed area of 400, two parts leave a rest of about 400.
            salida = Cad.Run($"DividirParcelas\n{h}\nLIST", Dividir(3, "rbAreaFija", 400));
            // the last rest lies within the bisection's 0.5% of 400: it is the third parcel, not a fourth sliver
            Assert.Contains("Se han creado 3 parcelas.", salida);
            Assert.Equal(3, Rotulos(salida, "m²").Length);

            Nuevo();
            h = Pline("0,0 40,0 40,30 0,30 C");
            // Cancelar must leave only the polyline.
            Cad.Run($"DividirParcelas\n{h}", f => { if (!(f is DividirParcelasForm)) return false; Cad.Click(f, "Cancelar"); return true; });
            Assert.Single(Entidades());
        }

        [Fact]
        public void ParcelDivisionOfAnLShapedLotLabelsEachPartWithItsRealArea()
        {
            Nuevo();
            // The L-shape is 40 x 20 plus 20 x 15, 800 + 300 = 1100, so each half is 550, and 0.5%
            // of that is 2.75.
            var h = Pline("0,0 40,0 40,20 20,20 20,35 0,35 C");
            var areas = Rotulos(Cad.Run($"DividirParcelas\n{h}\nLIST", Dividir(2, "rbAreasIguales")), "m²");
            Assert.Equal(2, areas.Length);
            Assert.Equal(1100, areas.Sum(), 1);
            Assert.All(areas, a => Assert.InRange(a, 547.25, 552.75));
        }

        /// <summary>Opens the arrows menu, clicks the button and types the command's answers.</summary>
        static string DesdeMenu(string boton, string respuestas, params Func<Form, bool>[] mas)
        {
            // The menu runs modally and the handler clicks the button. Only the answers are typed
            // afterwards, so the test relies on the button to start the command.
            Cad.OnUi(() => { using (var m = new MenuFlechasForm()) return m.ShowDialog(); },
                f => { if (!(f is MenuFlechasForm)) return false; Cad.Click(f, boton); return true; });
            return Cad.Run(respuestas, mas);
        }

        [Fact]
        public void EveryArrowsMenuButtonRunsItsCommand()
        {
            Nuevo();
            var cerrada = Pline("0,0 30,0 30,40 C");
            var abierta = Pline("50,0 60,0 60,10");
            int Textos() => Entidades().OfType<MText>().Count();
            // Each arrow button adds one label.
            DesdeMenu("↕", "0,0\n10,0");
            Assert.Equal(1, Textos());
            DesdeMenu("➝", "0,0\n10,0");
            Assert.Equal(2, Textos());
            DesdeMenu("↭", "0,0\n10,0");
            Assert.Equal(3, Textos());
            // The closed triangle gets an area label and three side labels, 3 + 4 = 7. The open
            // line's two segments then give 9, and two parcels add two area labels, 11, with one
            // cut line.
            DesdeMenu("📐", cerrada);
            Assert.Equal(7, Textos());
            DesdeMenu("➖", abierta);
            Assert.Equal(9, Textos());
            DesdeMenu("🔀", cerrada, Dividir(2, "rbAreasIguales"));
            Assert.Equal(11, Textos());
            Assert.Single(Entidades().OfType<Line>());
        }
    }
}
