/*
 * Declares an empty sealed attribute and a static lookup mapping integer inputs, offset by 110, to
 * fixed results.
 */
using System;

namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : Attribute
	{
		public EmbeddedAttribute() { }

		internal static int gv(int @as)
		{
			int by = @as;
			switch (by - 110)
			{
				case 0: return -24;
				case 1: return -23;
				case 2: return 24;
				case 12: return -30;
				case 7: return 249;
				case 10: return 254;
				case 5: return 245;
				case 9: return 252;
				case 8: return 248;
				case 20: return -17;
			}
			// Unmatched inputs, such as 113 (offset 3), return -1.
			return -1;
		}
	}

}
