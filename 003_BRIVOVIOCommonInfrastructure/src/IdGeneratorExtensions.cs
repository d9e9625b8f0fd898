/*
 * Configures the process-wide Yitter ID generator from AppSettings:IdGenerator:WorkerID, only when
 * none has been set yet; later calls leave an existing generator as it is.
 */
using BRIVOVIO.Common.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using Yitter.IdGenerator;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class IdGeneratorExtensions
    {
        /// <summary>
        /// IdGenerator 生成ID
        /// </summary>
        /// <param name="services"></param>
        public static void AddIdGenerator(this IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));

            // A null setting falls back to 1, while empty or non-numeric text becomes 0 through
            // ObjToInt. The result is then cast to ushort.
            var WorkerId = AppSettingHelper.App("AppSettings", "IdGenerator", "WorkerID")?.ObjToInt() ?? 1;

            if (YitIdHelper.IdGenInstance == null)
            {
                var options = new IdGeneratorOptions((ushort)WorkerId);
                options.SeqBitLength = 8;
                YitIdHelper.SetIdGenerator(options);
            }
        }
    }
}
