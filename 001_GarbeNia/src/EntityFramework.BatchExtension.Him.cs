using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Z.EntityFramework.Extensions;

internal class EntityTableInfo
{
    private readonly string schema;
    private readonly string name;
    private readonly IReadOnlyList<IEntityType> entityTypes;

    public virtual string Schema => schema;

    public virtual string Name => name;

    public virtual IReadOnlyList<IEntityType> EntityTypes => entityTypes;

    public EntityTableInfo(IEntityType entityType)
    {
        IModel model = entityType.Model;
        string tableName = entityType.GetTableName();
        string tableSchema = entityType.GetSchema();
        List<IEntityType> allEntityTypes = model.GetEntityTypes().ToList();
        List<IEntityType> sameTableEntityTypes = new List<IEntityType>();

        // Keyless entity types are compared only with other keyless types, and keyed types only
        // with keyed types. A keyless view mapped to the same table is never grouped with a keyed
        // entity.
        if (entityType.FindPrimaryKey() == null)
        {
            foreach (IEntityType other in allEntityTypes.Where(x => x.FindPrimaryKey() == null))
            {
                // Name and schema must both be equal. A null schema only matches another null
                // schema.
                if (tableName == other.GetTableName() && tableSchema == other.GetSchema())
                    sameTableEntityTypes.Add(other);
            }
        }
        else
        {
            foreach (IEntityType other in allEntityTypes.Where(x => x.FindPrimaryKey() != null))
            {
                if (tableName == other.GetTableName() && tableSchema == other.GetSchema())
                    sameTableEntityTypes.Add(other);
            }
        }

        schema = tableSchema;
        name = tableName;
        // The list always contains the starting entity type itself, because it passes its own
        // filter and comparison.
        entityTypes = sameTableEntityTypes;
    }
}

internal class SavingSelectorSet
{
    internal Dictionary<int, List<SavingSelector>> SelectorGroups;

    internal Dictionary<int, object> ExtraValues = new Dictionary<int, object>();
    internal List<SavingSelector> Selectors = new List<SavingSelector>();
    internal int Threshold;
    internal bool IsEnabled;
    internal bool ShouldOverwrite;

    public bool HasSelectorFor(IEntityType savingEntityType)
    {
        // A selector matches the exact entity type or any type in its AllBaseTypes, so a saving
        // type can be matched through its inheritance chain.
        return Selectors.Any(selector => selector.EntityType == savingEntityType || selector.entityTypeZ.AllBaseTypesAscending.Contains(savingEntityType));
    }

    public void ApplySelectors(PropertyZInfo propertyMetadata)
    {
        for (int i = 0; i < propertyMetadata.Properties.Count; i++)
        {
            var property = propertyMetadata.Properties.ElementAt(i);
            // A property is marked only when some selector lists it as an include or an exclude.
            if (Selectors.Any(selector => selector.includes.Contains(property) || selector.excludes.Contains(property)))
                Selectors.All(selector => selector.markedProperties.Add(property));
        }
    }
}

internal static class DictionaryExtensions
{
    public static ColumnInfo GetIgnoringCase(this Dictionary<string, ColumnInfo> dictionary, string key)
    {
        // The "(?i:)" prefix is the only thing that turns on case-insensitive lookup; without it,
        // a missing key throws KeyNotFoundException from the indexer.
        if (key.StartsWith(@"(?i:)"))
        {
            key = key.Substring(@"(?i:)".Length);
            // An exact match wins first, so "Name" is returned even when "NAME" also exists.
            if (!dictionary.TryGetValue(key, out var value))
            {
                var matchValues = dictionary.Keys.Where(keyValue => keyValue.ToLowerInvariant() == key.ToLowerInvariant()).ToList();
                // Exactly one case-folded match is returned. Zero matches also reach the throw
                // below, with an empty list in the message.
                if (matchValues.Count == 1)
                    return dictionary[matchValues[0]];
                throw new Exception("More than one key match the case insensitive source: " + string.Join(",", matchValues));
            }

            return value;
        }

        return dictionary[key];
    }
}

/// <summary>
/// The reader serves rows held in memory to a bulk save. Only the members used by that path are
/// implemented; the typed getters throw.
/// </summary>
internal class EntityDataReader : IDataReader, IDataRecord, IDisposable, IRowSource
{
    public ColumnCollection Columns;
    public DataRow2 CurrentRow;
    public Func<EntityDataReader, DataRow2> RowFactory;
    public Func<int, object> ValueGetter;
    public RowCollection Batch;
    public Action<int, string, object> ValueSetter;
    public Func<EntityDataReader, string, object> ValueReader;
    public bool HasValueReader => ValueReader != null;

    public Dictionary<string, PropertyAccessor> NamedValues = new Dictionary<string, PropertyAccessor>();
    public List<ColumnInfo> StringColumns = new List<ColumnInfo>();
    public int Position = -1;
    internal HashSet<ColumnInfo> ColumnSet = new HashSet<ColumnInfo>();
    internal Dictionary<string, ColumnInfo> ColumnsByName = new Dictionary<string, ColumnInfo>();
    public List<ColumnInfo> AllColumns = new List<ColumnInfo>();

    public EntityDataReader()
    {
        Columns = new ColumnCollection(this);
        Batch = new RowCollection(this);
        RecordsAffected = 0;
    }

    public EntityDataReader(int recordsAffected)
    {
        Columns = new ColumnCollection(this);
        Batch = new RowCollection(this);
        RecordsAffected = recordsAffected;
    }

    public void Dispose()
    {
    }

    public string GetName(int i)
    {
        return Columns.Columns[i].ColumnName;
    }

    public string GetDataTypeName(int i)
    {
        return Columns.Columns[i].ColumnType.Name;
    }

