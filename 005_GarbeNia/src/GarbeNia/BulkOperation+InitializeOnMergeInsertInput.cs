/*
 * Treats OnMergeInsertInputNames as an allow-list for merge inserts. Each name is checked first,
 * and then every mapping not matched by SourceName gets IgnoreOnMergeInsert set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        private void ApplyOnMergeInsertInput()
        {
            var inputColumnMappings = new List<ColumnMapping2>();

            foreach (var name in OnMergeInsertInputNames)
            {
                // A name must match at least one mapping's SourceName and one column from
                // GetOutputColumns by DestinationName; when both fail, the SourceName check throws
                // first.
                var columns = Context.Mappings.Where(x => x.SourceName == name).ToList();
                var column = GetOutputColumns().FirstOrDefault(x => x.DestinationName == name);

                if (columns.Count == 0)
                {
                    throw new Exception(string.Format("Oops! a column `{0}` has been specified but was not found for the option 'OnMergeInsertInputNames'.", name));
                }

                if (column == null)
                {
                    throw new Exception(string.Format("Oops! a column `{0}` has been specified but was invalid  for the option 'OnMergeInsertInputNames'.", name));
                }

                foreach (var columnMapping in columns)
                {
                    inputColumnMappings.Add(columnMapping);
                }
            }

            // This runs only after every name has passed, so a bad name throws before any flag
            // changes. Example: mappings A, B, C with names [A] flag B and C; an empty name list
            // flags every mapping. Matched mappings keep their current flag and are not reset to
            // false.
            foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => !inputColumnMappings.Contains(x)))
            {
                columnMapping.IgnoreOnMergeInsert = true;
            }
        }
    }
}
