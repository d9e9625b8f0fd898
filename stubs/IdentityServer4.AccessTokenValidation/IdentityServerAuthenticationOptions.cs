// Stand-in for the IdentityServer4.AccessTokenValidation package (not served): its options.
namespace IdentityServer4.AccessTokenValidation
{
    /// <summary>
    /// Where the identity server is (Authority) and whether its metadata must come over HTTPS.
    /// </summary>
    public class IdentityServerAuthenticationOptions
    {
        public string Authority { get; set; }

        public bool RequireHttpsMetadata { get; set; } = true;
    }
}
