/*
 * Settings for issuing JWTs: issuer, subject, audience, lifetime and signing credentials.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Threading.Tasks;

namespace test.Options
{
    public class JwtIssuerOptions
    {

        public string Issuer { get; set; }

        public string Subject { get; set; }

        public string Audience { get; set; }
        /// <summary>
        /// NotBefore, IssuedAt and Expiration are recomputed from the current UTC time on each
        /// read, so two reads a moment apart differ.
        /// </summary>
        public DateTime NotBefore => DateTime.UtcNow;
        public DateTime IssuedAt => DateTime.UtcNow;
        /// <summary>
        /// Defaults to two hours when configuration gives no value.
        /// </summary>
        public TimeSpan ValidFor { get; set; } = TimeSpan.FromHours(2);
        public DateTime Expiration => IssuedAt.Add(ValidFor);


        /// <summary>
        /// Each call of the returned function yields a new GUID string to use as a token id.
        /// </summary>
        public Func<Task<string>> JtiGenerator =>
          () => Task.FromResult(Guid.NewGuid().ToString());


        public SigningCredentials SigningCredentials { get; set; }
    }
}
