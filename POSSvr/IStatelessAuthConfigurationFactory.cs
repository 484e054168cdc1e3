/*
 * Produces a Nancy stateless authentication configuration through one parameterless factory
 * method.
 */
using Nancy.Authentication.Stateless;

namespace POSSvr
{
    public interface IStatelessAuthConfigurationFactory
    {
        StatelessAuthenticationConfiguration Create();
    }
}
