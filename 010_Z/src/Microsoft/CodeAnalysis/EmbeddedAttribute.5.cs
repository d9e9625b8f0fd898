/*
 * Declares an attribute class that also holds a static lookup translating eight specific integer
 * codes into other integers.
 */
namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : global::System.Attribute
{
   public EmbeddedAttribute()
   {
   }

   internal static int MapCode(int code)
   {
      switch (code)
      {
         case 28:
            return -11;
         case 29:
            return 12;
         case 34:
            return 13;
         case 37:
            return 63;
         case 39:
            return 60;
         case 40:
            return -55;
         case 43:
            return 9;
         case 45:
            return 15;
         // Any unlisted code gives -1, while some listed codes also map to negatives, such as 28
         // to -11, so a negative result alone does not mean the code was unlisted.
         default:
            return -1;
      }
   }
}
