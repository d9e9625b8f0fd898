/*
 * Declares an empty marker attribute whose only behaviour is a static table that maps a fixed set
 * of integer keys to fixed integer results.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }

        /// <summary>
        /// Looks up a key in the switch table, for example art(88) returns 56 and art(90) returns
        /// -12.
        /// </summary>
        internal static int art(int i)
        {
            switch (i)
            {
                case 84:
                    return 10;
                case 88:
                    return 56;
                case 90:
                    return -12;
                case 93:
                    return 0;
                case 95:
                    return 6;
                case 96:
                    return 9;
                case 97:
                    return 58;
                case 103:
                    return -57;
                case 105:
                    return -50;
                case 106:
                    return 11;
                case 107:
                    return -64;
                // Unlisted keys such as 85 yield -1, which no listed case returns.
                default:
                    return -1;
            }
        }
    }
}
