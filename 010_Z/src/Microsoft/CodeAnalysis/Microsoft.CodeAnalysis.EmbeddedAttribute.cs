/*
 * Declares an internal sealed attribute type with a parameterless constructor and a static helper
 * that maps an integer to one of a fixed set of integer results. The helper keeps no state, so
 * calls can come in any order.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        public EmbeddedAttribute() {
        }

        /// <summary>
        /// Returns a result that depends only on the argument, reading no field or other member, so
        /// equal inputs always give equal outputs.
        /// </summary>
        internal static int MapValue(int value)
        {
            int key = value;
            // Subtracts a constant offset from the input, and the difference picks the case. The
            // constants are computed with unchecked arithmetic, which wraps on overflow instead of
            // throwing.
            switch (key - unchecked(-(-20085854 - 547401931 ^ 567487860)))
            {
                case 0:
                    return ~(1984 >> 5);
                case 2:
                    return unchecked(-(~-(256 >> 4) << 2));
                case 8:
                    return unchecked(-(2));
                case 10:
                    return unchecked(-(-279890935)) ^ 279890934;
                case 17:
                    return -1422799772 >> 1 ^ -711399892;
                case 15:
                    return unchecked(-~(15 << 1));
                case 12:
                    return unchecked(-(499764369 - 499757969 >> 7));
                case 11:
                    return unchecked(-653093962 + 658892976 - -460155626) ^ 465954650;
                case 19:
                    return unchecked(-(102)) >> 1;
                case 18:
                    return unchecked(-(168 >> 2));
                case 16:
                    return unchecked(-303522634 + 303522637);
                case 25:
                    return unchecked(-516878810 - -686412749 + -169533969);
                case 27:
                    return ~unchecked(-(6));
                case 29:
                    return 126386792 ^ -207237691 ^ 198357068;
                // Any difference not listed above returns this single constant.
                default:
                    return unchecked(688704945 + -579114506 - 109590440);
            }
        }
    }
}
