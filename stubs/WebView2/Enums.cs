// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core), which needs Windows and the Edge runtime: its
// enumerations, with the members of the real ones that Veil E2 names (and Default, a permission's state before
// anything decides).
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2DownloadState { InProgress, Completed }

public enum CoreWebView2HostResourceAccessKind { Deny }

public enum CoreWebView2KeyEventKind { KeyDown, SystemKeyDown }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public enum CoreWebView2PrintOrientation { Portrait }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2WebErrorStatus
{
    Unknown, CertificateExpired, ClientCertificateContainsErrors, ServerUnreachable, Timeout, ConnectionAborted,
    ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
    ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired,
}

public enum CoreWebView2PermissionKind
{
    Microphone, Camera, Geolocation, Notifications, ClipboardRead, MultipleAutomaticDownloads,
}
