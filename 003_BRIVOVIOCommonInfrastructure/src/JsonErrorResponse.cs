/*
 * Error body built by GlobalExceptionsFilter; DevelopmentMessage is filled only in the Development
 * environment.
 */
namespace BRIVOVIO.Common.Infrastructure
{
    public class JsonErrorResponse
    {
        public string Message { get; set; }

        public string DevelopmentMessage { get; set; }
    }
}
