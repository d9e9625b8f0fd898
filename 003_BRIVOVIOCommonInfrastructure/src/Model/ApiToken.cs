namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// The identity service's token reply.
    /// </summary>
    public class ApiToken
    {
        public string access_token { get; set; }
    }
}
