namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// One named CORS policy, with its allowed origins held in a single string.
    /// </summary>
    public class CorsPolicyParam
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 地址
        /// </summary>
        public string Origins { get; set; }
    }
}
