using System.Globalization;
using System.Text.Json.Nodes;
using Valnovik.Common;

namespace VeilBasic;

/// <summary>
/// The E2 features' licence: a trial of <see cref="TrialDays"/> days from the first start, kept in licence.json in the
/// data folder. Only VALNOVIK's licence server can grant more; nothing here makes or accepts a key. A trial file that
/// can't be read, or that starts in the future, has run out.
/// </summary>
internal static class Licence
{
    public const int TrialDays = 3;

    private static string FilePath => Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "licence.json");

    /// <summary>The page's licence request: <c>state</c> answers {mode, days}; <c>activate</c> asks the server and
    /// answers its refusal with the state. Null for any other action.</summary>
    public static async Task<JsonNode?> Handle((string Action, string Key) request, IWin32Window? owner)
    {
        switch (request.Action)
        {
            case "state":
                var (mode, days) = State(DateTime.UtcNow);
                return new JsonObject { ["mode"] = mode, ["days"] = days };
            case "activate":
                var error = await LicenceServer.ActivateAsync(VeilProduct.LicenceAppId, request.Key);
                (mode, days) = State(DateTime.UtcNow);
                return new JsonObject { ["ok"] = false, ["error"] = error, ["mode"] = mode, ["days"] = days };
            default:
                return null;
        }
    }

    /// <summary>"trial" with the whole days left, or "expired" with 0. The first call starts the trial.</summary>
    internal static (string Mode, int Days) State(DateTime nowUtc)
    {
        DateTime start;
        try
        {
            if (!File.Exists(FilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, new JsonObject { ["trialStart"] = nowUtc.ToString("o", CultureInfo.InvariantCulture) }.ToJsonString());
            }
            start = DateTime.Parse(JsonNode.Parse(File.ReadAllText(FilePath))?["trialStart"]?.GetValue<string>() ?? "",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return ("expired", 0);
        }
        if (start > nowUtc.AddHours(1)) return ("expired", 0);
        var left = TrialDays - (int)Math.Floor((nowUtc - start).TotalDays);
        return left > 0 ? ("trial", Math.Min(left, TrialDays)) : ("expired", 0);
    }
}
