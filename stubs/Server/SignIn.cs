// Stand-in for the sign-in service: the login user is picked by name from the server's users, the first when none is named.
using System;
using System.Linq;

namespace PELDEBEX.Server.Stub
{
    public static class SignIn
    {
        public static Guid LogIn(InMemoryServer server, string userName)
        {
            var user = server.Users.FirstOrDefault(x => userName == null || x.Name == userName);
            if (user == null)
                throw new ArgumentException("No user named " + userName);
            return user.Id;
        }
    }
}
