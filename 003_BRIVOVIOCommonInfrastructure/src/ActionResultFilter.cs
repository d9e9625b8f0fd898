/*
 * Wraps controller results in a uniform ResultDto envelope just before the result executes. An
 * ObjectResult with a value becomes a 200 envelope that carries the value. A null value or an
 * EmptyResult becomes a 404 envelope with a fixed message. ContentResult text is carried in a 200
 * envelope, and a StatusCodeResult keeps its code with an empty message and empty data; any other
 * result type passes through unchanged.
 */
using BRIVOVIO.Common.Helpers;
using BRIVOVIO.Common.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// ≤ﬂ¬‘£∫•°◊‘–– ‰≥ˆdtoæÕ±Ì æ≥…π¶£°£°£°£°
    /// </summary>
        public class ActionResultFilter : ActionFilterAttribute
        {
            /// <summary>
            /// 
            /// </summary>
            /// <param name="context"></param>
            public override void OnResultExecuting(ResultExecutingContext context)
            {
                //»Áπ˚ «ObjectResultÀµ√˜÷¥––Õ®£¨≤ª « ±Ê∞£Ωœ¥Û
              
                if (context.Result is ObjectResult)
                {
                    var objectResult = context.Result as ObjectResult;
                    // The original ObjectResult's own status code is dropped in both branches. The
                    // replacement ObjectResult sets no HTTP status, so a 404 here exists only
                    // inside the envelope.
                    if (objectResult.Value == null)
                    {
                        context.Result = new ObjectResult(new ResultDto<int, string, string>(StatusCodes.Status404NotFound, "未找到资源",""));
                    }
                    else
                    {
                        context.Result = new ObjectResult(new ResultDto<int, string, object>(StatusCodes.Status200OK,"", objectResult.Value));
                    }
                }
                else if (context.Result is EmptyResult)
                {
                    context.Result = new ObjectResult(new ResultDto<int, string, string>(StatusCodes.Status404NotFound, "未找到资源",""));
                }
                else if (context.Result is ContentResult)
                {
                    context.Result = new ObjectResult(new ResultDto<int, string,string>(StatusCodes.Status200OK, "",(context.Result as ContentResult).Content));
                }
            else if(context.Result is StatusCodeResult)
            {
                // Only the code is carried over. For example, a NoContentResult with 204 becomes
                // an envelope with code 204 and an empty message and data.
                context.Result = new ObjectResult(new ResultDto<int, string, string>((context.Result as StatusCodeResult).StatusCode, "",""));
            }
            }
        }
    
}
