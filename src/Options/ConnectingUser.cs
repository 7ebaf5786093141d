/*
 * Session data handed out by AppState.checkUser: user, password, profile and a connection string
 * that checkUser does not set.
 */
using test.Model;

namespace test.Options
{
    public class ConnectingUser
    {
        public string user { get; set; }
        public string password { get; set; }
        public User? userProfile { get; set; }
        public string userConnectionString { get; set; }
    }
}
