using Nancy;

namespace POSSvr.Utils
{
    /// <summary>
    /// The context of the request being served, registered per request in the container.
    /// </summary>
    public interface ICurrentRequest
    {
        NancyContext Context { get; }
    }
}
