namespace Z.Expressions
{
    /// <summary>
    /// Evaluates C# text with EvalManager.DefaultContext. Registered as a type by
    /// RegisterDefaultAliasUnsafe, so evaluated code can evaluate further text.
    /// </summary>
    public static class Eval
    {
        public static object Execute(string code)
        {
            return EvalManager.DefaultContext.Execute(code);
        }

        public static object Execute(string code, object parameters)
        {
            return EvalManager.DefaultContext.Execute(code, parameters);
        }

        public static object Execute(string code, params object[] parameters)
        {
            return EvalManager.DefaultContext.Execute(code, parameters);
        }

        public static TResult Execute<TResult>(string code)
        {
            return EvalManager.DefaultContext.Execute<TResult>(code);
        }

        public static TResult Execute<TResult>(string code, object parameters)
        {
            return EvalManager.DefaultContext.Execute<TResult>(code, parameters);
        }

        public static TResult Execute<TResult>(string code, params object[] parameters)
        {
            return EvalManager.DefaultContext.Execute<TResult>(code, parameters);
        }
    }
}
