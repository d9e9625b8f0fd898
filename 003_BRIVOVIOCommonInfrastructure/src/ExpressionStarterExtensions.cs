/*
 * Builds query filters from the non-null public properties of a parameter object, either as a
 * LinqKit predicate over an entity type or as text appended to a SQL WHERE fragment. Both public
 * methods walk the parameter type's properties by reflection and read each value. They then ask
 * GetComparison which operator the property's BinaryExpressionAttribute names, falling back to
 * Equal. The predicate builder ANDs one lambda per property whose name also exists on the entity.
 * The SQL builder appends " AND ..." clauses shaped by the chosen database type, and it runs
 * EscapeLiteral only on the plain-equality fallback and like branches.
 */
using LinqKit;
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Linq.Expressions;
using BRIVOVIO.Common.Infrastructure;
using BRIVOVIO.Common.Model;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class ExpressionStarterExtensions
    {
        /// <summary>
        /// 根据属性相关拼接表达式
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <typeparam name="Parameters"></typeparam>
        /// <param name="expressionStarter"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static ExpressionStarter<TEntity> GetWhereExpression<TEntity, Parameters>(this ExpressionStarter<TEntity> expressionStarter, Parameters parameters)
        {
            // One parameter node is shared by every lambda built below, so each added predicate
            // refers to the same entity argument.
            var entityParameter = Expression.Parameter(typeof(TEntity));

            var entityType = typeof(TEntity);

            // A property is skipped when its value is null or when the entity has no property with
            // the same name, so a filter field left null adds no condition.
            foreach (var p in typeof(Parameters).GetProperties())
            {
                var val = p.GetValue(parameters, null);

                if (val != null && entityType.GetProperty(p.Name) != null)
                {
                    // 判断表达式类型
                    EnumBinaryExpression comparison = GetComparison(p);
                    switch (comparison)
                    {
                        case EnumBinaryExpression.Equal:
                            // 等于
                            var eqProperty = Expression.PropertyOrField(entityParameter, p.Name);//object Name
                            // The constant is converted to the member's type, because
                            // Expression.Equal throws when the two sides differ. For example, an
                            // int value 5 against a nullable int member becomes (int?)5. Convert
                            // itself throws if no conversion between the types exists.
                            BinaryExpression eqComparison = Expression.Equal(eqProperty, Expression.Convert(Expression.Constant(val), eqProperty.Type));
                            // Each match is ANDed onto the starter, so parameters {Name="a",
                            // Age=3} add x.Name == "a" and x.Age == 3 as two joined conditions.
                            expressionStarter = expressionStarter.And(Expression.Lambda<Func<TEntity, bool>>(eqComparison, entityParameter));
                            break;
                        case EnumBinaryExpression.Contains:
                            // 模糊查询
                            var containsProperty = Expression.PropertyOrField(entityParameter, p.Name);//object Name
                            // Resolves string.Contains(string), so the entity member must be a
                            // string. Expression.Constant with an explicit string type also throws
                            // if val is not a string.
                            MethodInfo method = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                            ConstantExpression containsValue = Expression.Constant(val, typeof(string));//目标值
                            MethodCallExpression containsCall = Expression.Call(containsProperty, method, containsValue);
                            expressionStarter = expressionStarter.And(Expression.Lambda<Func<TEntity, bool>>(containsCall, entityParameter));
                            break;
                        // The greater-than and less-than operators have no branch in the predicate
                        // builder, so such properties add nothing here.
                        default:
                            break;
                    }
                }
            }
            // If no property qualifies, the starter comes back as it was passed in.
            return expressionStarter;
        }

        #region --------获取属性类型(默认等于)--------
        /// <summary>
        /// 获取属性类型
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        private static EnumBinaryExpression GetComparison(System.Reflection.PropertyInfo property)
        {
            // GetCustomAttribute returns null when the attribute is absent, which the next line
            // turns into Equal. It throws AmbiguousMatchException if more than one such attribute
            // is applied.
            var attribute = (BinaryExpressionAttribute)Attribute.GetCustomAttribute(property, typeof(BinaryExpressionAttribute));
            return attribute?.EnumBinaryExp ?? EnumBinaryExpression.Equal;
        }
        #endregion

        /// <summary>
        /// 转义字符串字面量
        /// </summary>
        private static string EscapeLiteral(object val, DatabaseType databaseType)
        {
            // Single quotes are doubled, so it's becomes 'it''s' inside the literal. For MySQL,
            // backslashes are doubled first, since MySQL treats a backslash as an escape in string
            // literals by default. Doing this before the quote step leaves the added quotes
            // untouched.
            var text = val.ToString();
            if (databaseType == DatabaseType.MySql)
            {
                text = text.Replace("\\", "\\\\");
            }
            return text.Replace("'", "''");
        }

        /// <summary>
        /// 根据属性相关拼接表达式
        /// </summary>
        /// <typeparam name="Parameters"></typeparam>
        /// <param name="sqlWhere"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string GetWhereSql<Parameters>(this string sqlWhere, Parameters parameters, DatabaseType databaseType=DatabaseType.Oracle)
        {
            // The name check below looks up the same type the properties come from, so in effect
            // only the null test filters properties.
            var parametersType = typeof(Parameters);

            // Each non-null property becomes one clause that uses the property name as the column
            // name and starts with " AND ". For the result to parse, sqlWhere is expected to
            // already hold a condition such as "WHERE 1=1".
            foreach (var p in typeof(Parameters).GetProperties())
            {
                var val = p.GetValue(parameters, null);

                if (val != null && parametersType.GetProperty(p.Name) != null)
                {
                    // 判断表达式类型
                    EnumBinaryExpression comparison = GetComparison(p);
                    switch (comparison)
                    {
                        case EnumBinaryExpression.Equal:
                            // Types are detected by the lowercased full type name, so both
                            // DateTime and Nullable<DateTime> match, because the nullable's full
                            // name embeds System.DateTime. The "int32" test below behaves the same
                            // way.
                            if (p.PropertyType.FullName.ToLower().Contains("datetime"))
                            {
                                if (databaseType == DatabaseType.Oracle)
                                {
                                    // Only the yyyy-MM-dd part is sent, so any time of day in val
                                    // is dropped before comparing.
                                    sqlWhere += $@" AND {p.Name}=TO_DATE('{val.ObjToDate().ToString("yyyy-MM-dd")}','YYYY-MM-DD')";
                                }
                                else if (databaseType == DatabaseType.MySql)
                                {
                                    sqlWhere += $@" AND {p.Name}='{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                                }
                                else if (databaseType == DatabaseType.SqlServer)
                                {
                                    sqlWhere += $@" AND {p.Name}='{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                                }

                            }
                            else if (p.PropertyType.FullName.ToLower().Contains("int32"))
                            {
                                // Null column values become 0 before comparing, so a filter value
                                // of 0 also matches rows where the column is null. The number is
                                // written in quotes, which leaves the database to convert it
                                // implicitly.
                                if (databaseType == DatabaseType.Oracle)
                                {
                                    // nvl函数：NVL函数的功能是把NULL转换为一个具体的值
                                    sqlWhere += $@" AND NVL({p.Name},0)='{val}'";
                                }
                                else if (databaseType == DatabaseType.MySql)
                                {
                                    // Mysql没有nvl函数，如果是数值类型，则把转换为0
                                    sqlWhere += $@" AND IFNULL({p.Name},0)='{val}'";
                                }
                                else if (databaseType == DatabaseType.SqlServer)
                                {
                                    sqlWhere += $@" AND ISNULL({p.Name},0)='{val}'";
                                }
                            }
                            else
                            {
                                // Any other type is compared as a quoted literal of
                                // val.ToString(), so a bool, for example, is written as True.
                                sqlWhere += $@" AND {p.Name}='{EscapeLiteral(val, databaseType)}'";
                            }
                            break;
                        case EnumBinaryExpression.Contains:
                            // 模糊查询
                            sqlWhere += $@" AND {p.Name} like '%{EscapeLiteral(val, databaseType)}%'";
                            break;
                        case EnumBinaryExpression.GreaterThan:
                            // 大于
                            if ((p.PropertyType.FullName.ToLower().Contains("datetime")) && (databaseType == DatabaseType.Oracle))
                            {
                                // The column is the property name uppercased with every "BEG"
                                // removed, so BegDate maps to column DATE. The Oracle branch runs
                                // only for date properties. The MySQL and SQL Server branches run
                                // for any type and always format val through ObjToDate.
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("BEG", "")} > TO_DATE('{val.ObjToDate().ToString("yyyy-MM-dd")}','YYYY-MM-DD')";
                            }
                            else if (databaseType == DatabaseType.MySql)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("BEG", "")} > '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            else if (databaseType == DatabaseType.SqlServer)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("BEG", "")} > '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            break;
                        case EnumBinaryExpression.GreaterThanOrEqual:
                            // 大于等于
                            if ((p.PropertyType.FullName.ToLower().Contains("datetime")) && (databaseType == DatabaseType.Oracle))
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("BEG", "")} >= TO_DATE('{val.ObjToDate().ToString("yyyy-MM-dd")}','YYYY-MM-DD')";
                            }
                            else if (databaseType == DatabaseType.MySql)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("BEG", "")} >= '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            else if (databaseType == DatabaseType.SqlServer)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("BEG", "")} >= '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            break;
                        case EnumBinaryExpression.LessThan:
                            // 小于
                            if ((p.PropertyType.FullName.ToLower().Contains("datetime")) && (databaseType == DatabaseType.Oracle))
                            {
                                // The less-than family removes "END" instead, so EndDate also maps
                                // to DATE. Paired with BegDate under a greater-than attribute, it
                                // forms a range on one column.
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} < TO_DATE('{val.ObjToDate().ToString("yyyy-MM-dd")}','YYYY-MM-DD')";
                            }
                            else if (databaseType == DatabaseType.MySql)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} < '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            else if (databaseType == DatabaseType.SqlServer)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} < '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            break;
                        case EnumBinaryExpression.LessThanOrEqual:
                            // 小于等于
                            if ((p.PropertyType.FullName.ToLower().Contains("datetime")) && (databaseType == DatabaseType.Oracle))
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} <= TO_DATE('{val.ObjToDate().ToString("yyyy-MM-dd")}','YYYY-MM-DD')";
                            }
                            else if (databaseType == DatabaseType.MySql)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} <= '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            else if (databaseType == DatabaseType.SqlServer)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} <= '{val.ObjToDate().ToString("yyyy-MM-dd")}'";
                            }
                            break;
                        case EnumBinaryExpression.LessThanAdd:
                            // 小于,上一天(继续加一天)
                            if ((p.PropertyType.FullName.ToLower().Contains("datetime")) && (databaseType == DatabaseType.Oracle))
                            {
                                // Adds one day and then uses strict less-than, so an end value on
                                // day D yields column < D+1. This keeps rows at any time during D,
                                // whereas LessThanOrEqual compares against midnight at the start
                                // of D.
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} < TO_DATE('{val.ObjToDate().AddDays(+1).ToString("yyyy-MM-dd")}','YYYY-MM-DD')";
                            }
                            else if (databaseType == DatabaseType.MySql)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} < '{val.ObjToDate().AddDays(+1).ToString("yyyy-MM-dd")}'";
                            }
                            else if (databaseType == DatabaseType.SqlServer)
                            {
                                sqlWhere += $@" AND {p.Name.ToUpper().Replace("END", "")} < '{val.ObjToDate().AddDays(+1).ToString("yyyy-MM-dd")}'";
                            }
                            break;
                        // Operators with no branch here leave sqlWhere unchanged.
                        default:
                            break;
                    }
                }
            }
            // With no non-null properties, the input string is returned as given.
            return sqlWhere;
        }
    }
}
