// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core), which needs Windows and the Edge runtime: its
// enumerations, with the members and values of the real ones that Veil E2 names.
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public enum CoreWebView2KeyEventKind { KeyDown, KeyUp, SystemKeyDown, SystemKeyUp }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public enum CoreWebView2PrintOrientation { Portrait, Landscape }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2WebErrorStatus
{
    Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked,
    CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset,
    Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError,
    ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired,
}

public enum CoreWebView2PermissionKind
{
    UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead,
    MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement,
}
