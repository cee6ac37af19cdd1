/*
 * Masks the current user and machine in log text. It first replaces the folder after a drive's
 * Users directory, then whole-word, case-insensitive matches of the account name and the machine
 * name.
 */
using System;
using System.Text.RegularExpressions;

namespace ZalsaNia.App.Telemetry;

public static partial class LogScrubber
{
    [GeneratedRegex(@"(?<prefix>[A-Za-z]:[\\/]Users[\\/])(?<name>[^\\/]+)", RegexOptions.IgnoreCase)]
    private static partial Regex UsersPathRegex();

    public static string Scrub(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input ?? string.Empty;
        }

        // For example, c:/users/name/app.log becomes c:/users/<user>/app.log. The prefix group
        // keeps the drive letter and slashes as written.
        string text = UsersPathRegex().Replace(input, "${prefix}<user>");
        text = ReplaceWord(text, Environment.UserName, "<user>");
        text = ReplaceWord(text, Environment.MachineName, "<machine>");

        return text;
    }

    private static string ReplaceWord(string text, string token, string replacement)
    {
        if (string.IsNullOrEmpty(token))
        {
            return text;
        }

        return Regex.Replace(
            text,
            @"\b" + Regex.Escape(token) + @"\b",
            replacement,
            RegexOptions.IgnoreCase);
    }
}
