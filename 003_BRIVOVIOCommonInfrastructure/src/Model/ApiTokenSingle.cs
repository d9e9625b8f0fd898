namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// The token that AuthHelper.GetToken issues for one user.
    /// </summary>
    public class ApiTokenSingle : ApiToken
    {
        public int expires_in { get; set; }

        public string token_type { get; set; }

        public string refresh_token { get; set; }

        public string RoleID { get; set; }

        public int RoleType { get; set; }

        public string UserLoginID { get; set; }

        public string UserID { get; set; }
    }
}
