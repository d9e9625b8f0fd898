// Stand-in for the WebApiClient package (not served): the filter surface that ApiTokenFilter implements.
using System.Threading.Tasks;
using WebApiClient.Contexts;

namespace WebApiClient
{
    /// <summary>
    /// A filter that runs before and after an HTTP API call.
    /// </summary>
    public interface IApiActionFilter
    {
        Task OnBeginRequestAsync(ApiActionContext context);

        Task OnEndRequestAsync(ApiActionContext context);
    }
}
