// Stand-in for VALNOVIK's licence server, which is not reachable from here. It refuses every activation: no key is
// made or accepted, so the trial and its expiry stay in force.
namespace Valnovik.Common;

internal static class LicenceServer
{
    /// <summary>The server's answer to an activation: always "refused".</summary>
    public static Task<string> ActivateAsync(string productId, string key) => Task.FromResult("refused");
}