    public Type GetFieldType(int i)
    {
        return Columns.Columns[i].ColumnType;
    }

    public object GetValue(int i)
    {
        if (HasValueReader)
            return ValueReader(this, GetName(i));
        // CurrentRow is set only by Read, so GetValue before the first Read sees whatever
        // CurrentRow holds.
        return CurrentRow[i];
    }

    public int GetValues(object[] values)
    {
        throw new NotImplementedException();
    }

    public int GetOrdinal(string name)
    {
        // In value-reader mode an unknown name becomes a new column on first lookup, so asking for
        // a column also registers it.
        if (HasValueReader)
        {
            if (Columns.All(column => column.ColumnName != name))
                Columns.Add(name);
        }

        // Lookup goes through ColumnsByName, so names with the "(?i:)" prefix resolve
        // case-insensitively.
        return DictionaryExtensions.GetIgnoringCase(ColumnsByName, name).Ordinal;
    }

    public bool GetBoolean(int i)
    {
        throw new NotImplementedException();
    }

    public byte GetByte(int i)
    {
        throw new NotImplementedException();
    }

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    public char GetChar(int i)
    {
        throw new NotImplementedException();
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    public Guid GetGuid(int i)
    {
        throw new NotImplementedException();
    }

    public Int16 GetInt16(int i)
    {
        throw new NotImplementedException();
    }

    public Int32 GetInt32(int i)
    {
        throw new NotImplementedException();
    }

    public Int64 GetInt64(int i)
    {
        throw new NotImplementedException();
    }

    public float GetFloat(int i)
    {
        throw new NotImplementedException();
    }

    public double GetDouble(int i)
    {
        throw new NotImplementedException();
    }

    public string GetString(int i)
    {
        throw new NotImplementedException();
    }

    public Decimal GetDecimal(int i)
    {
        throw new NotImplementedException();
    }

    public DateTime GetDateTime(int i)
    {
        throw new NotImplementedException();
    }

    public IDataReader GetData(int i)
    {
        throw new NotImplementedException();
    }

    public bool IsDBNull(int i)
    {
        throw new NotImplementedException();
    }

    public int FieldCount { get; private set; }

    object IDataRecord.this[int i]
    {
        get
        {
            throw new NotImplementedException();
        }
    }

    object IDataRecord.this[string name]
    {
        get
        {
            throw new NotImplementedException();
        }
    }

    public void Close()
    {
    }

    DataTable IDataReader.GetSchemaTable()
    {
        throw new NotImplementedException();
    }

    public bool NextResult()
    {
        throw new NotImplementedException();
    }

    public bool Read()
    {
        // Position starts at -1, so with RecordsAffected = 3 the positions run 0, 1, 2 and the
        // fourth call returns false.
        if (Position < RecordsAffected)
        {
            // This repeats the outer condition, so Position advances at most once per call.
            if (Position < RecordsAffected)
                Position++;

            // In value-reader mode no row is built; values come from ValueReader by column name on
            // each GetValue.
            if (HasValueReader == false)
                CurrentRow = RowFactory(this);
        }

        return Position < RecordsAffected;
    }

    public int Depth { get; private set; }
    public bool IsClosed { get; private set; }
    public int RecordsAffected { get; private set; }

    public void SetValue(int position, ColumnBinding accessor, object value)
    {
        ValueSetter(position, accessor.ToString(), value);
    }

    public object GetValue(ColumnBinding accessor)
    {
        if (HasValueReader)
        {
            var propertyName = accessor.ToString();
            return ValueReader(this, propertyName);
        }

        return CurrentRow[accessor.ToString()];
    }

    public void MapColumns(List<ColumnMapping2> mappings)
    {
        foreach (var mapping in mappings)
        {
            if (string.IsNullOrEmpty(mapping.Binding.ToString()) == false)
            {
                if (HasValueReader)
                {
                    // Columns are added only once per distinct exact name before the lookup below,
                    // which needs the column to exist.
                    if (Columns.All(column => column.ColumnName != mapping.Binding.ToString()))
                        Columns.Add(mapping.Binding.ToString());
                }

                var columnItem = DictionaryExtensions.GetIgnoringCase(ColumnsByName, mapping.Binding.ToString());

                // A Bit target with a string source column is recorded so those string values can
                // be handled apart from other columns during the save.
                if (mapping.Column.DbType != null &&
                    mapping.Column.DbType.Equals(System.Data.SqlDbType.Bit) &&
                    columnItem.ColumnType == typeof(string))
                    StringColumns.Add(columnItem);
            }
        }
    }

    /// <summary>
    /// Without a ValueGetter there is no raw path, and the call throws.
    /// </summary>
    public object GetRawValue(int fieldIndex)
    {
        if (ValueGetter != null)
            return ValueGetter(fieldIndex);
        throw new NotImplementedException();
    }

    public DataRow2 CreateRow()
    {
        return new DataRow2(this);
    }

    public PropertyAccessor GetOrAddNamedValue(string name)
    {
        // One accessor is kept per name, so repeated calls return the same instance.
        if (!NamedValues.ContainsKey(name))
            NamedValues.Add(name, new PropertyAccessor(name));
        return NamedValues[name];
    }
}

internal class ColumnInfo
{
    /// <summary>
    /// A column built from a name alone is typed as string.
    /// </summary>
    public ColumnInfo(string sourceColumn) : this(sourceColumn, typeof(string))
    {
    }

    public ColumnInfo(string sourceColumn, Type sourceColumnType)
    {
        ColumnName = sourceColumn;
        ColumnType = sourceColumnType;
    }

    public Type ColumnType { get; set; }
    public string ColumnName { get; set; }
    public int Ordinal { get; internal set; }
}
