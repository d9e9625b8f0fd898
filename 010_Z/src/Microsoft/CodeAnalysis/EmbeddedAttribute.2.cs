/*
 * Attribute class that also holds two fixed integer lookup tables, each mapping a listed code to
 * its paired value.
 */
namespace Microsoft.CodeAnalysis
{
    sealed internal class EmbeddedAttribute : global::System.Attribute
    {
        public EmbeddedAttribute() { }

        /// <summary>
        /// For example, 97 returns 15 and 90 returns -1; no listed case maps to -1, so -1 always
        /// marks an unlisted code.
        /// </summary>
        internal static int MapPrimaryCode(int code)
        {
            switch (code)
            {
                case 89: return -12;
                case 93: return -49;
                case 97: return 15;
                case 101: return -53;
                case 102: return 8;
                case 104: return -62;
                case 108: return 54;
                case 109: return -55;
                case 112: return -63;
                default: return -1;
            }
        }

        /// <summary>
        /// Separate code set with the same pattern: 199 gives -111, and any unlisted code gives -1.
        /// </summary>
        internal static int MapSecondaryCode(int code)
        {
            switch (code)
            {
                case 193: return -116;
                case 196: return -113;
                case 198: return -115;
                case 199: return -111;
                case 202: return -114;
                default: return -1;
            }
        }
    }
}
