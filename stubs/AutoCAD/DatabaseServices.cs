// Stand-in for AutoCAD's drawing database. It reads and writes .dwg files in a plain text format
// of its own, one record a line, fields parted by a tab:
//   BLOCK name                                a block definition
//   ATTDEF tag prompt text x,y,z constant     an attribute definition of the last BLOCK (constant: 1 or 0)
//   LAYOUT name                               a layout with its own block record; "Model" is model space
//   INSERT blockname x,y,z                    a block reference on the last LAYOUT
//   ATTRIB tag text x,y,z                     an attribute of the last INSERT
// A transaction's changes apply at once; nothing is rolled back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }
    public enum FileOpenMode { OpenForReadAndAllShare }
    public enum DwgVersion { Current }
    public enum DuplicateRecordCloning { Replace }

    public struct ObjectId
    {
        internal DBObject Object;
        public static readonly ObjectId Null;
        /// <summary>
        /// In this stub DxfName is "INSERT" for a block reference and empty for every other object,
        /// whereas AutoCAD gives each object class its own DXF name.
        /// </summary>
        public RXClass ObjectClass { get { return new RXClass { DxfName = Object is BlockReference ? "INSERT" : "" }; } }
        public static bool operator ==(ObjectId a, ObjectId b) { return a.Object == b.Object; }
        public static bool operator !=(ObjectId a, ObjectId b) { return a.Object != b.Object; }
        public override bool Equals(object obj) { return obj is ObjectId && this == (ObjectId)obj; }
        public override int GetHashCode() { return Object == null ? 0 : Object.GetHashCode(); }
    }

    public class ObjectIdCollection : List<ObjectId> { }

    public class IdPair
    {
        public ObjectId Value { get; internal set; }
    }

    public class IdMapping
    {
        internal readonly Dictionary<ObjectId, IdPair> Pairs = new Dictionary<ObjectId, IdPair>();
        public IdPair this[ObjectId source] { get { return Pairs[source]; } }
    }

    public class DBObject : IDisposable
    {
        internal ObjectId Id { get { return new ObjectId { Object = this }; } }
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
        public void Dispose() { }
    }

    public class Entity : DBObject { }

    public class DBText : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; }
        public Point3d Position { get; set; }
    }

    public class AttributeDefinition : DBText
    {
        public string Prompt { get; set; }
        public bool Constant { get; set; }
    }

    public class AttributeReference : DBText
    {
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            Tag = definition.Tag;
            TextString = definition.TextString;
            Position = definition.Position.TransformBy(blockTransform);
        }

        // The text of these drawings has no alignment to recompute.
        public void AdjustAlignment(Database database) { }
    }

    public class AttributeCollection : IEnumerable
    {
        internal readonly List<AttributeReference> Attributes = new List<AttributeReference>();
        public ObjectId AppendAttribute(AttributeReference attribute) { Attributes.Add(attribute); return attribute.Id; }
        public IEnumerator GetEnumerator() { return Attributes.Select(a => a.Id).GetEnumerator(); }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public ObjectId BlockTableRecord { get; }
        public string Name { get { return ((BlockTableRecord)BlockTableRecord.Object).Name; } }
        public Point3d Position { get; }
        public Matrix3d BlockTransform { get { return new Matrix3d { Displacement = Position }; } }
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();
    }

    public class BlockTableRecord : DBObject, IEnumerable
    {
        internal readonly List<Entity> Entities = new List<Entity>();
        public string Name { get; internal set; }
        public bool IsLayout { get; internal set; }
        public bool HasAttributeDefinitions { get { return Entities.OfType<AttributeDefinition>().Any(); } }
        public ObjectId AppendEntity(Entity entity) { Entities.Add(entity); return entity.Id; }
        public IEnumerator GetEnumerator() { return Entities.Select(e => e.Id).GetEnumerator(); }
    }

    public class BlockTable : DBObject, IEnumerable
    {
        internal readonly List<BlockTableRecord> Records = new List<BlockTableRecord>();

        internal BlockTableRecord Find(string name)
        {
            return Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Has(string name) { return Find(name) != null; }
        /// <summary>
        /// In this stub a name with no record ends in a NullReferenceException, where AutoCAD's
        /// symbol table throws its own exception for a missing key.
        /// </summary>
        public ObjectId this[string name] { get { return Find(name).Id; } }
        public IEnumerator GetEnumerator() { return Records.Select(r => r.Id).GetEnumerator(); }
    }

    public class Layout : DBObject
    {
        public string LayoutName { get; internal set; }
        public ObjectId BlockTableRecordId { get; internal set; }
    }

    public class DBDictionaryEntry
    {
        public string Key { get; internal set; }
        public ObjectId Value { get; internal set; }
    }

    /// <summary>The layout dictionary, in file order.</summary>
    public class DBDictionary : DBObject, IEnumerable
    {
        internal readonly List<Layout> Layouts = new List<Layout>();

        public IEnumerator GetEnumerator()
        {
            return Layouts.Select(l => new DBDictionaryEntry { Key = l.LayoutName, Value = l.Id }).GetEnumerator();
        }
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored and the object is returned as it is, without the open and
        /// erased-state checks that AutoCAD makes.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) { return id.Object; }
        /// <summary>
        /// This does nothing here, while in AutoCAD it hands the new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Abort() { }
        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
    }

    public class Database : IDisposable
    {
        readonly BlockTable blockTable = new BlockTable();
        readonly DBDictionary layouts = new DBDictionary();

        /// <summary>
        /// Both flags are ignored, so the database starts empty even when buildDefaultDrawing is
        /// true, unlike AutoCAD, which then builds a default drawing.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) { }

        public ObjectId BlockTableId { get { return blockTable.Id; } }
        public ObjectId LayoutDictionaryId { get { return layouts.Id; } }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            BlockTableRecord record = null;
            BlockReference reference = null;
            foreach (var fields in File.ReadAllLines(fileName).Select(line => line.Split('\t')))
            {
                switch (fields[0])
                {
                    case "BLOCK":
                        record = new BlockTableRecord { Name = fields[1] };
                        blockTable.Records.Add(record);
                        break;
                    case "ATTDEF":
                        record.AppendEntity(new AttributeDefinition { Tag = fields[1], Prompt = fields[2], TextString = fields[3],
                            Position = ParsePoint(fields[4]), Constant = fields[5] == "1" });
                        break;
                    case "LAYOUT":
                        record = new BlockTableRecord { Name = "*" + fields[1], IsLayout = true };
                        blockTable.Records.Add(record);
                        layouts.Layouts.Add(new Layout { LayoutName = fields[1], BlockTableRecordId = record.Id });
                        break;
                    case "INSERT":
                        reference = new BlockReference(ParsePoint(fields[2]), blockTable[fields[1]]);
                        record.AppendEntity(reference);
                        break;
                    case "ATTRIB":
                        reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = fields[1], TextString = fields[2],
                            Position = ParsePoint(fields[3]) });
                        break;
                }
            }
        }

        /// <summary>
        /// This writes the stub's text lines rather than DWG and ignores version. Only the
        /// attribute definitions of blocks and the block references and attributes of layouts are
        /// kept, unlike AutoCAD, which saves every object.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var lines = new List<string>();
            foreach (var record in blockTable.Records.Where(r => !r.IsLayout))
            {
                lines.Add("BLOCK\t" + record.Name);
                foreach (var d in record.Entities.OfType<AttributeDefinition>())
                    lines.Add(string.Join("\t", "ATTDEF", d.Tag, d.Prompt, d.TextString, FormatPoint(d.Position), d.Constant ? "1" : "0"));
            }
            foreach (var layout in layouts.Layouts)
            {
                lines.Add("LAYOUT\t" + layout.LayoutName);
                foreach (var r in ((BlockTableRecord)layout.BlockTableRecordId.Object).Entities.OfType<BlockReference>())
                {
                    lines.Add(string.Join("\t", "INSERT", r.Name, FormatPoint(r.Position)));
                    foreach (var a in r.AttributeCollection.Attributes)
                        lines.Add(string.Join("\t", "ATTRIB", a.Tag, a.TextString, FormatPoint(a.Position)));
                }
            }
            File.WriteAllLines(fileName, lines);
        }

        /// <summary>
        /// Copies each block record, with its attribute definitions, into the database that owns
        /// the block table ownerId, replacing a record of the same name.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId ownerId, IdMapping mapping,
            DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // Only attribute definitions are copied, and cloning and deferTranslation are ignored,
            // whereas AutoCAD clones all of the record's entities as the cloning mode directs.
            var table = (BlockTable)ownerId.Object;
            foreach (var source in identifiers)
            {
                var record = (BlockTableRecord)source.Object;
                var copy = new BlockTableRecord { Name = record.Name };
                foreach (var d in record.Entities.OfType<AttributeDefinition>())
                    copy.AppendEntity(new AttributeDefinition { Tag = d.Tag, Prompt = d.Prompt, TextString = d.TextString,
                        Position = d.Position, Constant = d.Constant });
                table.Records.Remove(table.Find(record.Name));
                table.Records.Add(copy);
                mapping.Pairs[source] = new IdPair { Value = copy.Id };
            }
        }

        public void Dispose() { }

        static Point3d ParsePoint(string text)
        {
            var c = text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(c[0], c[1], c[2]);
        }

        static string FormatPoint(Point3d p)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.X, p.Y, p.Z);
        }
    }
}
