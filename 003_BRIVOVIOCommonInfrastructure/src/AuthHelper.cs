/*
 * Issues and decodes HMAC-SHA256 signed JWT bearer tokens. GetToken reads issuer, audience,
 * lifetime and signing key from the Authentication:JwtBearer settings, signs the user and
 * organisation claims, and wraps the encoded string with role and login data in an ApiTokenSingle.
 * SerializeToken decodes a token string and looks up its role claim. The two methods share no
 * state.
 */
using BRIVOVIO.Common.Helpers;
using BRIVOVIO.Common.Model;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace BRIVOVIO.Common.Infrastructure
{
    public class AuthHelper
    {
        /// <summary>
        /// 生成token
        /// </summary>
        public static ApiTokenSingle GetToken(string userID, string UserLoginID, string userName, string orgCode, string orgName, string roleId = null, int? roleType = null)
        {
            // Lifetime in minutes; it sets both the token expiry and expires_in, so the two always
            // agree.
            var expiration = AppSettingHelper.App("Authentication", "JwtBearer", "Expiration").ObjToInt();
            var audience = AppSettingHelper.App("Authentication", "JwtBearer", "Audience");
            var issuer = AppSettingHelper.App("Authentication", "JwtBearer", "Issuer");
            var securityKey = AppSettingHelper.App("Authentication", "JwtBearer", "securityKey", true);
            var claims = new List<Claim>();
            claims.AddRange(new[]
            {
                new Claim("uid", userID),
                new Claim("una",userName),
                new Claim("orid", orgCode),
                new Claim("orna",orgName),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),//JWT ID: 提供了一个标识 Token 的值，该值在签发的 Token 中是唯一的
                new Claim(JwtRegisteredClaimNames.Iat, DateTimeOffset.Now.ToUnixTimeSeconds().ToString(),ClaimValueTypes.Integer64),//Unix 时间戳格式的发行时间,ClaimValueTypes.Integer64指定这是一个长整数类型而不是字符格式
             });

            // One UTC instant is used for notBefore and expires, so the token is valid for exactly
            // the configured number of minutes.
            DateTime nowtime = DateTime.UtcNow;
            //令牌
            var jwt = new JwtSecurityToken(
                issuer: issuer,
                audience: audience,
                claims: claims,
                notBefore: nowtime,
                expires: nowtime.Add(TimeSpan.FromMinutes(expiration)),
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(securityKey)), SecurityAlgorithms.HmacSha256)
            );

            //生成jwt的字符串形式的token
            var encodedJwt = new JwtSecurityTokenHandler().WriteToken(jwt);
            // expires_in is in seconds, for example an expiration of 120 gives 7200; RoleType
            // falls back to 0 when no role type is passed.
            return new ApiTokenSingle()
            {
                access_token = encodedJwt,
                expires_in = (int)TimeSpan.FromMinutes(expiration).TotalSeconds,
                token_type = "Bearer",
                refresh_token = "",
                RoleID = roleId,
                RoleType = roleType ?? 0,
                UserLoginID = UserLoginID,
                UserID = userID
            };
        }
        public static JwtToken SerializeToken(string token)
        {
            var handler = new JwtSecurityTokenHandler();
            // ReadJwtToken only decodes the token and does not check its signature or lifetime;
            // malformed input throws here.
            var jwtToken = handler.ReadJwtToken(token);

            try
            {
                // The key is the standard role claim type URI.
                jwtToken.Payload.TryGetValue("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", out var role);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
            return new JwtToken();
        }
    }
}
