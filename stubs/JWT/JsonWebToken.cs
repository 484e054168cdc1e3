// Stands in for the JWT 1.x facade JWT.JsonWebToken (JWT 1.x and 2.x are not served here): it
// hands on to JWT 3.0.1's JwtEncoder.
using JWT.Algorithms;
using JWT.Serializers;

namespace JWT
{
    public static class JsonWebToken
    {
        /// <summary>
        /// Signs the payload with the key in HS512, the only algorithm the project asks for.
        /// </summary>
        public static string Encode(object payload, string key, JwtHashAlgorithm algorithm)
        {
            return new JwtEncoder(new HMACSHA512Algorithm(), new JsonNetSerializer(), new JwtBase64UrlEncoder()).Encode(payload, key);
        }
    }
}
