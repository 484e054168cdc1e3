using System;
using JWT;
using JWT.Serializers;
using Nancy.Authentication.Stateless;

namespace POSSvr
{
    /// <summary>
    /// Takes the user of a request from the JWT in its Authorization header ("Bearer &lt;token&gt;" or
    /// the bare token), signed with JwtKeyProvider's key; a bad or expired token, or a user no
    /// longer logged in, gives no user.
    /// </summary>
    public class StatelessAuthConfigurationFactory : IStatelessAuthConfigurationFactory
    {
        private readonly IJwtKeyProvider keyProvider = new JwtKeyProvider();
        private readonly IUserStore userStore = new UserStore();

        public StatelessAuthenticationConfiguration Create()
        {
            return new StatelessAuthenticationConfiguration(ctx =>
            {
                string token = ctx.Request.Headers.Authorization;
                if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    token = token.Substring("Bearer ".Length).Trim();
                }
                if (token == "")
                {
                    return null;
                }
                try
                {
                    JsonNetSerializer serializer = new JsonNetSerializer();
                    JwtDecoder decoder = new JwtDecoder(serializer, new JwtValidator(serializer, new UtcDateTimeProvider()), new JwtBase64UrlEncoder());
                    Jwt jwt = decoder.DecodeToObject<Jwt>(token, keyProvider.Key, true);
                    return userStore.IsUserValid(jwt.uname) ? new ValidUser(jwt) : null;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }
    }
}
