/*
 * Flattens a command-tree predicate into property-name and constant-value pairs by walking AND
 * nodes recursively. A comparison leaf yields one pair, an IS NULL leaf contributes nothing, and
 * any other node type throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Common.CommandTrees;

internal class ExpressionFilterParser
{
    public static List<KeyValuePair<string, object>> FlattenPredicate(DbExpression predicate)
    {
        List<KeyValuePair<string, object>> list;

        if (predicate is DbAndExpression)
        {
            list = new List<KeyValuePair<string, object>>();

            DbAndExpression andPredicate = (DbAndExpression)predicate;
            List<KeyValuePair<string, object>> left = FlattenPredicate(andPredicate.Left);
            List<KeyValuePair<string, object>> right = FlattenPredicate(andPredicate.Right);

            if (left != null)
                list.AddRange(left);
            if (right != null)
                list.AddRange(right);

            // Returns null rather than an empty list when neither side added a pair, for example
            // an AND of two IS NULL tests.
            return list.Count > 0 ? list : null;
        }
        else if (predicate is DbComparisonExpression)
        {
            KeyValuePair<string, object> temp = new KeyValuePair<string, object>();
            DbPropertyExpression left = null;
            DbConstantExpression right = null;

            DbComparisonExpression dbComparison = (DbComparisonExpression)predicate;
            // These casts expect the property on the left and the constant on the right; any other
            // shape throws InvalidCastException.
            left = (DbPropertyExpression)dbComparison.Left;
            right = (DbConstantExpression)dbComparison.Right;

            temp = new KeyValuePair<string, object>(left.Property.Name, right.Value);
            list = new List<KeyValuePair<string, object>>() { temp };
            return list;
        }
        else if (predicate is DbIsNullExpression)
            return null;
        else
            throw new Exception("Invalid expression");
    }
}
