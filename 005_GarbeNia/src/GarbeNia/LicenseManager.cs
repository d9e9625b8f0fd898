/*
 * Gathers license name and key pairs when the type is first used, from application settings and
 * then from an `appsettings.json` file, and exposes methods to add, count, clear and validate
 * them. The static constructor reads fixed key pairs through ConfigurationManager, tokenizes the
 * JSON file and pulls LicenseName and LicenseKey values out of named blocks via LoadLicense, then
 * passes every pair found through AddLicense. Licenses is the one shared store, and AddLicense is
 * the only place that appends to it. The ValidateLicense overloads and the trial checks delegate
 * to LicenseChecker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Z.Internal.CodeAnalysis.CSharp;

namespace GarbeNia
{
    /// <summary>
    /// Manage the licenses.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Holds trimmed (name, key) pairs; a concurrent bag lets several threads add at once.
        /// AddLicense with the name "ClearLicense" swaps in a new empty bag rather than emptying
        /// this one.
        /// </summary>
        internal static ConcurrentBag<Tuple<string, string>> Licenses = new ConcurrentBag<Tuple<string, string>>();

        /// <summary>
        /// Runs once, before the first use of any static member, so licenses from configuration are
        /// already stored when user code first calls AddLicense or ValidateLicense. An exception
        /// thrown here reaches the caller wrapped in a TypeInitializationException, and the type
        /// cannot be used afterwards.
        /// </summary>
        static LicenseManager()
        {
            // Load from the app.config
            bool isAppConfigSupported = true;
            // Probes the settings once. On platforms where ConfigurationManager cannot read
            // settings this throws, and every app.config lookup below is then skipped instead of
            // failing.
            try
            {
                // The value is discarded; only whether the read throws matters.
                var _ = ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"];
            }
            catch
            {
                // Swallowing the error is what lets the JSON source below still be tried.
                isAppConfigSupported = false;
            }

            // Nothing here throws for missing keys: a key that is not present reads as null and is
            // ignored.
            if (isAppConfigSupported)
            {
                // A pair is added only when both its name and its key are non-empty, so a name
                // without a key is silently dropped. Each prefix is checked in underscore, hyphen
                // and dot spellings; if several spellings hold the same pair, AddLicense's
                // duplicate check keeps a single copy.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"], ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"], ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"], ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseName"], ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseKey"]);

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseName"], ConfigurationManager.AppSettings["Z-BulkOperations-LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseName"], ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseName"], ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseName"], ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseKey"]);

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["GarbeNia.LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["GarbeNia.LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["GarbeNia.LicenseName"], ConfigurationManager.AppSettings["GarbeNia.LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseName"], ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseName"], ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseKey"]);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseName"]) && (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseKey"])))
                    AddLicense(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseName"], ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseKey"]);
            }

            // Load from `appsettings.json`
            var licensesFromAppsettingsJson = new List<Tuple<string,string>>();

            // If this marker appears anywhere in the JSON text, the JSON source is skipped
            // entirely.
            string disableLicenseFromFromJsonKey = "QuaroRix_DisableLicenseFromJson";

            // Any failure in this block other than the unsupported character case is swallowed, so
            // a missing, locked or unparsable file simply contributes no licenses.
            try
            {
                // Try to read the `appsettings.json` file to load the license name and key.
                var appsettingsPath = Directory.GetCurrentDirectory() + "/appsettings.json";
                // The current directory is tried first. When no file is found there, the directory
                // of the entry assembly is used instead.
                if (!File.Exists(appsettingsPath))
                {
                    // The current directory will fail when hosting the app on IIS
                    var entryAssembly = Assembly.GetEntryAssembly();
                    // The entry assembly can be null and its Location can be empty under some
                    // hosts, so both are checked before building a path.
                    if (entryAssembly != null && !string.IsNullOrEmpty(entryAssembly.Location))
                    {
                        appsettingsPath = Path.GetDirectoryName(entryAssembly.Location) + "/appsettings.json";
                    }
                }

                // Checked again because the fallback path may not exist either, or may never have
                // been assigned.
                if (File.Exists(appsettingsPath))
                {
                    string text = File.ReadAllText(appsettingsPath);
                    if (!string.IsNullOrEmpty(text))
                    {
                        // A case-insensitive substring test over the whole text, so the marker
                        // disables loading whether it appears as a key or as a value.
                        if (!text.ToLowerInvariant().Contains(disableLicenseFromFromJsonKey.ToLowerInvariant()))
                        {
                            List<TokenInfo> tokens = null;

                            tokens = Lexer.Tokenize(text);

                            // A null or empty token list means no prefix lookups are attempted.
                            if (tokens != null && tokens.Count > 0)
                            {
                                // Each prefix is looked up independently and its pair is only
                                // collected here. Adding waits until after the try block.
                                LoadLicense("Z_BulkOperations", tokens, licensesFromAppsettingsJson);
                                LoadLicense("Z.EntityFramework.Extensions", tokens, licensesFromAppsettingsJson);

                                LoadLicense("Z_LinqToSql_Plus", tokens, licensesFromAppsettingsJson);
                                LoadLicense("SelnoRen.Plus", tokens, licensesFromAppsettingsJson);

                                LoadLicense("Z-LinqToSql-Plus", tokens, licensesFromAppsettingsJson);
                                LoadLicense("Z_EntityFramework_Extensions", tokens, licensesFromAppsettingsJson);
                                LoadLicense("Z-BulkOperations", tokens, licensesFromAppsettingsJson);
                                LoadLicense("Z-Dapper-Plus", tokens, licensesFromAppsettingsJson);
                                LoadLicense("Z-EntityFramework-Extensions", tokens, licensesFromAppsettingsJson);

                                LoadLicense("GarbeNia", tokens, licensesFromAppsettingsJson);
                                LoadLicense("Z_Dapper_Plus", tokens, licensesFromAppsettingsJson);
                                LoadLicense("Z.LinqToSql.Plus", tokens, licensesFromAppsettingsJson);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures whose message starts with "Unsupported character" are rethrown.
                // The new message names the marker key that turns this JSON source off.
                if (ex.Message != null && ex.Message.StartsWith("Unsupported character"))
                {
                    throw new Exception("Oops! The `appsettings.json` file Oops! The `appsettings.json` contains unknown characters. You can disable the DRALAVEL Projects validation from the json file by adding anywhere the following key/value: \"" + disableLicenseFromFromJsonKey + "\" : \"1\"." + ExceptionMessage.PleaseReportTheIssue15());
                }
            }


            // Adding happens outside the try so that exceptions from AddLicense, such as a
            // placeholder name or an enabled trial, are not swallowed by the catch above and
            // instead surface from the type initializer.
            licensesFromAppsettingsJson.ForEach(x =>
            {
                // LoadLicense only rejects nulls, so empty strings taken from the JSON are
                // filtered here.
                if (!string.IsNullOrEmpty(x.Item1) && !string.IsNullOrEmpty(x.Item2))
                    AddLicense(x.Item1, x.Item2);
            });
        }

        /// <summary>
        /// Asks ErrorCodes for the tokens of the block named by the prefix, then reads the values
        /// that follow the "LicenseName" and "LicenseKey" tokens. When the block is missing or
        /// either value is null, nothing is appended.
        /// </summary>
        private static void LoadLicense(string licenseNamePrefix, List<TokenInfo> tokens, List<Tuple<string, string>> licensesFromAppsettingsJson)
        {
            var licenseTokens = ErrorCodes.GetBlockTokens(tokens, licenseNamePrefix);

            if (licenseTokens != null)
            {
                var licNameFromJson = ErrorCodes.GetValueAfter(licenseTokens, "LicenseName");
                var licKeyFromJson = ErrorCodes.GetValueAfter(licenseTokens, "LicenseKey");

                if (licNameFromJson != null)
                {
                    if (licKeyFromJson != null)
                    {
                        licensesFromAppsettingsJson.Add(new Tuple<string, string>(licNameFromJson, licKeyFromJson));
                    }
                }
            }
        }


        /// <summary>
        /// Validate license for all versions
        /// </summary>
        /// <returns></returns>
        public static bool ValidateLicense(ProviderType provider = ProviderType.SqlServer)
        {
            string errorMessage;
            // Passes null for the three product flags and true as the final argument. The error
            // message is discarded, so callers only learn the boolean result.
            return LicenseChecker.ValidateLicense(out errorMessage, provider, null, null, null, true);
        }

        /// <summary>
        /// Validate license for all versions
        /// </summary>
        /// <param name="errorMessage">Out parameter, valid only if the return value is false</param>
        /// <returns></returns>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
        {
            // Same call as the overload above, but it hands the error message back to the caller.
            return LicenseChecker.ValidateLicense(out errorMessage, provider, null, null, null, true);
        }

        
        /// <summary>
        /// Validate license for all versions
        /// </summary>
        /// <param name="errorMessage">Out parameter, valid only if the return value is false</param>
        /// <param name="isEntityFramework">Validate Entity Framework</param>
        /// <param name="isDapper">Validate Dapper Plus</param>
        /// <param name="isLinqToSql">Validate Linq to SQL</param>
        /// <returns></returns>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider, bool isEntityFramework, bool isDapper, bool isLinqToSql)
        {
            // Passes the caller's product flags explicitly where the other overloads pass null.
            return LicenseChecker.ValidateLicense(out errorMessage, provider, isEntityFramework, isDapper, isLinqToSql, true);
        }

        /// <summary>
        /// Check if no license has been added and the trial has not expired.
        /// </summary>
        /// <returns></returns>
        public static bool IsTrialMode()
        {
            // True only when the store is empty and the trial has not run out. For example, once
            // any pair has been added, this returns false whatever the trial timing is.
            return !IsLicenseAdded() && !IsTrialExpired();
        }

        /// <summary>
        /// Check if the trial has expired.
        /// </summary>
        /// <returns></returns>
        public static bool IsTrialExpired()
        {
            // Compares local time with the trial limit from LicenseChecker. Reaching the limit
            // exactly already counts as expired.
            return DateTime.Now >= LicenseChecker.GetTrialTiming();
        }

        /// <summary>
        /// Check if a license has been added.
        /// </summary>
        /// <returns></returns>
        public static bool IsLicenseAdded()
        {
            // Counts entries only, so any stored pair makes this true, whether or not it would
            // pass validation.
            return Licenses.Count > 0;
        }

        /// <summary>
        /// Add a license for EF-Z, Bulk-Op-Z, Dapper-Z, Linq-Z
        /// 
        /// To load the credentials from the app.config, use the following configuration key name: Z-BulkOperations-LicenseName, Z-BulkOperations-LicenseKey
        /// </summary>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            // This exact, case-sensitive name clears the store and resets the trial, and the key
            // is ignored. The check comes before the trial check, so clearing still works while
            // the trial is enabled.
            if (string.Equals(licenseName, "ClearLicense"))
            {
                Licenses = new ConcurrentBag<Tuple<string, string>>();
                LicenseChecker.ResetTrial();
                return;
            }

            // Any other name throws here while the trial is enabled, even a genuine license.
            if (LicenseChecker.IsTrialEnabled)
            {
                throw new Exception("The trial is enabled, a license cannot be added once the trial is enabled." + ExceptionMessage.ContactUsForMoreInformation());
            }

            // Placeholder checks ignore case and run before the null checks; string.Equals returns
            // false for null, so a null name falls through to the null check below.
            if (string.Equals(licenseName, "licensename", StringComparison.OrdinalIgnoreCase) || string.Equals(licenseName, "[licensename]", StringComparison.OrdinalIgnoreCase))
                throw new Exception("The License name cannot be the placeholder '[licenseName]. Make sure to use the license name provided.");
            if (string.Equals(licenseKey, "licensekey", StringComparison.OrdinalIgnoreCase) || string.Equals(licenseKey, "[licensekey]", StringComparison.OrdinalIgnoreCase))
                throw new Exception("The License key cannot be the placeholder '[licenseKey]. Make sure to use the license key provided.");

            if (string.IsNullOrEmpty(licenseName))
                throw new Exception("The License Name cannot be null or empty.");
            if (string.IsNullOrEmpty(licenseKey))
                throw new Exception("The License Key cannot be null or empty.");

            // Inputs are compared after trimming against the stored trimmed values, using ordinal
            // equality. An identical pair returns without adding anything, while the same name
            // with a different key is stored as a second entry.
            foreach (var license in Licenses)
            {
                if (license.Item1 == licenseName.Trim())
                {
                    if (license.Item2 == licenseKey.Trim())
                    {
                        return;
                    }
                }
            }

            // Stores the trimmed values, so " n " and "n" count as the same license name.
            Licenses.Add(new Tuple<string, string>(licenseName.Trim(), licenseKey.Trim()));
        }
    }
}
