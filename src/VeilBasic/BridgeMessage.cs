using System.Text.Json;
using System.Text.Json.Nodes;

namespace VeilBasic;

// The page's messages to the window (bridge.js, privacy.js, desk.js). Each posts window.veilNative.postMessage(
// JSON.stringify(obj)); the discriminator is `type`:
//   notify      {id, sender, text, hidden}   a notification of the page (hidden: the chat is a hidden chat)
//   badge       {count}                      WhatsApp's unread total
//   hide-chat   {}                           the user asked to hide the open chat
//   hidden-row  {fingerprint}                a hidden chat's row was clicked
//   tool        {tool}                       settings, privacy, cover, quick-replies, schedule, scheduled, licence
//   eye         {shown}                      whether the rail eye is on screen
//   pdf-ask     {}                           a document PDF was opened in the page
//   pdf-fail    {}                           ...and failed
// A message of another shape is not a message.

/// <summary>A message of the page's bridge, parsed.</summary>
internal abstract record BridgeMessage
{
    /// <summary>The message in WebView2's WebMessageAsJson: a JSON string holding the object, or the object itself.</summary>
    public static BridgeMessage? FromWebMessageJson(string webMessageAsJson)
    {
        JsonObject? m;
        try
        {
            var node = JsonNode.Parse(webMessageAsJson ?? "");
            if (node is JsonValue v && v.TryGetValue(out string? inner)) node = JsonNode.Parse(inner);
            m = node as JsonObject;
        }
        catch (JsonException) { return null; }
        if (m is null) return null;

        return E2Contract.Str(m, "type", 40) switch
        {
            "notify" => new NotifyMessage(E2Contract.Str(m, "id", 200), E2Contract.Str(m, "sender", 1000),
                E2Contract.Str(m, "text", 100_000), E2Contract.Flag(m, "hidden")),
            // A negative count is a count the page couldn't read.
            "badge" when m["count"] is JsonValue c && c.TryGetValue(out double n) && n == Math.Floor(n)
                => new BadgeMessage((int)Math.Max(-1, Math.Min(n, 1_000_000))),
            "hide-chat" => new HideChatMessage(),
            "hidden-row" when E2Contract.Str(m, "fingerprint", 200) is { Length: > 0 } fingerprint => new HiddenRowMessage(fingerprint),
            "tool" => new VeilToolMessage(E2Contract.Str(m, "tool", 40)),
            "eye" => new EyeShownMessage(E2Contract.Flag(m, "shown")),
            "pdf-ask" => new PdfAskMessage(),
            "pdf-fail" => new PdfFailMessage(),
            _ => null,
        };
    }
}

internal sealed record NotifyMessage(string Id, string Sender, string Text, bool Hidden) : BridgeMessage;

internal sealed record BadgeMessage(int Count) : BridgeMessage;

internal sealed record HideChatMessage : BridgeMessage;

internal sealed record HiddenRowMessage(string Fingerprint) : BridgeMessage;

internal sealed record VeilToolMessage(string Tool) : BridgeMessage;

internal sealed record EyeShownMessage(bool Shown) : BridgeMessage;

internal sealed record PdfAskMessage : BridgeMessage;

internal sealed record PdfFailMessage : BridgeMessage;
