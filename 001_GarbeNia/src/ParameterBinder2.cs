/// <summary>
/// Sets up the inherited parameter value setter to call ParameterBinding.SetDbType, building that
/// delegate once and caching it in a static field for later instances.
/// </summary>
internal class ParameterBinder2 : BulkSqlBuilder2 {
	public ParameterBinder2() {
		var vt = this;
		var vt0 = BinderCache.parameterBinder;
		if (vt0 == null) {
			vt0 = new System.Action<System.Data.Common.DbParameter, object>(ParameterBinding.SetDbType);
			BinderCache.parameterBinder = vt0;
		}
		// Every parameter this builder creates gets its value through ParameterBinding.SetDbType.
		vt.ParameterValueSetter = vt0;
	}

	private static class BinderCache {
		/// <summary>
		/// Starts null; the first construction fills it, and later constructions reuse the stored
		/// delegate.
		/// </summary>
		public static System.Action<System.Data.Common.DbParameter, object> parameterBinder;
	}
}
