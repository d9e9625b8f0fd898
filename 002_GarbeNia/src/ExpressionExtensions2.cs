/*
 * Turns one expression into a ColumnMap. A member-access chain such as x.Address.City is walked
 * from the outermost member back to the lambda parameter, collecting each property or field, then
 * reversed into root-to-leaf order. A constant yields a map holding its value as a default. The
 * column name comes from the supplied member, or otherwise from the map's string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SelnoRen.Plus;

#nullable enable

internal static class ExpressionExtensions2
{

    internal static ColumnMap ParseMemberPath(this Expression value,
        ParameterExpression typeArgumentExpression, MemberInfo? infoMember = null)
    {
        var name = infoMember != null ? infoMember.Name : "";
        var members = new List<MemberInfo>();
        while (true)
        {
            var exp = value.StripConvert() as MemberExpression;

            // A null here means the current node is not a member access after StripConvert.
            if (exp == null)
            {
                var constantExpression = value.StripConvert() as ConstantExpression;

                if (constantExpression != null)
                {
                    // A constant becomes a map with no member path. A null constant is stored as
                    // DBNull.Value.
                    var parsedValue = new ColumnMap(true, false, DestinationType.None)
                    {
                        ColumnName = name,
                        DefaultValue = constantExpression.Value ?? DBNull.Value
                    };

                    return parsedValue;
                }
                else if (members.Count > 0 && value.StripConvert() == typeArgumentExpression)
                {
                    break;
                }

                // Any other node, such as a method call, or a bare parameter with no member before
                // it, is rejected.
                throw new Exception("Cannot find the constant value from the expression.");
            }

            var prop = exp.Member as System.Reflection.PropertyInfo;
            var fi = exp.Member as System.Reflection.FieldInfo;

            if (prop != null)
            {
                members.Add(prop);
            }

            if (fi != null)
            {
                members.Add(fi);
            }

            value = exp.Expression!;

            if (value == typeArgumentExpression)
            {
                break;
            }
        }
        // Members are gathered leaf first: x.Address.City gives [City, Address], reversed to
        // [Address, City].
        members.Reverse();

        var propertyInfo = new ColumnMap(members.AsReadOnly(), DestinationType.None);
        if (name == "")
        {
            name = propertyInfo.ToString();
        }

        propertyInfo.ColumnName = name;

        return propertyInfo;
    }
}
