namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// The reply of the back end's APIs, as JQWebApi reads it.
    /// </summary>
    public class ApiResult
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }

        /// <summary>
        /// A 50x result: its code is the number of result, its message the name of result.
        /// </summary>
        public static ApiResult GetResult50x(EnumResult500 result, object data)
        {
            return new ApiResult { Code = ((int)result).ToString(), Message = result.ToString(), Data = data };
        }
    }
}
