using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    /// <summary>
    /// Per-parameter binding data for a candidate, holding both normal and expanded forms so either
    /// call form can be built.
    /// </summary>
    public class ApplicableMemberParameter
    {
        public ParameterExpressionInfo[] FormExpandableParameterExpressions;
        public Expression[] FormExpandableValueExpressions;
        public ParameterExpressionInfo FormNormalParameterExpression;
        public Expression FormNormalValueExpression;
        public ParameterInfo MethodParameter;
        public int Power;
        public Type ValueType;
        public bool IsNullableParameter;

        /// <summary>
        /// An argument typed object or ExpandoObject fills a parameter of another type, so the
        /// right overload is known only at run time.
        /// </summary>
        public bool IsDynamic => ValueType != null && MethodParameter != null
            && (ValueType == typeof(object) || ValueType == typeof(System.Dynamic.ExpandoObject))
            && MethodParameter.ParameterType != typeof(object) && MethodParameter.ParameterType != typeof(System.Dynamic.ExpandoObject);
    }
}
