using System;
using System.Data.Common;

namespace GarbeNia.Internal.InformationSchema;

public class Column {
	internal bool IsNullable;
	internal string? ColumnTypeName;
	public object? DbType;
	public string? EscapedName;
	public bool IsIdentity;
	public bool IsPrimaryKey;
	public string? Name;
	public int Ordinal;
	public int NpgsqlDbType = int.MinValue;
	public int Size;
	public string? UdtTypeName;
	/// <summary>
	/// A new Column counts as updatable, and as insertable, until these flags are set to false.
	/// </summary>
	internal bool IsUpdatable = true;
	public string? DataTypeName;
	internal string? TypeDeclaration;
	public int Precision;
	public int Scale;
	internal Type? ClrType;
	public string? DefaultValueSql;
	public bool IsJsonB;

	internal bool IsInsertable = true;

	/// <summary>The database's own type name for the column (Oracle: BLOB, LONG...).</summary>
	internal string? SqlType;

	/// <summary>The alias the column's value takes in a generated select (COL_ and its ordinal).</summary>
	internal string? Alias;

	/// <summary>The entity property the column stands for, when it is not its name.</summary>
	internal string? PropertyName;

	/// <summary>The collation the column declares, or null.</summary>
	internal string? Collation;

	/// <summary>The name of the type object behind the column (Oracle object and collection types).</summary>
	internal string? ObjectName;

	/// <summary>The default value exists but the user may not read its definition.</summary>
	internal bool DefaultValueError;

	/// <summary>Whether the column has a default value could not be found out.</summary>
	internal bool DefaultValueUnresolved;

	/// <summary>The column is left out when a staging table is created from the schema.</summary>
	internal bool IgnoreColumnToCreate;

	/// <summary>
	/// Shallow copy: DbType and ClrType references are shared, so changing the object behind DbType
	/// affects both columns.
	/// </summary>
	internal Column Clone() {
		return new Column() {
			IsNullable = IsNullable,
			ColumnTypeName = ColumnTypeName,
			DbType = DbType,
			EscapedName = EscapedName,
			IsIdentity = IsIdentity,
			IsPrimaryKey = IsPrimaryKey,
			Name = Name,
			Ordinal = Ordinal,
			NpgsqlDbType = NpgsqlDbType,
			Size = Size,
			UdtTypeName = UdtTypeName,
			IsUpdatable = IsUpdatable,
			DataTypeName = DataTypeName,
			TypeDeclaration = TypeDeclaration,
			Precision = Precision,
			Scale = Scale,
			ClrType = ClrType,
			DefaultValueSql = DefaultValueSql,
			IsJsonB = IsJsonB,
			IsInsertable = IsInsertable,
		};
	}
}
