// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors: ACI and true colours over the standard 256-colour index table.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock = 0xC0, ByLayer = 0xC1, ByColor = 0xC2, ByAci = 0xC3, Foreground = 0xC5, None = 0xC8 }

    public sealed class Color
    {
        static readonly System.Drawing.Color[] Aci = BuildAci();

        private Color(ColorMethod m, short index, System.Drawing.Color value) { ColorMethod = m; ColorIndex = index; ColorValue = value; }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public System.Drawing.Color ColorValue { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public byte Red => ColorValue.R;
        public byte Green => ColorValue.G;
        public byte Blue => ColorValue.B;

        public static Color FromColorIndex(ColorMethod m, short index)
        {
            if (m == ColorMethod.ByLayer || index == 256) return new Color(ColorMethod.ByLayer, 256, System.Drawing.Color.White);
            if (m == ColorMethod.ByBlock || index == 0) return new Color(ColorMethod.ByBlock, 0, System.Drawing.Color.White);
            if (index < 1 || index > 255) throw new ArgumentOutOfRangeException(nameof(index));
            return new Color(ColorMethod.ByAci, index, Aci[index]);
        }

        public static Color FromRgb(byte r, byte g, byte b)
        {
            var v = System.Drawing.Color.FromArgb(r, g, b);
            short i = NearestIndex(v);
            // In this stub an exact match with a table entry comes back as ByAci, whereas
            // AutoCAD's FromRgb always gives a ByColor (true) colour.
            return Aci[i].ToArgb() == v.ToArgb() ? new Color(ColorMethod.ByAci, i, v) : new Color(ColorMethod.ByColor, i, v);
        }

        public static Color FromColor(System.Drawing.Color c) => FromRgb(c.R, c.G, c.B);

        /// <summary>The ACI index whose colour is nearest to the given one.</summary>
        public static short NearestIndex(System.Drawing.Color c)
        {
            short best = 7; int bestD = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                int dr = Aci[i].R - c.R, dg = Aci[i].G - c.G, db = Aci[i].B - c.B, d = dr * dr + dg * dg + db * db;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        public string ColorNameForDisplay => ToString();
        public override string ToString() => IsByAci ? ColorIndex.ToString() : IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : $"{Red},{Green},{Blue}";
        public override bool Equals(object o) => o is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.ColorValue.ToArgb() == ColorValue.ToArgb();
        public override int GetHashCode() => ColorIndex ^ ColorValue.ToArgb();

        static System.Drawing.Color[] BuildAci()
        {
            var t = new System.Drawing.Color[256];
            t[0] = System.Drawing.Color.Black;
            int[][] basic = { null, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
                              new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            for (int i = 1; i <= 9; i++) t[i] = System.Drawing.Color.FromArgb(basic[i][0], basic[i][1], basic[i][2]);
            int[] levels = { 255, 165, 127, 76, 38 };
            for (int i = 10; i < 250; i++)
            {
                double hue = (i / 10 - 1) * 15.0;
                int k = i % 10;
                double v = levels[k / 2];
                double[] rgb = HueRgb(hue);
                Func<double, int> ch = c => (int)((k % 2 == 0 ? c : 0.5 + 0.5 * c) * v);
                t[i] = System.Drawing.Color.FromArgb(ch(rgb[0]), ch(rgb[1]), ch(rgb[2]));
            }
            int[] grays = { 51, 91, 132, 173, 214, 255 };
            for (int i = 250; i < 256; i++) t[i] = System.Drawing.Color.FromArgb(grays[i - 250], grays[i - 250], grays[i - 250]);
            return t;
        }

        static double[] HueRgb(double h)
        {
            double x = 1 - Math.Abs(h / 60 % 2 - 1);
            if (h < 60) return new[] { 1, x, 0 };
            if (h < 120) return new[] { x, 1, 0 };
            if (h < 180) return new[] { 0, 1, x };
            if (h < 240) return new[] { 0, x, 1 };
            if (h < 300) return new[] { x, 0, 1 };
            return new[] { 1, 0, x };
        }
    }

    public struct EntityColor
    {
        /// <summary>The ACI index nearest to the given colour.</summary>
        public static short LookUpAci(byte red, byte green, byte blue) => Color.NearestIndex(System.Drawing.Color.FromArgb(red, green, blue));
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}
