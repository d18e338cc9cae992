/*
 * Checks the rules beneath the host and bridge, with no window involved. These are E2Contract's
 * parsing, licence gate, file and folder naming and reveal check; DownloadNames; MediaJobs;
 * LinkPolicy; LoadProblem; UnreadCount; and BridgeMessage parsing. MediaJobs is run through its
 * order of Begin, Chunk, Route, RoutedDone and End. Inputs are literal JSON strings, and Obj turns
 * one into the JsonObject that the field readers take.
 */
using System.Text.Json.Nodes;

namespace VeilE2.Tests;

/// <summary>The rules under the host and the bridge.</summary>
public class RuleTests
{
    private static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void E2_messages_are_told_from_bridge_ones_and_their_fields_read_strictly()
    {
        // Parse accepts e2- types and licence, and returns null both for a bridge type such as
        // notify and for broken JSON.
        Assert.NotNull(E2Contract.Parse("{\"type\":\"e2-pdf\",\"id\":1}"));
        Assert.NotNull(E2Contract.Parse("{\"type\":\"licence\",\"action\":\"state\"}"));
        Assert.Null(E2Contract.Parse("{\"type\":\"notify\"}"));
        Assert.Null(E2Contract.Parse("{\"type\":"));

        var m = Obj("{\"id\":\"r1\",\"name\":\"abcd\",\"n\":\"5\",\"seq\":2,\"last\":true,\"hidden\":\"true\",\"screen\":false}");
        // Str gives the value only when it is a JSON string within the length limit: "abcd" passes
        // at 4 and gives empty at 3. The numeric seq gives empty as well.
        Assert.Equal(("abcd", "", ""), (E2Contract.Str(m, "name", 4), E2Contract.Str(m, "name", 3), E2Contract.Str(m, "seq", 9)));
        // Id returns a node with the same value and no Parent, so it can be placed into a reply
        // object.
        var id = E2Contract.Id(m)!;
        Assert.Equal(("\"r1\"", null), (id.ToJsonString(), id.Parent));
    }

    [Fact]
    public void Only_a_trial_or_an_active_licence_opens_pdf_media_and_translation()
    {
        // For e2-pdf, a trial or active licence needs nothing more, while expired or empty does.
        // e2-open-folder needs no licence even when expired.
        Assert.Equal((false, false, true, true), (E2Contract.NeedsLicence("e2-pdf", "trial"), E2Contract.NeedsLicence("e2-pdf", "active"),
            E2Contract.NeedsLicence("e2-pdf", "expired"), E2Contract.NeedsLicence("e2-pdf", "")));
        Assert.False(E2Contract.NeedsLicence("e2-open-folder", "expired"));
    }

    [Fact]
    public void Translator_and_hide_state_answers_are_read_in_the_contract_shape()
    {
        // Only a JSON true in done is final, so the string "yes" is not. A message without an id
        // gives null.
        Assert.True(E2Contract.IsFinal(E2Contract.TranslatorMessage("{\"id\":3,\"done\":true}")!));
        Assert.False(E2Contract.IsFinal(E2Contract.TranslatorMessage("{\"id\":3,\"done\":\"yes\"}")!));
        Assert.Null(E2Contract.TranslatorMessage("{\"done\":true}"));

        // A hide-state script result is a JSON string holding a JSON object, and "none" gives
        // null. A chat-on-screen result maps "yes" and "no" to a bool, and anything else to null.
        Assert.Equal((true, false), E2Contract.ParseHideState("\"{\\\"list\\\":true,\\\"chat\\\":false}\""));
        Assert.Null(E2Contract.ParseHideState("\"none\""));
        Assert.Equal((true, false, null),
            (E2Contract.ParseChatOnScreen("\"yes\""), E2Contract.ParseChatOnScreen("\"no\""), E2Contract.ParseChatOnScreen("\"none\"")));
    }

