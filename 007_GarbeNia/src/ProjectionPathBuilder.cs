/*
 * Turns a member path string into FunctionDescriptor entries, one per dot-separated segment, each
 * marked ArgumentKind.Dynamic.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using GarbeNia;
using GarbeNia.Internal;

internal class ProjectionPathBuilder
{
    internal List<FunctionDescriptor> Descriptors;
    /// <summary>
    /// Not set by the constructor, so it stays null until assigned.
    /// </summary>
    internal List<ResultDescriptor> ResultDescriptors;

    public ProjectionPathBuilder(Type type, string source)
    {
        this.Descriptors = new List<FunctionDescriptor>();

        // For ExpandoObject, the whole source becomes one entry when the flag forces it or the
        // text holds both a dot and a space, so "Order Total.Net" stays one name.
        if (type == typeof(ExpandoObject) && (BulkOperationManager.ForceExpandoAsDictionaryEntryName || (source.Contains(".") && source.Contains(" "))))
        {
            this.Descriptors.Add(new FunctionDescriptor { SqlName = source, ArgumentKind = ArgumentKind.Dynamic });
            return;
        }

        var canContinue = source.StartsWith_InvariantCulture_Core("((");

        // Get Name
        var names = source.Split('.');
        for (int i = 0; i < names.Length; i++)
        {
            this.Descriptors.Add(new FunctionDescriptor { SqlName = names[i], ArgumentKind = ArgumentKind.Dynamic });
        }
    }

    public List<FunctionDescriptor> Descriptors2 { get { return this.Descriptors; } set { this.Descriptors = value; } }

    public List<ResultDescriptor> ResultDescriptors2 { get { return this.ResultDescriptors; } set { this.ResultDescriptors = value; } }
}
