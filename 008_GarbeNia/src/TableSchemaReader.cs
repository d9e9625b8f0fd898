/*
 * Builds a table description for a bulk operation from the destination's connection: the columns,
 * primary keys, identity column and name lookups. ReadTable splits the destination name into
 * schema and table, then asks a dynamic connection for the table info and the table object. A
 * non-public instance field is read by reflection to decide whether the identity column is
 * flagged. Column mappings are read by a ColumnMappingReader and applied through the
 * EntityBulkProvider that Mapping exposes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class TableSchemaReader : BulkSubsetOperationBase
{
   internal override Table ReadTable()
   {
      var __result = new Table { Name = Operation.Destination.TableName };
      var __schema = "";
      var __name = Operation.Destination.TableName;

      // Only the text before the first dot becomes the schema, so "dbo.a.b" gives schema "dbo" and
      // name "a.b"; without a dot the schema stays empty.
      if (Operation.Destination.TableName.Contains("."))
      {
         __schema = Operation.Destination.TableName.Split('.')[0];
         __name = Operation.Destination.TableName.Substring(__schema.Length + 1);
      }

      using (var scope = new MissingEffortConnection(Operation))
      {
         dynamic connection = scope.Connection;
         var table = connection.GetTableInfo(__schema, __name);

         dynamic tbl = connection.GetTable(table);

         // the identity column is only flagged when the table has identity enabled
         var identity = true;
         if (tbl != null)
         {
            // If the table object is null or the field is not found, identity stays true.
            dynamic o = tbl.GetType().GetField("identityEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (o != null)
               identity = o.GetValue(tbl);
         }
         __result.TableInfo = table;

         foreach (PropertyInfo member in table.Properties)
            __result.Columns.Add(new Column { Name = member.Name, ClrType = member.PropertyType });

         foreach (PropertyInfo primaryKeyMember in table.PrimaryKeyInfo.EntityKeyMembers)
         {
            // Single throws if a key member has no column with its name or matches more than one.
            var column = __result.Columns.Single(x => x.Name == primaryKeyMember.Name);
            column.IsPrimaryKey = true;
            __result.PrimaryKeys.Add(column);
         }

         // The identity column is marked only when the table reports one and the reflected flag
         // did not turn it off.
         if (table.IdentityField != null && identity)
         {
            PropertyInfo identityField = table.IdentityField;
            var identityColumn = __result.Columns.Single(x => x.Name == identityField.Name);
            identityColumn.IsIdentity = true;
            __result.IdentityColumn = identityColumn;
         }
      }

      foreach (var column in __result.Columns)
      {
         __result.ColumnsByName.Add(column.Name, column);

         // The first column with a given name is kept, and each later repeat is recorded in
         // ColumnsDuplicate.
         if (!__result.ColumnsDictionary.ContainsKey(column.Name))
            __result.ColumnsDictionary.Add(column.Name, column);
         else
            __result.ColumnsDuplicate.Add(column.Name);
      }

      return __result;
   }

   internal override string BuildSubsetTableName(string name)
   {
      return "[" + name + "]";
   }

   internal override string QuoteName(string name)
   {
      // Names are returned unquoted here, while BuildSubsetTableName wraps them in brackets.
      return name;
   }

   /// <summary>
   /// "dbo.Orders" gives "[dbo].[Orders]" and "Orders" gives "[Orders]"; only the first two dot
   /// parts are used, and a name starting with "[" is returned unchanged.
   /// </summary>
   internal static string QuoteQualifiedName(string name)
   {
      // no need to format an already formatted name.
      if (name.StartsWith_InvariantCulture_Core("["))
         return name;

      string schema;
      string col;
      if (name.Contains("."))
      {
         // schema and table name.
         schema = name.Split('.')[0];
         col = name.Split('.')[1];
         return new StringBuilder().Append('[').Append(schema).Append(']').Append('.').Append('[').Append(col).Append(']').ToString();
      }

      // table only name
      return "[" + name + "]";
   }


   internal override void Execute()
   {
   }

   private readonly EntityBulkProvider bulkProvider = new EntityBulkProvider();
   internal override BulkExecutor Mapping
   {
      get { return bulkProvider; }
   }

   internal override List<BulkContext> GetColumnMappings()
   {
      return mappingReader.Execute(Operation);
   }

   internal override void SetColumnMappings(List<BulkContext> mappings)
   {
      bulkProvider.Execute(mappings);
   }

   private readonly ColumnMappingReader mappingReader = new ColumnMappingReader();

   internal override string GetSubsetTableName()
   {
      using (var scope = new FallbackConnectionOpener(Operation))
      {
         DbConnection connection = scope.Connection;

         // The name has the form "type full name;connection string.destination table".
         return GetType().FullName + ";" + connection.ConnectionString + "." + Operation.Destination.TableName;
      }
   }

   internal override string ComposeSubsetName(string schema, string name)
   {
      // This always throws, so a schema-qualified subset name cannot be composed here.
      throw new Exception("Oops! Effort/NMemory do not support 'DestinationSchemaName'.");
   }
}
