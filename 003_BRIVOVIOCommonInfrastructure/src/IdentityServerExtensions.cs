/*
 * Adds IdentityServer access-token authentication, taking the default scheme name, authority URI
 * and HTTPS-metadata switch from AppSettings:IdentityService.
 */
using BRIVOVIO.Common.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class IdentityServerExtensions
    {
        public static void AddIdentityServer(this IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            //设置Identity Server配置
             services.AddAuthentication(AppSettingHelper.App("AppSettings", "IdentityService", "DefaultScheme"))
           .AddIdentityServerAuthentication(options =>
           {
               //配置Identity Server地址（授权地址）
               options.Authority = AppSettingHelper.App("AppSettings", "IdentityService", "Uri");
               // Convert.ToBoolean gives false for a null setting and throws FormatException for
               // any text other than "true" or "false" in any case.
               options.RequireHttpsMetadata = Convert.ToBoolean(AppSettingHelper.App("AppSettings", "IdentityService", "UseHttps")); //https开关
           });
        }
    }
}
