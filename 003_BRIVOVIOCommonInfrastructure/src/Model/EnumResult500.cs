namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// The 50x results of ApiResult.
    /// </summary>
    public enum EnumResult500
    {
        /// <summary>
        /// The request failed or its reply could not be read.
        /// </summary>
        JsonReqErr = 500,
    }
}
