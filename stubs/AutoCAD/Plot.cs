// Stand-in for AutoCAD's layouts and plot settings (Autodesk.AutoCAD.DatabaseServices). The plotter
// is a device and is not rebuilt: the validator offers the media that the device's PMP file lists.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }

    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; internal set; }
        public string PlotConfigurationName { get; internal set; } = "Ninguno";
        public string CanonicalMediaName { get; internal set; } = "";
        public Point2d PlotPaperSize { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public PlotRotation PlotRotation { get; internal set; }
        public PlotType PlotType { get; internal set; } = PlotType.Display;
        public Extents2d PlotWindowArea { get; internal set; }
        public bool PlotCentered { get; internal set; }
        public bool UseStandardScale { get; internal set; } = true;
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public bool PrintLineweights { get; set; }
        public bool PlotPlotStyles { get; set; }
        public string CurrentStyleSheet { get; internal set; } = "";
        public void CopyFrom(PlotSettings o)
        {
            PlotConfigurationName = o.PlotConfigurationName; CanonicalMediaName = o.CanonicalMediaName; PlotPaperSize = o.PlotPaperSize;
            PlotPaperUnits = o.PlotPaperUnits; PlotRotation = o.PlotRotation; PlotType = o.PlotType; PlotWindowArea = o.PlotWindowArea;
            PlotCentered = o.PlotCentered; UseStandardScale = o.UseStandardScale; CustomPrintScale = o.CustomPrintScale;
            PrintLineweights = o.PrintLineweights; PlotPlotStyles = o.PlotPlotStyles; CurrentStyleSheet = o.CurrentStyleSheet;
        }
        internal string Describe()
        {
            string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            return $"\nDispositivo: {PlotConfigurationName}\nPapel: {CanonicalMediaName} ({F(PlotPaperSize.X)} x {F(PlotPaperSize.Y)} {PlotPaperUnits})" +
                   $"\nÁrea: {PlotType}" + (PlotType == PlotType.Window ? $" ({F(PlotWindowArea.MinPoint.X)},{F(PlotWindowArea.MinPoint.Y)}) - ({F(PlotWindowArea.MaxPoint.X)},{F(PlotWindowArea.MaxPoint.Y)})" : "") +
                   $"\nEscala: " + (UseStandardScale ? "estándar" : $"{F(CustomPrintScale.Numerator)} mm = {F(CustomPrintScale.Denominator)} unidades") +
                   $"\nCentrado: {(PlotCentered ? "Sí" : "No")}\nRotación: {PlotRotation}\nGrosores: {(PrintLineweights ? "Sí" : "No")}\nEstilos: {(PlotPlotStyles ? "Sí" : "No")}";
        }
    }

    public class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        public string LayoutName { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public int TabOrder { get; set; }
        internal new bool ModelType { get => base.ModelType; set => base.ModelType = value; }
    }

    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        Database Db => HostApplicationServices.WorkingDatabase;
        public string CurrentLayout
        {
            get => Db.CurrentSpaceId.Target is BlockTableRecord b && b.LayoutId.Target is Layout l ? l.LayoutName : "Model";
            set
            {
                var id = GetLayoutId(value);
                if (id.IsNull) throw new ArgumentException("eKeyNotFound");
                Db.CurrentSpaceId = ((Layout)id.Target).BlockTableRecordId;
            }
        }
        public ObjectId GetLayoutId(string name)
        {
            var d = (DBDictionary)Db.LayoutDictionaryId.Target;
            return d.Contains(name) ? d.GetAt(name) : ObjectId.Null;
        }
    }

    /// <summary>
    /// The plotter: devices are the PC3 files in AutoCAD's Plotters folder; their media and sizes come from
    /// the PMP file of the same name in "PMP Files", one line each: canonical name;width;height (millimetres).
    /// </summary>
    public class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>AutoCAD's folder of plotter configurations for this user.</summary>
        public static string PlottersFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "AutoCAD", "R25.0", "enu", "Plotters");

        static (string name, double w, double h)[] Media(string device)
        {
            if (string.IsNullOrEmpty(device)) return new (string, double, double)[0];
            var pmp = Path.Combine(PlottersFolder, "PMP Files", Path.GetFileNameWithoutExtension(device) + ".pmp");
            if (!File.Exists(Path.Combine(PlottersFolder, device)) || !File.Exists(pmp)) return new (string, double, double)[0];
            return File.ReadAllLines(pmp).Select(l => l.Split(';')).Where(p => p.Length == 3 && !p[0].StartsWith("#"))
                .Select(p => (p[0].Trim(), double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture))).ToArray();
        }

        public StringCollection GetCanonicalMediaNameList(PlotSettings ps)
        {
            var c = new StringCollection();
            foreach (var m in Media(ps.PlotConfigurationName)) c.Add(m.name);
            return c;
        }
        public void SetPlotConfigurationName(PlotSettings ps, string device, string media)
        {
            if (!File.Exists(Path.Combine(PlottersFolder, device ?? ""))) throw new InvalidOperationException("eInvalidInput: " + device);
            ps.PlotConfigurationName = device;
            var list = Media(device);
            var m = list.FirstOrDefault(x => x.name == media);
            if (m.name == null && list.Length > 0) m = list[0];
            if (m.name != null) SetMedia(ps, m);
        }
        public void SetCanonicalMediaName(PlotSettings ps, string media)
        {
            var m = Media(ps.PlotConfigurationName).FirstOrDefault(x => x.name == media);
            if (m.name == null) throw new InvalidOperationException("eInvalidInput: " + media);
            SetMedia(ps, m);
        }
        static void SetMedia(PlotSettings ps, (string name, double w, double h) m) { ps.CanonicalMediaName = m.name; ps.PlotPaperSize = new Point2d(m.w, m.h); ps.PlotPaperUnits = PlotPaperUnit.Millimeters; }
        public void SetPlotWindowArea(PlotSettings ps, Extents2d area) => ps.PlotWindowArea = area;
        public void SetPlotType(PlotSettings ps, PlotType t) => ps.PlotType = t;
        public void SetPlotCentered(PlotSettings ps, bool c) => ps.PlotCentered = c;
        public void SetUseStandardScale(PlotSettings ps, bool u) => ps.UseStandardScale = u;
        public void SetCustomPrintScale(PlotSettings ps, CustomScale s) => ps.CustomPrintScale = s;
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit u) => ps.PlotPaperUnits = u;
        public void SetPlotRotation(PlotSettings ps, PlotRotation r) => ps.PlotRotation = r;
    }
}
