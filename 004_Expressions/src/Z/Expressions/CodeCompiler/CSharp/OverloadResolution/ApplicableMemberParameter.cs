using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    /// <summary>
    /// Binds one method parameter to the argument that fills it, either in normal form as a single
    /// value or in expanded form as the elements of a params array.
    /// </summary>
    public class ApplicableMemberParameter
    {
        /// <summary>
        /// FormExpandableParameterExpressions
        /// </summary>
        public ParameterExpressionInfo[] FormExpandableParameterExpressions;

        /// <summary>
        /// FormExpandableValueExpressions
        /// </summary>
        public Expression[] FormExpandableValueExpressions;

        /// <summary>
        /// FormNormalParameterExpression
        /// </summary>
        public ParameterExpressionInfo FormNormalParameterExpression;

        /// <summary>
        /// FormNormalValueExpression
        /// </summary>
        public Expression FormNormalValueExpression;

        /// <summary>
        /// MethodParameter
        /// </summary>
        public ParameterInfo MethodParameter;

        /// <summary>
        /// Power
        /// </summary>
        public int Power;


        /// <summary>
        /// ValueType
        /// </summary>
        public Type ValueType;

    }

}
