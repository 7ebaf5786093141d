/*
 * Checks an Authorization header value against the symmetric key in configuration "Jwt:Key". It
 * returns an empty string on success and a message otherwise. Issuer and audience are not checked,
 * while the library's default lifetime check still applies. The key setup matches the JWT bearer
 * scheme in Startup.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
namespace test.Options
{
    public class JwtTokenValidator
    {
        public IConfiguration Configuration { get; }
        public JwtTokenValidator(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Callers treat an empty result as valid; any other text is the reason for rejection.
        /// </summary>
        public string Authenticate(string token)
        {
            //Authorization check in each request.
            if (string.IsNullOrEmpty(token))
            {
                return "401: Unauthorized";
            }
            // Drops the first seven characters, the "Bearer " prefix; a shorter value leaves nothing.
            token = token.Length > 7 ? token.Substring(7) : string.Empty;

            SecurityToken validatedToken;
            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();

            TokenValidationParameters validations = new TokenValidationParameters()
            {

                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(Configuration.GetSection("Jwt:Key").Value)),
                ValidateIssuer = false,
                ValidateAudience = false,
            };

            // A value that is not in JWT form, including the empty string left after the prefix is
            // cut, returns the 401 text without attempting validation.
            if (handler.CanReadToken(token))
            {
                try
                {
                    handler.ValidateToken(token, validations, out validatedToken);
                }
                catch (Exception ex)
                {
                    // Returns the innermost exception's message, for example the library's
                    // expired-lifetime or bad-signature message.
                    return ex.GetBaseException().Message;
                }
                return string.Empty;
            }
            return "401: Unauthorized";
        }
    }
}
