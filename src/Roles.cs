/*
 * Role name constants, plus a string extension that escapes square brackets and turns a "<;>"
 * marker into a slash.
 */
using System;

namespace test
{
    public static class Roles
    {
        public const string Role_Admin = "Admin";
        public const string Role_DevOps = "DevOps";
        public const string Role_ApproveReadRequest = "ApproveReadRequest";
        public const string Role_ServerReadFull = "ServerReadFull";
        public const string Role_ServerReadApproved = "ServerReadApproved";

        public static string[] escapeCharacters = { "[", "]" };
        /// <summary>
        /// Puts a backslash before each "[" and "]", then replaces every "&lt;;&gt;" with "/". For
        /// example, "a[b]&lt;;&gt;c" becomes "a\[b\]/c". The bracket pass runs first, so any slash
        /// added by the last step is never escaped.
        /// </summary>
        public static string EscapeSqlString(this string str)
        {
            string res = str;
            foreach (var x in escapeCharacters)
            {
                res = res.Replace(x, @"\" + x);
            }
            return res.Replace(@"<;>","/");
        }
    }
}
