namespace VeilBasic;

/// <summary>What a page may use. Only WhatsApp Web, and only what it needs: the microphone and camera for voice notes
/// and calls, notifications, pasting a picture, and saving several files at once.</summary>
internal static class PermissionPolicy
{
    private static readonly HashSet<string> Needed = new(StringComparer.Ordinal)
    {
        "Microphone", "Camera", "Notifications", "ClipboardRead", "MultipleAutomaticDownloads",
    };

    public static bool Allow(string permissionKindName, string uri) => LinkPolicy.IsWhatsApp(uri) && Needed.Contains(permissionKindName);
}
