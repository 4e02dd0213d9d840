using System.Globalization;
using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Host;

/// A spoken reply that opens with the buyer's first name: "Chào Ngọc, ...".
///
/// A buyer hears their name and stops being a stranger, and across a whole
/// session that is most of why a host feels alive instead of scripted.
public static partial class ReplyGreeting
{
    /// The salutation and the rest, or null when the line does not open with
    /// one. The two parts are returned SEPARATELY so they can be handled
    /// separately.
    public static (string Salutation, string Body)? Split(string? text)
    {
        var match = GreetingRegex().Match(text ?? "");
        // Null text is treated as empty, so it gives null.
        return match.Success ? (match.Groups[1].Value, match.Groups[2].Value) : null;
    }

    /// The line with only its FIRST character lower-cased, so it reads on
    /// from a salutation. No other word is touched, which keeps the product's
    /// own spelling.
    public static string BodyForm(string body)
    {
        var text = (body ?? "").Trim();
        // The invariant culture keeps the result independent of the server's culture.
        return text.Length == 0 ? text : char.ToLower(text[0], CultureInfo.InvariantCulture) + text[1..];
    }

    /// <summary>
    /// Group 1 is "Chào" or "Hi", a space, a name of 1–40 characters without a comma, and the first
    /// comma. The match is case-sensitive. Singleline lets the body run across lines.
    /// </summary>
    [GeneratedRegex(@"^((?:Chào|Hi) [^,]{1,40},)\s+(.+)$", RegexOptions.Singleline)]
    private static partial Regex GreetingRegex();
}
