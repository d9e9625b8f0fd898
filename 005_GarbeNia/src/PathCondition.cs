/// <summary>
/// Pairs an enabled flag with a lambda expression, each read and written through a property backed
/// by an internal field.
/// </summary>
internal class PathCondition
{
    internal bool IsEnabled;
    internal System.Linq.Expressions.LambdaExpression ExpressionValue;

    public bool Enabled
    {
        get => this.IsEnabled;
        set => this.IsEnabled = value;
    }

    public System.Linq.Expressions.LambdaExpression Expression
    {
        get => this.ExpressionValue;
        set => this.ExpressionValue = value;
    }
}
