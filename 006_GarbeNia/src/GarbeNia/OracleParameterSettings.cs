/*
 * Sets up Oracle command building: a provider-specific value setter, no parameter-name prefix, and
 * output type code 19.
 */
using System.Data.Common;
using GarbeNia;

namespace GarbeNia
{
    internal class OracleParameterSettings : BulkCommandBuilder
    {
        public OracleParameterSettings()
        {
            bindParameterValue = ProviderParameterSetters.SetDevartOracleDbType;
            parameterPrefix = "";
            outputTypeCode = 19;
        }
    }
}
