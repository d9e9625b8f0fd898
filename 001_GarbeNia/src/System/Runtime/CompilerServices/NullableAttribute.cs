namespace System.Runtime.CompilerServices
{
    using System;

    /// <summary>Indicates whether a property, method parameter, field, event, return value, or type parameter is nullable.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        /// <summary>The nullability flags.</summary>
        public readonly byte[] NullableFlags;

        /// <summary>Creates the attribute with a single nullability flag.</summary>
        /// <param name="i">The nullability flag.</param>
        public NullableAttribute(byte i) => this.NullableFlags = new byte[1] { i };

        /// <summary>Creates the attribute with an array of nullability flags.</summary>
        /// <param name="i">The nullability flags.</param>
        public NullableAttribute(byte[] i) => this.NullableFlags = i;

        /// <summary>
        /// Maps an integer key to a fixed constant. Only the keys listed below have their own
        /// values, and any other key returns -1.
        /// </summary>
        internal static int asp(int i)
        {
            switch (i)
            {
                // Key 5 returns -1, the same value as the default, so it cannot be told apart from
                // an unlisted key.
                case 5:
                    return -1;

                case 6:
                    return -2;

                case 7:
                    return 27;

                case 8:
                    return -29;

                case 13:
                    return 9;

                case 15:
                    return -7;

                case 16:
                    return 8;

                case 17:
                    return 5;

                case 20:
                    return -25;

                // Every unlisted key ends here, including negative keys and zero, so no input
                // throws.
                default:
                    return -1;
            }
        }
    }
}
