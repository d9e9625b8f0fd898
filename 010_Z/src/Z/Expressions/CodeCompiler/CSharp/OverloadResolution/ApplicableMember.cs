using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Z.Expressions.CodeAnalysis;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    public class ApplicableMember
    {
        /// <summary>
        /// Set by the ranking when this member and another one are equally good.
        /// </summary>
        internal bool IsAmbiguous;


        /// <summary>
        /// Whether the arguments fit the member; cleared by the first check that fails.
        /// </summary>
        internal bool IsApplicable = true;


        /// <summary>
        /// IsExtensionMethod
        /// </summary>
        internal bool IsExtensionMethod
        {
            get {return this.Kind == ApplicableMemberKind.ExtensionMethod || this.Kind == ApplicableMemberKind.GenericExtensionMethod;}
        }


        /// <summary>
        /// Kind
        /// </summary>
        internal ApplicableMemberKind Kind;


        /// <summary>
        /// The method, constructor or indexer property.
        /// </summary>
        internal MemberInfo Member;


        /// <summary>
        /// The method or constructor; null for an indexer.
        /// </summary>
        internal MethodBase Method;


        /// <summary>
        /// The indexer property; null for a method.
        /// </summary>
        internal PropertyInfo Property;


        /// <summary>
        /// The parameters filled by named arguments.
        /// </summary>
        internal List<ApplicableMemberParameter> NamedParameters = new List<ApplicableMemberParameter>();


        /// <summary>
        /// Every parameter of the member in order, with the argument that fills it, if any.
        /// </summary>
        internal List<ApplicableMemberParameter> Parameters;


        /// <summary>
        /// The parameters filled by positional arguments (a params array counts as one).
        /// </summary>
        internal List<ApplicableMemberParameter> NormalParameters=new List<ApplicableMemberParameter>();


        /// <summary>
        /// Scope
        /// </summary>
        internal ExpressionScope Scope;


        /// <summary>
        /// The best member of an ambiguous call with dynamic arguments; bound at run time.
        /// </summary>
        internal bool IsLateBound;


        /// <summary>
        /// The call is made at run time because an argument's type is only known then.
        /// </summary>
        internal bool IsDynamic;


        /// <summary>
        /// Some argument typed object or ExpandoObject fills a parameter of another type.
        /// </summary>
        internal bool HasDynamicArguments;


        /// <summary>
        /// The instance a registered global method or instance method is called on.
        /// </summary>
        internal Expression BoundExpression;


        /// <summary>
        /// Replaces each out argument's value with a fresh scope variable of the element type of
        /// the by-ref parameter, so the call has a place to write into.
        /// </summary>
        public void CreateOutAssignmentVariable()
        {
            // The filter assumes FormNormalParameterExpression is set whenever
            // FormNormalValueExpression is.
            foreach (ApplicableMemberParameter item in this.Parameters.Where(x => x.FormNormalValueExpression != null && x.FormNormalParameterExpression.IsOutAssignment))
            {
                item.FormNormalValueExpression = this.Scope.CreateVariable(item.MethodParameter.ParameterType.GetElementType(), item.FormNormalParameterExpression.ParameterName);
            }
        }


        /// <summary>
        /// GetApplicableParameters
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public List<Expression> GetApplicableParameters(SyntaxNode node)
        {
            List<Expression> arguments = new List<Expression>();

            foreach (ApplicableMemberParameter utilsMemberParameter in this.Parameters)
            {
                // Expanded form comes first, so a params parameter given individual values becomes
                // a new array of its element type.
                if (utilsMemberParameter.FormExpandableValueExpressions != null)
                {
                    List<Expression> expressions = new List<Expression>();
                    Type type = utilsMemberParameter.MethodParameter.ParameterType.GetElementType();

                    foreach (Expression expression in utilsMemberParameter.FormExpandableValueExpressions)
                    {
                        // A null constant is typed object, so it is converted to the element type
                        // before it can sit in a typed array initializer.
                        if (expression is ConstantExpression && ((ConstantExpression)expression).Value == null)
                        {
                            expressions.Add(Expression.Convert(expression, type));
                        }
                        else
                        {
                            // For an array parameter the element type always differs from the
                            // parameter type, so every other element is converted as well.
                            expressions.Add(utilsMemberParameter.MethodParameter.ParameterType != type ? Expression.Convert(expression, type) : expression);
                        }
                    }

                    arguments.Add(Expression.NewArrayInit(type, expressions));
                }
                else if (utilsMemberParameter.FormNormalValueExpression != null)
                {
                    Type type2 = utilsMemberParameter.MethodParameter.ParameterType;

                    // A bare null constant is converted to the parameter type, since the call
                    // factory needs argument types to match the parameters.
                    if (utilsMemberParameter.FormNormalValueExpression is ConstantExpression && ((ConstantExpression)utilsMemberParameter.FormNormalValueExpression).Value == null)
                    {
                        arguments.Add(Expression.Convert(utilsMemberParameter.FormNormalValueExpression, type2));
                    }
                    else
                    {
                        arguments.Add(utilsMemberParameter.FormNormalValueExpression);
                    }
                }
                else if (utilsMemberParameter.MethodParameter.IsDefined(typeof(ParamArrayAttribute), false))
                {
                    Type type = utilsMemberParameter.MethodParameter.ParameterType.GetElementType();
                    arguments.Add(Expression.NewArrayInit(type, new List<Expression>()));
                }
                else if (utilsMemberParameter.MethodParameter.IsOptional)
                {
                    // A null default covers reference types and default(T), so a typed default
                    // expression keeps the parameter type.
                    if (utilsMemberParameter.MethodParameter.DefaultValue == null)
                    {
                        arguments.Add(Expression.Default(utilsMemberParameter.MethodParameter.ParameterType));
                    }
                    else
                    {
                        // The constant takes the runtime type of the default value, which may
                        // differ from the parameter type, so it is converted to the parameter type.
                        arguments.Add(Expression.Convert(Expression.Constant(utilsMemberParameter.MethodParameter.DefaultValue), utilsMemberParameter.MethodParameter.ParameterType));
                    }
                }
                else
                {
                    throw ErrorMessages.CreateError("Oops! A general error has occurred." +
                        "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);
                }
            }

            return arguments;
        }
    }
}
