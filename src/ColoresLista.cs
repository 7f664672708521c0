using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ALNOTRO
{
    /// <summary>
    /// Helper para crear y gestionar ComboBox con colores AutoCAD ACI
    /// </summary>
    public static class ColoresLista
    {
        /// <summary>
        /// Crea un ComboBox configurado para seleccionar colores ACI (1-255)
        /// </summary>
        /// <param name="aciActual">Índice ACI actual (1-255)</param>
        /// <returns>ComboBox configurado con colores</returns>
        public static ComboBox CrearComboColoresAci(int aciActual = 7)
        {
            // Items are boxed shorts 1..255, so item index i always holds ACI i+1; the draw
            // handler and the selection math rely on that order.
            ComboBox cb = new ComboBox();
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Width = 110;
            cb.DrawMode = DrawMode.OwnerDrawFixed;

            // Agregar colores ACI 1-255
            for (short i = 1; i <= 255; i++)
            {
                cb.Items.Add(i);
            }

            // Seleccionar valor actual
            cb.SelectedIndex = Math.Max(0, aciActual - 1);

            // Manejador para dibujar colores en cada item
            cb.DrawItem += (s, e) =>
            {
                if (e.Index < 0) return;

                // The unboxing cast must be to short because the items were added as short;
                // casting to int would throw InvalidCastException.
                short aciValue = (short)cb.Items[e.Index];
                Color colorAci = ObtenerColorAci(aciValue);

                // Dibujar rectángulo con color
                Rectangle rect = new Rectangle(e.Bounds.Left + 2, e.Bounds.Top + 2, 30, e.Bounds.Height - 4);
                using (var brush = new SolidBrush(colorAci))
                    e.Graphics.FillRectangle(brush, rect);
                e.Graphics.DrawRectangle(Pens.Black, rect);

                // Dibujar número ACI
                e.Graphics.DrawString(aciValue.ToString(), cb.Font, Brushes.Black, e.Bounds.Left + 38, e.Bounds.Top + 2);
            };

            return cb;
        }

        /// <summary>
        /// Obtiene el índice ACI del color seleccionado en el ComboBox
        /// </summary>
        public static short ObtenerAciSeleccionado(ComboBox cb)
        {
            // With no selection, 7 is returned as the fallback colour.
            if (cb.SelectedItem == null) return 7; // Por defecto blanco
            return Convert.ToInt16(cb.SelectedItem);
        }

        /// <summary>
        /// Obtiene un color aproximado para un índice ACI
        /// </summary>
        public static Color ObtenerColorAci(short aci)
        {
            // Colores estándar AutoCAD ACI 1-7
            switch (aci)
            {
                case 1: return Color.Red;
                case 2: return Color.Yellow;
                case 3: return Color.Green;
                case 4: return Color.Cyan;
                case 5: return Color.Blue;
                case 6: return Color.Magenta;
                case 7: return Color.White;
                // Codes 1..7 map to fixed colours; everything else is a grey ramp, so this is only
                // an approximate swatch.
                default:
                    // Para ACI 8-255, interpolar un gradiente de grises
                    int gris = (int)(255.0 * (aci - 8) / 247.0);
                    if (aci <= 8) return Color.Gray;
                    return Color.FromArgb(gris, gris, gris);
            }
        }

        /// <summary>
        /// Obtiene la lista completa de colores ACI disponibles
        /// </summary>
        public static List<Color> ListaCompletaColoresAci()
        {
            // One entry per code 1..255, so list index i holds the colour for ACI i+1.
            List<Color> colorList = new List<Color>();
            for (short i = 1; i <= 255; i++)
            {
                colorList.Add(ObtenerColorAci(i));
            }
            return colorList;
        }
    }
}
