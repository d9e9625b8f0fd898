namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// What AuthHelper.SerializeToken returns; nothing in this code base sets or reads a member of it.
    /// </summary>
    public class JwtToken
    {
    }
}
