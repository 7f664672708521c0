// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows (palettes and the colour dialog) and for the
// ribbon object model of Autodesk.Windows. The ribbon is WPF in AutoCAD and is not drawn here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 32, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128 }
    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    /// <summary>A real WinForms tool window holding the controls added to it, one tab each.</summary>
    public class PaletteSet : IDisposable
    {
        readonly Form window;
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        public PaletteSet(string name) : this(name, null, Guid.Empty) { }
        public PaletteSet(string name, Guid id) : this(name, null, id) { }
        public PaletteSet(string name, string cmd, Guid id)
        {
            Name = name;
            window = new Form { Name = "PaletteSet", Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            window.Controls.Add(tabs);
            window.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; window.Hide(); } };
        }
        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public Icon Icon { get => window.Icon; set => window.Icon = value; }
        public Size Size { get => window.Size; set => window.Size = value; }
        public Size MinimumSize { get => window.MinimumSize; set => window.MinimumSize = value; }
        public bool Visible { get => window.Visible; set { if (value) window.Show(); else window.Hide(); } }
        public bool IsDisposed => window.IsDisposed;
        /// <summary>The window that shows the palette.</summary>
        public void Add(string name, Control control)
        {
            var page = new TabPage(name);
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
        }
        public void Activate(int index) { if (index < tabs.TabPages.Count) tabs.SelectedIndex = index; }
        public void Dispose() => window.Dispose();
    }

    /// <summary>The WinForms colour dialog, answering the nearest ACI colour.</summary>
    public class ColorDialog : IDisposable
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public DialogResult ShowDialog()
        {
            using (var d = new System.Windows.Forms.ColorDialog { Color = Color.ColorValue, FullOpen = true })
            {
                var r = d.ShowDialog();
                if (r == DialogResult.OK) Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, Colors.Color.NearestIndex(d.Color));
                return r;
            }
        }
        public void Dispose() { }
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The ribbon; the host sets it up after loading.</summary>
        public static RibbonControl Ribbon { get; internal set; }
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string Text { get; set; }
        public string Id { get; set; }
        public bool ShowText { get; set; }
        public object ToolTip { get; set; }
        public RibbonItemSize Size { get; set; }
    }


    public class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
}
