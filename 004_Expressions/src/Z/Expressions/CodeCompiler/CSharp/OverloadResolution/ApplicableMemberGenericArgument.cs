/*
 * Pairs a generic argument's name, fixed by the constructor, with a public Type field that stays
 * null until something assigns it.
 */
using System;
namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    public class ApplicableMemberGenericArgument
    {

        /// <summary>
        /// Name
        /// </summary>
        public string Name;


        /// <summary>
        /// Type
        /// </summary>
        public Type Type;


        public ApplicableMemberGenericArgument(string name)
        {
            this.Name = name;
        }

    }

}
