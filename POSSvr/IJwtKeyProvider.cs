/*
 * Exposes read-only audience, issuer and key strings for JWT handling.
 */
namespace POSSvr
{
    public interface IJwtKeyProvider
    {
        string Audience { get; }
        string Issuer { get; }
        string Key { get; }
    }
}
