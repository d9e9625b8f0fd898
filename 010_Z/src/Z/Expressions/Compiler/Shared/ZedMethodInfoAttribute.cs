using System;

namespace Z.Expressions.Compiler.Shared
{
    /// <summary>Represents the zed method info attribute.</summary>
    /// <seealso cref="Attribute" />
    [AttributeUsage(AttributeTargets.Class)]
    public class ZedMethodInfoAttribute : Attribute
    {

    }
}
