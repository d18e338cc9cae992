namespace VeilBasic;

/// <summary>What the user is told when WhatsApp Web didn't load, by WebView2's error status name.</summary>
internal static class LoadProblem
{
    public const string Offline = "Veil E2 can't reach WhatsApp. Check that this PC is online.";

    /// <summary>Null when the failure is no problem: a navigation that was cancelled, or one waiting for a sign-in.</summary>
    public static string? Message(string webErrorStatusName) => webErrorStatusName switch
    {
        "OperationCanceled" or "ValidAuthenticationCredentialsRequired" or "ValidProxyAuthenticationRequired" => null,
        "Disconnected" or "CannotConnect" or "HostNameNotResolved" or "ConnectionAborted" or "ConnectionReset"
            or "Timeout" or "ServerUnreachable" => Offline,
        _ when webErrorStatusName.StartsWith("Certificate", StringComparison.Ordinal) || webErrorStatusName == "ClientCertificateContainsErrors"
            => "The connection to WhatsApp isn't secure, so it wasn't opened. Check this PC's date and time, or try another network.",
        _ => "WhatsApp Web couldn't be loaded. Try again in a moment.",
    };
}
