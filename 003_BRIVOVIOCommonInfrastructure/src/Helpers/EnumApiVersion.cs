namespace BRIVOVIO.Common.Helpers
{
    /// <summary>
    /// The API versions; AddSwagger makes one Swagger document per name.
    /// </summary>
    public enum EnumApiVersion
    {
        V1 = 1,
    }
}
