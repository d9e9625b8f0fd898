/*
 * Binder whose constructor assigns ProviderParameterBinders.SetDevartPgSqlType as the inherited
 * NpgsqlDbTypeSetter.
 */
using System;
using System.Data.Common;

class ParameterBinder: ParameterBinderBase2
{
	public ParameterBinder()
	{
		this.NpgsqlDbTypeSetter = new Action<DbParameter, Object>(ProviderParameterBinders.SetDevartPgSqlType);
	}
}
