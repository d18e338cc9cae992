/*
 * Sends the page's E2 requests to a started Harness and reads back the replies the host writes
 * into the page, matched by id. Each test begins from Trial, which reports a trial licence with
 * days left. The last test shows that an expired licence makes the same requests fail with a
 * "licence" error. Dialogs are answered ahead of the request that opens them.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using Valnovik.Common;

namespace VeilE2.Tests;

/// <summary>The E2 bridge's jobs, through WebHost as the page reaches them.</summary>
public class E2JobTests
{
    /// <summary>
    /// Serializes the same way the reply text is built, so a path with backslashes matches its
    /// escaped form inside the reply.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Starts the host and reports a trial with three days left, so the E2 jobs accept requests.
    /// </summary>
    private static Harness Trial()
    {
        var h = new Harness();
        h.Start();
        h.Post(new { type = "e2-licence-state", mode = "trial", days = 3 });
        return h;
    }

    [Fact]
    public void Export_to_pdf_asks_where_prints_and_replies_with_the_path_refusing_empty_and_busy()
    {
        using var h = Trial();
        var path = Path.Combine(Harness.NewFolder(), "chat.pdf");
        Harness.AnswerDialog(path);
        // The second request arrives while the first is still printing and is refused as busy. The
        // third has empty HTML and is refused as empty.
        h.Post(new { type = "e2-pdf", id = 1, html = "<html><head></head><body><p>Hello</p></body></html>", fileName = "Ann" });
        h.Post(new { type = "e2-pdf", id = 2, html = "<p>Again</p>", fileName = "Ann" });
        h.Post(new { type = "e2-pdf", id = 3, html = "", fileName = "Ann" });
        Assert.Equal("{\"id\":2,\"ok\":false,\"error\":\"busy\"}", h.Reply(2));
        Assert.Equal("{\"id\":3,\"ok\":false,\"error\":\"empty\"}", h.Reply(3));
        Assert.Equal("{\"id\":1,\"ok\":true,\"path\":" + Json(path) + "}", h.Reply(1));
        // A written PDF file begins with the four characters %PDF.
        Assert.Equal("%PDF", File.ReadAllText(path).Substring(0, 4));
    }

    [Fact]
    public void Saving_media_writes_the_chunks_in_order_under_free_names_and_takes_away_an_unused_folder()
    {
        using var h = Trial();
        var folder = Path.Combine(h.Settings.DownloadFolder, "Family");
        // Accepts the folder dialog as offered. The reply shows that the offered folder is the
        // chat's name under the download folder.
        Harness.AnswerDialog();
        h.Post(new { type = "e2-media-begin", id = 1, chat = "Family" });
        Assert.Equal("{\"id\":1,\"ok\":true,\"folder\":" + Json(folder) + "}", h.Reply(1));
        void Chunk(int id, string name, int seq, bool last, byte[] data)
            => h.Post(new { type = "e2-media-chunk", id, name, mime = "image/jpeg", seq, last, data = Convert.ToBase64String(data) });
        // Chunks 0 and 1 make p.jpg from bytes 1, 2 and 3. The next chunk 0 is also marked last,
        // so it is a whole one-byte file; p.jpg is taken, so it is saved as "p (1).jpg". Chunk 2
        // then arrives when chunk 0 is expected and is refused as out of order.
        Chunk(2, "p.jpg", 0, false, [1, 2]);
        Chunk(3, "p.jpg", 1, true, [3]);
        Chunk(4, "p.jpg", 0, true, [4]);
        Chunk(5, "q", 2, true, [5]);
        h.Post(new { type = "e2-media-end", id = 6 });
        Assert.Equal("{\"id\":5,\"ok\":false,\"error\":\"order\"}", h.Reply(5));
        // Two files are counted, because the refused chunk adds nothing to the count.
        Assert.Equal("{\"id\":6,\"ok\":true,\"folder\":" + Json(folder) + ",\"files\":2}", h.Reply(6));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(folder, "p.jpg")));
        Assert.Equal([4], File.ReadAllBytes(Path.Combine(folder, "p (1).jpg")));
        // Accepted chunks get no reply, so only the begin request, the refused chunk and the end
        // request are answered.
        Assert.Equal([1, 5, 6], h.Replies.Select(r => (int)r["id"]!));

        // Cancelling the dialog answers the begin request as cancelled, and no folder is made for
        // that chat.
        Harness.AnswerDialog(ok: false);
        h.Post(new { type = "e2-media-begin", id = 7, chat = "Friends" });
        Assert.Equal("{\"id\":7,\"ok\":false,\"cancelled\":true}", h.Reply(7));
        Assert.False(Directory.Exists(Path.Combine(h.Settings.DownloadFolder, "Friends")));
    }

    [Fact]
    public void Translation_needs_the_translator_files_then_runs_in_the_hidden_translator_and_its_replies_come_back()
    {
        using var h = Trial();
        // There is no translator folder beside the program yet, so the request fails at once.
        h.Post(new { type = "e2-translate", id = 1, texts = new[] { "Hello" }, to = "ar" });
        Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"translator-missing\"}", h.Reply(1));
        var translator = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "translator");
        try
        {
            // The files placed afterwards are found by the next request.
            Directory.CreateDirectory(Path.Combine(translator, "models"));
            foreach (var file in new[] { "index.html", "transformers.min.js", "models/opus.onnx" })
                File.WriteAllText(Path.Combine(translator, file), "");
            // Makes the page's check for the translator function report that the function is
            // there.
            h.Web.Environment.AnswerScript("typeof (window.veilTranslator", "\"function\"");
            h.Post(new { type = "e2-translate", id = 2, texts = new[] { "Hello", "Bye" }, to = "ar" });
            Microsoft.Web.WebView2.Core.CoreWebView2 core = null;
            // The translator runs in a second WebView2 on the form. The test waits until that view
            // has been asked to translate both texts under request id 2.
            Harness.Until(() => (core = h.Form.Controls.OfType<WebView2>().FirstOrDefault(v => v != h.Web.View)?.CoreWebView2)?
                .ExecutedScripts.Contains("window.veilTranslator && window.veilTranslator.translate(2, [\"Hello\",\"Bye\"], \"ar\")") == true);
            string[] answers =
            [
                "{\"id\":2,\"type\":\"e2-translate\",\"done\":false,\"index\":0,\"text\":\"a\"}",
                "{\"id\":2,\"type\":\"e2-translate\",\"done\":true,\"ok\":true,\"texts\":[\"a\",\"b\"]}",
                "{\"id\":2,\"type\":\"e2-translate\",\"done\":false,\"index\":1,\"text\":\"late\"}",
                "{\"id\":9,\"type\":\"e2-translate\",\"done\":true,\"ok\":true,\"texts\":[]}",
            ];
            // Only the progress message and the final answer for request 2 reach the page. The
            // progress that arrives after done, and the answer for id 9, which was never
            // requested, are dropped.
            foreach (var answer in answers) core.DeliverWebMessage("https://veil-e2-translator.example/index.html", answer);
            // Skip(1) passes over the translator-missing reply sent for request 1.
            Assert.Equal(answers.Take(2), h.Replies.Skip(1).Select(r => r.ToJsonString()));
        }
        finally { Directory.Delete(translator, true); }
    }

    [Fact]
    public void Hide_state_and_licence_messages_are_carried_out_and_an_expired_trial_refuses_the_features()
    {
        using var h = Trial();
        (bool, bool, bool?)? hide = null;
        (string, int)? licence = null;
        // These handlers record the last hide state and licence state that the page reported.
        h.Web.E2HideState += (list, chat, screen) => hide = (list, chat, screen);
        h.Web.E2LicenceState += (mode, days) => licence = (mode, days);
        h.Post(new { type = "e2-hide-state", list = true, chat = false, screen = true });
        h.Post(new { type = "e2-licence-state", mode = "trial", days = 2 });
        Assert.Equal((true, false, true), hide);
        Assert.Equal(("trial", 2), licence);

        const string LicenceReply = "window.SOLTEBEXLicence && window.SOLTEBEXLicence.reply(";
        h.Post(new { type = "licence", id = "s", action = "state" });
        // This key is refused, and the reply still carries the unchanged trial state.
        h.Post(new { type = "licence", id = "a", action = "activate", key = "I5VF-D3CW-6B3A-J2KD" });
        Harness.Until(() => h.Ran(LicenceReply + "\"s\", {\"mode\":\"trial\",\"days\":3})")
            && h.Ran(LicenceReply + "\"a\", {\"ok\":false,\"error\":\"refused\",\"mode\":\"trial\",\"days\":3})"));

        // Four days on, the trial has run out.
        File.WriteAllText(Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "licence.json"),
            Json(new { trialStart = DateTime.UtcNow.AddDays(-4).ToString("o") }));
        // With the trial start written four days back in licence.json, the state reply reads
        // expired with no days left.
        h.Post(new { type = "licence", id = "e", action = "state" });
        Harness.Until(() => h.Ran(LicenceReply + "\"e\", {\"mode\":\"expired\",\"days\":0})"));
        h.Post(new { type = "e2-licence-state", mode = "expired", days = 0 });
        // Once the page reports expired, a PDF request is refused with "licence", and the host
        // asks the page to show its licence panel.
        h.Post(new { type = "e2-pdf", id = 11, html = "<p>Hi</p>", fileName = "Ann" });
        Assert.Equal("{\"id\":11,\"ok\":false,\"error\":\"licence\"}", h.Reply(11));
        Assert.True(h.Ran("window.SOLTEBEXLicence && window.SOLTEBEXLicence.show && window.SOLTEBEXLicence.show()"));
    }
}
