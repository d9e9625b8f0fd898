/*
 * Plain descriptor records for a function: its name, aliases, parameters, result kinds, child
 * descriptors and argument kind. Each public property reads and writes an internal field of the
 * same record, so code in the assembly may use either and see the same value.
 */
using System.Collections.Generic;

internal class FunctionDescriptor
{
    /// <summary>
    /// None of these lists is created here; each stays null until assigned.
    /// </summary>
    internal List<string> AliasNames;
    /// <summary>
    /// Entries are further FunctionDescriptor instances, so one descriptor can head a tree.
    /// </summary>
    internal List<FunctionDescriptor> ChildDescriptors;
    internal List<ResultDescriptor> ResultDescriptors;
    internal string SqlName;
    internal List<ParameterDescriptor> ParameterItems;
    internal ArgumentKind ArgumentKind;

    public List<string> Aliases { get { return this.AliasNames; } set { this.AliasNames = value; } }
    public List<FunctionDescriptor> Children { get { return this.ChildDescriptors; } set { this.ChildDescriptors = value; } }
    public List<ResultDescriptor> Results { get { return this.ResultDescriptors; } set { this.ResultDescriptors = value; } }
    public string Name { get { return this.SqlName; } set { this.SqlName = value; } }
    public List<ParameterDescriptor> Parameters { get { return this.ParameterItems; } set { this.ParameterItems = value; } }
    public ArgumentKind Kind { get { return this.ArgumentKind; } set { this.ArgumentKind = value; } }
}

internal class ResultDescriptor
{
    internal bool IsNullable;
    internal ValueCategory Category;

    public bool Nullable { get { return this.IsNullable; } set { this.IsNullable = value; } }
    public ValueCategory Kind { get { return this.Category; } set { this.Category = value; } }
}

internal class ParameterDescriptor
{
    internal string ParameterName;
    internal string ParameterType;

    public string Name { get { return this.ParameterName; } set { this.ParameterName = value; } }
    public string TypeName { get { return this.ParameterType; } set { this.ParameterType = value; } }
}
