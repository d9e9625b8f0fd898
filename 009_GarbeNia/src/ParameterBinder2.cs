/*
 * Configures the Oracle command builder with SetDevartOracleDbType, a ParameterDbTypeCode of 19
 * and an empty parameter prefix.
 */
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal class ParameterBinder2 : OracleBulkCommandBuilder {
    public ParameterBinder2() {
        this.ParameterTypeSetter = DbParameterBinder.SetDevartOracleDbType;
        ParameterDbTypeCode = 19;
        ParameterPrefix = "";
    }
}
