/*
 * Copies the incoming request's Authorization header onto outgoing WebApiClient calls, so the
 * downstream API receives the same caller credentials. The current HttpContext is read through
 * IHttpContextAccessor before each request is sent, and the end-of-request hook does nothing.
 */
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Threading.Tasks;
using WebApiClient;
using WebApiClient.Contexts;

namespace BRIVOVIO.Common.Infrastructure
{
    public class ApiTokenFilter : IApiActionFilter
    {
        /// <summary>
        /// ◊‘∂®“ÂHTTPÕ∑
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Task OnBeginRequestAsync(ApiActionContext context)
        {
            var accessor = context.GetService<IHttpContextAccessor>();
            // When no request is in flight, HttpContext is null and the outgoing call is sent
            // without the header.
            if (accessor.HttpContext != null)
            {
                // When the header is absent, FirstOrDefault yields a default pair whose Value is
                // empty, and the check below skips it.
                var auth = accessor.HttpContext.Request.Headers.Where(r => r.Key == "Authorization").FirstOrDefault();
                if (!string.IsNullOrEmpty(auth.Value))
                {
                    var token = auth.Value.ToString();
                    context.RequestMessage.Headers.Add("Authorization", token);
                }
            }
            return Task.CompletedTask;

        }

        /// <summary>
        /// ◊‘∂®“ÂHTTPÕ∑
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Task OnEndRequestAsync(ApiActionContext context)
        {
            return Task.CompletedTask;
        }
    }
}
