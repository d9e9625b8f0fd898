// Stand-in for the IdentityServer4.AccessTokenValidation package (not served): hands on to JwtBearer.
using IdentityServer4.AccessTokenValidation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using System;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class IdentityServerAuthenticationExtensions
    {
        /// <summary>
        /// Validates the identity server's JWT access tokens under the "Bearer" scheme: the signing
        /// keys and issuer come from the Authority's discovery document. The options name no
        /// audience, so none is checked.
        /// </summary>
        public static AuthenticationBuilder AddIdentityServerAuthentication(this AuthenticationBuilder builder, Action<IdentityServerAuthenticationOptions> configureOptions)
        {
            return builder.AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, jwt =>
            {
                var options = new IdentityServerAuthenticationOptions();
                configureOptions(options);
                jwt.Authority = options.Authority;
                jwt.RequireHttpsMetadata = options.RequireHttpsMetadata;
                jwt.TokenValidationParameters.ValidateAudience = false;
            });
        }
    }
}
