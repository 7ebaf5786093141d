using System;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace test.Business
{
    public static class UserAgentValidator
    {
        private static readonly Version MinDbConfigClientVersion = new Version(2, 0);

        /// <summary>
        /// False for a DbConfig Client that names no version or one below the minimum; true for every other caller.
        /// </summary>
        public static bool ValidateUserAgent(HttpRequest request)
        {
            var match = Regex.Match(request.Headers["User-Agent"].ToString(), @"DbConfig Client(?:/(\S+))?", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return true;
            }
            return Version.TryParse(match.Groups[1].Value, out var version) && version >= MinDbConfigClientVersion;
        }
    }
}
