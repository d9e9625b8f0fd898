/*
 * Registers CORS services; when the CorsOptions are configured, the AddPolicys extension on a
 * fresh CorsPolicy adds its policies to them.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using Microsoft.AspNetCore.Cors.Infrastructure;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class CorsPolicyExtensions
    {
        /// <summary>
        /// 跨域设置
        /// </summary>
        /// <param name="services"></param>
        public static void AddCorsPolicy(this IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            //跨域。
            services.AddCors(c =>
            {
                new CorsPolicy().AddPolicys(c);
            });

        }

    }
}
