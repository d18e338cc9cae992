using System.Text.Json.Nodes;

namespace VeilE2.Tests;

/// <summary>The rules under the host and the bridge.</summary>
public class RuleTests
{
    private static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void E2_messages_are_told_from_bridge_ones_and_their_fields_read_strictly()
    {
        Assert.NotNull(E2Contract.Parse("{\"type\":\"e2-pdf\",\"id\":1}"));
        Assert.NotNull(E2Contract.Parse("{\"type\":\"licence\",\"action\":\"state\"}"));
        Assert.Null(E2Contract.Parse("{\"type\":\"notify\"}"));
        Assert.Null(E2Contract.Parse("{\"type\":"));

        var m = Obj("{\"id\":\"r1\",\"name\":\"abcd\",\"n\":\"5\",\"seq\":2,\"last\":true,\"hidden\":\"true\",\"screen\":false}");
        Assert.Equal(("abcd", "", ""), (E2Contract.Str(m, "name", 4), E2Contract.Str(m, "name", 3), E2Contract.Str(m, "seq", 9)));
        Assert.Equal((2.0, 7.0), (E2Contract.Num(m, "seq", 0), E2Contract.Num(m, "n", 7)));
        Assert.Equal((true, false, (bool?)false, (bool?)null), (E2Contract.Flag(m, "last"), E2Contract.Flag(m, "hidden"),
            E2Contract.Screen(m), E2Contract.Screen(Obj("{}"))));
        var id = E2Contract.Id(m)!;
        Assert.Equal(("\"r1\"", null), (id.ToJsonString(), id.Parent));
        Assert.Null(E2Contract.Id(Obj("{\"id\":{\"x\":1}}")));
        Assert.Equal(("activate", "K-1"), E2Contract.LicenceRequest(Obj("{\"action\":\"activate\",\"key\":\"K-1\"}")));
    }

    [Fact]
    public void Only_a_trial_or_an_active_licence_opens_pdf_media_and_translation()
    {
        foreach (var type in new[] { "e2-pdf", "e2-media-begin", "e2-media-chunk", "e2-media-end", "e2-translate" })
        {
            Assert.False(E2Contract.NeedsLicence(type, "trial"));
            Assert.False(E2Contract.NeedsLicence(type, "active"));
            Assert.True(E2Contract.NeedsLicence(type, "expired"));
            Assert.True(E2Contract.NeedsLicence(type, ""));
        }
        foreach (var type in new[] { "e2-open-folder", "e2-hide-state", "e2-play-sound", "e2-licence-state", "licence" })
            Assert.False(E2Contract.NeedsLicence(type, "expired"));
    }

    [Fact]
    public void E2_scripts_answer_the_page_in_the_contract_shape()
    {
        Assert.Equal("window.__veilE2 && window.__veilE2.reply({\"id\":1,\"ok\":true})", E2Contract.ReplyScript(Obj("{\"id\":1,\"ok\":true}")));
        Assert.Equal("window.SOLTEBEXLicence && window.SOLTEBEXLicence.reply(\"a\", null)", E2Contract.LicenceReplyScript(JsonValue.Create("a"), null));
        Assert.Equal("window.veilTranslator && window.veilTranslator.translate(3, [\"x\",\"\"], \"en\")",
            E2Contract.TranslateScript(JsonValue.Create(3), new JsonArray("x", 5), "en"));
        Assert.True(E2Contract.IsFinal(E2Contract.TranslatorMessage("{\"id\":3,\"done\":true}")!));
        Assert.False(E2Contract.IsFinal(E2Contract.TranslatorMessage("{\"id\":3,\"done\":\"yes\"}")!));
        Assert.Null(E2Contract.TranslatorMessage("{\"done\":true}"));

        var files = new Dictionary<string, string> { ["e2-licence.js"] = "L", ["e2-core.js"] = "C", ["e2-hide.js"] = "" };
        var scripts = E2Contract.DocumentStartScripts(files, "ar").ToList();
        Assert.Equal(3, scripts.Count);
        Assert.Contains("window.__veilE2Lang = \"ar\";", scripts[0]);
        Assert.Equal((PrivacyScripts.ForWhatsAppTopFrame("C"), PrivacyScripts.ForWhatsAppTopFrame("L")), (scripts[1], scripts[2]));
        Assert.Equal(string.Join("\n", scripts), E2Contract.Now(files, "ar"));
        Assert.Empty(E2Contract.DocumentStartScripts(new(), "en"));

        Assert.Equal((true, false), E2Contract.ParseHideState("\"{\\\"list\\\":true,\\\"chat\\\":false}\""));
        Assert.Null(E2Contract.ParseHideState("\"none\""));
        Assert.Equal(((bool?)true, (bool?)false, (bool?)null),
            (E2Contract.ParseChatOnScreen("\"yes\""), E2Contract.ParseChatOnScreen("\"no\""), E2Contract.ParseChatOnScreen("\"none\"")));
    }

