/*
 * Maps an integer key to a fixed integer through two static lookup methods on an otherwise empty
 * attribute class. Each subtracts a constant offset from the key, picks a constant per case and
 * falls back to a default.
 */
using System;
namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : System.Attribute
	{
		public EmbeddedAttribute()
		{
		}
		internal static int SelectPrimary(int value) {
			int key = value;
			// Cases match the key minus this offset, so changing the offset expression shifts
			// every case.
			switch (key - ~(unchecked(-~(-675705008 ^ 675705005)) << 6))
			{
				case 8:
					return unchecked(-~-(255));
				case 0:
					return
					~
					(~
					 (
					 -16080 >> 4) >> 2);
				case 6:
					return ~
						(
						unchecked(-234105850 - 410524735 +
						644626633)
						>> 4);
				case 7:
					return ~
						unchecked(-(528387873 - 513737227 + -14650894));
				case 11:
					return ~-8001 >> 5;
				case 14:
					return ~unchecked(-((-1416054760 >> 2) + 354013441));
				case 9:
					return unchecked(~143614757 - -143614744) << 1;
				case 10:
					return unchecked(
						-
						(13));
			}
			// Keys whose offset matches no case get this fallback.
			return unchecked((-505395841 + 459587916 << 5 >> 5) +
				253191368) ^ -207383444;
		}
		internal static int SelectSecondary(int value) {
			int key = value;
			// A key equal to this value skips the switch and reaches the final return.
			if (key != unchecked(-(-197548135 - -197546703)) >> 3)
			switch (key - unchecked(-(-224394664 ^ 224394527)))
			{
				case 1:
					return
						690436574 ^ -690436556;
				case 2:
				case 3:
					return ~
					(0 >> 4);
				case 4:
					return unchecked(
						-
						(-30 <<
						2)
						);
				case 0:
					return unchecked(
						~(-334266805 ^ -90056767) - -380807593);
				default:
					// Inside default, one more key is singled out before the shared fallback.
					if (key == unchecked(219150416 - 219138128) >> 6)
						return unchecked(-(723612538 + -419397788) - -304214877);
					return ~
					(0 >> 4);
			}
			return unchecked(
				-((786665542 ^ -263709695) - -559182806));
		}
	}
}
