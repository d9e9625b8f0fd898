using System.Linq.Expressions;

/// <summary>
/// Rewrites an expression tree so that one parameter node is replaced by another wherever it
/// appears.
/// </summary>
internal class ParameterReplacer : ExpressionVisitor
{
  private readonly ParameterExpression _searchEx;
  private readonly ParameterExpression _replaceEx;

  public ParameterReplacer(ParameterExpression searchEx, ParameterExpression replaceEx)
  {
    this._searchEx = searchEx;
    this._replaceEx = replaceEx;
  }

  protected override Expression VisitParameter(ParameterExpression node)
  {
    // The match is by reference, so a different parameter with the same name and type is left as
    // is.
    if (node != this._searchEx)
      return node;
    return this._replaceEx;
  }
}
