using System;
using System.Data.Common;

/// <summary>
/// Internal use only.
/// </summary>
internal class OracleDefaultOptions : BulkOperationRunner
{
    /// <summary>
    /// Internal use only.
    /// </summary>
    public OracleDefaultOptions()
    {
    }
}

/// <summary>
/// Internal use only.
/// </summary>
internal class OracleParameterBinder : OracleBulkCommandBuilder
{
    /// <summary>
    /// Internal use only.
    /// </summary>
    public OracleParameterBinder()
    {
        // This setter assigns each parameter's provider-specific type when values are bound.
        ParameterTypeSetter = new Action<DbParameter, object>(DbParameterBinder.SetOracleManagedDbType);
        // Oracle names parameters with a colon, as in ":p0".
        ParameterPrefix = ":";
        ParameterDbTypeCode = 112;
    }
}
