/*
 * Answers whether a given user name is valid with a boolean.
 */
namespace POSSvr
{
    public interface IUserStore
    {
        bool IsUserValid(string userName);
    }
}
