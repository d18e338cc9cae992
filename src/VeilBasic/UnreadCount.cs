using System.Globalization;
using System.Text.RegularExpressions;

namespace VeilBasic;

/// <summary>The unread count WhatsApp Web writes in front of its title: "(3) WhatsApp".</summary>
internal static class UnreadCount
{
    private static readonly Regex Marker = new(@"^\s*\((\d{1,6})\)", RegexOptions.CultureInvariant);

    public static int FromTitle(string documentTitle)
    {
        var m = Marker.Match(documentTitle ?? "");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }
}
