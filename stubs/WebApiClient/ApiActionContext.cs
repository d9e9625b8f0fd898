// Stand-in for the WebApiClient package (not served): the context handed to an IApiActionFilter.
using System;
using System.Net.Http;

namespace WebApiClient.Contexts
{
    /// <summary>
    /// One outgoing HTTP API call: the request being built and the services of the caller.
    /// </summary>
    public class ApiActionContext
    {
        public ApiActionContext(IServiceProvider services, HttpRequestMessage requestMessage)
        {
            Services = services;
            RequestMessage = requestMessage;
        }

        public IServiceProvider Services { get; }

        public HttpRequestMessage RequestMessage { get; }

        public T GetService<T>()
        {
            return (T)Services.GetService(typeof(T));
        }
    }
}
