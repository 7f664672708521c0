// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices: an in-memory drawing database with
// object ids, hexadecimal handles, symbol tables and transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IComparable<ObjectId>
    {
        internal readonly Database Db;
        internal readonly long H;
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        public static ObjectId Null => default;
        public bool IsNull => Db == null;
        public bool IsErased => Db != null && Db.Objects.TryGetValue(H, out var o) && o.IsErased;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public RXClass ObjectClass => Db != null && Db.Objects.TryGetValue(H, out var o) ? o.GetRXClass() : null;
        internal DBObject Target => Db != null && Db.Objects.TryGetValue(H, out var o) ? o : null;
        public DBObject GetObject(OpenMode mode) => Db?.TransactionManager.GetObject(this, mode);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Db == b.Db && a.H == b.H;
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object o) => o is ObjectId i && i == this;
        public override int GetHashCode() => H.GetHashCode();
        public int CompareTo(ObjectId o) => H.CompareTo(o.H);
        public override string ToString() => IsNull ? "(0)" : $"({H:X})";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }


    public class DBObject : RXObject
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database => ObjectId.Database;
        public Handle Handle => ObjectId.Handle;
        public bool IsErased { get; internal set; }
        public bool IsWriteEnabled { get; internal set; } = true;
        public void UpgradeOpen()
        {
            // Errors in this stub are InvalidOperationExceptions with AutoCAD's error name as the
            // message; AutoCAD throws Autodesk.AutoCAD.Runtime.Exception with an ErrorStatus, so a
            // catch block written for one will not see the other.
            if (IsWriteEnabled) throw new InvalidOperationException("eWasOpenForWrite");
            if (OnLockedLayer) throw new InvalidOperationException("eOnLockedLayer");
            IsWriteEnabled = true;
        }
        /// <summary>An entity on a locked layer can't be opened for write.</summary>
        internal virtual bool OnLockedLayer => false;
        public void DowngradeOpen() { IsWriteEnabled = false; }
        public void Erase() => Erase(true);
        /// <summary>
        /// There is no check that the object is open for write, unlike AutoCAD, which throws
        /// eNotOpenForWrite.
        /// </summary>
        public void Erase(bool erasing)
        {
            IsErased = erasing;
            Database?.CurrentTransaction?.Erased.Add(this);
        }
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.ObjectId = ObjectId.Null; c.OwnerId = ObjectId.Null; c.IsErased = false;
            c.CloneDeep();
            return c;
        }
        /// <summary>Copies the mutable collections after MemberwiseClone.</summary>
        protected virtual void CloneDeep() { }
        public override void Dispose() { }
        /// <summary>Takes a newly added object out of the database again (an aborted transaction).</summary>
        internal void Drop()
        {
            var db = Database;
            if (db == null) return;
            if (OwnerId.Target is BlockTableRecord b) b.RemoveEntity(ObjectId);
            if (OwnerId.Target is SymbolTable t) t.Records.Remove(ObjectId);
            db.Remove(this);
        }
        internal static string DxfNameOf(Type t) => t.Name switch
        {
            "Polyline" => "LWPOLYLINE",
            "Polyline2d" => "POLYLINE",
            "Polyline3d" => "POLYLINE",
            "DBText" => "TEXT",
            "DBPoint" => "POINT",
            "BlockReference" => "INSERT",
            "AttributeDefinition" => "ATTDEF",
            "AttributeReference" => "ATTRIB",
            _ => t.Name.ToUpperInvariant()
        };
    }

    public class Database : IDisposable
    {
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        long nextHandle = 0x20;
        internal Transaction CurrentTransaction => TransactionManager.TopTransaction;

        public Database() : this(true, false) { }
        /// <summary>
        /// Both flags are ignored, and the default tables, layer 0, Standard style, Continuous
        /// linetype and both layouts are always built; AutoCAD builds an empty database when
        /// buildDefaultDrawing is false.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Add(new BlockTable());
            LayerTableId = Add(new LayerTable());
            TextStyleTableId = Add(new TextStyleTable());
            LinetypeTableId = Add(new LinetypeTable());
            LayoutDictionaryId = Add(new DBDictionary());
            NamedObjectsDictionaryId = Add(new DBDictionary());
            var layer0 = new LayerTableRecord { Name = "0", Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7) };
            Clayer = ((LayerTable)Objects[LayerTableId.H]).AddRecord(layer0);
            Textstyle = ((TextStyleTable)Objects[TextStyleTableId.H]).AddRecord(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            ((LinetypeTable)Objects[LinetypeTableId.H]).AddRecord(new LinetypeTableRecord { Name = "Continuous" });
            var bt = (BlockTable)Objects[BlockTableId.H];
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            bt.AddRecord(ms); bt.AddRecord(ps);
            var model = new Layout { LayoutName = "Model", BlockTableRecordId = ms.ObjectId, ModelType = true };
            var paper = new Layout { LayoutName = "Layout1", BlockTableRecordId = ps.ObjectId, TabOrder = 1 };
            ms.LayoutId = Add(model); ps.LayoutId = Add(paper);
            var ld = (DBDictionary)Objects[LayoutDictionaryId.H];
            ld.SetAt("Model", model); ld.SetAt("Layout1", paper);
            CurrentSpaceId = ms.ObjectId;
        }

        /// <summary>Gives the object an id and handle and stores it.</summary>
        internal ObjectId Add(DBObject o)
        {
            var id = new ObjectId(this, nextHandle++);
            o.ObjectId = id;
            Objects[id.H] = o;
            return id;
        }
        internal void Remove(DBObject o) => Objects.Remove(o.ObjectId.H);

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; internal set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public string Filename { get; internal set; } = "";

        public bool TryGetObjectId(Handle h, out ObjectId id)
        {
            id = Objects.ContainsKey(h.Value) ? new ObjectId(this, h.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Extents of the entities of the current space.</summary>
        internal Extents3d Extents()
        {
            var btr = (BlockTableRecord)Objects[CurrentSpaceId.H];
            Extents3d? e = null;
            foreach (var ent in btr.Entities())
            {
                try { var g = ent.GeometricExtents; if (e == null) e = g; else { var x = e.Value; x.AddExtents(g); e = x; } }
                catch (InvalidOperationException) { }
            }
            return e ?? new Extents3d(Point3d.Origin, Point3d.Origin);
        }

        /// <summary>
        /// This frees nothing; AutoCAD's Dispose releases the native database.
        /// </summary>
        public void Dispose() { }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class TransactionManager
    {
        readonly Database db;
        internal readonly Stack<Transaction> Open = new Stack<Transaction>();
        internal TransactionManager(Database d) { db = d; }
        public Transaction StartTransaction() { var t = new Transaction(db, this); Open.Push(t); return t; }
        /// <summary>
        /// This is the same as a normal transaction in this stub; in AutoCAD an open-close
        /// transaction is a separate, lighter kind.
        /// </summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
        public Transaction TopTransaction => Open.Count > 0 ? Open.Peek() : null;
        /// <summary>
        /// With no transaction open, this returns the stored object directly; AutoCAD's transaction
        /// manager throws eNoActiveTransactions.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => TopTransaction != null ? TopTransaction.GetObject(id, mode) : id.Target;
        public void AddNewlyCreatedDBObject(DBObject o, bool add) => TopTransaction?.AddNewlyCreatedDBObject(o, add);
        public void QueueForGraphicsFlush() { }
    }

    public class Transaction : IDisposable
    {
        readonly Database db;
        readonly TransactionManager tm;
        readonly List<DBObject> added = new List<DBObject>();
        internal readonly List<DBObject> Erased = new List<DBObject>();
        bool done;
        internal Transaction(Database d, TransactionManager m) { db = d; tm = m; }
        public TransactionManager TransactionManager => tm;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = id.Target ?? throw new InvalidOperationException("eNullObjectId");
            if (o.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite && !forceOpenOnLockedLayer && o.OnLockedLayer) throw new InvalidOperationException("eOnLockedLayer");
            o.IsWriteEnabled = mode == OpenMode.ForWrite;
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject o, bool add)
        {
            if (!add) return;
            if (o.ObjectId.IsNull) db.Add(o);
            added.Add(o);
        }

        public void Commit() { Finish(true); }
        public void Abort() { Finish(false); }
        public void Dispose() { if (!done) Finish(false); }

        void Finish(bool keep)
        {
            if (done) return;
            done = true;
            // An abort here only drops the objects added and flips the erase flags recorded in
            // this transaction, and property changes made to opened objects stay; AutoCAD's abort
            // restores every object changed inside the transaction.
            if (!keep)
            {
                foreach (var o in added) o.Drop();
                foreach (var o in Erased) o.IsErased = !o.IsErased;
            }
            else if (tm.Open.Count > 1)
            {
                // a nested transaction hands its work on to the outer one
                var outer = tm.Open.ElementAt(1);
                outer.added.AddRange(added); outer.Erased.AddRange(Erased);
            }
            if (tm.Open.Count > 0 && tm.Open.Peek() == this) tm.Open.Pop();
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace];
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<ObjectId> Records = new List<ObjectId>();
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => Records.Contains(id);
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new InvalidOperationException("eKeyNotFound: " + name);
        SymbolTableRecord Find(string name) => Records.Select(r => r.Target).OfType<SymbolTableRecord>()
            .FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// There is no check that the table is open for write, which AutoCAD requires before it
        /// adds a record.
        /// </summary>
        public ObjectId Add(SymbolTableRecord r)
        {
            if (Has(r.Name)) throw new InvalidOperationException("eDuplicateRecordName");
            if (r.ObjectId.IsNull) Database.Add(r);
            r.OwnerId = ObjectId;
            Records.Add(r.ObjectId);
            (r as BlockTableRecord)?.AddPending();
            return r.ObjectId;
        }
        internal ObjectId AddRecord(SymbolTableRecord r) { Database.Add(r); r.OwnerId = ObjectId; Records.Add(r.ObjectId); return r.ObjectId; }
        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(i => i.Target != null && !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        new internal Database Database => ObjectId.Database;
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Colors.Transparency Transparency { get; set; }
        public bool IsLocked { get; set; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
    }

    public class LinetypeTableRecord : SymbolTableRecord { }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        readonly List<ObjectId> ents = new List<ObjectId>();
        public Point3d Origin { get; set; }
        /// <summary>
        /// This is always false in this stub; AutoCAD reports whether the block is dynamic.
        /// </summary>
        public bool IsDynamicBlock => false;
        public ObjectId LayoutId { get; set; }

        readonly List<Entity> pending = new List<Entity>();
        public ObjectId AppendEntity(Entity e)
        {
            var db = ObjectId.Database;
            // a definition not yet in the drawing keeps its entities until the block table adds it
            if (db == null) { pending.Add(e); return ObjectId.Null; }
            if (e.ObjectId.IsNull) db.Add(e);
            e.OwnerId = ObjectId;
            e.BlockId = ObjectId;
            ents.Add(e.ObjectId);
            return e.ObjectId;
        }
        internal void AddPending() { foreach (var e in pending) AppendEntity(e); pending.Clear(); }
        internal void RemoveEntity(ObjectId id) => ents.Remove(id);
        internal IEnumerable<Entity> Entities() => ents.Select(i => i.Target).OfType<Entity>().Where(e => !e.IsErased);
        public IEnumerator<ObjectId> GetEnumerator() => ents.Where(i => i.Target != null && !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }


    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        readonly Dictionary<string, ObjectId> items = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string key) => items.ContainsKey(key);
        /// <summary>
        /// A missing key throws KeyNotFoundException here rather than AutoCAD's eKeyNotFound
        /// runtime exception.
        /// </summary>
        public ObjectId GetAt(string key) => items[key];
        public ObjectId SetAt(string key, DBObject o)
        {
            var db = ObjectId.Database;
            if (o.ObjectId.IsNull) db.Add(o);
            o.OwnerId = ObjectId;
            items[key] = o.ObjectId;
            return o.ObjectId;
        }
        public void Remove(string key) => items.Remove(key);
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => items.Select(kv => new DBDictionaryEntry(kv.Key, kv.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }


    public enum DxfCode { Start = 0, Text = 1, LayerName = 8, Color = 62, ExtendedDataRegAppName = 1001, ExtendedDataAsciiString = 1000, Int32 = 90, Real = 40 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }


    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18,
        LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50,
        LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }
}
