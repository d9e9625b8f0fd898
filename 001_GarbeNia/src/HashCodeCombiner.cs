/*
 * Combines int hash codes, or hashes of objects with null as 0, into one int by a fixed,
 * order-dependent scheme. Every fixed-arity and list method ends in Combine2. The grouping of
 * inputs is part of the result, so the same values grouped differently give different hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HashCodeCombiner
{
  /// <summary>
  /// Shift and add bind tighter than XOR, so this is h1 * 33 XOR h2, wrapping on overflow when
  /// unchecked. Example: h1 = 1, h2 = 2 gives 32 + 1 = 33, then 33 ^ 2 = 35. Swapping the arguments
  /// gives 66 ^ 1 = 67, so argument order matters.
  /// </summary>
  internal static int Combine2(int h1, int h2)
  {
    return (h1 << 5) + h1 ^ h2;
  }

  internal static int Combine3(int h1, int h2, int h3)
  {
    return Combine2(HashCodeCombiner.Combine2(h1, h2), h3);
  }

  internal static int Combine4(int h1, int h2, int h3, int h4)
  {
    // Four values combine as two pairs, not left to right. Combine6, Combine7 and Combine8
    // likewise join a group of four with the combined rest.
    return HashCodeCombiner.Combine2(HashCodeCombiner.Combine2(h1, h2), Combine2(h3, h4));
  }

  internal static int Combine5(int h1, int h2, int h3, int h4, int h5)
  {
    return Combine2(HashCodeCombiner.Combine4(h1, h2, h3, h4), h5);
  }

  internal static int Combine6(int h1, int h2, int h3, int h4, int h5, int h6)
  {
    return HashCodeCombiner.Combine2(HashCodeCombiner.Combine4(h1, h2, h3, h4), Combine2(h5, h6));
  }

  internal static int Combine7(int h1, int h2, int h3, int h4, int h5, int h6, int h7)
  {
    return HashCodeCombiner.Combine2(HashCodeCombiner.Combine4(h1, h2, h3, h4), Combine3(h5, h6, h7));
  }

  internal static int Combine8(int h1, int h2, int h3, int h4, int h5, int h6, int h7, int h8)
  {
    return HashCodeCombiner.Combine2(HashCodeCombiner.Combine4(h1, h2, h3, h4), HashCodeCombiner.Combine4(h5, h6, h7, h8));
  }

  internal static int CombineHashList(List<int> c)
  {
#pragma warning disable
    // Null and empty lists throw, so callers must pass at least one hash.
    if (c == null || c.Count == 0)
      throw new Exception("Oops! The list to combine hashcode cannot be null or empty");
#pragma warning restore
    switch (c.Count)
    {
      case 1:
        // A single hash is returned unchanged.
        return c[0];
      case 2:
        return Combine2(c[0], c[1]);
      case 3:
        return Combine3(c[0], c[1], c[2]);
      case 4:
        return Combine4(c[0], c[1], c[2], c[3]);
      case 5:
        return Combine5(c[0], c[1], c[2], c[3], c[4]);
      case 6:
        return Combine6(c[0], c[1], c[2], c[3], c[4], c[5]);
      case 7:
        return Combine7(c[0], c[1], c[2], c[3], c[4], c[5], c[6]);
      case 8:
        return Combine8(c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7]);
      // Longer lists split in half and recurse. Example: 9 hashes give Count / 2 = 4, so the first
      // 4 and the last 5 are combined separately and then joined with Combine2.
      default:
        return Combine2(CombineHashList(c.Take(c.Count / 2).ToList()),
          CombineHashList(c.Skip(c.Count / 2).ToList()));
    }
  }

  /// <summary>
  /// Null maps to 0, so a null item and an item whose hash is 0 give the same combined result.
  /// </summary>
  internal static int GetObjectHashOrZero(object item)
  {
    return item?.GetHashCode() ?? 0;
  }

  internal static int ObjectHash2(object h1, object h2)
  {
    return Combine2(HashCodeCombiner.GetObjectHashOrZero(h1), GetObjectHashOrZero(h2));
  }

  internal static int ObjectHash3(object h1, object h2, object h3)
  {
    return Combine3(HashCodeCombiner.GetObjectHashOrZero(h1), GetObjectHashOrZero(h2), GetObjectHashOrZero(h3));
  }

  internal static int ObjectHash4(object h1, object h2, object h3, object h4)
  {
    return Combine4(HashCodeCombiner.GetObjectHashOrZero(h1), GetObjectHashOrZero(h2), GetObjectHashOrZero(h3),
      GetObjectHashOrZero(h4));
  }

  internal static int ObjectHash5(object h1, object h2, object h3, object h4, object h5)
  {
    return Combine5(HashCodeCombiner.GetObjectHashOrZero(h1), GetObjectHashOrZero(h2), GetObjectHashOrZero(h3),
      GetObjectHashOrZero(h4), GetObjectHashOrZero(h5));
  }

  internal static int ObjectHash6(object h1, object h2, object h3, object h4, object h5, object h6)
  {
    return Combine6(HashCodeCombiner.GetObjectHashOrZero(h1), GetObjectHashOrZero(h2), GetObjectHashOrZero(h3),
      GetObjectHashOrZero(h4), GetObjectHashOrZero(h5), GetObjectHashOrZero(h6));
  }

  internal static int ObjectHash7(object h1, object h2, object h3, object h4, object h5, object h6, object h7)
  {
    return Combine7(HashCodeCombiner.GetObjectHashOrZero(h1), GetObjectHashOrZero(h2), GetObjectHashOrZero(h3),
      GetObjectHashOrZero(h4), GetObjectHashOrZero(h5), GetObjectHashOrZero(h6), GetObjectHashOrZero(h7));
  }

  internal static int ObjectHash8(object h1, object h2, object h3, object h4, object h5, object h6, object h7,
    object h8)
  {
    return Combine8(HashCodeCombiner.GetObjectHashOrZero(h1), GetObjectHashOrZero(h2), GetObjectHashOrZero(h3),
      GetObjectHashOrZero(h4), GetObjectHashOrZero(h5), GetObjectHashOrZero(h6), GetObjectHashOrZero(h7),
      GetObjectHashOrZero(h8));
  }

  internal static int CombineObjectHashList(List<object> c)
  {
#pragma warning disable
    if (c == null || c.Count == 0)
      throw new Exception("Oops! The list to combine hashcode cannot be null or empty");
#pragma warning restore
    // Null items become 0 before the list goes through CombineHashList, so the split rules for the
    // list apply unchanged.
    return CombineHashList(c.Select(GetObjectHashOrZero).ToList());
  }
}
