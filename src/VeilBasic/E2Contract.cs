using System.Text.Json;
using System.Text.Json.Nodes;
using Valnovik.Common;

namespace VeilBasic;

// The E2 page files and the window, one contract: the page scripts in src/web post and answer exactly this.
// Page -> window, window.veilNative.postMessage(JSON.stringify({id, type, ...})):
//   e2-pdf {html, fileName}                 e2-media-begin {chat}      e2-media-chunk {name, mime, seq, last, data}
//   e2-media-end                            e2-open-folder {path}      e2-translate {texts, to}
//   e2-hide-state {list, chat, screen?}     e2-play-sound {name}       e2-licence-state {mode, days}
//   licence {action: state|activate, key}
// Window -> page: window.__veilE2.reply({id, ok, ...}) (ReplyScript) and window.SOLTEBEXLicence.reply(id, result)
// (LicenceReplyScript). At document start: window.__veilE2Lang, then the PageFiles in order, in WhatsApp's top frame.
// The translator page: window.veilTranslator.translate(id, texts, to), answering {id, type, done, ...} messages.

/// <summary>The rules of the E2 messages: what they are, what their fields may hold, and the scripts that answer them.</summary>
internal static class E2Contract
{
    public static readonly IReadOnlyList<string> PageFiles = ["e2-core.js", "e2-hide.js", "e2-chat.js", "e2-licence.js"];

    // ---- reading a message -------------------------------------------------

    /// <summary>The message as an object when its type is an E2 one (e2-..., licence); null for anything else.</summary>
    public static JsonObject? Parse(string? webMessageText)
    {
        if (string.IsNullOrEmpty(webMessageText)) return null;
        try
        {
            return JsonNode.Parse(webMessageText) is JsonObject m && Str(m, "type", 40) is var type
                && (type.StartsWith("e2-", StringComparison.Ordinal) || type == "licence") ? m : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The string field, or "" when it is absent, not a string, or longer than <paramref name="maxLen"/>:
    /// a cut file or document would be worse than none.</summary>
    public static string Str(JsonObject m, string key, int maxLen)
        => m[key] is JsonValue v && v.TryGetValue(out string? s) && s.Length <= maxLen ? s : "";

    /// <summary>The page's id for the request (a number or a short string), detached so a reply can carry it.</summary>
    public static JsonNode? Id(JsonObject m)
        => m["id"] is JsonValue v && (v.GetValueKind() == JsonValueKind.Number
            || v.GetValueKind() == JsonValueKind.String && v.GetValue<string>().Length <= 100) ? v.DeepClone() : null;

    public static double Num(JsonObject m, string key, double fallback)
        => m[key] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : fallback;

    /// <summary>True only for a JSON true.</summary>
    public static bool Flag(JsonObject m, string key) => m[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>Whether a chat is on screen, when the page says.</summary>
    public static bool? Screen(JsonObject m) => m["screen"] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    /// <summary>PDF export, media saving and translation are the licensed features; the trial opens them too.</summary>
    public static bool NeedsLicence(string type, string licenceMode)
        => (type is "e2-pdf" or "e2-translate" || type.StartsWith("e2-media-", StringComparison.Ordinal))
           && licenceMode is not ("trial" or "active");

    public static (string Action, string Key) LicenceRequest(JsonObject m) => (Str(m, "action", 20), Str(m, "key", 200));

    // ---- answering ------------------------------------------------------------

    public static string ReplyScript(JsonObject reply) => "window.__veilE2 && window.__veilE2.reply(" + reply.ToJsonString() + ")";

    public static string LicenceReplyScript(JsonNode? id, JsonNode? result)
        => "window.SOLTEBEXLicence && window.SOLTEBEXLicence.reply(" + (id?.ToJsonString() ?? "null") + ", "
           + (result?.ToJsonString() ?? "null") + ")";

    public static string TranslateScript(JsonNode? id, JsonArray texts, string to)
        => "window.veilTranslator && window.veilTranslator.translate(" + (id?.ToJsonString() ?? "null") + ", "
           + PrivacyScripts.Json(texts.Select(t => t is JsonValue v && v.TryGetValue(out string? s) ? s : "").ToList()) + ", "
           + PrivacyScripts.Json(to) + ")";

    /// <summary>A message of the translator page: an object with an id, or null.</summary>
    public static JsonObject? TranslatorMessage(string json)
    {
        try { return JsonNode.Parse(json ?? "") is JsonObject m && m.ContainsKey("id") ? m : null; }
        catch (JsonException) { return null; }
    }

    public static bool IsFinal(JsonObject message) => Flag(message, "done");

    // ---- names and places -------------------------------------------------------

    public static string PdfFileName(string requested)
    {
        var name = SafeName(requested, "WhatsApp chat");
        if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4).TrimEnd('.', ' ');
        return (name.Length > 0 ? name : "WhatsApp chat") + ".pdf";
    }

    public static string FolderName(string chatName) => SafeName(chatName, "WhatsApp media");

    /// <summary>A name Windows can keep: no path, no reserved characters or device names, at most 120 characters.</summary>
    internal static string SafeName(string name, string fallback)
    {
        var chars = (name ?? "").Select(c => c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray();
        var safe = new string(chars).Trim().TrimEnd('.', ' ');
        if (safe.Length > 120) safe = safe.Substring(0, 120).TrimEnd('.', ' ');
        if (safe.Trim('_', '.').Length == 0) return fallback;
        var stem = safe.Split('.')[0].ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" || stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
            || stem.StartsWith("LPT", StringComparison.Ordinal)) && char.IsDigit(stem[3]) ? "_" + safe : safe;
    }

    /// <summary>Only what was saved here may be shown in its folder: a saved file or folder, or a file inside a saved folder.</summary>
    public static bool MayReveal(string path, IEnumerable<string> saved, Func<string, bool> dirExists)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        foreach (var place in saved)
        {
            if (AppPaths.SamePath(full, place)) return true;
            var inside = place.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (dirExists(place) && full.StartsWith(inside, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // ---- the page files ---------------------------------------------------------

    /// <summary>The language, then each page file there is, in order, each for WhatsApp's top frame only.</summary>
    public static IEnumerable<string> DocumentStartScripts(Dictionary<string, string> files, string language)
    {
        if (files.Count == 0) yield break;
        yield return PrivacyScripts.ForWhatsAppTopFrame("window.__veilE2Lang = " + PrivacyScripts.Json(language == "ar" ? "ar" : "en") + ";");
        foreach (var name in PageFiles)
            if (files.TryGetValue(name, out var text) && text.Length > 0) yield return PrivacyScripts.ForWhatsAppTopFrame(text);
    }

    /// <summary>The same scripts as one, for a page that is already up.</summary>
    public static string Now(Dictionary<string, string> files, string language) => string.Join("\n", DocumentStartScripts(files, language));

    // ---- what the page answers ----------------------------------------------------

    /// <summary>The hide state from <c>JSON.stringify(state())</c>; null for "none" or anything else.</summary>
    public static (bool list, bool chat)? ParseHideState(string scriptResult)
    {
        try
        {
            return ScriptResult.AsString(scriptResult) is { } s && JsonNode.Parse(s) is JsonObject o
                ? (Flag(o, "list"), Flag(o, "chat")) : null;
        }
        catch (JsonException) { return null; }
    }

    public static bool? ParseChatOnScreen(string scriptResult) => ScriptResult.AsString(scriptResult) switch
    {
        "yes" => true,
        "no" => false,
        _ => null,
    };
}
