/*
 * Has two helpers for SQL and expression text. GetMemberNames turns a lambda into member names,
 * either from a single member chain or from the arguments of a new expression.
 * ReplaceBuilderPlaceholders scans SQL text for each occurrence of a prefix and lets the builder
 * supply its replacement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Z.EntityFramework.Plus;
using Z.EntityFramework.Extensions.Internal;

// ReSharper disable once CheckNamespace
internal class ExpressionTextHelper
{
    public static IEnumerable<string> GetMemberNames(LambdaExpression expression)
    {
        // The conversion is unwrapped so a lambda like x => new { x.A, x.B } is still seen as a
        // NewExpression. Single throws unless the lambda has exactly one parameter.
        var body = ExpressionExtensions.UnwrapConvert(expression.Body) as NewExpression;
        ParameterExpression parameter = expression.Parameters.Single();

        if (body != null)
        {
            // Every member in every argument's chain is flattened into one list, so nested members
            // add all their names.
            return body.Arguments.Select(i => ExpressionExtensions.GetMemberChain(i, parameter)).SelectMany(i => i.ToList().Select(x => x.Name)).ToList();
        }

        return ExpressionExtensions.GetMemberChain(expression.Body, parameter).Select(i => i.Name).ToList();
    }

    public static string ReplaceBuilderPlaceholders(string querySqlLower, string s, QueryHookCommandTableBuilder builder, DbCommand dbCommand, bool ignoreSchema = false)
    {
        int index = 0;

        while ((index = s.IndexOf(querySqlLower, index)) > -1)
        {
            // The last four characters of the match start the table part. For example, a
            // 20-character match at index 10 gives endIndex 26, and with ignoreSchema the table
            // part runs from 26 to 29.
            var endIndex = index + querySqlLower.Length - 4;
            var closingBracketIndex = -1;

            if (ignoreSchema)
            {
                closingBracketIndex = index + querySqlLower.Length - 1;
            }
            else
            {
                // Without ignoreSchema the table part runs to the next "]" after the match.
                closingBracketIndex = s.IndexOf("]", index + querySqlLower.Length);
            }

            var removeSchema = s.Substring(index, endIndex - index);
            var tableValue = s.Substring(endIndex, closingBracketIndex - endIndex + 1);
            var schemaTableValue = removeSchema + tableValue;
            var newValue = builder.GetReplaceBy(removeSchema, tableValue, dbCommand);
            s = s.Substring(0, index) + s.Substring(index).ReplaceFirst(schemaTableValue, newValue);
            // The search resumes after the inserted text, so a replacement that contains the
            // prefix is not rewritten again.
            index += newValue.Length;
        }

        return s;
    }
}
