using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeilE2.Tests;

/// <summary>
/// A WebHost as the program joins it: its view on a shown form, the browser stand-in behind it. The data folder,
/// the temp folder and the downloads are under one temp folder; links go to a fake xdg-open that notes them.
/// </summary>
internal sealed class Harness : IDisposable
{
    public const string WhatsApp = "https://web.whatsapp.com/";
    /// <summary>
    /// Replies are scripts with this prefix. Replies cuts off the prefix and the closing bracket to
    /// parse the JSON between them.
    /// </summary>
    private const string ReplyStart = "window.__veilE2 && window.__veilE2.reply(";
    /// <summary>
    /// One unique folder per test run, so runs never share data.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "veil-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly string OpenedFile = Path.Combine(Root, "opened.txt");

    // src/web is written by the page side; these stand for its files, with privacy.js's two markers.
    private static readonly Dictionary<string, string> Pages = new()
    {
        ["web.bridge.js"] = "/*bridge*/", ["web.privacy.js"] = "/*privacy*/ go(/*VEIL_CONFIG*/null, /*VEIL_CSS*/'');",
        ["web.privacy.css"] = ".veil{}", ["web.desk.js"] = "/*desk*/", ["web.e2-core.js"] = "/*e2-core*/",
        ["web.e2-hide.js"] = "/*e2-hide*/", ["web.e2-chat.js"] = "/*e2-chat*/", ["web.e2-licence.js"] = "/*e2-licence*/",
    };

    static Harness()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));   // Mono's LocalApplicationData
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        // This fake xdg-open appends each link it gets to opened.txt, one per line, and Opened
        // reads them back.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + OpenedFile + "'\n");
        // Without the execute bit, the script could not be run as a command.
        Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open"))!.WaitForExit();
        // The folder goes first on PATH, so this xdg-open is found before any other.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // An IOException during cleanup is swallowed, so a file still held open doesn't fail the
        // exit.
        EventHandler clean = (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        AppDomain.CurrentDomain.DomainUnload += clean;
        AppDomain.CurrentDomain.ProcessExit += clean;
    }

    public readonly VeilSettings Settings = new VeilSettings().Normalize();
    public readonly PrivacyState State;
    public readonly WebHost Web;
    public readonly Form Form = new() { Width = 900, Height = 700 };
    public readonly List<LoadState> Loads = new();

    public Harness(string account = "main", bool pages = true)
    {
        // Continuations posted through this context run when Until pumps the message loop on this
        // thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // With pages false, every resource is missing, and start then fails.
        Resources.Open = name => pages && Pages.TryGetValue(name, out var text) ? new MemoryStream(Encoding.UTF8.GetBytes(text)) : null;
        Settings.Language = "en";
        Settings.DownloadFolder = NewFolder();
        State = new PrivacyState(Settings);
        Loads.Add(State.Load);
        // Loads records each distinct state in order. A Changed event that leaves the state as it
        // was adds nothing.
        State.Changed += (_, _) => { if (Loads[Loads.Count - 1] != State.Load) Loads.Add(State.Load); };
        Web = new WebHost(State, new Account { Id = account });
        Form.Controls.Add(Web.View);
        Form.Show();
    }

    public CoreWebView2 Core => Web.View.CoreWebView2;

    public void Start()
    {
        _ = Web.StartAsync();
        Until(() => State.Load != LoadState.Loading);
    }

    /// <summary>The page posts the object, as JSON.stringify'd text.</summary>
    public void Post(object message, string source = WhatsApp) => Core.DeliverWebMessage(source, JsonSerializer.Serialize(message));

    public bool Ran(string script) => Core.ExecutedScripts.Contains(script);

    /// <summary>
    /// Each reply script ends in ")", which is cut off along with the prefix.
    /// </summary>
    public IEnumerable<JsonObject> Replies => Core.ExecutedScripts.Where(s => s.StartsWith(ReplyStart, StringComparison.Ordinal))
        .Select(s => JsonNode.Parse(s.Substring(ReplyStart.Length, s.Length - ReplyStart.Length - 1))!.AsObject());

    /// <summary>The reply to the request with this id, once there is one.</summary>
    public string Reply(object id)
    {
        var key = JsonSerializer.Serialize(id);
        Until(() => Replies.Any(r => r["id"]?.ToJsonString() == key));
        // Last, so that a later reply for the same id wins.
        return Replies.Last(r => r["id"]?.ToJsonString() == key).ToJsonString();
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public static string Opened() => File.Exists(OpenedFile) ? File.ReadAllText(OpenedFile) : "";

    /// <summary>Runs the message loop until the condition holds.</summary>
    public static void Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Still waiting after " + seconds + " s.");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>Answers the next modal window as a user would: types the file name, if given, and presses its OK
    /// button (or Cancel); or does what <paramref name="answer"/> does with it.</summary>
    public static void AnswerDialog(string? fileName = null, bool ok = true, Action<Form>? answer = null)
    {
        // The dialog is shown modally by the code under test, and the modal loop still fires this
        // timer.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The timer ticks until a modal form is open. It is disposed before answering, so it
            // answers only once.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal) is not { } dialog) return;
            timer.Dispose();
            if (answer is not null) { answer(dialog); return; }
            var controls = App.All(dialog).ToList();
            if (fileName is not null)
                controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
            controls.OfType<Button>().First(b => ok ? b.Text is "Save" or "OK" : b.Text == "Cancel").PerformClick();
        };
        timer.Start();
    }

    public void Dispose()
    {
        Web.Dispose();
        Form.Dispose();
    }
}
