/*
 * Declares an internal marker attribute with an empty constructor, plus a static lookup that maps
 * one integer code to another through a fixed switch table with a shared fallback result.
 */
namespace Microsoft.CodeAnalysis;

/// <summary>
/// Sealed and internal, so it cannot be subclassed or used outside this assembly.
/// </summary>
internal sealed class EmbeddedAttribute : System.Attribute
{
    public EmbeddedAttribute()
    {
    }
    /// <summary>
    /// Uses no fields or shared state. The input minus a constant offset picks a case, so exactly
    /// fourteen input values get their own result.
    /// </summary>
    internal static int MapCode(int code)
    {
        int value = code;
        // The constant parts are wrapped in unchecked, so they wrap on overflow instead of failing
        // to compile. The subtraction from value follows the project's default overflow setting.
        switch (value - unchecked(-(~892447764 - -312807348) + -579640353))
        {
            case 0:
                return unchecked(-(269147441 ^ 301162445) - -33129088);
            case 3:
                return ~-126;
            case 17:
                return unchecked(~((-408246309 ^ 283035275) >> 3) + -17920860);
            case 12:
                return unchecked((2079414852 >> 2 ^ 251631835) - 268684851);
            case 11:
                return unchecked(76021780 - -334354829 + -626893118) ^ -216516481;
            case 13:
                return ~unchecked(-(-138848824 + 138848835));
            case 16:
                return unchecked((~-(-577625988) + -166275353 ^ 200923903) - -665768569);
            case 7:
                return ~-589608238 ^ 589608240;
            case 8:
                return ~unchecked((-(-1375231150) >> 1) + -687616440) >> 5;
            case 20:
                return ~(unchecked(-(-1140880026) + -532220950) ^ 608659090);
            case 21:
                return unchecked(485590180 - 485590244) << 1 >> 2;
            case 24:
                return unchecked(418670003 + 305500660 + -60440219 - 663730475);
            case 25:
                return ~unchecked(-(45760947) - -45760896);
            case 22:
                return ~(unchecked(-(219134998) + 219126934) >> 7);
            // Any difference that matches no case, including gaps such as 1, 2 or 4, falls through
            // to this one shared result.
            default:
                return 480485295 ^ -480485296;
        }
    }
}
