/*
 * Defines a sealed attribute with no state, usable only as a bare marker.
 */
namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : System.Attribute
	{
		public EmbeddedAttribute()
		{
		}
	}
}
