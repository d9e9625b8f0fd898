/*
 * Treats OnSynchronizeInsertInputNames as an allow-list for synchronize inserts. Each name is
 * validated against the mappings and the output columns, then every mapping not matched by
 * SourceName gets IgnoreOnSynchronizeInsert set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        private void ApplyOnSynchronizeInsertInput()
        {
            var inputColumnMappings = new List<ColumnMapping2>();

            foreach (var name in OnSynchronizeInsertInputNames)
            {
                var columns = Context.Mappings.Where(x => x.SourceName == name).ToList();
                // GetOutputColumns is queried again for each name. The name must equal some output
                // column's DestinationName, besides matching at least one mapping's SourceName.
                var column = GetOutputColumns().FirstOrDefault(x => x.DestinationName == name);

                if (columns.Count == 0)
                {
                    throw new Exception(string.Format("Oops! a column `{0}` has been specified but was not found for the option 'OnSynchronizeInsertInputNames'.", name));
                }

                if (column == null)
                {
                    throw new Exception(string.Format("Oops! a column `{0}` has been specified but was invalid  for the option 'OnSynchronizeInsertInputNames'.", name));
                }

                foreach (var columnMapping in columns)
                {
                    inputColumnMappings.Add(columnMapping);
                }
            }

            // This runs after the loop, so any invalid name throws before a flag is set. Example:
            // mappings P, Q, R with names [Q, R] flag only P; listed mappings keep their existing
            // flag.
            foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => !inputColumnMappings.Contains(x)))
            {
                columnMapping.IgnoreOnSynchronizeInsert = true;
            }
        }
    }
}
