/// <summary>
/// Combines integer hash codes into one int using a single two-value mixing step, first*33 XOR
/// second. The fixed-arity overloads arrange these mixes as a tree, grouping values in fours. The
/// list form picks the matching overload for up to eight items and splits longer lists in half
/// recursively. The object forms first map each argument to a hash, with null as 0, and then feed
/// the same mixers.
/// </summary>
internal static class HashCombiner
{
    /// <summary>
    /// Shifting left by 5 and adding first gives first*33, which is then XORed with second; the sum
    /// wraps on overflow unless the build enables overflow checking. Argument order matters:
    /// MixHash(1, 2) is 33 ^ 2 = 35, while MixHash(2, 1) is 66 ^ 1 = 67.
    /// </summary>
    internal static int MixHash(int first, int second)
    {
        return (first << 5) + first ^ second;
    }

    internal static int MixHash3(int first, int second, int third)
    {
        return MixHash(MixHash(first, second), third);
    }

    internal static int MixHash4(int first, int second, int third, int fourth)
    {
        // The two pairs are mixed separately and the results are mixed together, which is a
        // different computation from folding the four values left to right. Values that must hash
        // equal need to go through the same overload.
        return MixHash(MixHash(first, second), MixHash(third, fourth));
    }

    internal static int MixHash5(int first, int second, int third, int fourth, int fifth)
    {
        return MixHash(MixHash4(first, second, third, fourth), fifth);
    }

    internal static int MixHash6(int first, int second, int third, int fourth, int fifth, int sixth)
    {
        return MixHash(MixHash4(first, second, third, fourth), MixHash(fifth, sixth));
    }

    internal static int MixHash7(int first, int second, int third, int fourth, int fifth, int sixth, int seventh)
    {
        return MixHash(MixHash4(first, second, third, fourth), MixHash3(fifth, sixth, seventh));
    }

    internal static int MixHash8(int first, int second, int third, int fourth, int fifth, int sixth, int seventh, int eighth)
    {
        return MixHash(MixHash4(first, second, third, fourth), MixHash4(fifth, sixth, seventh, eighth));
    }

    internal static int CombineHashList(System.Collections.Generic.List<int> hashes)
    {
        // Null and empty lists throw a plain Exception, because zero hashes have no neutral
        // result.
        if (hashes == null || hashes.Count == 0)
        {
            throw new System.Exception("Oops! The list to combine hashcode cannot be null or empty");
        }

        switch (hashes.Count)
        {
            case 1:
                // A single hash is returned unmixed, so a one-item list hashes to that item
                // itself.
                return hashes[0];

            case 2:
                return MixHash(hashes[0], hashes[1]);

            case 3:
                return MixHash3(hashes[0], hashes[1], hashes[2]);

            case 4:
                return MixHash4(hashes[0], hashes[1], hashes[2], hashes[3]);

            case 5:
                return MixHash5(hashes[0], hashes[1], hashes[2], hashes[3], hashes[4]);

            case 6:
                return MixHash6(hashes[0], hashes[1], hashes[2], hashes[3], hashes[4], hashes[5]);

            case 7:
                return MixHash7(hashes[0], hashes[1], hashes[2], hashes[3], hashes[4], hashes[5], hashes[6]);

            case 8:
                return MixHash8(hashes[0], hashes[1], hashes[2], hashes[3], hashes[4], hashes[5], hashes[6], hashes[7]);

            default:
                // Lists of nine or more split at Count/2, and an odd count puts the smaller half
                // on the left. For example, 9 hashes become MixHash(MixHash4 of the first 4,
                // MixHash5 of the last 5). Each half is copied into a new list and recursed on
                // until it fits a fixed overload.
                return MixHash(CombineHashList(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(hashes, hashes.Count / 2))), CombineHashList(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(hashes, hashes.Count / 2))));
        }
    }

    internal static int HashOf(object value)
    {
        // Null maps to 0, so a null argument contributes the same value as an object whose
        // GetHashCode returns 0.
        if (value != null)
        {
            return value.GetHashCode();
        }
        else
        {
            return 0;
        }
    }

    internal static int ObjectHash2(object first, object second)
    {
        return MixHash(HashOf(first), HashOf(second));
    }

    internal static int ObjectHash3(object first, object second, object third)
    {
        return MixHash3(HashOf(first), HashOf(second), HashOf(third));
    }

    internal static int ObjectHash4(object first, object second, object third, object fourth)
    {
        return MixHash4(HashOf(first), HashOf(second), HashOf(third), HashOf(fourth));
    }

    internal static int ObjectHash5(object first, object second, object third, object fourth, object fifth)
    {
        return MixHash5(HashOf(first), HashOf(second), HashOf(third), HashOf(fourth), HashOf(fifth));
    }

    internal static int ObjectHash6(object first, object second, object third, object fourth, object fifth, object sixth)
    {
        return MixHash6(HashOf(first), HashOf(second), HashOf(third), HashOf(fourth), HashOf(fifth), HashOf(sixth));
    }

    internal static int ObjectHash7(object first, object second, object third, object fourth, object fifth, object sixth, object seventh)
    {
        return MixHash7(HashOf(first), HashOf(second), HashOf(third), HashOf(fourth), HashOf(fifth), HashOf(sixth), HashOf(seventh));
    }

    internal static int ObjectHash8(object first, object second, object third, object fourth, object fifth, object sixth, object seventh, object eighth)
    {
        return MixHash8(HashOf(first), HashOf(second), HashOf(third), HashOf(fourth), HashOf(fifth), HashOf(sixth), HashOf(seventh), HashOf(eighth));
    }

    internal static int CombineObjectList(System.Collections.Generic.List<object> values)
    {
        if (values == null || values.Count == 0)
        {
            throw new System.Exception("Oops! The list to combine hashcode cannot be null or empty");
        }

        // Nulls inside the list become 0 through HashOf rather than failing, and the resulting
        // ints follow CombineHashList's splitting rules.
        return CombineHashList(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(values, item => HashOf(item))));
    }
}
