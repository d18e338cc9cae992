using Windows.Security.Credentials.UI;

namespace VeilBasic;

/// <summary>Windows Hello (face, fingerprint or PIN) for App Lock.</summary>
internal static class Hello
{
    /// <summary>Whether this PC has Windows Hello set up for the user.</summary>
    public static async Task<bool> AvailableAsync()
    {
        try { return await UserConsentVerifier.CheckAvailabilityAsync() == UserConsentVerifierAvailability.Available; }
        catch (Exception e) { CrashLog.Write(e); return false; }
    }

    /// <summary>Asks the user to prove who they are; true only when Windows Hello verified them.</summary>
    public static async Task<bool> VerifyAsync(IWin32Window owner, string reason)
    {
        if (owner is Form { IsDisposed: false } form) form.Activate();  // the prompt opens over the window in front
        try { return await UserConsentVerifier.RequestVerificationAsync(L.T(reason)) == UserConsentVerificationResult.Verified; }
        catch (Exception e) { CrashLog.Write(e); return false; }
    }
}
