using BRIVOVIO.Common.Helpers;
using Microsoft.AspNetCore.Cors.Infrastructure;
using System;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class CorsPolicyParamExtensions
    {
        /// <summary>
        /// Adds to options one named policy per CorsPolicyParam in the settings' AppSettings:CorsPolicy
        /// list; Origins holds the allowed origins separated by commas.
        /// </summary>
        public static void AddPolicys(this CorsPolicy corsPolicy, CorsOptions options)
        {
            foreach (var param in AppSettingHelper.App<CorsPolicyParam>("AppSettings", "CorsPolicy"))
            {
                var origins = param.Origins.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                options.AddPolicy(param.Name, policy => policy.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod());
            }
        }
    }
}
