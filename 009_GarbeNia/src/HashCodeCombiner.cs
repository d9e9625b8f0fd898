using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Data.Common;
using System.Transactions;

/// <summary>An integer 32 bit helper.</summary>
internal static class HashCodeCombiner
{
    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="left">  The left.</param>
    /// <param name="right"> The right.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineTwo(int left, int right)
    {
        // Overflow is wanted here. It must wrap and not throw, even when the project is built with
        // checked arithmetic.
        unchecked
        {
            // Shifts bind tighter than + and + binds tighter than ^, so this is (left * 33) ^
            // right. For example, left 2 and right 1 give 66 ^ 1 = 67.
            return (left << 5) + left ^ right;
        }
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineThree(int value1, int value2, int value3)
    {
        return CombineTwo(CombineTwo(value1, value2), value3);
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineFour(int value0, int value1, int value2, int value3)
    {
        // The values are combined as a tree of pairs, not in a running chain. The result therefore
        // differs from folding CombineTwo from left to right over the same values.
        return CombineTwo(CombineTwo(value0, value1), CombineTwo(value2, value3));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineFive(int value0, int value1, int value2, int value3, int value4)
    {
        return CombineTwo(CombineFour(value0, value1, value2, value3), value4);
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <param name="value5">The value 5.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineSix(int value0, int value1, int value2, int value3, int value4, int value5)
    {
        // The grouping is fixed per arity. Changing it changes every hash, so values stored or
        // compared across calls would no longer match.
        return CombineTwo(CombineFour(value0, value1, value2, value3), CombineTwo(value4, value5));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <param name="value5">The value 5.</param>
    /// <param name="value6">The value 6.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineSeven(int value0, int value1, int value2, int value3, int value4, int value5, int value6)
    {
        return CombineTwo(CombineFour(value0, value1, value2, value3), CombineThree(value4, value5, value6));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <param name="value5">The value 5.</param>
    /// <param name="value6">The value 6.</param>
    /// <param name="value7">The value 7.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineEight(int value0, int value1, int value2, int value3, int value4, int value5, int value6, int value7)
    {
        return CombineTwo(CombineFour(value0, value1, value2, value3), CombineFour(value4, value5, value6, value7));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="list">The list.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineIntList(List<int> list)
    {
        // Empty input has no defined hash and is rejected rather than mapped to 0.
        if (list == null || list.Count == 0) throw new Exception("Oops! The list to combine hashcode cannot be null or empty");
        switch (list.Count)
        {
            // A single value is returned unchanged, not mixed.
            case 1:
                return list[0];
            case 2:
                return CombineTwo(list[0], list[1]);
            case 3:
                return CombineThree(list[0], list[1], list[2]);
            case 4:
                return CombineFour(list[0], list[1], list[2], list[3]);
            case 5:
                return CombineFive(list[0], list[1], list[2], list[3], list[4]);
            case 6:
                return CombineSix(list[0], list[1], list[2], list[3], list[4], list[5]);
            case 7:
                return CombineSeven(list[0], list[1], list[2], list[3], list[4], list[5], list[6]);
            case 8:
                return CombineEight(list[0], list[1], list[2], list[3], list[4], list[5], list[6], list[7]);
            // Longer lists are split in half and each half is combined recursively. For 9 items,
            // the first 4 go to CombineFour and the last 5 to CombineFive. Every branch shrinks
            // the list, so the recursion always ends.
            default:
                return
                    CombineTwo(CombineIntList(list.Take(list.Count / 2).ToList()),
                        CombineIntList(list.Skip(list.Count / 2).ToList()));
        }

    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int GetHashCodeOrZero(object value0)
    {
        // A null value counts as 0, so null and an object whose hash is 0 combine the same way.
        return value0 != null ? value0.GetHashCode() : 0;
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectsTwo(object value0, object value1)
    {
        return CombineTwo(GetHashCodeOrZero(value0), GetHashCodeOrZero(value1));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectsThree(object value0, object value1, object value2)
    {
        return CombineTwo(CombineObjectsTwo(value0, value1), GetHashCodeOrZero(value2));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectsFour(object value0, object value1, object value2, object value3)
    {
        // These overloads use the same pair grouping as the int versions applied to the object
        // hashes. CombineObjectsFour(a, b, c, d) equals CombineFour over their hash codes.
        return CombineTwo(CombineObjectsTwo(value0, value1), CombineObjectsTwo(value2, value3));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectsFive(object value0, object value1, object value2, object value3, object value4)
    {
        return CombineTwo(CombineObjectsFour(value0, value1, value2, value3), GetHashCodeOrZero(value4));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <param name="value5">The value 5.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectsSix(object value0, object value1, object value2, object value3, object value4, object value5)
    {
        return CombineTwo(CombineObjectsFour(value0, value1, value2, value3), CombineObjectsTwo(value4, value5));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <param name="value5">The value 5.</param>
    /// <param name="value6">The value 6.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectsSeven(object value0, object value1, object value2, object value3, object value4, object value5, object value6)
    {
        return CombineTwo(CombineObjectsFour(value0, value1, value2, value3), CombineObjectsThree(value4, value5, value6));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="value0">The value 0.</param>
    /// <param name="value1">The value 1.</param>
    /// <param name="value2">The value 2.</param>
    /// <param name="value3">The value 3.</param>
    /// <param name="value4">The value 4.</param>
    /// <param name="value5">The value 5.</param>
    /// <param name="value6">The value 6.</param>
    /// <param name="value7">The value 7.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectsEight(object value0, object value1, object value2, object value3, object value4, object value5, object value6, object value7)
    {
        return CombineTwo(CombineObjectsFour(value0, value1, value2, value3), CombineObjectsFour(value4, value5, value6, value7));
    }

    /// <summary>Gets a GetHashCode.</summary>
    /// <param name="list">The list.</param>
    /// <returns>The GetHashCode.</returns>
    internal static int CombineObjectList(List<object> list)
    {
        // This check must run before the Select, because a null list would throw an
        // ArgumentNullException inside Select instead.
        if (list == null || list.Count == 0) throw new Exception("Oops! The list to combine hashcode cannot be null or empty");
        // The hashes are mapped as in GetHashCodeOrZero, so the result equals CombineIntList over
        // those hash codes.
        return CombineIntList(list.Select(m => m != null ? m.GetHashCode() : 0).ToList());
    }
}
