// Stand-in for the O365Comm SharePoint client library (no package serves it): list columns and field values, called
// members only.
namespace O365Comm.Columns
{
    // A list column by its internal name, as a CAML FieldRef.
    public class Column
    {
        public Column(string internalName, string type)
        {
            InternalName = internalName;
            Type = type;
        }

        public string InternalName { get; }
        public string Type { get; }
    }

    public class Lookup : Column
    {
        public Lookup(string internalName) : base(internalName, "Lookup")
        {
        }
    }

    // One field value of an item, as the server gives it (lookups as "id;#text").
    public class ColumnData
    {
        public ColumnData(string value, object type)
        {
            Value = value;
            Type = type;
        }

        public string Value { get; }
        public object Type { get; }
    }
}
