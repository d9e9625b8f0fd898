using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Z.Expressions.Compiler.Shared
{
    /// <summary>
    /// A method defined in the evaluated code ("int Add(int a, int b) => a + b;"), registered like
    /// a static or extension method. Calls to it invoke its lambda (ExpressionToCall) or its
    /// delegate (InvokeExpression) instead of a CLR method.
    /// </summary>
    [ZedMethodInfo]
    public class ZedMethodInfo : MethodInfo
    {
        private readonly ParameterInfo[] parameters;

        public ZedMethodInfo(MethodInfo methodInfo, bool isExtensionAttribute, LambdaExpression expressionToCall)
            : this(methodInfo, isExtensionAttribute, expressionToCall, methodInfo.GetParameters())
        {
        }

        public ZedMethodInfo(MethodInfo methodInfo, bool isExtensionAttribute, LambdaExpression expressionToCall, ParameterInfo[] parameters)
        {
            MethodInfo = methodInfo;
            IsExtensionAttribute = isExtensionAttribute;
            ExpressionToCall = expressionToCall;
            this.parameters = parameters;
        }

        /// <summary>The Invoke method of the lambda's delegate type.</summary>
        public MethodInfo MethodInfo { get; }

        /// <summary>The first parameter was declared with 'this'.</summary>
        public bool IsExtensionAttribute { get; }

        public LambdaExpression ExpressionToCall { get; }

        /// <summary>A delegate to call instead of ExpressionToCall, when one is set.</summary>
        public Delegate InvokeExpression { get; }

        public override ParameterInfo[] GetParameters() => parameters;

        public override Type ReturnType => MethodInfo.ReturnType;

        public override string Name => MethodInfo.Name;

        public override Type DeclaringType => MethodInfo.DeclaringType;

        public override Type ReflectedType => MethodInfo.ReflectedType;

        public override MethodAttributes Attributes => MethodAttributes.Public | MethodAttributes.Static;

        public override RuntimeMethodHandle MethodHandle => MethodInfo.MethodHandle;

        public override ICustomAttributeProvider ReturnTypeCustomAttributes => MethodInfo.ReturnTypeCustomAttributes;

        public override MethodInfo GetBaseDefinition() => this;

        public override MethodImplAttributes GetMethodImplementationFlags() => MethodInfo.GetMethodImplementationFlags();

        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture)
        {
            return (InvokeExpression ?? ExpressionToCall.Compile()).DynamicInvoke(parameters);
        }

        /// <summary>The method carries ZedMethodInfoAttribute, and ExtensionAttribute when declared with 'this'.</summary>
        public override bool IsDefined(Type attributeType, bool inherit)
        {
            return attributeType == typeof(ZedMethodInfoAttribute) || (IsExtensionAttribute && attributeType == typeof(ExtensionAttribute));
        }

        public override object[] GetCustomAttributes(bool inherit)
        {
            return IsExtensionAttribute ? new object[] { new ZedMethodInfoAttribute(), new ExtensionAttribute() } : new object[] { new ZedMethodInfoAttribute() };
        }

        public override object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            return GetCustomAttributes(inherit).Where(attributeType.IsInstanceOfType).ToArray();
        }
    }
}
