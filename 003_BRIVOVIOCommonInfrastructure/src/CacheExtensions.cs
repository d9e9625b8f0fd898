/*
 * Registers caching services: ICaching as a scoped MemoryCaching, one shared MemoryCache singleton
 * for IMemoryCache so every scope sees the same entries, and IRedisHelper as a singleton
 * RedisHelper.
 */
using BRIVOVIO.Common.Helpers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class CacheExtensions
    {
        /// <summary>
        /// Cache配置
        /// </summary>
        /// <param name="services"></param>
        public static void AddCache(this IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            services.AddScoped<ICaching, MemoryCaching>();
            services.AddSingleton<IMemoryCache>(factory =>
            {
                return new MemoryCache(new MemoryCacheOptions());
            });

            services.AddSingleton<IRedisHelper, RedisHelper>();
        }
    }
}
