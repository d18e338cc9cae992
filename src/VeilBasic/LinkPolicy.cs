namespace VeilBasic;

/// <summary>Where a link may go: WhatsApp Web's own pages stay in the window, every other site opens in the user's browser.</summary>
internal static class LinkPolicy
{
    /// <summary>Whether the address is on WhatsApp Web's own origin (https, web.whatsapp.com, the default port).</summary>
    public static bool IsWhatsApp(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort
           && string.Equals(u.Host, "web.whatsapp.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>A navigation of the page: WhatsApp and about:blank stay, other web pages go to the browser and mail links
    /// to the mail program, the rest (file:, javascript:, data: and the like) go nowhere. A frame inside WhatsApp's page
    /// loads where it is.</summary>
    public static LinkAction Navigation(string uri, bool mainFrame)
    {
        if (IsWhatsApp(uri) || uri == "about:blank") return LinkAction.Allow;
        if (!IsWebOrMail(uri)) return LinkAction.Ignore;
        return mainFrame ? LinkAction.OpenInBrowser : LinkAction.Allow;
    }

    /// <summary>A new window: a blob: of WhatsApp's is a file to save, a web page or a mail link goes out, nothing else opens.</summary>
    public static LinkAction NewWindow(string uri)
    {
        if (uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && IsWhatsApp(uri.Substring(5))) return LinkAction.SaveFile;
        return IsWebOrMail(uri) ? LinkAction.OpenInBrowser : LinkAction.Ignore;
    }

    private static bool IsWebOrMail(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeMailto);
}
