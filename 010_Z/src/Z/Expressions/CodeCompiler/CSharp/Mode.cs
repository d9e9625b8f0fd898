namespace Z.Expressions.CodeCompiler.CSharp
{
    /// <summary>
    /// Where ConstantFolder.CreateDelegateLambda finds the parameters and the body of a lambda:
    /// Action and Function in the '=>' node's Left and Right, Method in the node's Right (a
    /// delegate assigned to a variable), LinqLambda in the node itself (a method defined in the
    /// code, whose first parameter may stand for 'this').
    /// </summary>
    internal enum Mode
    {
        Action,
        Function,
        Method,
        LinqLambda
    }
}
