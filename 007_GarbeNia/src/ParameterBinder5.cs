/// <summary>
/// Hook whose ValueSetter binds parameters through the provider-specific PostgreSQL type setter.
/// </summary>
internal class ParameterBinder5 : CommandHooks {
    public ParameterBinder5() {
        ParameterBinder5 self = this;
        // The delegate is kept in a static field, so it is created once and every later instance
        // reuses that same object.
        System.Action<System.Data.Common.DbParameter, object> action = ParameterBinder5.DelegateCache.BindAction;
        if (action == null) {
            action = new System.Action<System.Data.Common.DbParameter, object>(ProviderParameterSetters.SetDevartPgSqlType);
            ParameterBinder5.DelegateCache.BindAction = action;
        }
        // Each parameter value the hook binds is passed to the provider-specific setter through
        // this delegate.
        self.ValueSetter = action;
    }
    private static class DelegateCache {
        /// <summary>
        /// Null until the first constructor call fills it; all instances share it afterwards.
        /// </summary>
        public static System.Action<System.Data.Common.DbParameter, object> BindAction;
    }
}
