/*
 * Treats OnMergeUpdateInputNames as an allow-list for merge updates. After validating every name,
 * it flags IgnoreOnMergeUpdate on each mapping whose SourceName was not listed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        private void ApplyOnMergeUpdateInput()
        {
            var inputColumnMappings = new List<ColumnMapping2>();

            foreach (var name in OnMergeUpdateInputNames)
            {
                var columns = Context.Mappings.Where(x => x.SourceName == name).ToList();
                // Validation checks GetNonIdentityColumns by DestinationName, so a name is
                // rejected when no such column exists, even if a mapping's SourceName matches.
                var column = GetNonIdentityColumns().FirstOrDefault(x => x.DestinationName == name);

                if (columns.Count == 0)
                {
                    throw new Exception(string.Format("Oops! a column `{0}` has been specified but was not found for the option 'OnMergeUpdateInputNames'.", name));
                }

                if (column == null)
                {
                    throw new Exception(string.Format("Oops! a column `{0}` has been specified but was invalid  for the option 'OnMergeUpdateInputNames'.", name));
                }

                foreach (var columnMapping in columns)
                {
                    inputColumnMappings.Add(columnMapping);
                }
            }

            // Flagging waits until all names are validated, so an exception leaves every mapping
            // untouched. Example: with mappings X, Y and names [Y], only X gets flagged. An empty
            // list flags all mappings.
            foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => !inputColumnMappings.Contains(x)))
            {
                columnMapping.IgnoreOnMergeUpdate = true;
            }
        }
    }
}
