// Stand-in: Windows Hello's consent prompt, Windows.Security.Credentials.UI.UserConsentVerifier (WinRT, Windows 10+),
// which needs a sign-in device (face, fingerprint or PIN). Here a plain Yes/No box asks instead: Yes verifies.
// The real methods return IAsyncOperation<T>; these return Task<T>, which Hello awaits alike.
// A test may set Availability and Answer to give the answers without a box.
namespace Windows.Security.Credentials.UI;

public enum UserConsentVerifierAvailability { Available, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy }

public enum UserConsentVerificationResult { Verified, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy, RetriesExhausted, Canceled }

public static class UserConsentVerifier
{
    /// <summary>What <see cref="CheckAvailabilityAsync"/> answers.</summary>
    public static UserConsentVerifierAvailability Availability { get; set; } = UserConsentVerifierAvailability.Available;

    /// <summary>When set, the answer to every request instead of the Yes/No box.</summary>
    public static Func<UserConsentVerificationResult>? Answer { get; set; }

    public static Task<UserConsentVerifierAvailability> CheckAvailabilityAsync() => Task.FromResult(Availability);

    public static Task<UserConsentVerificationResult> RequestVerificationAsync(string message)
    {
        if (Availability != UserConsentVerifierAvailability.Available) return Task.FromResult((UserConsentVerificationResult)Availability);
        return Task.FromResult(Answer?.Invoke() ?? (MessageBox.Show(message, "Windows Security", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes ? UserConsentVerificationResult.Verified : UserConsentVerificationResult.Canceled));
    }
}
