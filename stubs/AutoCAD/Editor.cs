// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput: the command-line editor. Every prompt reads
// the next input from the host's command line (see Host.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 0x80, AcceptMouseUpAsPoint = 0x100, AnyBlankTerminatesInput = 0x200, InitialBlankTerminatesInput = 0x400,
        AcceptOtherInputString = 0x800, NoZeroResponseAccepted = 0x10, NoNegativeResponseAccepted = 0x20, NullResponseAccepted = 0x1,
        DoNotEchoCancelForCtrlC = 0x4, DoNotUpdateLastPoint = 0x8, NoDwgLimitsChecking = 0x40, GovernedByOrthoMode = 0x1000,
        GovernedByUCSDetect = 0x2000, NoZDirectionOrtho = 0x4000, UseBasePointElevation = 0x8000, Accept = 0
    }

    public class Keyword
    {
        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class KeywordCollection : IEnumerable<Keyword>
    {
        readonly List<Keyword> list = new List<Keyword>();
        public string Default { get; set; }
        public int Count => list.Count;
        public void Add(string globalAndLocal) => Add(globalAndLocal, globalAndLocal, globalAndLocal, true, true);
        public void Add(string global, string local) => Add(global, local, local, true, true);
        public void Add(string global, string local, string display) => Add(global, local, display, true, true);
        public void Add(string global, string local, string display, bool visible, bool enabled) =>
            list.Add(new Keyword { GlobalName = global, LocalName = local, DisplayName = display, Visible = visible, Enabled = enabled });
        /// <summary>
        /// showNoDefault is ignored, and every keyword is listed, including those marked not
        /// Visible, which AutoCAD leaves out of the display.
        /// </summary>
        public string GetDisplayString(bool showNoDefault) => list.Count == 0 ? "" : " [" + string.Join("/", list.Select(k => k.DisplayName)) + "]";
        /// <summary>The keyword the text names: exact (case-insensitive) or a unique prefix.</summary>
        internal Keyword Match(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Enabled is not checked, so a disabled keyword still matches here; AutoCAD does not
            // accept disabled keywords.
            var exact = list.FirstOrDefault(k => string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var pre = list.Where(k => k.LocalName.StartsWith(text, StringComparison.OrdinalIgnoreCase) || k.GlobalName.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            return pre.Count == 1 ? pre[0] : null;
        }
        public IEnumerator<Keyword> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            // Each keyword gets its global name as its local and display name too; AutoCAD reads
            // the local names from the bracketed part of the message.
            foreach (var k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
        internal string Text => Prompt(null);
        /// <summary>The message with its keywords and default, ended by one colon.</summary>
        internal string Prompt(string def)
        {
            var m = ((Message ?? "") + (AppendKeywordsToMessage ? Keywords.GetDisplayString(true) : "")).TrimEnd();
            if (m.EndsWith(":")) m = m.Substring(0, m.Length - 1).TrimEnd();
            return m + (string.IsNullOrEmpty(def) ? "" : $" <{def}>") + ": ";
        }
    }

    public class PromptEditorOptions : PromptOptions { protected PromptEditorOptions(string m) : base(m) { } }

    public class PromptPointOptions : PromptEditorOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptNumericalOptions : PromptEditorOptions
    {
        protected PromptNumericalOptions(string m) : base(m) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        double def;
        public double DefaultValue { get => def; set { def = value; UseDefaultValue = true; } }
    }


    public class PromptStringOptions : PromptEditorOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptEntityOptions : PromptEditorOptions
    {
        readonly List<(Type type, bool exact)> allowed = new List<(Type, bool)>();
        string reject = "\nObjeto no válido.";
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public void SetRejectMessage(string m) { reject = m; }
        /// <summary>
        /// No order is enforced here, and a default reject message exists; AutoCAD throws if
        /// AddAllowedClass is called before SetRejectMessage.
        /// </summary>
        public void AddAllowedClass(Type t, bool exactMatch) => allowed.Add((t, exactMatch));
        internal string RejectMessage => reject;
        internal bool Allows(Type t) => allowed.Count == 0 || allowed.Any(a => a.exact ? a.type == t : a.type.IsAssignableFrom(t));
    }

    public class PromptSelectionOptions : PromptOptions
    {
        public PromptSelectionOptions() : base("Seleccione objetos") { }
        public string MessageForAdding { get => Message; set => Message = value; }
        /// <summary>
        /// GetSelection ignores this in the stub; in AutoCAD it ends selection after one pick.
        /// </summary>
        public bool SingleOnly { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus s, string text) { Status = s; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => $"({Status},{StringResult})";
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, Point3d p, string kw = null) : base(s, kw) { Value = p; }
        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus s, double v, string kw = null) : base(s, kw) { Value = v; }
        public double Value { get; }
    }


    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, ObjectId id, Point3d picked) : base(s, null) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet set) : base(s, null) { Value = set; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly List<ObjectId> ids;
        internal SelectionSet(List<ObjectId> i) { ids = i; }
        public int Count => ids.Count;
        public SelectedObject this[int i] => new SelectedObject(ids[i]);
        public IEnumerator<SelectedObject> GetEnumerator() => ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Filters a selection by DXF codes: 0 (type names, comma-separated, * wildcards) and 8 (layer).</summary>
    public class SelectionFilter
    {
        readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] v) { values = v; }
        internal bool Passes(Entity e)
        {
            // Only codes 0 and 8 are checked, so any other pair, grouping operators included, lets
            // every entity through here; AutoCAD filters on those codes too.
            foreach (var v in values)
            {
                string pattern = Convert.ToString(v.Value, CultureInfo.InvariantCulture);
                if (v.TypeCode == (int)DxfCode.Start && !Matches(pattern, DBObject.DxfNameOf(e.GetType()))) return false;
                if (v.TypeCode == (int)DxfCode.LayerName && !Matches(pattern, e.Layer)) return false;
            }
            return true;
        }
        static bool Matches(string patterns, string name) => patterns.Split(',').Any(p =>
            System.Text.RegularExpressions.Regex.IsMatch(name ?? "", "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
            (p.Trim().Equals("POLYLINE3D", StringComparison.OrdinalIgnoreCase) && name == "POLYLINE"));
    }

    /// <summary>
    /// In AutoCAD this class belongs to DatabaseServices, not EditorInput.
    /// </summary>
    public class ViewTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public Point3d Target { get; set; }
    }

    /// <summary>While one is open the prompts read input although a modal dialog is up. The dialog
    /// stays on screen: hiding a modal WinForms window would end it.</summary>
    public class EditorUserInteraction : IDisposable
    {
        internal static int Open;
        bool ended;
        internal EditorUserInteraction() { Open++; }
        public void End() { if (!ended) { ended = true; Open--; } }
        public void Dispose() => End();
    }

    public class Editor
    {
        readonly ApplicationServices.Document doc;
        internal Editor(ApplicationServices.Document d) { doc = d; }
        public ApplicationServices.Document Document => doc;
        Database Db => doc.Database;

        public void WriteMessage(string message) => Host.Write(message);
        /// <summary>The current UCS; the world system (identity) unless set.</summary>
        public Matrix3d CurrentUserCoordinateSystem { get; set; }
        /// <summary>Lets the drawing take input while a modal dialog is up.</summary>
        public EditorUserInteraction StartUserInteraction(System.Windows.Forms.Control modalForm) => new EditorUserInteraction();
        public void WriteMessage(string format, params object[] args) => Host.Write(string.Format(format, args));

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            while (true)
            {
                // BasePoint and UseBasePoint are ignored in this stub; AutoCAD uses them to draw a
                // rubber-band line from that point.
                var t = Host.ReadToken(o.Text);
                if (t == null) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                if (t.Length == 0) { if (o.AllowNone) return new PromptPointResult(PromptStatus.None, Point3d.Origin); continue; }
                if (TryParsePoint(t, out var p)) return new PromptPointResult(PromptStatus.OK, p);
                var k = o.Keywords.Match(t);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, Point3d.Origin, k.GlobalName);
                Host.Write("\nPunto no válido.");
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
        {
            while (true)
            {
                var t = Host.ReadToken(o.Prompt(o.UseDefaultValue ? o.DefaultValue.ToString(CultureInfo.InvariantCulture) : null));
                if (t == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (t.Length == 0)
                {
                    if (o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, o.DefaultValue);
                    if (o.AllowNone) return new PromptDoubleResult(PromptStatus.None, 0);
                    continue;
                }
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    if (v == 0 && !o.AllowZero) { Host.Write("\nEl valor debe ser distinto de cero."); continue; }
                    if (v < 0 && !o.AllowNegative) { Host.Write("\nEl valor debe ser positivo."); continue; }
                    return new PromptDoubleResult(PromptStatus.OK, v);
                }
                var k = o.Keywords.Match(t);
                if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, k.GlobalName);
                Host.Write("\nSe requiere un número.");
            }
        }


        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            string prompt = o.Prompt(o.UseDefaultValue ? o.DefaultValue : null);
            var t = o.AllowSpaces ? Host.ReadLine(prompt) : Host.ReadToken(prompt);
            if (t == null) return new PromptResult(PromptStatus.Cancel, null);
            if (t.Length == 0 && o.UseDefaultValue) t = o.DefaultValue;
            return new PromptResult(PromptStatus.OK, t);
        }

        public PromptResult GetKeywords(string message, params string[] keywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in keywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                var t = Host.ReadToken(o.Prompt(o.Keywords.Default));
                if (t == null) return new PromptResult(PromptStatus.Cancel, null);
                if (t.Length == 0)
                {
                    if (o.Keywords.Default != null) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                var k = o.Keywords.Match(t);
                if (k != null) return new PromptResult(PromptStatus.OK, k.GlobalName);
                if (o.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, t);
                Host.Write("\nOpción no válida.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var t = Host.ReadToken(o.Text);
                if (t == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
                if (t.Length == 0) { if (o.AllowNone) return new PromptEntityResult(PromptStatus.None, ObjectId.Null, Point3d.Origin); continue; }
                var kw = o.Keywords.Match(t);
                // StringResult stays null here; AutoCAD returns the matched keyword in it.
                if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, Point3d.Origin);
                // An entity is chosen by typing its hexadecimal handle. The picked point is the
                // curve's start point or the minimum corner of the extents, not a clicked position
                // as in AutoCAD.
                var id = FindHandle(t);
                if (id.IsNull) { Host.Write("\nNo se encontró ningún objeto."); continue; }
                var ent = (Entity)id.Target;
                if (!o.Allows(ent.GetType())) { Host.Write(o.RejectMessage); continue; }
                Point3d picked;
                try { var ex = ent.GeometricExtents; picked = ent is Curve c ? c.StartPoint : ex.MinPoint; }
                catch (InvalidOperationException) { picked = Point3d.Origin; }
                return new PromptEntityResult(PromptStatus.OK, id, picked);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter f) => GetSelection(new PromptSelectionOptions(), f);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter f)
        {
            var line = Host.ReadLine(o.Message + ": ");
            if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = new List<ObjectId>();
            foreach (var t in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (t.Equals("ALL", StringComparison.OrdinalIgnoreCase) || t.Equals("TODO", StringComparison.OrdinalIgnoreCase))
                {
                    ids.AddRange(CurrentSpace().Entities().Where(e => f == null || f.Passes(e)).Select(e => e.ObjectId));
                    continue;
                }
                var id = FindHandle(t);
                if (id.IsNull) { Host.Write($"\nNo se encontró {t}."); continue; }
                if (f != null && !f.Passes((Entity)id.Target)) continue;
                if (!ids.Contains(id)) ids.Add(id);
            }
            if (ids.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            Host.Write($"\n{ids.Count} encontrados");
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>Reads one point, hands it to the jig's sampler, lets it draw once and returns the result.</summary>
        public PromptResult Drag(Jig jig)
        {
            Jig.Pending = null;
            var status = jig.RunSampler();
            if (status == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
            jig.RunDraw();
            return new PromptResult(Jig.Pending?.Status ?? PromptStatus.OK, Jig.Pending?.StringResult);
        }

        public ViewTableRecord GetCurrentView()
        {
            // The view is built from the extents of the current space, at least 1 unit wide and
            // high, rather than from a real viewport, and Target stays at its default.
            var e = Db.Extents();
            return new ViewTableRecord
            {
                CenterPoint = new Point2d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2),
                Width = Math.Max(1, e.MaxPoint.X - e.MinPoint.X), Height = Math.Max(1, e.MaxPoint.Y - e.MinPoint.Y)
            };
        }
        public void Regen() { }

        /// <summary>Sends the arguments to the command line, run after the current command.</summary>
        public void Command(params object[] args) => Host.Queue(string.Join(" ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))) + "\n");

        internal BlockTableRecord CurrentSpace() => (BlockTableRecord)Db.CurrentSpaceId.Target;

        internal ObjectId FindHandle(string text)
        {
            if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h)) return ObjectId.Null;
            if (!Db.TryGetObjectId(new Handle(h), out var id)) return ObjectId.Null;
            return id.Target is Entity e && !e.IsErased ? id : ObjectId.Null;
        }

        internal static bool TryParsePoint(string t, out Point3d p)
        {
            p = Point3d.Origin;
            var parts = t.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }
    }

    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public class JigPromptOptions : PromptOptions
    {
        protected JigPromptOptions(string m) : base(m) { }
        public UserInputControls UserInputControls { get; set; }
        public CursorType Cursor { get; set; }
    }

    public enum CursorType { Crosshair = 0, RectangularCursor = 1, RubberBand = 2, EntitySelect = 6, NoSpecialCursor = -1 }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions() : base("") { }
        public JigPromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }


    public abstract class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
        public abstract PromptPointResult AcquirePoint(string message);
    }

    sealed class HostJigPrompts : JigPrompts
    {
        public override PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));
        public override PromptPointResult AcquirePoint(JigPromptPointOptions o)
        {
            var ed = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // UserInputControls, Cursor, BasePoint and UseBasePoint are dropped, and the keywords
            // lose their Visible and Enabled flags; AutoCAD uses all of them while dragging.
            var opts = new PromptPointOptions(o.Message) { AppendKeywordsToMessage = o.AppendKeywordsToMessage };
            foreach (var k in o.Keywords) opts.Keywords.Add(k.GlobalName, k.LocalName, k.DisplayName);
            var r = ed.GetPoint(opts);
            Jig.Pending = r;
            return r;
        }
    }

    public abstract class Jig
    {
        /// <summary>The last point read by the running drag.</summary>
        internal static PromptResult Pending;
        internal abstract SamplerStatus RunSampler();
        internal abstract void RunDraw();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        internal override SamplerStatus RunSampler() => Sampler(new HostJigPrompts());
        internal override void RunDraw() => WorldDraw(new GraphicsInterface.WorldDraw());
    }

}
