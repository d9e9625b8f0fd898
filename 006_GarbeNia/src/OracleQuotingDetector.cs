/*
 * Reports whether a Devart Oracle EF6 provider setting disables quoting by reading the static
 * chain Instance.Workarounds.DisableQuoting through reflection. The first call compiles that chain
 * into a cached getter, and later calls only invoke it.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

internal class OracleQuotingDetector
{
    private static Func<bool> _disableQuotingGetter;

    public static bool IsOracleQuotingDisabled()
    {
        if (_disableQuotingGetter == null)
        {
            try
            {
                var instance = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(p => p.GetName().Name == "Devart.Data.Oracle.Entity.EF6")
                    .GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig")
                    .GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);


                // A null target makes this a static property access.
                var exInstance = Expression.Property(null, instance);

                var exWork = Expression.Property(exInstance, exInstance.Type.GetProperty("Workarounds"));
                var exDisableQuoting = Expression.Property(exWork, exWork.Type.GetProperty("DisableQuoting"));

                _disableQuotingGetter = Expression.Lambda<Func<bool>>(exDisableQuoting).Compile();
            }
            catch (Exception)
            {
                // Any failure while building caches a getter that returns false, so the lookup is
                // not retried. Failures include the assembly not being loaded, two assemblies
                // matching, or a missing type or property.
                _disableQuotingGetter = () => false;
            }
        }

        return _disableQuotingGetter();
    }
}
