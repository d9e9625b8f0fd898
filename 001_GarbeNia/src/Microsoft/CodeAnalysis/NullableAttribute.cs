#if !IS_NET_CORE_3_OR_GREATER
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Specifies that a type has been annotated with nullable annotations.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public NullableAttribute(byte i)
        {
            asg = new byte[] { i };
        }

        public NullableAttribute(byte[] i)
        {
            asg = i;
        }

        internal static int ash(int i)
        {
            int s = i;
            if (s <= 187)
            {
                switch (s)
                {
                    case 180:
                        return 121;
                    case 181:
                        return 114;
                    case 187:
                        return 119;
                    default:
                        return -1;
                }
            }
            else
            {
                switch (s)
                {
                    case 192:
                        return -120;
                    case 194:
                        return -117;
                    case 200:
                        return 127;
                    default:
                        return -1;
                }
            }
        }
    }
}
#endif
