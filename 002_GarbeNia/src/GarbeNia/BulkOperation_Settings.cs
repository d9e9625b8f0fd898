using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia;

public partial class BulkOperation
{
    private void ValidateDefaultValueAccess()
    {
        // && binds tighter than ||, so a mapping matching HasNullErrorDefaultValue throws whatever
        // DefaultValueResolution is, while HasErrorDefaultValue throws only under Null resolution.
        if (DefaultValueResolution == DefaultValueResolutionType.Null && context.hef.Any(AttributeFilters2.Instance.HasErrorDefaultValue) ||
            context.hef.Any(AttributeFilters2.Instance.HasNullErrorDefaultValue))
        {
            // security access to view database value.
            throw new Exception(
                "Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");
        }

        // Same precedence as above: HasNullUnknownDefaultValue throws in any mode,
        // HasUnknownDefaultValue only under Null resolution.
        if (DefaultValueResolution == DefaultValueResolutionType.Null && context.hef.Any(AttributeFilters2.Instance.HasUnknownDefaultValue) ||
            context.hef.Any(AttributeFilters2.Instance.HasNullUnknownDefaultValue))
        {
            // security access to view database value.
            throw new Exception(
                "Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
        }
    }

    private void ClassifyInputColumns()
    {
        foreach (var columnMapping in context.hef)
        {
            // Identity and hcx mappings are kept out of heg but still go into heh.
            if (!columnMapping.hcp.IsIdentity && !columnMapping.hcx)
            {
                context.heg.Add(columnMapping);
            }

            context.heh.Add(columnMapping);
        }
    }

    private void ResolveColumnMappings()
    {
        try
        {
            foreach (var columnMapping in context.hei)
            {
                var mapping = new ColumnMapping2
                {
                    hck = columnMapping,
                    hcs = columnMapping.Direction,
                    hcv = columnMapping.IsPrimaryKey,
                    hdh = columnMapping.IsOptional,
                    hco = columnMapping.DefaultValueSql
                };

                context.hff.Add(mapping);

                // A mapping with fla and Input direction also reaches hef in the direction switch
                // below, so it ends up in hfg, hef and hee, and in hej unless jqr is set.
                if (columnMapping.fla)
                {
                    context.hfq = true;
                    context.hfg.Add(mapping);
                    if (columnMapping.flg == ColumnMappingDirectionType.Input)
                    {
                        context.hee.Add(mapping);

                        if (!columnMapping.jqr)
                        {
                            context.hej.Add(mapping);
                        }
                    }
                }

                // Each else-if chain adds a mapping to at most one list, and the first matching
                // test wins, so reordering the branches changes which list a mapping lands in.
                if (string.IsNullOrEmpty(columnMapping.fma))
                {
                    context.hex.Add(mapping);
                }
                else if (columnMapping.fmb != -1)
                {
                    context.hey.Add(mapping);
                }
                else if (columnMapping.flz is not null)
                {
                    context.hew.Add(mapping);
                }
                else if (columnMapping.fmc is not null)
                {
                    context.hez.Add(mapping);
                }
                else if (columnMapping.fmd is not null)
                {
                    context.hfa.Add(mapping);
                }

                if (string.IsNullOrEmpty(columnMapping.fle))
                {
                    context.hec.Add(mapping);
                }
                else if (columnMapping.flf != -1)
                {
                    context.hed.Add(mapping);
                }
                else if (columnMapping.fld is not null)
                {
                    context.heb.Add(mapping);
                }

                // A mode other than Exclude or Include leaves the mapping out of both audit lists.
                if (columnMapping.fky == ColumnMappingAuditModeType.Exclude)
                {
                    context.hdx.Add(mapping);
                }
                else if (columnMapping.fky == ColumnMappingAuditModeType.Include)
                {
                    context.hdy.Add(mapping);
                }

                // InputOutput and FormulaOutput add the same mapping to two lists, and a direction
                // matching none of these branches adds it to none.
                if (columnMapping.flg == ColumnMappingDirectionType.Input)
                {
                    // support input
                    context.hef.Add(mapping);
                }
                else if (columnMapping.flg == ColumnMappingDirectionType.Output)
                {
                    // support output
                    context.hej.Add(mapping);
                }
                else if (columnMapping.flg == ColumnMappingDirectionType.InputOutput)
                {
                    // support input output
                    context.hef.Add(mapping);
                    context.hej.Add(mapping);
                }
                else if (columnMapping.flg == ColumnMappingDirectionType.Formula)
                {
                    // support formula
                    context.hee.Add(mapping);
                }
                else if (columnMapping.flg == ColumnMappingDirectionType.FormulaOutput)
                {
                    // support formula output
                    context.hee.Add(mapping);
                    context.hej.Add(mapping);
                }

                if (columnMapping.fkv)
                {
                    mapping.hdj = true;
                }

                if (columnMapping.fkw)
                {
                    mapping.hdk = true;
                }

                if (columnMapping.fly)
                {
                    context.hes.Add(mapping);
                }

                if (columnMapping.flq)
                {
                    mapping.hcx = true;
                }

                // Context-wide flags apply unless the mapping sets its own CaseSensitive, which
                // then replaces both flags.
                bool isSensitive = context.hft;
                bool isSourceSensitive = context.hfj;
                if (columnMapping.CaseSensitive != ColumnMappingCaseSensitiveType.Default)
                {
                    // DestinationInsensitive yields isSensitive true and isSourceSensitive false,
                    // SourceInsensitive the reverse, Sensitive sets both true, and any other
                    // non-Default value sets both false.
                    isSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive
                                  || columnMapping.CaseSensitive ==
                                  ColumnMappingCaseSensitiveType.DestinationInsensitive;

                    isSourceSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive
                                        || columnMapping.CaseSensitive ==
                                        ColumnMappingCaseSensitiveType.SourceInsensitive;
                }

                mapping.hcw = isSensitive;
                mapping.hcu = isSourceSensitive;

                if (isSensitive)
                {
                    context.hev.Add(mapping);
                }
                else
                {
                    context.heu.Add(mapping);
                }

                if (isSourceSensitive)
                {
                    context.hea.Add(mapping);
                }
                else
                {
                    context.hdz.Add(mapping);
                }
            }
        }
        catch (Exception exc)
        {
            // Any failure for any mapping aborts the whole resolution, and the original error is
            // kept as the inner exception.
            throw new Exception("An error occured while resolving column mapping. See the inner exception for details.",
                exc);
        }
    }

    private void BuildDeleteColumns()
    {
        // Under SkipAuditing with Include mode, every table column is taken except those named in
        // hdx, matched by name. Otherwise only the hdy mappings are used.
        if (SkipAuditing && auditMode == AuditModeType.Include)
        {
            foreach (var columnMapping in context.hfr.Columns)
            {
                if (!context.hdx.Exists(p => p.hcp.Name == columnMapping.Name))
                {
                    context.hds.Add(new ColumnMapping2
                    {
                        hcp = columnMapping,
                        hcr = columnMapping.Name,
                        hcq = columnMapping.EscapedName,
                        hcs = ColumnMappingDirectionType.None,
                        hcm = BulkWriter.QualifyName($"{columnMapping.Name}_zzzdeleted"),
                        hcn = columnMapping.hnx
                    });
                }
            }
        }
        else
        {
            foreach (var columnMapping in context.hdy)
            {
                context.hds.Add(new ColumnMapping2
                {
                    hcp = columnMapping.hcp,
                    hcr = columnMapping.hcr, //Name
                    hcq = columnMapping.hcq,
                    hcs = ColumnMappingDirectionType.None,
                    hcm = BulkWriter.QualifyName(columnMapping.hcp.Name + "_zzzdeleted"),
                    hcn = columnMapping.hcn
                });
            }
        }
    }

    private void BuildInsertColumns()
    {
        if (SkipAuditing && auditMode == AuditModeType.Include)
        {
            foreach (var columnMapping in context.hfr.Columns)
            {
                if (!context.hdx.Exists(p => p.hcp.Name == columnMapping.Name))
                {
                    context.hdt.Add(new ColumnMapping2
                    {
                        hcp = columnMapping,
                        hcr = columnMapping.Name,
                        hcq = columnMapping.EscapedName,
                        hcs = ColumnMappingDirectionType.None,
                        hcm = BulkWriter.QualifyName($"{columnMapping.Name}_zzzinserted"),
                        hdi = columnMapping.IsPrimaryKey
                    });
                }
            }
        }
        else if (SkipAuditing)
        {
            // Union returns distinct references, but two mappings can still share one hcr. The
            // second pass keeps one entry per name, and its hcp comes from the first mapping with
            // that name.
            var auditColumns = context.hdy.Union(context.hej).ToList().Distinct().ToList();
            foreach (var columnMapping in auditColumns.Select(p => p.hcr).ToList().Distinct().ToList())
            {
                context.hdt.Add(new ColumnMapping2
                {
                    hcp = auditColumns.First(p => p.hcr == columnMapping).hcp,
                    hcr = columnMapping,
                    hcq = BulkWriter.QualifyName(columnMapping),
                    hcs = ColumnMappingDirectionType.None,
                    hcm = BulkWriter.QualifyName(columnMapping + "_zzzinserted")
                });
            }
        }
        else
        {
            foreach (var columnMapping in context.hej)
            {
                context.hdt.Add(new ColumnMapping2
                {
                    hcp = columnMapping.hcp,
                    hcr = columnMapping.hcp.Name,
                    hcq = BulkWriter.QualifyName(columnMapping.hcp.Name),
                    hcs = ColumnMappingDirectionType.None,
                    hcm = BulkWriter.QualifyName(columnMapping.hcp.Name + "_zzzinserted"),
                    hdi = columnMapping.hcv
                });
            }
        }
    }

    private void BuildMergeColumnList()
    {
        foreach (var columnMapping in context.hef)
        {
            context.hfb.Add(columnMapping);
        }

        foreach (var columnMapping in context.hes)
        {
            // hes entries are skipped only when the same reference is already present.
            if (!context.hfb.Contains(columnMapping))
            {
                context.hfb.Add(columnMapping);
            }
        }

        foreach (var columnMapping in context.het)
        {
            if (!context.hfb.Contains(columnMapping))
            {
                // het entries are also skipped when any column with the same hcp.Name is already
                // present, so a second mapping of one column is dropped.
                if (!context.hfb.Any(p => p.hcp.Name == columnMapping.hcp.Name))
                {
                    context.hfb.Add(columnMapping);
                }
            }
        }

        // hee entries are appended without a duplicate check.
        foreach (var columnMapping in context.hee)
        {
            context.hfb.Add(columnMapping);
        }
    }

    private void BuildColumnSelection()
    {
        if (context.heo.Count > 0 || context.hep.Count > 0 || context.hee.Count > 0)
        {
            // hfd starts as a copy of hfc at call time, so columns added to hfc afterwards do not
            // appear in hfd.
            context.hfd = new List<ColumnMapping2>(context.hfc);

            foreach (var columnMapping in context.heo)
            {
                if (!context.hfd.Contains(columnMapping))
                {
                    context.hfd.Add(columnMapping);
                }
            }

            foreach (var columnMapping in context.hep)
            {
                if (!context.hfd.Contains(columnMapping))
                {
                    context.hfd.Add(columnMapping);
                }
            }

            foreach (var columnMapping in context.hee)
            {
                if (!context.hfd.Contains(columnMapping))
                {
                    context.hfd.Add(columnMapping);
                }
            }
        }
        else if (!string.IsNullOrEmpty(DeleteMatchedAndFormula) ||
                 !string.IsNullOrEmpty(DeleteStagingTableFilterFormula) ||
                 !string.IsNullOrEmpty(DeletePrimaryKeyAndFormula))
        {
            context.hfd = new List<ColumnMapping2>(context.hfc);
            foreach (var columnMapping in context.hef)
            {
                if (!context.hfd.Contains(columnMapping))
                {
                    context.hfd.Add(columnMapping);
                }
            }
        }
    }

    private void BuildStagingColumns()
    {
        foreach (var columnMapping in context.hes)
        {
            context.hfc.Add(columnMapping);
        }

        foreach (var columnMapping in context.hfg)
        {
            context.hfc.Add(columnMapping);
        }
    }

    private void ApplyAutoTruncate()
    {
        if (AutoTruncate.HasValue)
        {
            if (AutoTruncate.Value)
            {
                foreach (var columnMapping1 in context.hef)
                {
                    // hdg is set on every hef mapping, even one whose type gets no truncation
                    // length below.
                    columnMapping1.hdg = true;
                    if (columnMapping1.hcy != null && columnMapping1.hcp != null)
                    {
                        if (Provider2 == ProviderType.PostgreSql)
                        {
                            var dbType = columnMapping1.hcp.DbType;
                            // A size of 0 gives no truncation length. Only DbType values 6 and 19
                            // get one.
                            if (columnMapping1.hcp.Size != 0)
                            {
                                if (dbType is int i && (i == 6 || i == 19))
                                {
                                    columnMapping1.hcy.jua = true;
                                    columnMapping1.hcy.jub = columnMapping1.hcp.Size;
                                }
                            }

                            // This runs whether or not Size is 0. A null DbType with a positive
                            // size fails unless UnsafeMode is set.
                            if (dbType == null && columnMapping1.hcp.Size > 0 && !UnsafeMode)
                            {
                                // not supported
                                throw new Exception("Oops! The option 'AutoTruncate = true' has been enabled but " +
                                                    "a column with a size and no 'DbType' has been found. " +
                                                    "You can use the 'UnsafeMode = true' option to skip this error. " +
                                                    ExceptionMessage.ContactUsForMoreInformation());
                            }
                        }
                        else
                        {
                            var sd = (System.Data.SqlDbType)columnMapping1.hcp.DbType;
                            // Only NChar, Char, NVarChar and VarChar receive a truncation length.
                            // Any other type moves on to the next mapping.
                            if (sd != System.Data.SqlDbType.NChar)
                            {
                                if (sd != System.Data.SqlDbType.Char)
                                {
                                    if (sd != System.Data.SqlDbType.NVarChar)
                                    {
                                        if (sd != System.Data.SqlDbType.VarChar)
                                        {
                                            continue;
                                        }
                                    }
                                }
                            }

                            columnMapping1.hcy.jua = true;
                            columnMapping1.hcy.jub = columnMapping1.hcp.Size;
                        }
                    }
                }
            }
        }
    }

    private void ResolveDefaultValueFlag()
    {
        bool isNullResolution = defaultValueMode == DefaultValueResolutionType.Null;
        if (!isNullResolution)
        {
            // Null resolution applies if it is the global mode or if any single mapping asks for
            // it.
            isNullResolution = ColumnMappings!.Any(p => p.flp == ColumnMappingDefaultValueResolutionType.Null);
        }

        context.hfz = isNullResolution;
    }

    private void CollectIdentityInsertColumns()
    {
        foreach (var columnMapping in context.hef)
        {
            // Primary keys are left out unless updatePrimaryKey is set. Identity and hcx mappings
            // are always left out.
            if (columnMapping.hcv && !updatePrimaryKey)
            {
                continue;
            }

            if (!columnMapping.hcp.IsIdentity && !columnMapping.hcx)
            {
                context.hfe.Add(columnMapping);
            }
        }
    }

    private bool HasCoalesceDestinationNames()
    {
        // A null list and an empty list both return false.
        return CoalesceDestinationOnSynchronizeUpdateNames != null &&
               CoalesceDestinationOnSynchronizeUpdateNames.Count > 0;
    }

    private bool HasCoalesceNames()
    {
        return CoalesceOnSynchronizeUpdateNames != null && CoalesceOnSynchronizeUpdateNames.Count > 0;
    }

    private bool HasIgnoreColumnOutputNames()
    {
        return IgnoreColumnOutputNames != null && IgnoreColumnOutputNames.Count > 0;
    }

    private void ResolveColumnInputExpressions()
    {
        try
        {
            foreach (string str in ColumnStagingTableFormulaNames!)
            {
                // Names are compared with hcq, the escaped name, not with the plain column name.
                if (!context.hff.Any(p => p.hcq == str))
                {
                    string strname = str;
                    // The jqm lookup changes only the name used to find the column. hcy is still
                    // built from the original str.
                    if (jqm is not null)
                    {
                        if (jqm.ContainsKey(strname))
                        {
                            strname = jqm[strname];
                        }
                    }

                    try
                    {
                        var column = FindColumn(strname, context.hfj, CaseSensitive2, false);
                        var mapping = new ColumnMapping2
                        {
                            hcy = context.hdu.__n8b9794607bbcacfe485db95b(str),
                            hcp = column,
                            hcs = ColumnMappingDirectionType.Input
                        };

                        mapping.hcr = mapping.hcp.Name;
                        mapping.hcq = mapping.hcp.EscapedName;
                        mapping.hcm = mapping.hcq;
                        mapping.hcn = mapping.hcp.hnx;

                        // After aliasing, the column found may already be mapped under its escaped
                        // name. In that case no second mapping is added.
                        if (!context.hff.Any(p => p.hcq == mapping.hcq))
                        {
                            context.hff.Add(mapping);
                            context.hee.Add(mapping);
                        }
                    }
                    catch
                    {
                        if (ThrowOnError)
                        {
                            continue;
                        }

                        throw;
                    }
                }
                else
                {
                    // Every existing mapping with that escaped name is added to hee, not just the
                    // first one.
                    foreach (var columnMapping in context.hff.Where(p => p.hcq == str))
                    {
                        context.hee.Add(columnMapping);
                    }
                }
            }
        }
        catch (Exception exc)
        {
            // Any failure while resolving the names, including one rethrown from the inner catch,
            // is wrapped with the original error as the inner exception.
            throw new Exception("An error occured while resolving ColumnInput expression or name. " +
                                "See the inner exception for details.", exc);
        }
    }

    private bool HasColumnStagingTableFormulaNames()
    {
        return ColumnStagingTableFormulaNames != null && ColumnStagingTableFormulaNames.Count > 0;
    }
}
