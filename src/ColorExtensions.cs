/*
 * Converts between System.Drawing colours and AutoCAD Color Index numbers. The RGB value of every
 * index from 1 to 255 is fetched from AutoCAD only once, the first time ToAcadColorIndex needs it.
 * That method then picks the index with the smallest weighted squared distance. FromAcadColorIndex
 * asks AutoCAD for a single index instead, and both paths fall back to white when AutoCAD rejects
 * an index.
 */
using System;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using AcadColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;
using DrawingColor = System.Drawing.Color;

namespace ALNOTRO
{
    public static class ColorExtensions
    {
        // Paleta ACI (1..255) en RGB, construida una sola vez
        private static readonly Lazy<DrawingColor[]> _aciPaletteRgb =
            new Lazy<DrawingColor[]>(BuildAciPaletteRgb);

        private static DrawingColor[] BuildAciPaletteRgb()
        {
            // Slot 0 keeps its default value and is never read, so the palette can be indexed
            // directly by ACI number 1..255.
            var palette = new DrawingColor[256];
            for (short idx = 1; idx <= 255; idx++)
            {
                try
                {
                    AcadColor acad = AcadColor.FromColorIndex(AcadColorMethod.ByAci, idx);
                    palette[idx] = DrawingColor.FromArgb(acad.ColorValue.R, acad.ColorValue.G, acad.ColorValue.B);
                }
                catch
                {
                    // An index AutoCAD rejects becomes white instead of aborting the whole table.
                    palette[idx] = DrawingColor.White;
                }
            }
            return palette;
        }

        // Distancia de color ponderada ("redmean")
        private static double ColorDistanceSquaredWeighted(DrawingColor c1, DrawingColor c2)
        {
            long rMean = ((long)c1.R + c2.R) / 2;
            long dR = (long)c1.R - c2.R;
            long dG = (long)c1.G - c2.G;
            long dB = (long)c1.B - c2.B;
            // The result stays squared, which ranks candidates the same as the true distance
            // without a square root. Example: pure red against black gives rMean 127 and dR 255,
            // so (639*65025)>>8 = 162308.
            return (((512 + rMean) * dR * dR) >> 8) + 4 * dG * dG + (((767 - rMean) * dB * dB) >> 8);
        }

        public static short ToAcadColorIndex(this DrawingColor color)
        {
            // Pure white and pure black return fixed indices without scanning the palette.
            if (color.R == 255 && color.G == 255 && color.B == 255)
                return 7;
            if (color.R == 0 && color.G == 0 && color.B == 0)
                return 250;

            double mejorDistancia = double.MaxValue;
            short mejorIndice = 7;
            // The first access builds the palette through BuildAciPaletteRgb; later calls reuse
            // the same array.
            DrawingColor[] palette = _aciPaletteRgb.Value;
            for (short idx = 1; idx <= 255; idx++)
            {
                double dist = ColorDistanceSquaredWeighted(color, palette[idx]);
                // Strict less-than keeps the lowest index when distances tie, and an exact match
                // ends the scan early.
                if (dist < mejorDistancia)
                {
                    mejorDistancia = dist;
                    mejorIndice = idx;
                    if (dist == 0)
                        break;
                }
            }
            return mejorIndice;
        }

        public static DrawingColor FromAcadColorIndex(short colorIndex)
        {
            // Out-of-range input, including 0 and negatives, is treated as index 7 before AutoCAD
            // is asked.
            if (colorIndex < 1 || colorIndex > 255)
                colorIndex = 7;

            try
            {
                AcadColor acad = AcadColor.FromColorIndex(AcadColorMethod.ByAci, colorIndex);
                return DrawingColor.FromArgb(acad.ColorValue.R, acad.ColorValue.G, acad.ColorValue.B);
            }
            catch
            {
                return DrawingColor.White;
            }
        }
    }
}
