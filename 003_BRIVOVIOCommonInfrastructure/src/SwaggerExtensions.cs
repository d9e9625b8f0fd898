/*
 * Registers Swagger generation with one document for each name in EnumApiVersion, titled and
 * described from the Service settings. It also adds a global Bearer scheme read from the
 * Authorization header. XML comment files come from the application base directory: files matching
 * a fixed name pattern, plus those the caller names.
 */
using BRIVOVIO.Common.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using System;
using System.IO;
using System.Linq;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// SwaggerExtensions∑˛ŒÒ¿©’π
    /// </summary>
    public static class SwaggerExtensions
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="services"></param>
        /// <param name="xmlNames"> π””√XML◊¢ Õµƒ◊‘∂® “∑˛ŒÒ√˚   annotation/BRIVOVIO.xxx.Host.xml;</param>
        public static void AddSwagger(this IServiceCollection services, params string[] xmlNames)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            // The running application's base directory, which is where both XML comment lookups
            // below search.
            string basePath = AppContext.BaseDirectory; //«∆‘¥¥˙¬Î∞ÊÀˆµƒŒƒº˛’‚¿Ô”√Œ¡÷∏APIœÓ∏…Ã–µƒŒƒ—Î¬∑æ∂£¨π…∑°∑˛ŒÒ√˚«˛∑÷

            string apiTitle = AppSettingHelper.App("Service", "Title", "", false);
            var description = AppSettingHelper.App("Service", "Description", "", false);
            services.AddSwaggerGen(options =>
            {
                // Each enum member name becomes both the document key and its version label; for
                // example, a member named V1 yields document "V1".
                typeof(EnumApiVersion).GetEnumNames().ToList().ForEach(version =>
                {
                    options.SwaggerDoc(version, new OpenApiInfo
                    {
                        Title = $"{apiTitle} Api {version} 文档",
                        Version = version,
                        Description = description
                    });
                });     // Ã Ù–‘Õÿ¬˙≥‰º∞“˝”√Swagger
                // The requirement refers to the "Bearer" definition by Id, so both must use the
                // same name. The empty scope array is what an API-key scheme takes.
                options.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme{Reference = new OpenApiReference{Id = "Bearer",Type  = ReferenceType.SecurityScheme}},
                        Array.Empty<string>()
                    }
                });
                // With the ApiKey type and a header location, the Authorization value is sent
                // exactly as typed. The "Bearer " prefix shown in the description therefore has to
                // be included by the user.
                options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Description = "JWT授权(数据将在请求头中进行传输) 参数结构: \"Authorization: Bearer {token}\"",
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey
                });

                #region  ‰»Îª˘¥°µƒswaggeræ¡µ˛Äø¬º
                // Every BRIVOVIO*.xml file in the base directory is loaded automatically.
                string[] xmlPaths = Directory.GetFiles(basePath, "BRIVOVIO*.xml");
                foreach (var item in xmlPaths)
                {
                    // The true flag also reads controller-level summaries from these files.
                    options.IncludeXmlComments(item, true);
                }

                #endregion

                #region  ‰»Î¥´»Îµƒswaggeræ¡µ˛Äø¬º

                foreach (var xmlName in xmlNames)
                {
                    // Names are given without the extension. For example, "annotation/Api.Host"
                    // resolves to annotation/Api.Host.xml under the base directory.
                    var xmlPath = Path.Combine(basePath, xmlName + ".xml");
                    options.IncludeXmlComments(xmlPath, true);
                }

                #endregion
            });
        }
    }
}
