/*
 * Treats a user name as valid only while it is a key in Server.loggedInUsers, and wraps a decoded
 * Jwt as a Nancy identity named after uname whose claims are its privileges.
 */
using System.Collections.Generic;
using Nancy;
using Nancy.Diagnostics;
using Nancy.Security;

namespace POSSvr
{
    public class UserStore : IUserStore
    {
        public bool IsUserValid(string userName)
        {
            return Server.loggedInUsers.ContainsKey(userName);
        }

    }

    public class ValidUser : IUserIdentity
    {
        public ValidUser(Jwt token)
        {
            this.UserName = token.uname;
            // A null privileges array leaves Claims null.
            this.Claims = token.privileges;
        }

        public string UserName { get; }

        public IEnumerable<string> Claims { get; }
    }
}
