// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core): the environment and the small objects around a
// view (options, settings, cookies, profile, print settings). No runtime is needed; each keeps what it is told.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private readonly List<(string Contains, string Result)> _answers = new();

    private CoreWebView2Environment() { }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment());

    public string BrowserVersionString => "0.0 (WebView2 stand-in)";

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

    public CoreWebView2PrintSettings CreatePrintSettings() => new();

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        => new(statusCode);

    /// <summary>There is no script engine: a test or a try gives the pages' answer (JSON) to any script containing the text.</summary>
    public void AnswerScript(string contains, string resultJson) => _answers.Insert(0, (contains, resultJson));

    internal string Answer(string script)
        => _answers.FirstOrDefault(a => script.Contains(a.Contains)).Result ?? "null";
}

public class CoreWebView2EnvironmentOptions
{
    public string? AdditionalBrowserArguments { get; set; }
    public string? Language { get; set; }
}

public class CoreWebView2ControllerOptions
{
    internal CoreWebView2ControllerOptions() { }
    public string? ProfileName { get; set; }
    public bool IsInPrivateModeEnabled { get; set; }
}

public class CoreWebView2Controller
{
    internal CoreWebView2Controller() { }
    public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs>? AcceleratorKeyPressed;

    internal bool Press(CoreWebView2KeyEventKind kind, uint virtualKey)
    {
        var e = new CoreWebView2AcceleratorKeyPressedEventArgs(kind, virtualKey);
        AcceleratorKeyPressed?.Invoke(this, e);
        return e.Handled;
    }
}

public class CoreWebView2Settings
{
    internal CoreWebView2Settings() { }
    public bool AreDevToolsEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsBuiltInErrorPageEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreDefaultScriptDialogsEnabled { get; set; }
    public bool IsScriptEnabled { get; set; }
    public bool IsWebMessageEnabled { get; set; }
    public bool IsPinchZoomEnabled { get; set; }
    public bool IsSwipeNavigationEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsReputationCheckingRequired { get; set; }
    public string UserAgent => "Mozilla/5.0 (X11; Linux) WebView2 stand-in";
}

public class CoreWebView2Cookie
{
    internal CoreWebView2Cookie(string name, string value, string domain, string path)
    { Name = name; Value = value; Domain = domain; Path = path; }
    public string Name { get; }
    public string Value { get; }
    public string Domain { get; }
    public string Path { get; }
    public bool IsSecure { get; set; }
    public DateTime Expires { get; set; }
}

public class CoreWebView2CookieManager
{
    private readonly List<CoreWebView2Cookie> _cookies = new();
    internal CoreWebView2CookieManager() { }

    /// <summary>The cookies kept, for tests and tries to see.</summary>
    public IReadOnlyList<CoreWebView2Cookie> Cookies => _cookies.ToList();

    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) => new(name, value, domain, path);

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
    {
        _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
        _cookies.Add(cookie);
    }

    public void DeleteCookiesWithDomainAndPath(string name, string domain, string path)
        => _cookies.RemoveAll(c => c.Name == name && c.Domain.TrimStart('.') == domain.TrimStart('.') && c.Path == path);

    internal void Clear() => _cookies.Clear();
}

public class CoreWebView2Profile
{
    private readonly CoreWebView2CookieManager _cookies;
    internal CoreWebView2Profile(string profileName, bool inPrivate, CoreWebView2CookieManager cookies)
    { ProfileName = profileName; IsInPrivateModeEnabled = inPrivate; _cookies = cookies; }
    public string ProfileName { get; }
    public bool IsInPrivateModeEnabled { get; }
    public Task ClearBrowsingDataAsync() { _cookies.Clear(); return Task.CompletedTask; }
}

public class CoreWebView2PrintSettings
{
    internal CoreWebView2PrintSettings() { }
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public bool ShouldPrintSelectionOnly { get; set; }
}
