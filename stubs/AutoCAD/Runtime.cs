// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime: command registration and the plug-in entry point.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(globalName, flags) { GroupName = groupName; }
        public string GlobalName { get; }
        public string GroupName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    /// <summary>Runtime class of a database object, as AutoCAD's RXClass.</summary>
    public class RXClass
    {
        readonly Type type;
        internal RXClass(Type t) { type = t; }
        public string Name => "AcDb" + type.Name;
        public string DxfName => Autodesk.AutoCAD.DatabaseServices.DBObject.DxfNameOf(type);
        public bool IsDerivedFrom(RXClass other) => other != null && other.type.IsAssignableFrom(type);
        public override bool Equals(object o) => o is RXClass c && c.type == type;
        public override int GetHashCode() => type.GetHashCode();
        public static bool operator ==(RXClass a, RXClass b) => Equals(a, b);
        public static bool operator !=(RXClass a, RXClass b) => !Equals(a, b);
    }

    public class RXObject : IDisposable
    {
        public static RXClass GetClass(Type t) => new RXClass(t);
        public RXClass GetRXClass() => new RXClass(GetType());
        public bool IsDisposed { get; private set; }
        public virtual void Dispose() { IsDisposed = true; }
    }
}
