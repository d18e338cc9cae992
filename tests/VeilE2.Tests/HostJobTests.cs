/*
 * Checks WebHost through Harness. The tests cover how Start sets up the profile, the language
 * cookie and the ordered page scripts, and how load failures map to the load state. They also
 * cover how Sync re-sends changed settings and the wallpaper, how links, blob windows and
 * permissions are handled, which page messages raise which events, and where downloads are saved.
 * All of it runs on the UI thread, with Harness.Until pumping messages while the host's
 * asynchronous work completes.
 */
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;

namespace VeilE2.Tests;

/// <summary>WebHost's jobs, with the browser stand-in.</summary>
public class HostJobTests
{
    [Fact]
    public void Start_installs_the_layer_and_loads_WhatsApp_and_fails_without_the_layer()
    {
        using (var h = new Harness(account: "work"))
        {
            h.Start();
            // With the page files present, the load state goes from Loading to Ready with nothing
            // in between.
            Assert.Equal([LoadState.Loading, LoadState.Ready], h.Loads);
            // The account "work" gets the profile name "number-work".
            Assert.Equal("number-work", h.Core.Profile.ProfileName);
            Assert.Equal(Harness.WhatsApp, h.Core.Source);
            // The settings' language "en" is sent to the page as the cookie value en_US, and the
            // cookie is marked secure.
            Assert.Contains(h.Core.CookieManager.Cookies, c => c.Name == "wa_web_lang_pref" && c.Value == "en_US" && c.IsSecure);
            // These are the expected pieces, in the order their scripts must be added: native,
            // bridge, privacy with its configured blur, settle, the E2 language, the four E2
            // scripts, and finally desk.
            string[] order = ["veilNative", "/*bridge*/", "\"blur\":8", "__veilSettle", "__veilE2Lang = \"en\"",
                "/*e2-core*/", "/*e2-hide*/", "/*e2-chat*/", "/*e2-licence*/", "/*desk*/"];
            var scripts = h.Core.DocumentCreatedScripts;
            // Equal counts mean that no script beyond these is installed.
            Assert.Equal(order.Length, scripts.Count);
            Assert.All(order.Zip(scripts, (part, script) => (part, script)), p =>
            {
                Assert.Contains(p.part, p.script);
                // Every script is wrapped so it only runs in the top frame of WhatsApp's own
                // origin; frames and other pages never get the layer.
                Assert.StartsWith("if (window === window.top && location.origin === \"https://web.whatsapp.com\")", p.script);
            });
        }
        // With no page files, Resources.Text returns "" for each one. Start then fails with a
        // message, and no browser is created.
        using (var h = new Harness(pages: false))
        {
            h.Start();
            Assert.Equal(LoadState.StartFailed, h.State.Load);
            Assert.StartsWith("Veil E2's privacy layer couldn't be loaded", h.State.LoadMessage);
            Assert.Null(h.Core);
        }
    }

    [Fact]
    public void A_failed_load_shows_offline_until_loaded_again_and_a_cancelled_one_shows_nothing()
    {
        using var h = new Harness();
        _ = h.Web.StartAsync();
        Harness.Until(() => h.Core is not null);
        // The first load finds nothing at WhatsApp's address.
        h.Core.SetVirtualHostNameToFolderMapping("web.whatsapp.com", Harness.NewFolder(), CoreWebView2HostResourceAccessKind.Deny);
        // A failed load puts the host in Offline, with the message for an unknown error.
        Harness.Until(() => h.State.Load == LoadState.Offline);
        Assert.Equal(LoadProblem.Message("Unknown"), h.State.LoadMessage);

        h.Core.ClearVirtualHostNameToFolderMapping("web.whatsapp.com");
        // Once the mapping is cleared, calling Load alone brings the state back to Ready.
        h.Web.Load();
        Harness.Until(() => h.State.Load == LoadState.Ready);

        var cancelled = false;
        // A cancelled navigation leaves the state at Ready with an empty message, so only loads
        // that actually fail show the offline screen.
        h.Core.NavigationCompleted += (_, e) => cancelled |= e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled;
        h.Core.Navigate("ftp://example.com/file");
        Harness.Until(() => cancelled);
        Assert.Equal((LoadState.Ready, ""), (h.State.Load, h.State.LoadMessage));
    }

