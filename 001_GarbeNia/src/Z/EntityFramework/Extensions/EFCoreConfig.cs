using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using GarbeNia;

#pragma warning disable 1591

namespace Z.EntityFramework.Extensions
{
    /// <summary>A configuration.</summary>
    public static partial class EFCoreConfig
    {
        /// <summary>Context factory.</summary>
        public static Func<DbContext, DbContext> ContextFactory = (context) =>
        {
            // A null context yields null instead of an exception.
            if (context is null)
            {
                return null;
            }

            DbContextOptions options = null;

            var type = context.GetType();
            do
            {
                foreach (var constructorInfo in type.GetConstructors())
                {
                    foreach (var parameterInfo in constructorInfo.GetParameters())
                    {
                        // Matches parameters that can hold a plain DbContextOptions, such as
                        // DbContextOptions or object, and the typed DbContextOptions<TContext>. This
                        // test runs before the DbContext test for each parameter.
                        if (parameterInfo.ParameterType.IsAssignableFrom(typeof(DbContextOptions)) || typeof(DbContextOptions).IsAssignableFrom(parameterInfo.ParameterType))
                        {
                            // Reuses the existing context's configured options.
                            options = (DbContextOptions)Microsoft.EntityFrameworkCore.Infrastructure.AccessorExtensions.GetService<Microsoft.EntityFrameworkCore.Infrastructure.IDbContextOptions>(context);
                            break;
                        }
                        if (parameterInfo.ParameterType.IsAssignableFrom(typeof(DbContext)))
                        {
                            // A constructor that takes a DbContext ends the search and returns the
                            // same instance, not a new one.
                            return context;
                        }
                    }

                    if (options is not null)
                    {
                        break;
                    }
                }

                if (options is not null)
                {
                    break;
                }

                // Walks up from the runtime type and stops before DbContext itself.
                type = type.BaseType;
            } while (type != typeof(DbContext));

#pragma warning disable CA1062
            // Builds the context's runtime type even when the matching constructor was found on a
            // base type.
            return (DbContext)Activator.CreateInstance(context.GetType(), options);
#pragma warning restore CA1062
        };

        /// <summary>
        /// True when the state manager hands its entries to save as IList&lt;IUpdateEntry&gt;, as
        /// EF Core 3 and later do; older versions return a list of internal entries.
        /// </summary>
        internal static readonly bool IsUpdateEntryList = typeof(StateManager).GetMethod("GetEntriesToSave", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.ReturnType == typeof(IList<IUpdateEntry>);

        /// <summary>True when the command batch preparer takes an update adapter (EF Core 3 and later).</summary>
        internal static readonly bool HasUpdateAdapter = typeof(DbContext).Assembly.GetType("Microsoft.EntityFrameworkCore.Update.IUpdateAdapter") != null;

        /// <summary>(Optional) Adds license.</summary>
        /// <param name="licenseName">Name of the license.</param>
        /// <param name="licenseKey"> The license key.</param>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            LicenseManager.AddLicense(licenseName, licenseKey);
        }

        /// <summary>True to validate license.</summary>
        /// <param name="provider">(Optional) The provider.</param>
        /// <returns>A bool.</returns>
        public static bool ValidateLicense(ProviderType provider = ProviderType.SqlServer)
        {
            return LicenseManager.ValidateLicense(provider: provider);
        }

        /// <summary>True to validate license.</summary>
        /// <param name="errorMessage">Message describing the error.</param>
        /// <param name="provider">    (Optional) The provider.</param>
        /// <returns>A bool.</returns>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
        {
            return LicenseManager.ValidateLicense(out errorMessage, provider);
        }
    }
}
#pragma warning restore 1591