    [Fact]
    public void Saved_names_are_safe_free_and_only_saved_places_are_revealed()
    {
        Assert.Equal(("Ann _ Bob.pdf", "chat.pdf", "WhatsApp chat.pdf"), (E2Contract.PdfFileName("Ann / Bob"), E2Contract.PdfFileName("chat.PDF"), E2Contract.PdfFileName("")));
        Assert.Equal(("_CON", "_com1.txt", "WhatsApp media"), (E2Contract.FolderName("CON"), E2Contract.FolderName("com1.txt"), E2Contract.FolderName("..")));

        var folder = Harness.NewFolder();
        var taken = new HashSet<string> { Path.Combine(folder, "a.pdf"), Path.Combine(folder, "a (1).pdf") };
        Assert.Equal(Path.Combine(folder, "a (2).pdf"), DownloadNames.Unique(folder, "a.pdf", taken.Contains));
        Assert.Equal(Path.Combine(folder, "b.pdf"), DownloadNames.Unique(folder, "b.pdf", taken.Contains));
        Assert.Equal(Path.Combine(folder, "download"), DownloadNames.Unique(folder, "", taken.Contains));

        var saved = new[] { folder, "/saved/chat.pdf" };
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
        Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"no-job\"}", jobs.Chunk(one, "a.jpg", "image/jpeg", 0, true, "AQ==")!.ToJsonString());
        Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"no-job\"}", jobs.End(one).ToJsonString());
        Assert.Null(jobs.Route("v.mp4", _ => false));
        Assert.Equal("{\"id\":1,\"ok\":false,\"cancelled\":true}", jobs.Begin(one, null).ToJsonString());

        jobs.Begin(one, folder);
        Assert.Equal("data", (string)jobs.Chunk(one, "a.jpg", "", 0, true, "not base64")!["error"]!);
        Assert.Null(jobs.Chunk(one, "a", "image/jpeg", 0, false, "AQ=="));
        Assert.Equal("order", (string)jobs.Chunk(one, "a", "image/jpeg", 2, true, "AQ==")!["error"]!);
        Assert.Null(jobs.Chunk(one, "voice", "audio/ogg; codecs=opus", 0, true, "AQI="));
        Assert.Equal(Path.Combine(folder, "v.mp4"), jobs.Route("v.mp4", _ => false));
        jobs.RoutedDone(folder, ok: true);
        jobs.RoutedDone(folder, ok: false);
        Assert.Equal("{\"id\":1,\"ok\":true,\"folder\":" + System.Text.Json.JsonSerializer.Serialize(folder) + ",\"files\":2}", jobs.End(one).ToJsonString());
        Assert.Equal(["voice.ogg"], Directory.GetFiles(folder).Select(Path.GetFileName));
        jobs.Dispose();
        Assert.False(Directory.Exists(temp));
    }

    [Fact]
    public void Links_stay_on_WhatsApp_go_to_the_browser_or_nowhere()
    {
        Assert.True(LinkPolicy.IsWhatsApp("https://web.whatsapp.com/send?phone=1"));
        foreach (var url in new[] { "http://web.whatsapp.com/", "https://web.whatsapp.com:444/", "https://web.whatsapp.com.evil.example/", null })
            Assert.False(LinkPolicy.IsWhatsApp(url));

        Assert.Equal(LinkAction.Allow, LinkPolicy.Navigation("https://web.whatsapp.com/", true));
        Assert.Equal(LinkAction.Allow, LinkPolicy.Navigation("about:blank", true));
        Assert.Equal(LinkAction.OpenInBrowser, LinkPolicy.Navigation("http://example.com/", true));
        Assert.Equal(LinkAction.Allow, LinkPolicy.Navigation("https://example.com/frame", false));
        Assert.Equal(LinkAction.Ignore, LinkPolicy.Navigation("javascript:alert(1)", true));

        Assert.Equal(LinkAction.SaveFile, LinkPolicy.NewWindow("blob:https://web.whatsapp.com/0f1e"));
        Assert.Equal(LinkAction.Ignore, LinkPolicy.NewWindow("blob:https://example.com/0f1e"));
        Assert.Equal(LinkAction.OpenInBrowser, LinkPolicy.NewWindow("https://example.com/"));
        Assert.Equal(LinkAction.Ignore, LinkPolicy.NewWindow("file:///C:/Windows/"));
    }

    [Fact]
    public void Load_problems_and_the_titles_unread_count()
    {
        foreach (var quiet in new[] { "OperationCanceled", "ValidAuthenticationCredentialsRequired", "ValidProxyAuthenticationRequired" })
            Assert.Null(LoadProblem.Message(quiet));
        Assert.Equal(LoadProblem.Offline, LoadProblem.Message("HostNameNotResolved"));
        Assert.Contains("isn't secure", LoadProblem.Message("CertificateExpired"));
        Assert.Contains("couldn't be loaded", LoadProblem.Message("Unknown"));

        Assert.Equal(3, UnreadCount.FromTitle("(3) WhatsApp"));
        Assert.Equal(0, UnreadCount.FromTitle("WhatsApp (3)"));
        Assert.Equal(0, UnreadCount.FromTitle("(x) WhatsApp"));
    }

    [Fact]
    public void Bridge_messages_parse_from_a_string_or_an_object_and_nothing_else()
    {
        string Str(string json) => System.Text.Json.JsonSerializer.Serialize(json);
        Assert.Equal(new NotifyMessage("n1", "Ann", "Hi", true),
            BridgeMessage.FromWebMessageJson(Str("{\"type\":\"notify\",\"id\":\"n1\",\"sender\":\"Ann\",\"text\":\"Hi\",\"hidden\":true}")));
        Assert.Equal(new BadgeMessage(4), BridgeMessage.FromWebMessageJson("{\"type\":\"badge\",\"count\":4}"));
        Assert.Equal(new HideChatMessage(), BridgeMessage.FromWebMessageJson(Str("{\"type\":\"hide-chat\"}")));
        Assert.Equal(new HiddenRowMessage("f"), BridgeMessage.FromWebMessageJson(Str("{\"type\":\"hidden-row\",\"fingerprint\":\"f\"}")));
        Assert.Equal(new VeilToolMessage("licence"), BridgeMessage.FromWebMessageJson(Str("{\"type\":\"tool\",\"tool\":\"licence\"}")));
        Assert.Equal(new EyeShownMessage(true), BridgeMessage.FromWebMessageJson(Str("{\"type\":\"eye\",\"shown\":true}")));
        Assert.Equal(new PdfAskMessage(), BridgeMessage.FromWebMessageJson(Str("{\"type\":\"pdf-ask\"}")));
        Assert.Equal(new PdfFailMessage(), BridgeMessage.FromWebMessageJson(Str("{\"type\":\"pdf-fail\"}")));
        foreach (var bad in new[] { Str("{\"type\":\"tool\",\"tool\":\"format-disk\"}"), Str("{\"type\":\"badge\",\"count\":1.5}"),
            Str("{\"type\":\"hidden-row\"}"), Str("{\"type\":\"e2-pdf\"}"), Str("hello"), "[1]", "{" })
            Assert.Null(BridgeMessage.FromWebMessageJson(bad));
    }
}
