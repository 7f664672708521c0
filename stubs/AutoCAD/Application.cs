// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices (and .Core): the application with
// one open drawing, its document manager and modal dialogs shown as real WinForms windows.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>Raised by the host while it waits for input.</summary>
        public static event EventHandler Idle;
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => form.ShowDialog();
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form) => form.ShowDialog(owner);
        /// <summary>
        /// The persist flag is ignored in this stub, while AutoCAD uses it to save and restore the
        /// dialog's size and position.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form, bool persist) => form.ShowDialog(owner);
        public static void ShowModelessDialog(System.Windows.Forms.Form form) => form.Show();
        /// <summary>Ends the host's command line.</summary>
        public static void Quit() => Host.Quit();
        public static void ShowModelessDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form) => form.Show(owner);

        static readonly Dictionary<string, object> sysvars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        { ["CMDECHO"] = (short)1, ["OSMODE"] = (short)0, ["FILEDIA"] = (short)1, ["DIMSCALE"] = 1.0, ["CANNOSCALEVALUE"] = 1.0, ["PDMODE"] = (short)0, ["PDSIZE"] = 0.0 };
        /// <summary>
        /// An unknown name gives null in this stub; AutoCAD throws for a name that is not a system
        /// variable.
        /// </summary>
        public static object GetSystemVariable(string name) => sysvars.TryGetValue(name, out var v) ? v : null;
        /// <summary>
        /// Any name and value are stored here, even new names; AutoCAD rejects unknown names and
        /// values of the wrong type.
        /// </summary>
        public static void SetSystemVariable(string name, object value) => sysvars[name] = value;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application, as AutoCAD's acmgd names it.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => Core.Application.ShowModalDialog(form);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form) => Core.Application.ShowModalDialog(owner, form);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form, bool persist) => Core.Application.ShowModalDialog(owner, form, persist);
        public static void ShowModelessDialog(System.Windows.Forms.Form form) => Core.Application.ShowModelessDialog(form);
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    public class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> docs = new List<Document>();
        public Document MdiActiveDocument { get; internal set; }
        internal Document Open(Database db)
        {
            var d = new Document(db);
            docs.Add(d);
            MdiActiveDocument = d;
            HostApplicationServices.WorkingDatabase = db;
            return d;
        }
        public IEnumerator<Document> GetEnumerator() => docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Document
    {
        internal Document(Database db) { Database = db; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => "Dibujo1.dwg";
        public bool IsReadOnly => false;
        public TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>
        /// The lock does nothing in this stub; AutoCAD's lock keeps other code from changing the
        /// document until it is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        /// <summary>Queues the text for the command line; it runs after the current command.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Host.Queue(command);
    }


    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>A jig's drawing context: the host has no screen to draw on, so drawing is a no-op.</summary>
    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }

    public class WorldGeometry
    {
        public bool Draw(DatabaseServices.Entity e) => true;
        public bool Polyline(Geometry.Point3dCollection pts, Geometry.Vector3d normal, IntPtr subEntityMarker) => true;
        public bool WorldLine(Geometry.Point3d a, Geometry.Point3d b) => true;
    }

}

namespace Autodesk.AutoCAD.Colors
{
}
