/*
 * Wraps IHttpClientFactory for calls to other HTTP APIs and returns raw strings, ApiResult
 * envelopes or typed results. Each call creates a fresh client and sets its base address from the
 * stored base URI, ending with exactly one slash. When the instance was built with oid and uid,
 * most calls first fetch a token from the identity endpoint behind the gateway and send it as a
 * bearer header. Non-success replies from the GetAsync and PostAsync(ApiResult) methods become an
 * ApiResult with code "-1". Failures inside try blocks become a JsonReqErr result, an empty
 * string, null or default instead of an exception.
 */
using BRIVOVIO.Common.Helpers;
using BRIVOVIO.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// HttpClien»À…Ìº∞Api¿˚”√¿‡
    /// </summary>
    public class JQWebApi
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly string oid;
        private readonly string uid;
        /// <summary>
        /// Stored as given. Every request method trims its trailing slashes and appends exactly one
        /// before building the client's base Uri.
        /// </summary>
        private readonly string baseAddress;

        /// <summary>
        /// Set to true only by the oid/uid constructors, which makes token-aware methods call
        /// GetToken before each request. GetStringAsync(string), PostAidAsync and both GetAidAsync
        /// overloads never check this flag.
        /// </summary>
        private bool fetchesToken = false;

        /// <summary>
        /// ÷’∂À”√ªß◊¢«£®hc.web¡¨Ω”api,◊–œ∏webœÓ∏…Ã–µƒ”«π˙£Ø
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="baseAddress"></param>
        public JQWebApi(IHttpClientFactory httpClient, string baseAddress)
        {
            // With this constructor no token is ever fetched. baseAddress must be an absolute URI,
            // because every method builds a new Uri from it.
            this.httpClientFactory = httpClient;
            this.baseAddress = baseAddress;
        }

        /// <summary>
        ///  Õ‚≤ø«Î«Ûapi¿˚”√,Õ®π˝¥¥“µœµÕ≥.webgateway
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="oid"></param>
        /// <param name="uid"></param>
        public JQWebApi(IHttpClientFactory httpClient, string oid, string uid)
        {
            this.httpClientFactory = httpClient;
            this.oid = oid;
            this.uid = uid;
            this.fetchesToken = true;
            // Trailing slashes are trimmed and a single one is appended, so a configured gateway
            // URI with zero, one or several trailing slashes all end the same way.
            this.baseAddress = AppSettingHelper.App("AppSettings", "ApiGateway", "Uri", false).TrimEnd('/') + "/"; ;
        }


        /// <summary>
        /// Õ‚≤ø«Î«Ûapi¿˚”√,Õ®π˝¥¥“µœµÕ≥.webgateway
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="baseAddress">apiButlerÀ˘◊ˆ◊”¿‡∑˛ŒÒ¡¨Ω”◊¢“‚–¥»´apiroute±‡¬Î£®º¥jqhc.webapi£©</param>
        /// <param name="oid"></param>
        /// <param name="uid"></param>
        public JQWebApi(IHttpClientFactory httpClient, string baseAddress, string oid, string uid)
        {
            this.httpClientFactory = httpClient;
            this.oid = oid;
            this.uid = uid;
            this.fetchesToken = true;
            // Unlike the previous constructor, the base address is taken from the caller rather
            // than from the gateway setting.
            this.baseAddress = baseAddress;
        }

        /// <summary>
        /// Posts oid, uid and the configured identity-service username and password as form fields,
        /// then parses the reply into ApiToken. Every token-aware method calls this once per
        /// request, so each request makes a separate token round trip. If parsing throws, the
        /// failure is logged and a freshly constructed ApiToken is returned instead.
        /// </summary>
        public async Task<ApiToken> GetToken()
        {
            var dict = new Dictionary<string, string>
            {
                ["oid"] = oid,
                ["uid"] = uid,
                ["username"] = AppSettingHelper.App("AppSettings", "IdentityService", "username", true),
                ["password"] = AppSettingHelper.App("AppSettings", "IdentityService", "password", true),
            };

            ApiToken token = new ApiToken();
            var client = httpClientFactory.CreateClient();
            // Trailing slashes are removed from both settings and the values are joined directly.
            // A leading slash on the Api setting is therefore what separates the gateway host from
            // the token path.
            var tokenUri = AppSettingHelper.App("AppSettings", "ApiGateway", "Uri", false).TrimEnd('/') + AppSettingHelper.App("AppSettings", "IdentityService", "Api", false).TrimEnd('/');
            // The status code is not checked here; an error reply's body goes to the parser like
            // any other.
            var tokenResult = await client.PostAsync(tokenUri, new FormUrlEncodedContent(dict));
            var tokenData = await tokenResult.Content.ReadAsStringAsync();
            try
            {
                token = tokenData.ToDerialize<ApiToken>();
            }
            catch (Exception ex)
            {
                // The logged copy of the form data drops the password entry.
                var logDict = dict.Where(d => d.Key != "password").ToDictionary(d => d.Key, d => d.Value);
                LogHelper.Info("入参" + tokenUri + "  " + logDict.ToSerialize() + "  返回" + ex.InnerException?.ToString() + ex.Message, "");
            }

            return token;
        }

        /// <summary>
        /// Appends the text FormatFirstParam builds from t to uri, sends a GET, and returns the
        /// body text whatever the status. Transport errors propagate to the caller.
        /// </summary>
        public async Task<string> GetStringAsync<T>(T t, string uri)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }
            // A relative uri resolves against this base. The trailing slash keeps the base path's
            // last segment; without it, that segment would be replaced during resolution.
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            var result = await client.GetAsync(uri.TrimEnd('/') + t.FormatFirstParam());
            return await result.Content.ReadAsStringAsync();

        }
        /// <summary>
        /// Plain GET with no token, even on token-fetching instances. Here uri is used untrimmed.
        /// </summary>
        public async Task<string> GetStringAsync(string uri)
        {
            var client = httpClientFactory.CreateClient();
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            var result = await client.GetAsync(uri);
            return await result.Content.ReadAsStringAsync();

        }
        /// <summary>
        /// GET«Î«Û
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        public async Task<ApiResult> GetAidAsync<T>(T t, string uri, string token)
        {
            // Authenticates with a caller-supplied WZAPI header instead of a bearer token.
            var client = httpClientFactory.CreateClient();
            client.DefaultRequestHeaders.Add("WZAPI", token);
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");

            var requesturi = uri.TrimEnd('/') + t.FormatFirstParam();
            var response = await client.GetAsync(requesturi);


            // Only reading and parsing are inside the try, so a failure in the GetAsync call above
            // propagates to the caller.
            try
            {
                string responseBody = await response.Content.ReadAsStringAsync();
               
                return ConvertExtensions.ToDerialize<ApiResult>(responseBody);
            }
            catch
            {
                // Any read or parse failure, such as a non-JSON error page, maps to the JsonReqErr
                // 500 result.
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "t");

            }
        }


        /// <summary>
        /// POST«Î«Û
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        public async Task<ApiResult> PostAidAsync<T>(T t, string uri, string token)
        {
            var client = httpClientFactory.CreateClient();
            
            client.DefaultRequestHeaders.Add("WZAPI", token);
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");

            // No parameter text is appended; the payload travels as JSON in the body.
            var requesturi = uri.TrimEnd('/');

            var reqJson = t.ToSerialize();
            // StringContent defaults to text/plain with a UTF-8 charset. Only the media type is
            // changed below, so the charset stays.
            HttpContent content = new StringContent(reqJson);
            //«Î«Û∑Ω Ω
            content.Headers.ContentType.MediaType = "application/json";
            var response = await client.PostAsync(requesturi, content);
            try
            {
                string responseBody = await response.Content.ReadAsStringAsync();
               
                return ConvertExtensions.ToDerialize<ApiResult>(responseBody);
            }
            catch
            {
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "t");

            }
        }
        /// <summary>
        /// Varification Api
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        public async Task<ApiResult> GetAidAsync<T>(T t, string uri)
        {


            // Same as the WZAPI overload, but without any extra header.
            var client = httpClientFactory.CreateClient();
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");

            var requesturi = uri.TrimEnd('/') + t.FormatFirstParam();
            var response = await client.GetAsync(requesturi);


            try
            {

                string responseBody = await response.Content.ReadAsStringAsync();

                return ConvertExtensions.ToDerialize<ApiResult>(responseBody);
            }
            catch
            {
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "t");

            }




        }
        public async Task<ApiResult> GetAsync<T>(T t, string uri)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            var response = await client.GetAsync(uri.TrimEnd('/') + t.FormatFirstParam());
            try
            {
                // Non-success replies are not parsed. The numeric status, its enum name and the
                // body are concatenated into Message with Code "-1"; for example, a 404 with body
                // "x" gives Message "404NotFoundx".
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return content.ToDerialize<ApiResult>();
                }
                else
                {
                    var errMsg = await response.Content.ReadAsStringAsync();
                    //apiButler apiresult±»Œ€∏ƒ∑≈Õ∑Œª÷√,¥À¥¶≥‚œ÷Œ Ã‚
                    return new ApiResult()
                    {
                        Message = (int)response.StatusCode + response.StatusCode.ToString() + errMsg,
                        Code = "-1",
                        Data = errMsg
                    };
                }
            }
            catch
            {
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "t");

            }
        }

        /// <summary>
        /// Same flow as GetAsync&lt;T&gt; but without appended parameter text, and its failure
        /// result passes an empty second argument.
        /// </summary>
        public async Task<ApiResult> GetAsync(string uri)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            var response = await client.GetAsync(uri.TrimEnd('/'));
            try
            {
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return content.ToDerialize<ApiResult>();
                }
                else
                {
                    var errMsg = await response.Content.ReadAsStringAsync();
                    //apiButler apiresult±»Œ€∏ƒ∑≈Õ∑Œª÷√,¥À¥¶≥‚œ÷Œ Ã‚
                    return new ApiResult()
                    {
                        Message = (int)response.StatusCode + response.StatusCode.ToString() + errMsg,
                        Code = "-1",
                        Data = errMsg
                    };
                }
            }
            catch
            {
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "");

            }
        }
        /// <summary>
        /// Returns the raw body whatever the status. Any exception while posting or reading yields
        /// an empty string.
        /// </summary>
        public async Task<string> PostStringAsync<T>(T t, string uri)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }


            HttpContent content = new StringContent(t.ToSerialize());
            content.Headers.ContentType.MediaType = "application/json";

            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            try
            {

                var response = await client.PostAsync(uri, content);
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// A timeoutSeconds of 0 keeps the client's default timeout. The client is disposed in the
        /// finally block once the call completes.
        /// </summary>
        public async Task<ApiResult> PostAsync<T>(T t, string uri, int timeoutSeconds = 0)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }

            HttpContent content = new StringContent(t.ToSerialize());
            content.Headers.ContentType.MediaType = "application/json";

            //◊‘∂®“Â≥¨ ±ªÚ’ﬂ «ƒ¨»œ310√Î£¨£®µ´≤ﬁ¬‘”®Õ¯HttpClientŒ™±£’œÕ¯πÿµ»‘≠“Ú£¨ ±º‰º”–¯300√Îº¥Ω¯≥Ã…œ÷Æ«∞≤ªª·»°œ˚‘≠’˚∏ˆHttpRequestMessage≤¢±®¥Ì£©£¨ƒ¨»œÿÐ»°œµÕ≥ΩÁ√Ê±£¥ÊŒ™20Ã˘£¨ø…ƒ‹ «µ±«∞HttpClientŒ™±£’œÕ¯‘≠“Ú£¨“Ú¥ÀΩ® “◊‘––…Ë÷√
            if (timeoutSeconds != 0)
            {
                // HttpClient rejects zero or negative timeouts, so a negative timeoutSeconds
                // throws here, outside the try.
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

            }

            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            try
            {

                // A timeout surfaces as a TaskCanceledException and lands in the catch below as
                // the JsonReqErr result.
                var response = await client.PostAsync(uri, content);
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    return responseBody.ToDerialize<ApiResult>();
                }
                else
                {
                    var errMsg = await response.Content.ReadAsStringAsync();
                    return new ApiResult()
                    {
                        Message = (int)response.StatusCode + response.StatusCode.ToString() + errMsg,
                        Code = "-1",
                        Data = errMsg
                    };
                }
            }
            catch
            {
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "t");

            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Parses the body into S whatever the status. Any failure returns default(S), which is
        /// null for a class type.
        /// </summary>
        public async Task<S> PostAsync<T, S>(T t, string uri, int timeoutSeconds = 0)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }

            HttpContent content = new StringContent(t.ToSerialize());
            content.Headers.ContentType.MediaType = "application/json";

            if (timeoutSeconds != 0)
            {
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

            }

            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            try
            {

                var response = await client.PostAsync(uri, content);
                var msg = await response.Content.ReadAsStringAsync();
                return msg.ToDerialize<S>();

            }
            catch
            {
                return default;
            }
            finally
            {
                client?.Dispose();
            }


        }
        /// <summary>
        /// Returns the raw body whatever the status, or null on any failure, whereas
        /// PostStringAsync returns an empty string.
        /// </summary>
        public async Task<string> PostAsync2<T>(T t, string uri, int timeoutSeconds = 0)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }

            HttpContent content = new StringContent(t.ToSerialize());
            content.Headers.ContentType.MediaType = "application/json";

            if (timeoutSeconds != 0)
            {
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

            }

            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            try
            {

                var response = await client.PostAsync(uri, content);
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return null;
            }
            finally
            {
                client?.Dispose();
            }
        }
        /// <summary>
        /// Parses the reply as ApiResult whether or not the status signals success. This method
        /// takes no timeout option.
        /// </summary>
        public async Task<ApiResult> PutAsync<T>(T t, string uri)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }
            HttpContent content = new StringContent(t.ToSerialize());
            content.Headers.ContentType.MediaType = "application/json";
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            try
            {
                var response = await client.PutAsync(uri, content);
                return (await response.Content.ReadAsStringAsync()).ToDerialize<ApiResult>();
            }
            catch
            {
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "t");

            }
        }
        /// <summary>
        /// Sends a DELETE with t's parameter text appended to uri and no body. The reply is parsed
        /// as ApiResult whatever its status.
        /// </summary>
        public async Task<ApiResult> DeletAsync<T>(T t, string uri)
        {
            var client = httpClientFactory.CreateClient();
            if (fetchesToken)
            {
                var token = await GetToken();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.access_token);
            }

            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            try
            {
                var response = await client.DeleteAsync(uri.TrimEnd('/') + t.FormatFirstParam());
                return (await response.Content.ReadAsStringAsync()).ToDerialize<ApiResult>();
            }
            catch
            {
                return ApiResult.GetResult50x(EnumResult500.JsonReqErr, "t");

            }


        }

    }
}