    [Fact]
    public void Sync_reinstalls_changed_settings_pushes_them_and_sets_the_wallpaper()
    {
        using var h = new Harness();
        h.Start();
        h.Settings.BlurStrength = 20;
        // Sync replaces the installed privacy script, so the old blur value is gone from the
        // document scripts. It also pushes the new settings into the running page.
        h.Web.Sync();
        Harness.Until(() => h.Core.DocumentCreatedScripts.Any(s => s.Contains("\"blur\":20")));
        Assert.DoesNotContain(h.Core.DocumentCreatedScripts, s => s.Contains("\"blur\":8"));
        Assert.Contains(h.Core.ExecutedScripts, s => s.StartsWith("window.__veil && window.__veil.set(") && s.Contains("\"blur\":20"));

        string Wall() => h.Core.ExecutedScripts.Last(s => s.StartsWith("window.__veil && window.__veil.setWall("));
        h.Settings.WallpaperKind = "solid";
        h.Settings.WallpaperColor = "#112233";
        h.Web.Sync();
        // A solid wallpaper is sent as its colour. A gradient is sent as its CSS, and the ocean
        // gradient starts with #06323f.
        Assert.Equal("window.__veil && window.__veil.setWall(\"#112233\")", Wall());
        h.Settings.WallpaperKind = "gradient";
        h.Settings.WallpaperGradient = "ocean";
        h.Web.Sync();
        Assert.Contains("linear-gradient(160deg,#06323f", Wall());

        var picture = Path.Combine(Harness.NewFolder(), "p.png");
        using (var b = new Bitmap(3000, 1500)) b.Save(picture, ImageFormat.Png);
        // Importing a folder fails. A 3000 by 1500 picture is saved as a JPEG scaled to 2560 by
        // 1280, which keeps its 2:1 shape.
        Assert.False(Wallpaper.Import(h.Settings.DownloadFolder));
        Assert.True(Wallpaper.Import(picture));
        using (var saved = Image.FromStream(new MemoryStream(File.ReadAllBytes(Wallpaper.FilePath))))
            Assert.Equal((2560, 1280, ImageFormat.Jpeg.Guid), (saved.Width, saved.Height, saved.RawFormat.Guid));
        h.Settings.WallpaperKind = "image";
        h.Settings.WallpaperImageStamp = 1;
        h.Web.Sync();
        // An image wallpaper is sent as a data URL of the saved JPEG.
        Assert.Contains("data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(Wallpaper.FilePath)).Substring(0, 40), Wall());
    }

    [Fact]
    public void Other_links_open_in_the_browser_blobs_are_saved_and_only_WhatsApp_gets_permissions()
    {
        using var h = new Harness();
        h.Start();
        // Ordinary web links and mailto links go to xdg-open, which Harness points at a script
        // that writes each link to a file. The view itself stays on WhatsApp.
        h.Core.Navigate("https://example.com/a");
        h.Core.RequestNewWindow("blob:https://web.whatsapp.com/1234");
        h.Core.RequestNewWindow("mailto:someone@example.com");
        Harness.Until(() => Harness.Opened().Contains("https://example.com/a") && Harness.Opened().Contains("mailto:someone@example.com"));
        Assert.Equal(Harness.WhatsApp, h.Core.Source);
        // A blob window is not opened. Instead, the page is given a script that saves the blob
        // through a link's href.
        Assert.Contains(h.Core.ExecutedScripts, s => s.Contains("a.href = \"blob:https://web.whatsapp.com/1234\""));

        // PermissionPolicy allows only WhatsApp's origin and only its listed kinds. So the
        // microphone is denied to other origins, and geolocation is denied even to WhatsApp.
        Assert.Equal(CoreWebView2PermissionState.Allow, h.Core.RequestPermission(CoreWebView2PermissionKind.Microphone, Harness.WhatsApp));
        Assert.Equal(CoreWebView2PermissionState.Deny, h.Core.RequestPermission(CoreWebView2PermissionKind.Microphone, "https://example.com/"));
        Assert.Equal(CoreWebView2PermissionState.Deny, h.Core.RequestPermission(CoreWebView2PermissionKind.Geolocation, Harness.WhatsApp));
    }

    [Fact]
    public void Each_page_message_raises_its_event_and_other_origins_are_ignored()
    {
        using var h = new Harness();
        h.Start();
        var seen = new List<string>();
        h.Web.UnreadChanged += n => seen.Add("unread " + n);
        h.Web.NotificationReceived += n => seen.Add($"notify {n.Id} {n.Sender} {n.Text} {n.Hidden}");
        h.Web.HideChat += _ => seen.Add("hide-chat");
        h.Web.HiddenRowClicked += f => seen.Add("row " + f);
        h.Web.ToolClicked += t => seen.Add("tool " + t);
        h.Web.RailEyeShown += s => seen.Add("eye " + s);
        h.Web.PdfWait += () => seen.Add("pdf-wait");
        h.Web.PdfFailed += () => seen.Add("pdf-failed");

        h.Core.SetDocumentTitle("(4) WhatsApp");   // the title's count, until the page reports its badge
        // This message comes from another origin, so it raises no event.
        h.Post(new { type = "notify", id = "n1", sender = "Ann", text = "Hi", hidden = false }, "https://example.com/");
        h.Post(new { type = "notify", id = "n1", sender = "Ann", text = "Hi", hidden = true });
        // The badge count replaces the title's count, so the later "(9)" title raises no event.
        h.Post(new { type = "badge", count = 7 });
        h.Core.SetDocumentTitle("(9) WhatsApp");
        h.Post(new { type = "hide-chat" });
        h.Post(new { type = "hidden-row", fingerprint = "fp1" });
        h.Post(new { type = "tool", tool = "schedule" });
        h.Post(new { type = "eye", shown = false });
        // pdf-ask raises PdfWait, and pdf-fail raises PdfFailed.
        h.Post(new { type = "pdf-ask" });
        h.Post(new { type = "pdf-fail" });
        Assert.Equal(["unread 4", "notify n1 Ann Hi True", "unread 7", "hide-chat", "row fp1", "tool schedule", "eye False",
            "pdf-wait", "pdf-failed"], seen);
    }

    [Fact]
    public void Downloads_get_a_free_name_or_the_one_asked_for_and_a_document_pdf_goes_to_the_viewer()
    {
        using var h = new Harness();
        h.Start();
        var toasts = new List<(string, string)>();
        h.Web.Toast += (text, file) => toasts.Add((text, file));
        var folder = h.Settings.DownloadFolder;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "older");
        // a.txt already exists, so the download is saved as "a (1).txt". The toast names the
        // folder and carries the saved file's path.
        h.Core.DeliverDownload("a.txt", "text/plain", [1, 2]);
        var saved = Path.Combine(folder, "a (1).txt");
        Assert.Equal([1, 2], File.ReadAllBytes(saved));
        Assert.Equal(("Saved to " + Path.GetFileName(folder), saved), toasts.Single());

        // With asking turned on, the path chosen in the save dialog is used instead of the
        // download folder and the suggested name.
        h.Settings.AskWhereToSave = true;
        var chosen = Path.Combine(Harness.NewFolder(), "mine.txt");
        Harness.AnswerDialog(chosen);
        h.Core.DeliverDownload("b.txt", "text/plain", [3]);
        Harness.Until(() => toasts.Count == 2);
        Assert.Equal([3], File.ReadAllBytes(chosen));

        string pdf = null;
        h.Web.PdfArrived += path => pdf = path;
        // After pdf-ask, the next PDF download goes into a subfolder of "Veil E2/pdf" in the temp
        // folder, which Harness sets to its own tmp folder. PdfArrived receives the file's path.
        h.Post(new { type = "pdf-ask" });
        h.Core.DeliverDownload("doc.pdf", "application/pdf", [4]);
        Assert.Equal(Path.Combine(Path.GetTempPath(), "Veil E2", "pdf"), Path.GetDirectoryName(Path.GetDirectoryName(pdf)));
        Assert.Equal([4], File.ReadAllBytes(pdf));
    }
}
