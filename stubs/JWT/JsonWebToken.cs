// Stands in for the JWT 1.x facade JWT.JsonWebToken (JWT 1.x and 2.x are not served here): it
// hands on to JWT 3.0.1's JwtEncoder.
using JWT.Algorithms;
using JWT.Serializers;

namespace JWT
{
    public static class JsonWebToken
    {
        /// <summary>
        /// Signs the payload with the key; the project signs with HS512 only.
        /// </summary>
        public static string Encode(object payload, string key, JwtHashAlgorithm algorithm)
        {
            IJwtAlgorithm jwtAlgorithm = algorithm == JwtHashAlgorithm.HS256 ? (IJwtAlgorithm)new HMACSHA256Algorithm() : algorithm == JwtHashAlgorithm.HS384 ? (IJwtAlgorithm)new HMACSHA384Algorithm() : new HMACSHA512Algorithm();
            return new JwtEncoder(jwtAlgorithm, new JsonNetSerializer(), new JwtBase64UrlEncoder()).Encode(payload, key);
        }
    }
}
