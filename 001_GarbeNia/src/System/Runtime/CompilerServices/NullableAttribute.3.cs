/*
 * Defines an attribute for classes, members, parameters, return values and generic parameters that
 * keeps a byte array in atc. It also has a static helper that maps an integer to a fixed integer.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// Wraps the single byte in a new one-element array for atc.
        /// </summary>
        public NullableAttribute(byte i)
        {
            atc = new byte[1]
            {
          i
            };
        }

        /// <summary>
        /// Stores the caller's array reference itself, so later changes to that array show through
        /// atc.
        /// </summary>
        public NullableAttribute(byte[] i)
        {
            atc = i;
        }

        /// <summary>
        /// Picks a result by how far i lies from a computed offset, with one constant expression
        /// for each listed difference.
        /// </summary>
        internal static int ResolveConstant(int i)
        {
            // The expression is unchecked, so intermediate overflow wraps instead of failing at
            // compile time.
            int offset = unchecked((-(-75627524) - -44735889 + -484064506 ^ -231666910) - 409163650);
            int value = i;
            switch (value - offset)
            {
                case 5:
                    return unchecked(-823535051 - -243463039) ^ -580072032;
                case 6:
                    return ~(-176 >> 2 << 5 >> 6);
                case 4:
                    return unchecked(-761277808 + 367729189) ^ -393548613;
                case 0:
                    return unchecked(-(-(285050777 - 285050786)));
                case 15:
                    return unchecked(-(~-(223997651) - 223997651));
                case 14:
                    return (-54983386 ^ 54983442) >> 1 << 1 >> 2;
                case 12:
                    return unchecked(-(318131739 + -318131547 >> 5));
                case 3:
                    return unchecked(-(-488)) >> 2;
                case 16:
                    return unchecked(~-(421251114) + -421251238);
                case 11:
                    return ~unchecked(-92532449 + -40146641 - -132678977) >> 4;
                case 13:
                    return ~unchecked(169894148 + -169894085) >> 3;
                case 17:
                    return unchecked(-(122));
                // Handles every unlisted difference, including negative ones and 1, 2 and 7
                // through 10.
                default:
                    return ~unchecked(~538409376 - -538409377);
            }
        }
    }
}
