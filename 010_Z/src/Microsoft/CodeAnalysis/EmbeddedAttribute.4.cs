/*
 * Declares an attribute that also maps an integer code to another integer: one value is checked
 * directly, nearby values are picked by offset in a switch, and all others share a default.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Sealed and holds no state.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {

        public EmbeddedAttribute()
            : base()
        {
        }
        /// <summary>
        /// Depends only on its argument, with no shared state.
        /// </summary>
        internal static int ResolveCode(int code)
        {
            int value = code;
            // Checked before the switch, so this value returns here even if its offset would also
            // match a case.
            if (value == unchecked(((370027823 << 1) + -702673145 ^ -624987323) - -662365757))
            {
                return unchecked(
                -(-4032)) >> 6;
            }

            // Case labels are offsets from a base constant. Offsets 3, 6, 10, 11, 14, 17 and 18,
            // and any outside 0 to 19, reach the default.
            switch (value - unchecked((-702616533 ^ 164719783) + 540049370))
            {
                case 0:
                    return ~(186919551 ^ -226839155)
                    ^ 111239187;
                case 1:
                    return unchecked(
                    ~-134439562 + -134439773) >> 2;
                case 2:
                    return unchecked(
                    (-384631090 ^ -629498442) - 327568114 + -534911089);
                case 4:
                    return ~58;
                case 5:
                    return unchecked(-(-(368) >> 4));
                case 7:
                    return (~256132760 ^ -256132921) >> 4;
                case 8:
                    return ~11;
                case 9:
                    return unchecked(-~(-107369459 + 594783784) - 142089251 + -345325055);
                case 12:
                    return (250726203 ^ 250724499) >> 3;
                case 13:
                    return unchecked(
                    ~428275956 - -428275973);
                case 15:
                    return unchecked(
                    376944832 + -605113752) ^ 228168911;
                case 16:
                    return unchecked(-~(-656385771 - -656385747));
                case 19:
                    return -638659176 ^ 638659194;
                // Also taken by negative offsets.
                default:
                    return unchecked(~(
                    -353064752 + 615334599) ^ 669835174) - 28554855 + 704703128;
            }
        }
    }
}
