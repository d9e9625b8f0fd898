/*
 * Flattens an Entity Framework command-tree predicate into property-name/value pairs by recursing
 * through AND nodes and reading each comparison's property and constant. IS NULL nodes add nothing
 * and any other node throws. ModificationState holds one entity's modification data, from set
 * clauses and properties to command tree, SQL and key.
 */
using System;
using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;

internal class PredicateExtractor
{
  public static List<KeyValuePair<string, object>> ExtractPropertyValues(DbExpression expression)
  {
    if (expression is DbAndExpression)
    {
      var expr = (DbAndExpression)expression;

      var list = new List<KeyValuePair<string, object>>();
      var left = ExtractPropertyValues(expr.Left);
      var right = ExtractPropertyValues(expr.Right);
      if (left != null)
        list.AddRange(left);
      if (right != null)
        list.AddRange(right);

      // Gives null rather than an empty list when neither side produced pairs, e.g. (a IS NULL)
      // AND (b IS NULL).
      return list.Count > 0 ? list : null;
    }

    if (expression is DbComparisonExpression)
    {
      var expr = (DbComparisonExpression)expression;

      // The casts require the property on the left and the constant on the right; a reversed
      // comparison throws InvalidCastException.
      DbPropertyExpression left = (DbPropertyExpression)expr.Left;
      DbConstantExpression right = (DbConstantExpression)expr.Right;

      return new List<KeyValuePair<string, object>>()
         {
             new KeyValuePair<string, object>(left.Property.Name, right.Value)
         };
    }

    if (expression is DbIsNullExpression)
    {
      return null;
    }

    throw new Exception("Invalid expression");
  }
}

internal class ModificationState
{
  public object Entity;

  public List<KeyValuePair<int, DbSetClause>> SetClauses;

  public List<EdmProperty> Properties;

  public Dictionary<string, EdmProperty> PropertyMap;

  public byte Flags;

  public List<KeyValuePair<string, object>> Values;

  public string TableName;

  public DbModificationCommandTree CommandTree;

  public string Sql= null;

  public object Key = null;
}
