/*
 * Sets the base generator's parameter binding delegate, an empty parameter prefix and default type
 * code 19.
 */
using System.Data.Common;

internal class ParameterBinder : BulkSqlGenerator3
{
    public ParameterBinder()
    {
        this.ParameterBinder2 = ProviderParameterSetters.SetDevartOracleDbType;
        this.ParameterPrefix = "";
        this.DefaultDbType = 19;
    }
}
