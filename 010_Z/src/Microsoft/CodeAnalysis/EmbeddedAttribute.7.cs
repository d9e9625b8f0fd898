/*
 * Declares an internal attribute class whose only other member is a static lookup that maps seven
 * specific integer codes to fixed integers and returns -1 for every other input.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        public EmbeddedAttribute() : base()
        {
        }

        internal static int MapCode(int code)
        {
            switch (code)
            {
                case 149:
                    return 60;
                case 152:
                    return 53;
                case 157:
                    return -16;
                case 158:
                    return -17;
                case 159:
                    return -61;
                case 166:
                    return -60;
                case 167:
                    return -22;
                // No listed case yields -1, so callers can tell an unmapped code from a mapped
                // one; for example, 150 returns -1 while 157 returns -16.
                default:
                    return -1;
            }
        }
    }
}
