namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that the compiler can emit the attributed declaration in a compilation other than the one in which it is defined. 
    /// This class cannot be inherited. 
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute {
        public EmbeddedAttribute()
            : base () {
        }
        /// <summary>
        /// Maps a code to a fixed result and has no side effects, so repeated calls with the same
        /// code always return the same value.
        /// </summary>
        internal static int GetValue(int code) {
            int key = code;
            if (key == unchecked(-(-119))) {
                return unchecked(-(-(210490764) ^ -210490773));
            }
            // Case labels are offsets from a constant base, not raw codes, so a new code must be
            // added as its offset from that base.
            switch (key - unchecked(-574096591 + -46814006 - -620910720)) {
            case 0:
                return ~110804706 ^ 110804508;
            case 4:
                return ~(unchecked(-(330873822 + 357928846)) ^ -688802705);
            case 5:
                return unchecked(-~(-522313422 + 522314189)) >> 7;
            case 7:
                return unchecked(-~(-57708137 ^ -57708178));
            case 8:
                return ~unchecked(-(-183146090 - -183145899)) >> 4;
            case 10:
                return ~636706664 ^ -52586336 ^ -651245623;
            case 12:
                return ~unchecked(~458138159 + 629496574) ^ -171358264;
            case 13:
                return unchecked(442544568 - 430921979 + -11590845) >> 7;
            default:
                // Used for any code matched neither above nor by a case, including the skipped
                // offsets.
                return ~(92787746 ^ 92787746);
            }
        }
    }
}
