using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace BRIVOVIO.Common.Infrastructure.Tests
{
    [Collection("AppHost")]
    public class IdentityServerTests
    {
        private readonly AppHost host;

        public IdentityServerTests(AppHost host)
        {
            this.host = host;
        }

        [Fact]
        public async Task AddIdentityServer_accepts_a_token_of_the_configured_issuer_only()
        {
            using var rsa = RSA.Create(2048);
            var key = new RsaSecurityKey(rsa) { KeyId = "test-key" };
            string issuer = null;
            // A test identity server on 127.0.0.1: its discovery document and signing keys.
            await using var identityServer = await AppHost.StartAsync(_ => { }, app =>
            {
                app.MapGet("/.well-known/openid-configuration", () => Results.Json(new { issuer, jwks_uri = issuer + "/jwks" }));
                app.MapGet("/jwks", () => Results.Json(new { keys = new[] { JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(rsa.ExportParameters(false)) { KeyId = "test-key" }) } }));
            });
            issuer = identityServer.Urls.First();
            host.App.Configuration["AppSettings:IdentityService:Uri"] = issuer;

            // An API of the app that validates the identity server's tokens.
            await using var api = await AppHost.StartAsync(builder =>
            {
                builder.Services.AddIdentityServer();
                builder.Services.AddAuthorization();
            }, app =>
            {
                app.UseAuthentication();
                app.UseAuthorization();
                app.MapGet("/me", [Authorize] (HttpContext context) => context.User.FindFirst("client_id").Value);
            });
            using var client = new HttpClient { BaseAddress = new Uri(api.Urls.First()) };

            string Token(string tokenIssuer, SecurityKey signingKey) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = tokenIssuer,
                Claims = new Dictionary<string, object> { ["client_id"] = "client7" },
                Expires = DateTime.UtcNow.AddMinutes(5),
                SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256)
            });
            async Task<HttpResponseMessage> Call(string token)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/me");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return await client.SendAsync(request);
            }

            var accepted = await Call(Token(issuer, key));
            Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
            Assert.Equal("client7", await accepted.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, (await Call(Token("http://other.test", key))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Call(Token(issuer, new RsaSecurityKey(RSA.Create(2048))))).StatusCode);
        }
    }
}