    [Fact]
    public void Saved_names_are_safe_free_and_only_saved_places_are_revealed()
    {
        // Slashes in a name become "_", the extension is lowercased and an empty name falls back
        // to a default. Reserved device names such as CON and com1.txt get a "_" prefix, and ".."
        // becomes "WhatsApp media".
        Assert.Equal(("Ann _ Bob.pdf", "chat.pdf", "WhatsApp chat.pdf"), (E2Contract.PdfFileName("Ann / Bob"), E2Contract.PdfFileName("chat.PDF"), E2Contract.PdfFileName("")));
        Assert.Equal(("_CON", "_com1.txt", "WhatsApp media"), (E2Contract.FolderName("CON"), E2Contract.FolderName("com1.txt"), E2Contract.FolderName("..")));

        var folder = Harness.NewFolder();
        var taken = new HashSet<string> { Path.Combine(folder, "a.pdf"), Path.Combine(folder, "a (1).pdf") };
        // Unique tries the name, then "a (1)", then "a (2)", until the exists test returns false.
        // An empty name becomes "download".
        Assert.Equal(Path.Combine(folder, "a (2).pdf"), DownloadNames.Unique(folder, "a.pdf", taken.Contains));
        Assert.Equal(Path.Combine(folder, "b.pdf"), DownloadNames.Unique(folder, "b.pdf", taken.Contains));
        Assert.Equal(Path.Combine(folder, "download"), DownloadNames.Unique(folder, "", taken.Contains));

        var saved = new[] { folder, "/saved/chat.pdf" };
        // A saved file may be revealed only at its exact path, and anything under a saved entry
        // that Directory.Exists calls a folder is allowed. A path climbing out with "..", another
        // file beside a saved file, and a relative path are all refused.
        Assert.True(E2Contract.MayReveal("/saved/chat.pdf", saved, Directory.Exists));
        Assert.True(E2Contract.MayReveal(Path.Combine(folder, "sub", "p.jpg"), saved, Directory.Exists));
        Assert.False(E2Contract.MayReveal(Path.Combine(folder, "..", "other"), saved, Directory.Exists));
        Assert.False(E2Contract.MayReveal("/saved/other.pdf", saved, Directory.Exists));
        Assert.False(E2Contract.MayReveal("chat.pdf", saved, Directory.Exists));
    }

