// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core): the event arguments, with the members Veil E2 reads
// and sets. The stand-in's CoreWebView2 makes them; nothing else does.
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string? _text;
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string? text, string json)
    { Source = source; _text = text; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
    /// <summary>The message when the page posted a string; ArgumentException otherwise, as in WebView2.</summary>
    public string TryGetWebMessageAsString() => _text ?? throw new ArgumentException("The message posted is not a string.");
    internal static CoreWebView2WebMessageReceivedEventArgs Of(string source, string message, bool asJson)
        => asJson ? new(source, null, message) : new(source, message, JsonSerializer.Serialize(message));
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2ContentLoadingEventArgs : EventArgs
{
    internal CoreWebView2ContentLoadingEventArgs(bool isErrorPage) => IsErrorPage = isErrorPage;
    public bool IsErrorPage { get; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
    { IsSuccess = isSuccess; WebErrorStatus = status; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    private readonly Action _go;
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath, Action go)
    { DownloadOperation = operation; ResultFilePath = resultFilePath; _go = go; }
    public CoreWebView2DownloadOperation DownloadOperation { get; }
    public string ResultFilePath { get; set; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
    internal bool Deferred { get; private set; }
    /// <summary>The download waits until the deferral is completed.</summary>
    public CoreWebView2Deferral GetDeferral() { Deferred = true; return new CoreWebView2Deferral(_go); }
}

public class CoreWebView2Deferral
{
    private Action? _then;
    internal CoreWebView2Deferral(Action then) => _then = then;
    public void Complete() { var then = _then; _then = null; then?.Invoke(); }
}

public class CoreWebView2DownloadOperation
{
    internal CoreWebView2DownloadOperation(string mimeType) => MimeType = mimeType;
    public string MimeType { get; }
    public CoreWebView2DownloadState State { get; private set; }
    public event EventHandler<object>? StateChanged;
    internal void Finish(CoreWebView2DownloadState state) { State = state; StateChanged?.Invoke(this, null!); }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind, string uri) { PermissionKind = kind; Uri = uri; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public string Uri { get; }
    public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; }
}

// The stand-in has no browser process to fail and no context menu: these are never raised.
public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs() { }
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

public class CoreWebView2ContextMenuItem
{
    internal CoreWebView2ContextMenuItem() { }
    public string Name { get; } = "";
}

public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
{
    internal CoreWebView2ContextMenuRequestedEventArgs() { }
    public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    public string Uri { get; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(int statusCode) => StatusCode = statusCode;
    internal int StatusCode { get; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new CoreWebView2WebResourceRequest(uri);
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
{
    internal CoreWebView2AcceleratorKeyPressedEventArgs(CoreWebView2KeyEventKind kind, uint virtualKey) { KeyEventKind = kind; VirtualKey = virtualKey; }
    public CoreWebView2KeyEventKind KeyEventKind { get; }
    public uint VirtualKey { get; }
    public bool Handled { get; set; }
}

/// <summary>Thrown when the Edge runtime is missing; the stand-in needs none, so it is never thrown here.</summary>
public class WebView2RuntimeNotFoundException : Exception
{
}
