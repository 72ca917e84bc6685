// Stand-in for Revit 2020's API (RevitAPI.dll): an in-memory model that lets the add-in run and
// compute its results without Revit. Only the members that the add-in, the stand-in Revit.exe and
// the tests call are here, and none of Revit's rules beyond them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1, OST_Walls = -2001, OST_Doors = -2002, OST_Windows = -2003, OST_Floors = -2004,
        OST_Columns = -2005, OST_StructuralFraming = -2006, OST_Levels = -2007, OST_Grids = -2008,
        OST_SectionBox = -2009, OST_Views = -2010, OST_Stairs = -2011, OST_StairsRuns = -2012,
        OST_StairsRailing = -2013
    }
    public enum BuiltInParameter { INVALID = -1, WALL_USER_HEIGHT_PARAM = -3001, WALL_BASE_CONSTRAINT = -3002, CURVE_ELEM_LENGTH = -3003 }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum UnitSystem { Imperial, Metric }

    [Serializable]
    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; private set; }
        public static ElementId InvalidElementId { get { return new ElementId(-1); } }
        public override bool Equals(object obj) { var other = obj as ElementId; return other != null && other.IntegerValue == IntegerValue; }
        public override int GetHashCode() { return IntegerValue; }
        public override string ToString() { return IntegerValue.ToString(CultureInfo.InvariantCulture); }
        public static bool operator ==(ElementId a, ElementId b) { return Equals(a, b); }
        public static bool operator !=(ElementId a, ElementId b) { return !Equals(a, b); }
    }

    /// <summary>The whole model: one element table, copied for a snapshot and written for SaveAs.</summary>
    [Serializable]
    internal sealed class Model
    {
        internal readonly SortedDictionary<int, Element> Elements = new SortedDictionary<int, Element>();
        internal int NextId = 1;
    }

    public class Document
    {
        internal Model model;
        private string path;
        private bool closed;

        internal Document(Model model, string path) { Use(model); this.path = path; }

        public string Title { get { return path == null ? "Project1" : Path.GetFileNameWithoutExtension(path); } }
        public bool IsValidObject { get { return !closed; } }
        /// <summary>
        /// These are fixed to false in this stub, whereas Revit reports them for each document.
        /// </summary>
        public bool IsFamilyDocument { get { return false; } }
        public bool IsReadOnly { get { return false; } }

        public Element GetElement(ElementId id)
        {
            Element e;
            return id != null && model.Elements.TryGetValue(id.IntegerValue, out e) ? e : null;
        }

        public Element GetElement(string uniqueId) { return model.Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId); }
        public ICollection<ElementId> Delete(ElementId elementId) { return Delete(new[] { elementId }); }
        /// <summary>
        /// This stub removes only the listed ids and returns those that existed, whereas Revit also
        /// deletes dependent elements and returns their ids as well.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) { return elementIds.Where(i => model.Elements.Remove(i.IntegerValue)).ToList(); }
        /// <summary>
        /// This is empty in this stub, whereas Revit brings the model's derived data up to date.
        /// </summary>
        public void Regenerate() { }
        /// <summary>
        /// In this stub saveModified is ignored and nothing is saved, whereas Revit first saves the
        /// changes when the value is true.
        /// </summary>
        public bool Close(bool saveModified) { closed = true; return true; }

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            // This stub writes the element table with BinaryFormatter and ignores PreviewViewId,
            // whereas Revit writes a project file and uses that view for its preview.
            using (var file = new FileStream(filepath, options.OverwriteExistingFile ? FileMode.Create : FileMode.CreateNew))
                new BinaryFormatter().Serialize(file, model);
            path = filepath;
        }

        internal static Model Read(string filepath)
        {
            try
            {
                using (var file = File.OpenRead(filepath))
                    return (Model)new BinaryFormatter().Deserialize(file);
            }
            catch (Exception e)
            {
                throw new Exceptions.InvalidOperationException("Cannot read " + filepath + ": " + e.Message);
            }
        }

        internal static T Copy<T>(T value)
        {
            var buffer = new MemoryStream();
            new BinaryFormatter().Serialize(buffer, value);
            buffer.Position = 0;
            return (T)new BinaryFormatter().Deserialize(buffer);
        }

        internal void Use(Model state)
        {
            model = state;
            foreach (Element e in model.Elements.Values)
                e.doc = this;
        }

        internal T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(model.NextId++);
            element.UniqueId = Guid.NewGuid().ToString();
            element.doc = this;
            model.Elements.Add(element.Id.IntegerValue, element);
            return element;
        }
    }

    public class SaveAsOptions : IDisposable
    {
        public bool OverwriteExistingFile { get; set; }
        public ElementId PreviewViewId { get; set; }
        public void Dispose() { }
    }

    [Serializable]
    public class Element
    {
        [NonSerialized] internal Document doc;
        internal BuiltInCategory category = BuiltInCategory.INVALID;
        internal ElementId typeId = ElementId.InvalidElementId;
        internal readonly List<Parameter> parameters = new List<Parameter>();
        internal readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();

        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public string Name { get; set; }
        public Document Document { get { return doc; } }
        public Category Category { get { return Category.GetCategory(doc, category); } }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        public IEnumerable<Parameter> Parameters { get { return parameters; } }
        public ElementId GetTypeId() { return typeId; }
        public Parameter get_Parameter(BuiltInParameter parameterId) { return parameters.FirstOrDefault(p => p.Id.IntegerValue == (int)parameterId); }

        public Entity GetEntity(Schema schema)
        {
            Entity entity;
            return entities.TryGetValue(schema.GUID, out entity) ? Document.Copy(entity) : new Entity(schema);
        }

        public void SetEntity(Entity entity) { entities[entity.schemaId] = Document.Copy(entity); }
    }

    [Serializable]
    public class ElementType : Element { }

    public class Category
    {
        public ElementId Id { get; private set; }
        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            return categoryId == BuiltInCategory.INVALID ? null : new Category { Id = new ElementId((int)categoryId) };
        }
    }

    [Serializable]
    public class Definition
    {
        public string Name { get; internal set; }
    }

    [Serializable]
    public class Parameter
    {
        private readonly Element owner;
        private readonly object value;

        internal Parameter(Element owner, BuiltInParameter id, string name, object value)
        {
            this.owner = owner;
            this.value = value;
            Id = new ElementId((int)id);
            Definition = new Definition { Name = name };
            StorageType = value is double ? StorageType.Double : value is int ? StorageType.Integer
                : value is ElementId ? StorageType.ElementId : value is string ? StorageType.String : StorageType.None;
        }

        public ElementId Id { get; private set; }
        public Definition Definition { get; private set; }
        public StorageType StorageType { get; private set; }
        public bool HasValue { get { return value != null; } }
        public string AsString() { return value as string; }
        public double AsDouble() { return value is double ? (double)value : 0; }
        public int AsInteger() { return value is int ? (int)value : 0; }
        public ElementId AsElementId() { return value as ElementId ?? ElementId.InvalidElementId; }

        /// <summary>Display text: lengths (every double here) in mm, an id as that element's name.</summary>
        public string AsValueString()
        {
            // Revit formats the value by the parameter's kind and the document's unit settings,
            // not always as millimetres.
            if (StorageType == StorageType.Double)
                return (AsDouble() * 304.8).ToString("0.##", CultureInfo.InvariantCulture);
            if (StorageType != StorageType.ElementId)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            Element e = owner.Document.GetElement(AsElementId());
            return e == null ? null : e.Name;
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementLevelFilter : ElementFilter
    {
        private readonly ElementId level;
        public ElementLevelFilter(ElementId levelId) { level = levelId; }
        internal override bool Passes(Element e) { return e.LevelId == level; }
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document doc;
        private readonly List<Func<Element, bool>> tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { doc = document; }

        private FilteredElementCollector Where(Func<Element, bool> test) { tests.Add(test); return this; }
        public FilteredElementCollector OfClass(Type type) { return Where(type.IsInstanceOfType); }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { return Where(e => e.category == category); }
        public FilteredElementCollector WhereElementIsNotElementType() { return Where(e => !(e is ElementType)); }
        public FilteredElementCollector WherePasses(ElementFilter filter) { return Where(filter.Passes); }

        public FilteredElementIdIterator GetElementIdIterator() { return new FilteredElementIdIterator(this.Select(e => e.Id).GetEnumerator()); }

        public ElementId FirstElementId()
        {
            Element first = this.FirstOrDefault();
            return first == null ? ElementId.InvalidElementId : first.Id;
        }

        public IEnumerator<Element> GetEnumerator()
        {
            // This stub iterates every element even when no filter was added, whereas Revit throws
            // when a collector without a filter is iterated.
            return doc.model.Elements.Values.Where(e => tests.All(t => t(e))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public class FilteredElementIdIterator : IDisposable
    {
        private readonly IEnumerator<ElementId> ids;
        internal FilteredElementIdIterator(IEnumerator<ElementId> ids) { this.ids = ids; }
        public bool MoveNext() { return ids.MoveNext(); }
        public ElementId Current { get { return ids.Current; } }
        public void Dispose() { ids.Dispose(); }
    }

    public static class ElementTransformUtils
    {
        /// <summary>A copy with a new id and UniqueId, moved by the translation, carrying the source's entities.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            Element copy = Document.Copy(document.GetElement(elementToCopy));
            var location = copy.Location as LocationCurve;
            if (location != null)
                location.Curve = location.Curve.Moved(translation);
            return new List<ElementId> { document.Add(copy).Id };
        }
    }
}
