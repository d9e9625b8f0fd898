/*
 * Registers AutoMapper with every assembly loaded in the current AppDomain at the time of the
 * call, so mapping profiles in assemblies not yet loaded are not picked up.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class AutoMapperExtensions
    {
        /// <summary>
        /// AutoMapper配置
        /// </summary>
        /// <param name="services"></param>
        public static void AddAutoMapperAndMappings(this IServiceCollection services)
        {
            //读取项目中所有的AutoMapper映射配置
            services.AddAutoMapper(System.AppDomain.CurrentDomain.GetAssemblies());
        }
    }
}
