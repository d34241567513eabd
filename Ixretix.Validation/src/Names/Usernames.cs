/*
 * Accepts a username when it is non-empty and contains none of the listed reserved characters.
 */
using System.Text.RegularExpressions;

namespace Ixretix.Validation.Names
{
    public class Usernames
    {
        public static bool IsValidUsername(string username)
        {
            return !string.IsNullOrEmpty(username) && Regex.IsMatch(username, @"^[^\/\\[\]:;|=+*?<>""]*$");
        }
    }
}
