/*
 * Pairs a generic argument's name, set by the constructor, with a Type field that starts null.
 */
using System;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    public class ApplicableMemberGenericArgument
    {
        public string Name;
        public Type Type;

        public ApplicableMemberGenericArgument(string name)
        {
            Name = name;
        }
    }
}
