/*
 * In-memory store of signed-in sessions keyed by token string, holding the user name, password and
 * profile for each token. setUser records a session, checkUser purges expired entries and then
 * looks one up, and removeUser deletes one. The lifetime comes from JwtIssuerOptions. Expiry is
 * compared in whole Unix seconds. Startup registers the class as a singleton, so every request
 * shares the same dictionary.
 */
using Microsoft.Extensions.Options;
using test.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace test.Options
{
    public class AppState
    {
        //Token is key.
        public IDictionary<string, TokenInfo> users;
        private readonly IOptions<JwtIssuerOptions> _options;
        public AppState(IOptions<JwtIssuerOptions> options)
        {
            // A concurrent dictionary used through IDictionary, so the Add and Remove calls below
            // go through that interface.
            users = new ConcurrentDictionary<string, TokenInfo>();
            _options = options;
        }

        public void setUser(string token, string user, string password, int validfor, DateTime issueAt,User _userProfile)
        {           
            // The issue time and lifetime come from the options, not from the validfor and issueAt
            // arguments. IssuedAt is the current UTC time at the moment it is read, so the expiry
            // is now + ValidFor (two hours by default).
            TimeSpan ValidFor = _options.Value.ValidFor;

            DateTime IssuedAt = _options.Value.IssuedAt;

            // Add throws ArgumentException if the same token is stored twice.
            users.Add(token, new TokenInfo()
            {
                user = user,
                password = password,
                issueAt = IssuedAt,
                validFor = ValidFor,
                userProfile = _userProfile
            });
        }

        public ConnectingUser checkUser(string token)
        {
            // The expired purge runs before the lookup, so a token that is past its expiry is gone
            // and yields null.
            DeleteExpiredUsers();
            TokenInfo tokenInfo;
            users.TryGetValue(token, out tokenInfo);
            if (tokenInfo != null)
            {
                // Returns a new ConnectingUser with userConnectionString left unset; the caller
                // fills it if needed.
                return new ConnectingUser()
                {
                    user = tokenInfo.user,
                    password = tokenInfo.password,
                    userProfile = tokenInfo.userProfile,
                };
            }
            return null;
        }

        public bool removeUser(string token)
        {
            TokenInfo tokenInfo;
            // A missing token leaves tokenInfo null, and the method returns false without touching
            // the dictionary.
            users.TryGetValue(token, out tokenInfo);
            if (tokenInfo != null)
            {
                users.Remove(token);
                return true;
            }
            else
                return false;
        }

        public void DeleteExpiredUsers()
        {
            // Compares whole Unix seconds. ToList snapshots the matches before they are removed.
            var expiredUsers = users.Where(x => x.Value.expiry < ToUnixEpochDate(DateTime.UtcNow)).ToList();
            // Example: a session stored at Unix second 1000 with a 2-hour lifetime has expiry
            // 8200; it is removed once the current second is 8201 or later.
            if (expiredUsers != null && expiredUsers.Count > 0)
            {
                foreach (var user in expiredUsers)
                {
                    users.Remove(user.Key);
                }
            }
        }

        /// <summary>
        /// Rounds the elapsed time since 1970-01-01 UTC to the nearest whole second.
        /// </summary>
        static long ToUnixEpochDate(DateTime date)
           => (long)Math.Round((date.ToUniversalTime() -
                          new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero))
                              .TotalSeconds);
    }

    /// <summary>
    /// One stored session; the start time and expiry are derived from issueAt on every read.
    /// </summary>
    public class TokenInfo
    {
        public string user { get; set; }
        public string password { get; set; }
        public DateTime issueAt { get; set; }
        public TimeSpan validFor { get; set; }
        public User userProfile { get; set; }

        public long startTime => ToUnixEpochDate(issueAt);
        /// <summary>
        /// Example: an issueAt of 1970-01-01 00:00:10 UTC with validFor of 2 hours gives 7210.
        /// </summary>
        public long expiry => ToUnixEpochDate(issueAt + validFor);

        static long ToUnixEpochDate(DateTime date)
           => (long)Math.Round((date.ToUniversalTime() -
                          new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero))
                              .TotalSeconds);
    }
}
