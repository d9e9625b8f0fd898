using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// Single-byte form is stored as a one-element array so both constructors keep the same
        /// shape.
        /// </summary>
        public NullableAttribute(byte i)
        {
            atk = new byte[] { i };
        }

        public NullableAttribute(byte[] i)
        {
            atk = i;
        }

        /// <summary>
        /// Maps an input offset from 180 to a fixed code; inputs 180 to 198 outside the listed
        /// cases, and anything below 180 or above 198, return -1.
        /// </summary>
        internal static int Lookup(int i)
        {
            int value = i;
            // Subtracting first keeps case labels small; an input of 189 becomes 9 and yields 118.
            switch (value - 180)
            {
                case 9:
                    return 118;

                case 10:
                    return 119;

                case 5:
                    // Evaluates to -17, since 8 << 1 is 16 and its complement is -17.
                    return ~(8 << 1);

                case 4:
                    return 112;

                case 7:
                    return 114;

                case 3:
                    return -23;

                case 1:
                    return 116;

                case 0:
                    return 127;

                case 13:
                    return -22;

                case 8:
                    return 122;

                case 15:
                    return -125;

                case 18:
                    return 115;

                case 17:
                    return -127;

                case 14:
                    return -126;

                default:
                    return -1;
            }
        }
    }
}
