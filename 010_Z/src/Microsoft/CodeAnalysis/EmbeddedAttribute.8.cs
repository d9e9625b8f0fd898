/*
 * Declares an internal sealed attribute type with a parameterless constructor and a static Decode
 * method that maps an integer key to a fixed integer. Decode subtracts a constant offset from the
 * key and switches on the difference to pick a result.
 */
using System;

#nullable enable

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        {
        }

        /// <summary>
        /// The constant expressions sit in unchecked contexts, so any intermediate overflow in them
        /// wraps instead of being a compile-time error. Eleven differences have their own results,
        /// and each returns without reading anything else.
        /// </summary>
        internal static int Decode(int key)
        {
            int value = key;

            switch (value - unchecked(-632440825 + 632440982))
            {
                case 5:
                    return unchecked(-220592642 - -541300234) ^
                        320707635;

                case 10:
                    return unchecked(-1189213563 + 561574769 - -627638732);

                case 0:
                    return unchecked(~(-688551678 - -357306192 + -102192791) - 433438214);

                case 9:
                    // The left shift by three is applied before the arithmetic right shift by
                    // five.
                    return unchecked(-(-252)) << 3 >> 5;

                case 6:
                    return
                        (331416350 ^ 458786031 ^ -144279550) << 2;

                case 1:
                    return
                        unchecked(-(-200140944 - -255318179 + 281180923) - -336358097);

                case 15:
                    return unchecked(~(638534484 ^ -631354429) - 61798234) <<
                        2;

                case 18:
                    return unchecked(-(212364092 + -273006667 ^ -60642624));

                case 17:
                    return unchecked(
                        (~(232286831 - -494826001) ^
                        175645294) +
                        556728078);

                case 16:
                    return ~unchecked(-(137717913 ^ -137717911));

                case 7:
                    return
                        ~unchecked(~-177048348 - 177048290);

                // Any key whose difference matches no case, including negative differences, gets
                // this single shared value.
                default:
                    return unchecked((-(-644708943) ^ 5387664) + -641683424);
            }
        }
    }
}
