/*
 * Builds column maps from a one-parameter lambda. A body like x => new { x.Id, x.Name } yields one
 * ColumnMap per constructor argument, named after the matching anonymous-type member. Any other
 * body yields a single map. Every path is parsed by ParseMemberPath against the lambda's
 * parameter.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Reflection;

internal static class LambdaColumnMapper
{
    internal static ColumnMap[] GetColumnMappings(this LambdaExpression expression)
    {
        ColumnMap[] members;
        // Get if a new expression is used or a single expression
        var newExpression = expression.Body.StripConvert() as NewExpression;

        var isNotNull = newExpression != null;

        // New
        if (isNotNull)
        {
            // Single throws unless the lambda has exactly one parameter.
            var param = expression.Parameters.Single();
            ReadOnlyCollection<Expression> arguments = newExpression.Arguments;
            ReadOnlyCollection<MemberInfo> infoMembers = newExpression.Members;

            // The argument index pairs each argument with the member at the same position, which
            // supplies its column name.
            members = arguments
                .Select((t, i) => t.ParseMemberPath(param, infoMembers[i]))
                .ToArray();
        }
            // Single
        else
        {
            var param = expression.Parameters.Single();
            var member = expression.Body.ParseMemberPath(param);
            members = new[] { member };
        }

        return members;
    }
}
