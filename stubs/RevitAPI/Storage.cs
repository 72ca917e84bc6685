// Stand-in for Revit 2020's API (RevitAPI.dll): extensible storage. Schemas live for the process;
// entities are kept on their elements and saved with the model.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Type> fields = new Dictionary<string, Type>();

        public Guid GUID { get; internal set; }
        public string SchemaName { get; internal set; }

        public static Schema Lookup(Guid guid)
        {
            Schema schema;
            return registered.TryGetValue(guid, out schema) ? schema : null;
        }

        internal static Schema Register(Schema schema) { registered[schema.GUID] = schema; return schema; }
    }

    public class SchemaBuilder
    {
        private readonly Schema schema;
        public SchemaBuilder(Guid guid) { schema = new Schema { GUID = guid }; }
        public void SetSchemaName(string name) { schema.SchemaName = name; }
        public void AddSimpleField(string fieldName, Type fieldType) { schema.fields.Add(fieldName, fieldType); }
        public Schema Finish() { return Schema.Register(schema); }
    }

    [Serializable]
    public class Entity
    {
        internal readonly Guid schemaId;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity(Schema schema) { schemaId = schema.GUID; }

        /// <summary>
        /// In this stub field names and types are not checked against the schema, whereas Revit
        /// throws for a field that the schema lacks.
        /// </summary>
        public T Get<T>(string fieldName)
        {
            object value;
            return values.TryGetValue(fieldName, out value) ? (T)value : default(T);
        }

        public void Set<T>(string fieldName, T value) { values[fieldName] = value; }
    }

    /// <summary>Passes the elements that hold an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid schema;
        public ExtensibleStorageFilter(Guid schemaGuid) { schema = schemaGuid; }
        internal override bool Passes(Element e) { return e.entities.ContainsKey(schema); }
    }
}
