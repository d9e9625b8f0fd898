/*
 * Gathers license name and key pairs from app settings and from an appsettings.json file when the
 * class is first used, and keeps them in one shared static bag. The static constructor sends every
 * pair it finds through AddLicense, which rejects placeholders, empty values and adds during a
 * trial, and skips exact duplicates. The ValidateLicense overloads hand off to LicenseValidator.
 * IsTrialMode and IsTrialExpired combine the bag's count with the validator's trial date.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using GarbeNia.Internal;
using Z.Internal.CodeAnalysis.CSharp;

namespace GarbeNia
{
    public class LicenseManager
    {
        /// <summary>
        /// Shared by all callers, and ConcurrentBag lets several threads add at once. Each entry is
        /// a trimmed name and key pair. ClearLicense replaces the whole bag with a new empty one.
        /// </summary>
        internal static ConcurrentBag<Tuple<string, string>> Licenses = new ConcurrentBag<Tuple<string, string>>();

        /// <summary>
        /// Runs once, before the first use of any static member, so configured licenses are in the
        /// bag before any validation call.
        /// </summary>
        static LicenseManager()
        {
            bool canReadAppSettings = true;
            // Reading one setting first tests whether the configuration system can be read at all.
            // If that read throws, every app settings lookup below is skipped and only the json
            // file is tried.
            try
            {
                var unused = ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"];
            }
            catch
            {
                canReadAppSettings = false;
            }

            if (canReadAppSettings)
            {
                // A pair is added only when both its name setting and its key setting are
                // non-empty, so a name without a key is silently ignored. The same four prefixes
                // repeat in underscore, hyphen and dotted forms.
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"], ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"], ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"], ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseName"], ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseKey"]);


                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseName"], ConfigurationManager.AppSettings["Z-BulkOperations-LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseName"], ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseName"], ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseName"], ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseKey"]);


                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["GarbeNia.LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["GarbeNia.LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["GarbeNia.LicenseName"], ConfigurationManager.AppSettings["GarbeNia.LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseName"], ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseName"], ConfigurationManager.AppSettings["SelnoRen.Plus.LicenseKey"]);

                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseName"]))
                    if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseKey"]))
                        AddLicense(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseName"], ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseKey"]);
            }


            // Json pairs are collected here and added only after the try block. Pairs found before
            // a swallowed failure are therefore still added.
            List<Tuple<string, string>> licenses = new List<Tuple<string, string>>();
			
			// If this text appears anywhere in the file, in any letter case, the file is not
			// tokenized at all.
			var keyDisableLicense = "DRALAVELProjects_DisableLicenseFromJson";

            try
            {
                // The current directory is tried first. The entry assembly's folder is used only
                // when no file exists there and the assembly reports a location.
                var path = Directory.GetCurrentDirectory() + "/appsettings.json";
                if (!File.Exists(path))
                {
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    if (entryAssembly != null && !String.IsNullOrEmpty(entryAssembly.Location))
                        path = Path.GetDirectoryName(entryAssembly.Location) + "/appsettings.json";
                }


                if (File.Exists(path))
                {
                    var text = File.ReadAllText(path);
                    if (!String.IsNullOrEmpty(text))
                    {
                        if (!text.ToLowerInvariant().Contains(keyDisableLicense.ToLowerInvariant()))
                        {

                            List<TokenInfo> tokens = null;

                            // The whole file is tokenized once, and the same token list is
                            // searched for each of the twelve section names.
                            tokens = Tokenizer.Tokenize(text);
                            if (tokens != null && tokens.Count > 0)
                            {
                                // Each call adds at most one pair. A section that lacks either
                                // LicenseName or LicenseKey adds nothing.
                                AddLicenseFromJson("Z_BulkOperations", ref tokens, ref licenses);
                                AddLicenseFromJson("Z_EntityFramework_Extensions", ref tokens, ref licenses);
                                AddLicenseFromJson("Z_Dapper_Plus", ref tokens, ref licenses);
                                AddLicenseFromJson("Z_LinqToSql_Plus", ref tokens, ref licenses);
                                AddLicenseFromJson("Z-BulkOperations", ref tokens, ref licenses);
                                AddLicenseFromJson("Z-EntityFramework-Extensions", ref tokens, ref licenses);
                                AddLicenseFromJson("Z-Dapper-Plus", ref tokens, ref licenses);
                                AddLicenseFromJson("Z-LinqToSql-Plus", ref tokens, ref licenses);
                                AddLicenseFromJson("GarbeNia", ref tokens, ref licenses);
                                AddLicenseFromJson("Z.EntityFramework.Extensions", ref tokens, ref licenses);
                                AddLicenseFromJson("SelnoRen.Plus", ref tokens, ref licenses);
                                AddLicenseFromJson("Z.LinqToSql.Plus", ref tokens, ref licenses);
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Any other exception from reading or parsing the file is swallowed, and the pairs
                // from app settings stay in place.
                if (ex.Message != null)
                {
                    if (ex.Message.StartsWith("Unsupported character"))
                    {
                        // Because this is thrown from a static constructor, callers see it wrapped
                        // in a TypeInitializationException. The class then cannot be used again in
                        // the same app domain.
                        throw new Exception("Oops! The `appsettings.json` file Oops! The `appsettings.json` contains unknown characters. You can disable the DRALAVEL Projects validation from the json file by adding anywhere the following key/value: \"" + keyDisableLicense + "\" : \"1\"." + ExceptionMessage.PleaseReportTheIssue15());
                    }
                }
            }

            // Pairs with an empty name or key are filtered out here, so AddLicense's empty checks
            // never throw from the constructor. A placeholder value, or an add during a trial,
            // would still throw.
            licenses.ForEach(l =>
                {
                    if (!String.IsNullOrEmpty(l.Item1))
                        if (!String.IsNullOrEmpty(l.Item2))
                            AddLicense(l.Item1, l.Item2);
                });
        }

        public static bool ValidateLicense(ProviderType provider = ProviderType.SqlServer)
        {
            return ValidateLicense(out string _, provider);
        }

        /// <summary>
        /// This overload and the one above pass null for all three framework flags; the overload
        /// below passes the caller's flags. The one above discards the error message.
        /// </summary>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
        {
            return LicenseValidator.ValidateLicense(out errorMessage, provider, null, null, null, true);
        }

        public static bool ValidateLicense(out string errorMessage, ProviderType provider, bool isEntityFramework, bool isDapper, bool isLinqToSql)
        {
            return LicenseValidator.ValidateLicense(out errorMessage, provider, isEntityFramework, isDapper, isLinqToSql, true);
        }

        /// <summary>
        /// Any added license ends trial mode. With no license, trial mode lasts until the trial
        /// date is reached.
        /// </summary>
        public static bool IsTrialMode()
        {
            if (IsLicenseAdded())
                return false;

            return !IsTrialExpired();
        }

        public static bool IsTrialExpired()
        {
            var trialDate = LicenseValidator.GetTrialDate();
            // Compares against local DateTime.Now, and the result turns true at the trial date
            // itself, not after it.
            return DateTime.Now >= trialDate;
        }

        public static bool IsLicenseAdded()
        {
            return Licenses.Count > 0;
        }

        public static void AddLicense(string licenseName, string licenseKey)
        {
            // The reserved name ClearLicense empties the bag and resets validation instead of
            // adding a pair. It is checked before the trial rule, so clearing still works during a
            // trial.
            if (licenseName.Equals("ClearLicense"))
            {
                Licenses = new ConcurrentBag<Tuple<string, string>>();
                LicenseValidator.ClearValidation();
                return;
            }

            // Once the validator is in trial mode, every real add throws.
            if (LicenseValidator.IsTrial)
                throw new Exception("The trial is enabled, a license cannot be added once the trial is enabled." + ExceptionMessage.ContactUsForMoreInformation());

            // The placeholder checks ignore case but compare the untrimmed value, so " licensename
            // " with surrounding spaces is not caught.
            if (licenseName.Equals("licensename", StringComparison.OrdinalIgnoreCase) || licenseName.Equals("[licensename]", StringComparison.OrdinalIgnoreCase))
                throw new Exception("The License name cannot be the placeholder '[licenseName]. Make sure to use the license name provided.");

            if (licenseKey.Equals("licensekey", StringComparison.OrdinalIgnoreCase) || licenseKey.Equals("[licensekey]", StringComparison.OrdinalIgnoreCase))
                throw new Exception("The License key cannot be the placeholder '[licenseKey]. Make sure to use the license key provided.");

            if (String.IsNullOrEmpty(licenseName))
                throw new Exception("The License Name cannot be null or empty.");

            if (String.IsNullOrEmpty(licenseKey))
                throw new Exception("The License Key cannot be null or empty.");

            // Duplicates are matched on the trimmed name and key with exact, case-sensitive
            // equality. The same name with a different key is stored as a second pair.
            foreach (var tuple in Licenses)
            {
                if (tuple.Item1 == licenseName.Trim())
                {
                    if (tuple.Item2 == licenseKey.Trim())
                        return;
                }
            }

            // Values are stored trimmed, so "  Name " and "Name" with the same key count as one
            // license.
            Licenses.Add(new Tuple<string, string>(licenseName.Trim(), licenseKey.Trim()));
        }

        /// <summary>
        /// Finds the section named by jsonKey in the token list. It appends a pair only when both
        /// LicenseName and LicenseKey come back non-null. Empty strings pass here and are filtered
        /// out later by the constructor.
        /// </summary>
        static void AddLicenseFromJson(String jsonKey, ref List<TokenInfo> tokens, ref List<Tuple<string, string>> licensesToInstialize)
        {

            String name = null, key = null;

            List<TokenInfo> j = Utils.GetToken(tokens, jsonKey);
            if (j != null)
            {
                name = Utils.GetTokenValue(j, "LicenseName");
                key = Utils.GetTokenValue(j, "LicenseKey");

                if (name != null && key != null)
                {
                    licensesToInstialize.Add(new Tuple<string, string>(name, key));
                }
            }

        }
    }
}
