/*
 * Turns unhandled MVC exceptions into JSON error bodies. A UserOperationException becomes a 400
 * that carries its own message. Any other exception becomes a 500 with a fixed generic message. In
 * the Development environment the stack trace is added, and for the 500 case the original message
 * is added too; every case is logged.
 */
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using BRIVOVIO.Common.Helpers;
namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// ≤ﬂ¬‘£∫◊‘Õ∑¬˙
    /// </summary>
    public class GlobalExceptionsFilter : IExceptionFilter
    {
        private readonly IWebHostEnvironment _env;

        public GlobalExceptionsFilter(IWebHostEnvironment env)
        {
            _env = env;
        }

        public void OnException(ExceptionContext context)
        {
            var json = new JsonErrorResponse();

            // This is an exact type comparison, so a subclass of UserOperationException falls
            // through to the 500 branch.
            if (context.Exception.GetType() == typeof(UserOperationException))
            {
                json.Message = context.Exception.Message;
                if (_env.IsDevelopment())
                {
                    json.DevelopmentMessage = context.Exception.StackTrace;
                }
                context.Result = new BadRequestObjectResult(json);
            }
            else
            {
                json.Message = "发生了未知内部错误";
                if (_env.IsDevelopment())
                {
                    json.DevelopmentMessage = context.Exception.Message + context.Exception.StackTrace;
                }
                context.Result = new InternalServerErrorObjectResult(json);
            }
            // Logging runs after the body is built. The logged text is therefore the client-facing
            // message, which is the generic one for unexpected errors, with the full exception
            // attached.
            LogHelper.Error(json.Message, context.Exception);
            return;
        }
    }

    /// <summary>
    /// An ObjectResult preset to status 500, so the error body is serialized like any other object
    /// result.
    /// </summary>
    public class InternalServerErrorObjectResult : ObjectResult
    {
        public InternalServerErrorObjectResult(object value) : base(value)
        {
            StatusCode = StatusCodes.Status500InternalServerError;
        }
    }
}
