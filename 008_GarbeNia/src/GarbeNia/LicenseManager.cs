/*
 * Keeps a process-wide bag of license name and key pairs and fills it once, in the static
 * constructor, before any other member runs. Pairs from app settings are added at once, while
 * pairs found in appsettings.json are gathered into a list and added only after the file's
 * try/catch ends. Every pair goes through AddLicense, so its placeholder checks, trimming and
 * duplicate skipping apply to configured and manual licenses alike. Validation is handed to
 * LicenseValidator; this class only holds pairs and answers trial questions from their count and
 * the trial expiry time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace GarbeNia
{
    /// <summary>
    /// Represents the LicenseManager of the library. Allows to manually add the license if not specified somewhere else in the application.
    /// </summary>
    public class LicenseManager
    {
        static LicenseManager()
        {
            // Assigned first because the AddLicense calls further down in this constructor
            // enumerate and add to the bag; any exception thrown from here on reaches callers as a
            // TypeInitializationException.
            Licenses = new ConcurrentBag<Tuple<string, string>>();

            bool canReadAppSettings = true;
            try
            {
                // This is a probe read: if reading the configuration throws, the exception is
                // swallowed and every app-settings lookup below is skipped, while the
                // appsettings.json search still runs.
                _ = ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"];
            }
            catch
            {
                canReadAppSettings = false;
            }

            if (canReadAppSettings)
            {
                // Twelve key pairs follow: the same four prefixes written with underscores, then
                // hyphens, then dots. Each pair is added only when both its name and key are
                // non-empty, so a name without a key is silently ignored. The same pair repeated
                // under several spellings is collapsed by the duplicate check in AddLicense.
                var a1 = Convert.ToString(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"]);
                var a2 = Convert.ToString(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    {
                        // Support License.
                        AddLicense(a1, a2);
                    }
                }
                
                // EntityFramework Extensions
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }

                // Dapper Plus
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }
                
                // LinqToSql Plus
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }
                
                // Support License.
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    {
                        // Support License.
                        AddLicense(a1, a2);
                    }
                }

                // EntityFramework Extensions
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }

                // Dapper Plus
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }

                // LinqToSql Plus
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }

            // Support License.
            a1 = Convert.ToString(ConfigurationManager.AppSettings["GarbeNia.LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["GarbeNia.LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    {
                        // Support License.
                        AddLicense(a1, a2);
                    }
                }

                // EntityFramework Extensions
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }

                // Dapper Plus
                a1 = Convert.ToString(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }

                // LinqToSql Plus
                a1 = Convert.ToString(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseName"]);
                a2 = Convert.ToString(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseKey"]);
                if ((!string.IsNullOrEmpty(a1)))
                {
                    if ((!string.IsNullOrEmpty(a2)))
                    { AddLicense(a1, a2); }
                }
            }
            
            // Appsettings.json
            var licensesFound = new List<Tuple<string, string>>();
            // This is an opt-out marker: if this text appears anywhere in the JSON file, in any
            // letter case, the constructor returns before tokenizing, so no JSON licenses are
            // added; pairs already taken from app settings stay.
            var z = "DRALAVELProjects_DisableLicenseFromJson";
            try
            {

                // The working directory is tried first. Only when no file exists there does the
                // search fall back to the entry assembly's folder; that assembly can be null and
                // its Location empty, hence both checks.
                var f = Directory.GetCurrentDirectory() + "/appsettings.json";
                if (!File.Exists(f))
                {
                    var assembly = Assembly.GetEntryAssembly();
                    if (assembly != null)
                    {
                        if (!string.IsNullOrEmpty(assembly.Location))
                        { f = Path.GetDirectoryName(assembly.Location) + "/appsettings.json"; }
                    }
                }

                if (File.Exists(f))
                {
                    var txt = File.ReadAllText(f);
                    if ((!string.IsNullOrEmpty(txt)))
                    {
                        // This is a plain substring test on the raw text, so the marker counts
                        // whether it appears as a key, as a value or anywhere else in the file.
                        if (txt.ToLowerInvariant().Contains(z.ToLowerInvariant()))
                        { return; }

                        var tokens = TokenLexer.Tokenize(txt);
                        if (tokens != null)
                        {
                            if (tokens.Count > 0)
                            {
                                // This local function captures tokens and licensesFound. It asks
                                // TokenFinder for the braced block tied to productName and reads
                                // the values after LicenseName and LicenseKey inside it; a missing
                                // block, or a block lacking either value, adds nothing.
                                void AddLicenseFromJson(string productName)
                                {
                                    string licenceName = null;
                                    string licenseKey = null;

                                    var licenseTokens = TokenFinder.FindBracedBlock(tokens, productName);
                                    if (licenseTokens != null)
                                    {
                                        licenceName = TokenFinder.FindValueAfterToken(licenseTokens, "LicenseName");
                                        licenseKey = TokenFinder.FindValueAfterToken(licenseTokens, "LicenseKey");
                                        if (licenceName != null)
                                        {
                                            if (licenseKey != null)
                                            { licensesFound.Add(new Tuple<string, string>(licenceName, licenseKey)); }
                                        }
                                    }
                                }

                                // The same twelve prefixes as in app settings are searched, so one
                                // file may hold several sections, and every complete one is
                                // collected.
                                AddLicenseFromJson("Z_BulkOperations");
                                AddLicenseFromJson("Z_EntityFramework_Extensions");
                                AddLicenseFromJson("Z_Dapper_Plus");
                                AddLicenseFromJson("Z_LinqToSql_Plus");

                                AddLicenseFromJson("Z-BulkOperations");
                                AddLicenseFromJson("Z-EntityFramework-Extensions");
                                AddLicenseFromJson("Z-Dapper-Plus");
                                AddLicenseFromJson("Z-LinqToSql-Plus");

                                AddLicenseFromJson("GarbeNia");
                                AddLicenseFromJson("Z.EntityFramework.Extensions");
                                AddLicenseFromJson("SelnoRen.Plus");
                                AddLicenseFromJson("Z.LinqToSql.Plus");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure while locating, reading or tokenizing the file is swallowed,
                // and whatever pairs were already collected are still added below. Only a message
                // starting with "Unsupported character" becomes a new exception, which names the
                // opt-out marker.
                if (!(ex.Message is null))
                {
                    if (ex.Message.StartsWith("Unsupported character"))
                    { throw new Exception("Oops! The `appsettings.json` file Oops! The `appsettings.json` contains unknown characters. You can disable the DRALAVEL Projects validation from the json file by adding anywhere the following key/value: \"" + z + "\" : \"1\"." + ExceptionMessage.PleaseReportTheIssue15()); }
                }
            }

            // This runs outside the try, so exceptions from AddLicense, such as the placeholder
            // checks, are not swallowed by the catch above. The values are checked for emptiness
            // again because only null was ruled out when they were collected.
            licensesFound.ForEach(l =>
            {
                if ((!string.IsNullOrEmpty(l.Item1)))
                {
                    if ((!string.IsNullOrEmpty(l.Item2)))
                    {
                        // Support License.
                        AddLicense(l.Item1, l.Item2);
                    }
                }
            });
        }
        
        /// <summary>
        /// Validates the license. Specificy the provider, the default is SqlServer. Returns true or false.
        /// </summary>
        /// <param name="provider">The database provider.</param>
        /// <returns>true or false</returns>
        public static bool ValidateLicense(ProviderType provider = ProviderType.SqlServer)
        {
            // Both shorter overloads pass null for isEntityFramework, isDapper and isLinqToSql,
            // whereas the five-argument overload passes the caller's values; all three pass true
            // as the last argument.
            return LicenseValidator.ValidateLicense(out _, provider, null, null, null, true);
        }

        /// <summary>
        /// Validates the license is valid. Returns true or false and an error message.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="provider">The database provider.</param>
        /// <returns>true or false</returns>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
        {
            return LicenseValidator.ValidateLicense(out errorMessage, provider, null, null, null, true);
        }

        /// <summary>
        /// Validates the license is valid. Returns true or false and an error message.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="provider">The database provider.</param>
        /// <param name="isEntityFramework">Indicates whether a license for the Entity Framework Extensions is required.</param>
        /// <param name="isDapper">Indicates whether a license for Dapper is required.</param>
        /// <param name="isLinqToSql">Indicates whether a license for LinqToSql is required.</param>
        /// <returns>true or false</returns>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider, bool isEntityFramework, bool isDapper, bool isLinqToSql)
        {
            return LicenseValidator.ValidateLicense(out errorMessage, provider, isEntityFramework, isDapper, isLinqToSql, true);
        }

        /// <summary>
        /// Indicates whether is in trial mode
        /// </summary>
        /// <returns>tru or false</returns>
        public static bool IsTrialMode()
        {
            // Trial mode means that no pair is held and the expiry time has not been reached.
            // Adding any pair ends trial mode, valid or not, because IsLicenseAdded only counts
            // entries.
            return IsLicenseAdded() == false && IsTrialExpired() == false;
        }

        /// <summary>
        /// Indicates whether the trial already expired.
        /// </summary>
        /// <returns>tru or false</returns>
        public static bool IsTrialExpired()
        {
            // Compares the local time inclusively: at the exact expiration instant the trial
            // already counts as expired.
            return DateTime.Now >= LicenseValidator.GetTrialExpirationTime();
        }

        /// <summary>
        /// Return true if there's already at least one License.
        /// </summary>
        /// <returns>true or false</returns>
        public static bool IsLicenseAdded()
        {
            // we don't check the valiidty of the License Name and Key
            return Licenses.Count > 0;
        }

        /// <summary>
        /// Adds a new license
        /// </summary>
        /// <param name="licenseName">The license name.</param>
        /// <param name="licenseKey">The license key.</param>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            // we clear the license
            if (licenseName.Equals("ClearLicense"))
            {
                // The sentinel name "ClearLicense" swaps in a fresh bag instead of emptying the
                // old one and resets the validator's state. It returns before the trial and
                // placeholder checks, so the key is ignored and clearing works even while the
                // trial is enabled.
                Licenses = new ConcurrentBag<Tuple<string, string>>();
                LicenseValidator.ResetValidation();
                return;
            }

            // Once LicenseValidator reports the trial as enabled, every further pair is refused.
            if (LicenseValidator.IsTrialEnabled)
            { throw new Exception("The trial is enabled, a license cannot be added once the trial is enabled." + ExceptionMessage.ContactUsForMoreInformation()); }

            // Placeholder text is rejected case-insensitively, with or without brackets:
            // "LicenseName" and "[licensename]" both throw, as do the matching forms of the key.
            if (licenseName.Equals("licensename", StringComparison.OrdinalIgnoreCase) || licenseName.Equals("[licensename]", StringComparison.OrdinalIgnoreCase))
            { throw new Exception("The License name cannot be the placeholder '[licenseName]. Make sure to use the license name provided."); }
            if (licenseKey.Equals("licensekey", StringComparison.OrdinalIgnoreCase) || licenseKey.Equals("[licensekey]", StringComparison.OrdinalIgnoreCase))
            { throw new Exception("The License key cannot be the placeholder '[licenseKey]. Make sure to use the license key provided."); }

            // Whitespace-only values pass these checks and are stored as empty strings once
            // trimmed below.
            if (string.IsNullOrEmpty(licenseName)) { throw new Exception("The License Name cannot be null or empty."); }
            if (string.IsNullOrEmpty(licenseKey)) { throw new Exception("The License Key cannot be null or empty."); }

            // Skip existing
            foreach (var existingLoggedInUserName in Licenses)
            {
                // Duplicates are matched on the trimmed input against entries already stored
                // trimmed, using case-sensitive equality. For example, " abc " with key "k" is
                // skipped when ("abc", "k") is already held.
                if (existingLoggedInUserName.Item1 == licenseName.Trim())
                {
                    if (existingLoggedInUserName.Item2 == licenseKey.Trim())
                    { return; }
                }
            }

            // Both parts are stored trimmed, which keeps the duplicate check above consistent.
            Licenses.Add(new Tuple<string, string>(licenseName.Trim(), licenseKey.Trim()));
        }

        /// <summary>
        /// Contains the license information.
        /// </summary>
        internal static ConcurrentBag<Tuple<string, string>> Licenses;
    }
}
