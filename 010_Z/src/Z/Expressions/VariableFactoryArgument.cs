namespace Z.Expressions
{
    /// <summary>
    /// What EvalContext.VariableFactory receives for a name the expression uses and nothing else
    /// defines. The factory sets IsHandled and Value; with IsExpressionValue, Value is an
    /// Expression used as is, otherwise a value whose runtime type becomes the variable's type.
    /// </summary>
    public class VariableFactoryArgument
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public bool IsHandled { get; set; }

        public bool IsExpressionValue { get; set; }
    }
}
