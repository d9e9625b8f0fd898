/*
 * Wraps an EF Core foreign key and, on construction, keeps only those of its properties whose
 * ZInfo reports IsForeignKeyToSelf as false, failing when none remain.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

public class ForeignKeyZInfo
{
    public IForeignKey InnerIForeignKey;

    // Foreign Keys in SQL can't be `IsForeignKeyToSelf` on any property of the Foreign Key.
    public List<IProperty> PropertiesWithoutIsForeignKeyToSelf;

    public ForeignKeyZInfo(IForeignKey iForeignKey)
    {
        InnerIForeignKey = iForeignKey;
        // The filter keeps the key's property order; for example, a two-column key with one
        // self-referencing column leaves a one-element list.
        PropertiesWithoutIsForeignKeyToSelf = iForeignKey.Properties.Where(i => i.ToZInfo().IsForeignKeyToSelf == false).ToList();
        // Construction throws rather than yield an instance whose filtered list is empty.
        if (PropertiesWithoutIsForeignKeyToSelf.Count == 0)
            throw new Exception($"Oops! No properties without `IsForeignKeyToSelf = true` has been found." + ExceptionMessage.PleaseReportTheIssue29());
    }
}
