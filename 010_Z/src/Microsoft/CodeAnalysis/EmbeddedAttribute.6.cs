/*
 * Declares an attribute that also holds a fixed lookup from ten integer keys to signed integer
 * codes.
 */
namespace Microsoft.CodeAnalysis
{
    using System;

	internal sealed class EmbeddedAttribute : Attribute
    {
		public EmbeddedAttribute() { }

		internal static int GetCode(int value)
		{
			switch (value)
			{
				case 11:
					return 27;
				case 15:
					return -28;
				case 20:
					return 26;
				case 22:
					return -8;
				case 23:
					return -30;
				case 24:
					return -27;
				case 30:
					return 53;
				case 31:
					return -10;
				case 33:
					return 54;
				case 34:
					return -9;
				// Unlisted keys, such as 12, return -1, which no listed case produces.
				default:
					return -1;
			}
		}
    }
}
