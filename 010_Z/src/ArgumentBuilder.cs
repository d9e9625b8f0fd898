using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

internal class ArgumentBuilder
    {
        internal ParameterInfo[] Parameters;
        internal int ParameterCount;
        internal System.Collections.Generic.List<System.Linq.Expressions.Expression> Arguments;
        internal bool IsAmbiguous;
        internal bool IsExtensionCall;
        internal int ExpandedParamsRank;

        internal int CallKind;
        internal MethodInfo InvokeMethod;
        internal MethodInfo Method;
        internal PropertyInfo LengthProperty;
        internal Type[] TypeArguments;
        internal PropertyInfo ItemProperty;
        internal PropertyInfo IndexerProperty;
        internal Z.Expressions.CodeCompiler.CSharp.ExpressionScope Scope;
        internal System.Type TargetType;
        internal System.Linq.Expressions.Expression Instance;

        /// <summary>
        /// Builds the argument list from this builder's state, then for CallKind 3 or 4 prepends
        /// Instance so the target object becomes the first argument; every other count returns the
        /// list unchanged.
        /// </summary>
        public List<Expression> BuildArguments()
        {
            List<Expression> arguments = ExpressionHelpers.BuildArguments(this);
            switch (CallKind)
            {
                case 3:
                case 4:
                    {
                        // Insert at 0 shifts every built argument one slot right, so the list
                        // holds CallKind-based arguments plus the instance in front.
                        arguments.Insert(0, this.Instance);
                        return arguments;
                    }
                default:
                    return arguments;
            }
        }
        internal System.Collections.Generic.Dictionary<System.Int32, System.Int32> IndexMap = new System.Collections.Generic.Dictionary<System.Int32, System.Int32>();

        /// <summary>
        /// Maps a fixed set of input codes to fixed result codes, e.g. 128 gives 253 and 141 gives
        /// -28; any code not listed, including zero and negatives, gives -1.
        /// </summary>
        internal static int ComputeStateCode(int code)
        {
            switch (code)
            {
                case 120:
                    return 252;
                case 128:
                    return 253;
                case 129:
                    return -256;
                case 134:
                    return -250;
                case 139:
                    return 23;
                case 141:
                    return -28;
                case 142:
                    return 10;
                case 146:
                    return -29;
                case 147:
                    return -31;
                case 148:
                    return -12;
                case 149:
                    return -26;
                default:
                    return -1;
            }
        }

    }
