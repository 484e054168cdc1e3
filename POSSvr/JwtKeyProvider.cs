/*
 * Supplies fixed audience, issuer and signing key strings to whatever consumes IJwtKeyProvider.
 */
namespace POSSvr
{
    public class JwtKeyProvider : IJwtKeyProvider
    {
        public string Audience { get { return "posclient"; } }
        public string Issuer { get { return "pos"; } }
        public string Key { get { return "YOUR_JWT_SIGNING_KEY"; } }
    }
}