    [Fact]
    public void Media_jobs_refuse_what_is_out_of_turn_route_downloads_while_open_and_clean_up()
    {
        var temp = Path.Combine(Harness.NewFolder(), "media");
        var folder = Harness.NewFolder();
        var one = JsonValue.Create(1);
        using var jobs = new MediaJobs(temp);
        // Before Begin, Chunk and End answer no-job with the request id, and Route returns null so
        // downloads go their normal way.
        Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"no-job\"}", jobs.Chunk(one, "a.jpg", "image/jpeg", 0, true, "AQ==")!.ToJsonString());
        Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"no-job\"}", jobs.End(one).ToJsonString());
        Assert.Null(jobs.Route("v.mp4", _ => false));

        jobs.Begin(one, folder);
        // Bad base64 gives the data error, and accepted chunks return null. The voice chunk is
        // named from its audio/ogg type, and only voice.ogg ends up in the folder.
        Assert.Equal("data", (string)jobs.Chunk(one, "a.jpg", "", 0, true, "not base64")!["error"]!);
        Assert.Null(jobs.Chunk(one, "a", "image/jpeg", 0, false, "AQ=="));
        Assert.Null(jobs.Chunk(one, "voice", "audio/ogg; codecs=opus", 0, true, "AQI="));
        // While the job is open, Route sends downloads into the job folder. Only the RoutedDone
        // that succeeded counts, so files totals 2 with voice.ogg.
        Assert.Equal(Path.Combine(folder, "v.mp4"), jobs.Route("v.mp4", _ => false));
        jobs.RoutedDone(folder, ok: true);
        jobs.RoutedDone(folder, ok: false);
        Assert.Equal("{\"id\":1,\"ok\":true,\"folder\":" + System.Text.Json.JsonSerializer.Serialize(folder) + ",\"files\":2}", jobs.End(one).ToJsonString());
        Assert.Equal(["voice.ogg"], Directory.GetFiles(folder).Select(Path.GetFileName));
        // Dispose removes the job's temp folder.
        jobs.Dispose();
        Assert.False(Directory.Exists(temp));
    }

    [Fact]
    public void Links_stay_on_WhatsApp_go_to_the_browser_or_nowhere()
    {
        // Only https on the default port with exactly this host counts. Plain http, another port,
        // a host with a longer suffix and null are refused.
        Assert.True(LinkPolicy.IsWhatsApp("https://web.whatsapp.com/send?phone=1"));
        foreach (var url in new[] { "http://web.whatsapp.com/", "https://web.whatsapp.com:444/", "https://web.whatsapp.com.evil.example/", null })
            Assert.False(LinkPolicy.IsWhatsApp(url));

        // With the flag true, WhatsApp and about:blank stay in place, other http goes to the
        // browser and javascript is ignored. With the flag false, another https site is allowed.
        Assert.Equal(LinkAction.Allow, LinkPolicy.Navigation("https://web.whatsapp.com/", true));
        Assert.Equal(LinkAction.Allow, LinkPolicy.Navigation("about:blank", true));
        Assert.Equal(LinkAction.OpenInBrowser, LinkPolicy.Navigation("http://example.com/", true));
        Assert.Equal(LinkAction.Allow, LinkPolicy.Navigation("https://example.com/frame", false));
        Assert.Equal(LinkAction.Ignore, LinkPolicy.Navigation("javascript:alert(1)", true));

        // A blob from WhatsApp is saved as a file and a blob from another site is ignored. https
        // opens in the browser and file URLs are ignored.
        Assert.Equal(LinkAction.SaveFile, LinkPolicy.NewWindow("blob:https://web.whatsapp.com/0f1e"));
        Assert.Equal(LinkAction.Ignore, LinkPolicy.NewWindow("blob:https://example.com/0f1e"));
        Assert.Equal(LinkAction.OpenInBrowser, LinkPolicy.NewWindow("https://example.com/"));
        Assert.Equal(LinkAction.Ignore, LinkPolicy.NewWindow("file:///C:/Windows/"));
    }

    [Fact]
    public void Load_problems_and_the_titles_unread_count()
    {
        // A canceled load has no message, and a failed name lookup gives the Offline text.
        // Certificate errors mention security, and unknown codes get a generic text.
        Assert.Null(LoadProblem.Message("OperationCanceled"));
        Assert.Equal(LoadProblem.Offline, LoadProblem.Message("HostNameNotResolved"));
        Assert.Contains("isn't secure", LoadProblem.Message("CertificateExpired"));
        Assert.Contains("couldn't be loaded", LoadProblem.Message("Unknown"));

        // Only a leading "(n)" is read; a count at the end of the title gives 0.
        Assert.Equal(3, UnreadCount.FromTitle("(3) WhatsApp"));
        Assert.Equal(0, UnreadCount.FromTitle("WhatsApp (3)"));
    }

    [Fact]
    public void Bridge_messages_parse_from_a_string_or_an_object_and_nothing_else()
    {
        // Str wraps JSON inside a JSON string, the other form a posted message can take. Among the
        // rejected inputs are a fractional count, a hidden-row without its fingerprint, an e2-
        // type, a string that is not JSON, an array and broken JSON.
        string Str(string json) => System.Text.Json.JsonSerializer.Serialize(json);
        Assert.Equal(new NotifyMessage("n1", "Ann", "Hi", true),
            BridgeMessage.FromWebMessageJson(Str("{\"type\":\"notify\",\"id\":\"n1\",\"sender\":\"Ann\",\"text\":\"Hi\",\"hidden\":true}")));
        Assert.Equal(new BadgeMessage(4), BridgeMessage.FromWebMessageJson("{\"type\":\"badge\",\"count\":4}"));
        foreach (var bad in new[] { Str("{\"type\":\"badge\",\"count\":1.5}"),
            Str("{\"type\":\"hidden-row\"}"), Str("{\"type\":\"e2-pdf\"}"), Str("hello"), "[1]", "{" })
            Assert.Null(BridgeMessage.FromWebMessageJson(bad));
    }
}
