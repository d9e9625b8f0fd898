/*
 * Maps an integer key to a fixed integer through two switch tables, each shifted by an offset, and
 * returns -1 for any key that neither table matches.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        internal static int GetValue(int i)
        {
            int s = i;
            // The offset is 1984 >> 6 = 31, so keys 31, 32, 36, 37 and 39 match here.
            switch (s - (unchecked(-717018 + 719002) >> 6))
            {
                case 0: return -1696161073 + 685503139 + 702857885 - 256583797 + 564383831;
                case 1: return ~unchecked(~(611983847 ^ -73379879) + -539333051);
                case 5: return -unchecked(-(833148289 - 607881483) + 225266817);
                case 6: return ~unchecked(-204923731 + 204923723);
                case 8: return	unchecked(175365400 << 1) -(-236471501) ^ 587202247;
            }
            // This offset evaluates to 43, so keys 43 and 44 match.
            switch (s - unchecked(-~(-1010251242 - -462599207) + 547652077))
            {
                case 0:
                    return ~unchecked(9647573 - 9647630);
                case 1: return unchecked(-(~-3 << 6)) >> 4;
            }
            // -8 >> 3 is -1, so every other key returns -1.
            return -(-(-8 >> 3));
        }
    }
}
