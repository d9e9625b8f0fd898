/*
 * Registers JWT bearer authentication from the Authentication:JwtBearer settings, and registers
 * nothing unless the Enabled setting parses as true. The audience, issuer and signing key are read
 * first, and AppSettingHelper decrypts the key. A single scheme named "JwtBearer" then becomes the
 * default for both authenticating and challenging. Its handler checks the signing key, issuer,
 * audience and token lifetime.
 */
using BRIVOVIO.Common.Helpers;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Text;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// token的加解密都是通过这个SecurityKey实现的 
    /// 所以，传统上认为，Client端是不应该出现这个SecurityKey的
    /// </summary>
    public static class AuthConfigureExtensions
    {
        /// <summary>
        /// 身份认证配置
        /// </summary>
        /// <param name="services"></param>
        public static void ConfigureJwt(this IServiceCollection services)
        {
            // ObjToBool accepts only "true" or "false" text, so a missing setting or a value such
            // as "1" leaves authentication unregistered.
            bool Enabled = AppSettingHelper.App("Authentication", "JwtBearer", "Enabled").ObjToBool();
            var audience = AppSettingHelper.App("Authentication", "JwtBearer", "Audience");
            var issuer = AppSettingHelper.App("Authentication", "JwtBearer", "Issuer");
            var securityKey = AppSettingHelper.App("Authentication", "JwtBearer", "securityKey", isDecrypt: true);
            string schemeName = "JwtBearer";
            if (Enabled)
            {
                //添加认证服务并指定服务名称
                services.AddAuthentication(options =>
                {
                    // Both defaults must use the same name that AddJwtBearer registers, or
                    // requests would look for a scheme that has no handler.
                    options.DefaultAuthenticateScheme = schemeName;
                    options.DefaultChallengeScheme = schemeName;
                })
            //添加JwtBearer服务  
            .AddJwtBearer(schemeName, options =>
            {
                options.Audience = audience;
                // The signing key bytes are the ASCII encoding of the decrypted setting, so tokens
                // must be signed with exactly those bytes. A ClockSkew of zero rejects a token at
                // its expiry instant instead of allowing the library's default five-minute
                // tolerance.
                options.TokenValidationParameters = new TokenValidationParameters()
                {
                    ValidateIssuerSigningKey = true,//是否验证SecurityKey
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(securityKey)), //拿到SecurityKey
                    ValidateIssuer = true, // 是否验证Issuer
                    ValidIssuer = issuer,//发行人Issuer
                    ValidateAudience = true,//是否验证Audience
                    ValidAudience = audience,//订阅人Audience
                    ValidateLifetime = true, //是否验证失效时间
                    ClockSkew = TimeSpan.Zero,
                };
            });
            }
        }
    }
}
