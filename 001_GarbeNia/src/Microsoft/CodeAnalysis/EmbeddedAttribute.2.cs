namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }

        /// <summary>
        /// Pure mapping with no state or side effects, so the same code always yields the same
        /// result and calls may run concurrently.
        /// </summary>
        internal static int are(int i)
        {
            int s = i;
            // Case labels are offsets from a fixed base, not raw codes. The offsets are sparse (0,
            // 3, 5, 6, 9–12, 14, 15, 18, 19, 23, 24), so gaps and negative offsets fall to the
            // default.
            switch (s - unchecked((1019442804 ^ -211802031) + 235877622 + 575499570))
            {
                case 6:
                    // unchecked lets intermediate overflow wrap instead of throwing in checked
                    // builds.
                    return unchecked(~-((-286235688 ^ 78137993) - -20786815) + 342534213);
                case 3:
                    return ~-23;
                case 0:
                    return unchecked((~(128177432 ^ 555914785)) - -646005554);
                case 11:
                    return ((~unchecked(-~-702776412)) ^ 702776402);
                case 15:
                    return ~unchecked(786083137 - 167962142 + -11478387 - 606642581);
                case 12:
                    return unchecked(~((-681629770 ^ -144976186) >> 3) + -588384631 - -655534017);
                case 14:
                    return unchecked(-388008441 - -388008464);
                case 5:
                    return unchecked((-(-404200064)) - 404200094);
                case 10:
                    return unchecked(-268604443 - -268604432);
                case 9:
                    return unchecked((10662844 >> 1) + -5331445);
                case 24:
                    return ~(~2372057 << 7) ^ 303623370;
                case 23:
                    return unchecked((-(~-~262413300 - -262413244)));
                case 19:
                    return unchecked(((-(170989321 - 520855831) ^ -349504147) + 1017952));
                case 18:
                    return (~unchecked(-1155001608 - -633127276 - -126319590)) ^ 395554702;
                // Every unlisted code shares this one result.
                default:
                    return unchecked((600489340 - 603695096) << 7) ^ 410336767;
            }
        }
    }
}
