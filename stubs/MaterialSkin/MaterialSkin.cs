// Stand-in for the MaterialSkin controls: each Material* control is the plain WinForms control it
// extends, and MaterialSkinManager keeps the theme and colour scheme and paints the forms it manages.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MaterialSkin
{
    /// <summary>Material Design primary colours (RGB).</summary>
    public enum Primary
    {
        Blue200 = 0x90CAF9, Blue500 = 0x2196F3, Blue600 = 0x1E88E5, Blue700 = 0x1976D2, Blue800 = 0x1565C0, Blue900 = 0x0D47A1,
        BlueGrey500 = 0x607D8B, BlueGrey800 = 0x37474F, BlueGrey900 = 0x263238
    }

    /// <summary>Material Design accent colours (RGB).</summary>
    public enum Accent { Cyan700 = 0x00B8D4, LightBlue200 = 0x40C4FF, Pink200 = 0xFF4081 }

    public enum TextShade { WHITE = 0xFFFFFF, BLACK = 0x212121 }

    public class ColorScheme
    {
        public ColorScheme(Primary primary, Primary darkPrimary, Primary lightPrimary, Accent accent, TextShade textShade)
        {
            PrimaryColor = FromRgb((int)primary);
            DarkPrimaryColor = FromRgb((int)darkPrimary);
            LightPrimaryColor = FromRgb((int)lightPrimary);
            AccentColor = FromRgb((int)accent);
            TextColor = FromRgb((int)textShade);
        }
        public Color PrimaryColor { get; }
        public Color DarkPrimaryColor { get; }
        public Color LightPrimaryColor { get; }
        public Color AccentColor { get; }
        public Color TextColor { get; }
        static Color FromRgb(int rgb) => Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    public class MaterialSkinManager
    {
        public enum Themes { LIGHT, DARK }
        public enum fontType { H1, H2, H3, H4, H5, H6, Subtitle1, Subtitle2, Body1, Body2, Button, Caption, Overline }

        public static MaterialSkinManager Instance { get; } = new MaterialSkinManager();
        readonly List<Form> forms = new List<Form>();
        Themes theme;
        ColorScheme scheme;

        public Themes Theme { get => theme; set { theme = value; Update(); } }
        public ColorScheme ColorScheme { get => scheme; set { scheme = value; Update(); } }
        public Color BackgroundColor => theme == Themes.LIGHT ? Color.FromArgb(242, 242, 242) : Color.FromArgb(50, 50, 50);
        public Color TextHighEmphasisColor => theme == Themes.LIGHT ? Color.FromArgb(222, 0, 0, 0) : Color.White;

        public void AddFormToManage(Form form)
        {
            if (!forms.Contains(form)) forms.Add(form);
            form.Disposed += (s, e) => RemoveFormToManage(form);
            Apply(form);
        }

        public void RemoveFormToManage(Form form) => forms.Remove(form);

        void Update() { foreach (var f in forms.ToArray()) Apply(f); }

        void Apply(Control c)
        {
            if (c is Form) { c.BackColor = BackgroundColor; c.ForeColor = TextHighEmphasisColor; }
            if (scheme != null)
            {
                if (c is Controls.MaterialButton b && b.Type == Controls.MaterialButton.MaterialButtonType.Contained)
                { b.BackColor = b.UseAccentColor ? scheme.AccentColor : scheme.PrimaryColor; b.ForeColor = scheme.TextColor; }
                if (c is Controls.MaterialProgressBar p) p.ForeColor = scheme.AccentColor;
            }
            foreach (Control child in c.Controls) Apply(child);
            c.ControlAdded -= OnControlAdded;
            c.ControlAdded += OnControlAdded;
        }

        void OnControlAdded(object sender, ControlEventArgs e) => Apply(e.Control);
    }
}

namespace MaterialSkin.Controls
{
    public class MaterialForm : Form
    {
        public bool Sizable { get => FormBorderStyle == FormBorderStyle.Sizable; set => FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle; }
    }

    public class MaterialButton : Button
    {
        public enum MaterialButtonType { Text, Outlined, Contained }
        public enum MaterialButtonDensity { Default, Dense }
        public MaterialButtonType Type { get; set; } = MaterialButtonType.Contained;
        public MaterialButtonDensity Density { get; set; }
        public bool HighEmphasis { get; set; } = true;
        public bool UseAccentColor { get; set; }
    }

    public class MaterialLabel : Label
    {
        public MaterialSkinManager.fontType FontType { get; set; } = MaterialSkinManager.fontType.Body1;
        public bool HighEmphasis { get; set; }
    }

    public class MaterialTextBox : TextBox
    {
        public string Hint { get; set; }
    }

    public class MaterialCheckbox : CheckBox { }

    public class MaterialRadioButton : RadioButton { }

    public class MaterialComboBox : ComboBox
    {
        public string Hint { get; set; }
    }

    public class MaterialProgressBar : ProgressBar { }
}
