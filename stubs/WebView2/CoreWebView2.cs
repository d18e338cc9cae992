// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core.CoreWebView2), which needs Windows and the Edge runtime.
// There is no renderer and no script engine. A navigation is told through the same events, on the UI thread; pages on a
// mapped virtual host are the folder's files. Scripts are kept and answered later, as WebView2 does: "null", unless an
// answer was given (CoreWebView2Environment.AnswerScript). What a page would do by itself (post a message, start a
// download, ask for a permission or a window, change its title) is done by the public methods at the end, for tests
// and tries.
using System.Diagnostics;
using View = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private const string Chromium = "/usr/bin/chromium";

    private readonly View _view;
    private readonly CoreWebView2Environment _environment;
    private readonly Dictionary<string, string> _mappings = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Id, string Script)> _documentScripts = new();
    private readonly List<string> _executed = new();
    private bool _filtered;
    private int _nextScriptId;

    internal CoreWebView2(View view, CoreWebView2Environment environment, CoreWebView2ControllerOptions? options)
    {
        _view = view;
        _environment = environment;
        CookieManager = new CoreWebView2CookieManager();
        Profile = new CoreWebView2Profile(options?.ProfileName ?? "Default", options?.IsInPrivateModeEnabled == true, CookieManager);
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; }
    public CoreWebView2Profile Profile { get; }
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public bool ContainsFullScreenElement => false;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }   // no process to fail
    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested { add { } remove { } }   // no menu
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<object>? ContainsFullScreenElementChanged { add { } remove { } }   // never full screen

    /// <summary>The navigation is told after the call returns, on the view's thread, as WebView2 does.</summary>
    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("The URI is not absolute.", nameof(uri));
        _view.BeginInvoke(new Action(() => Go(uri)));
    }

    public void Reload() => Navigate(Source);

    private void Go(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        // A mapped host's missing file, or a request answered with an error, fails as the browser's "not found" does.
        var file = MappedFile(uri);
        var failed = starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled
            : file is not null && !File.Exists(file) || Requested(uri) is { StatusCode: >= 400 } ? CoreWebView2WebErrorStatus.Unknown
            : (CoreWebView2WebErrorStatus?)null;
        if (failed is null)
        {
            Source = uri;
            _view.Invalidate();
            ContentLoading?.Invoke(this, new(false));
            SetDocumentTitle(uri);    // a page without a title is called by its address
        }
        NavigationCompleted?.Invoke(this, new(failed is null, failed ?? CoreWebView2WebErrorStatus.Unknown));
    }

    private CoreWebView2WebResourceResponse? Requested(string uri)
    {
        if (!_filtered) return null;
        var e = new CoreWebView2WebResourceRequestedEventArgs(uri);
        WebResourceRequested?.Invoke(this, e);
        return e.Response;
    }

    /// <summary>The file a mapped virtual host serves for the address ("" when it points out of the folder), or null.</summary>
    private string? MappedFile(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !_mappings.TryGetValue(u.Host, out var folder)) return null;
        var root = Path.GetFullPath(folder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
        return file.StartsWith(root, StringComparison.Ordinal) ? file : "";
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        _executed.Add(javaScript);
        return Later(_environment.Answer(javaScript));
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        var id = (++_nextScriptId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _documentScripts.Add((id, javaScript));
        return Later(id);
    }

    /// <summary>As in WebView2, an answer comes after the call has returned, on the view's thread.</summary>
    private Task<T> Later<T>(T value)
    {
        var answer = new TaskCompletionSource<T>();
        _view.BeginInvoke(new Action(() => answer.SetResult(value)));
        return answer.Task;
    }

    public void RemoveScriptToExecuteOnDocumentCreated(string id) => _documentScripts.RemoveAll(s => s.Id == id);

    // Every request is offered once a filter is added (the program only adds "*").
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => _filtered = true;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => _mappings[hostName] = folderPath;

    public void ClearVirtualHostNameToFolderMapping(string hostName)
    {
        if (!_mappings.Remove(hostName)) throw new ArgumentException("The host name is not mapped.", nameof(hostName));
    }

    /// <summary>The page shown, when it is a mapped file, printed by Debian's chromium; false without it.</summary>
    public async Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
    {
        var page = MappedFile(Source);
        if (string.IsNullOrEmpty(page) || !File.Exists(page) || !File.Exists(Chromium)) return false;
        var profile = Path.Combine(Path.GetTempPath(), "webview2-stand-in-" + Guid.NewGuid().ToString("N"));
        var info = new ProcessStartInfo(Chromium,
            $"--headless --no-sandbox --disable-gpu --user-data-dir=\"{profile}\"" +
            (printSettings?.ShouldPrintHeaderAndFooter == true ? "" : " --no-pdf-header-footer") +
            $" --print-to-pdf=\"{resultFilePath}\" \"{new Uri(page).AbsoluteUri}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        try
        {
            using var process = Process.Start(info)!;
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!await Task.Run(() => process.WaitForExit(60_000))) process.Kill();
            return File.Exists(resultFilePath);
        }
        finally
        {
            try { Directory.Delete(profile, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ---- what the stand-in keeps, and what a page would do by itself -----------------

    /// <summary>Every script run with ExecuteScriptAsync, in order.</summary>
    public IReadOnlyList<string> ExecutedScripts => _executed.ToList();

    /// <summary>The document-created scripts installed now, in order.</summary>
    public IReadOnlyList<string> DocumentCreatedScripts => _documentScripts.Select(s => s.Script).ToList();

    /// <summary>The page at <paramref name="source"/> posts a message: a string, or (asJson) any JSON value.</summary>
    public void DeliverWebMessage(string source, string message, bool asJson = false)
        => WebMessageReceived?.Invoke(this, CoreWebView2WebMessageReceivedEventArgs.Of(source, message, asJson));

    /// <summary>The page starts a download: DownloadStarting, then (after any deferral, unless cancelled) the bytes
    /// written to ResultFilePath and StateChanged with Completed.</summary>
    public CoreWebView2DownloadOperation DeliverDownload(string fileName, string mimeType, byte[] bytes)
    {
        var operation = new CoreWebView2DownloadOperation(mimeType);
        var downloads = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
        CoreWebView2DownloadStartingEventArgs e = null!;
        e = new(operation, Path.Combine(downloads, fileName), () =>
        {
            if (e.Cancel) return;
            Directory.CreateDirectory(Path.GetDirectoryName(e.ResultFilePath)!);
            File.WriteAllBytes(e.ResultFilePath, bytes);
            operation.Finish(CoreWebView2DownloadState.Completed);
        });
        DownloadStarting?.Invoke(this, e);
        if (!e.Deferred) e.GetDeferral().Complete();
        return operation;
    }

    /// <summary>The page asks for a permission; the answer the handlers gave (Default when none).</summary>
    public CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind, string uri)
    {
        var e = new CoreWebView2PermissionRequestedEventArgs(kind, uri);
        PermissionRequested?.Invoke(this, e);
        return e.State;
    }

    /// <summary>The page opens a new window (a link with a target, window.open).</summary>
    public void RequestNewWindow(string uri) => NewWindowRequested?.Invoke(this, new(uri));

    /// <summary>The page changes its title.</summary>
    public void SetDocumentTitle(string title)
    {
        if (title == DocumentTitle) return;
        DocumentTitle = title;
        DocumentTitleChanged?.Invoke(this, null!);
    }
}
