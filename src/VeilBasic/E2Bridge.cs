using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VeilBasic;

/// <summary>
/// The E2 page scripts talking to the shell. <see cref="Handle"/> is its boundary, and nothing in
/// here leaves the machine. Files go through the reply's short shared buffer; a PDF is printed
/// from a hidden render of the conversation; translation runs on-device (TranslatorFiles.cs).
/// E2Contract decides, this object only carries the decisions out.
/// </summary>
internal sealed class E2Bridge : IDisposable
{
  /// <summary>
  /// The arguments are the list flag, the chat flag and the screen value from e2-hide-state, in
  /// that order.
  /// </summary>
  public event Action<bool, bool, bool?>? HideState;
  public event Action<string, int>? LicenceState;

  /// <summary>The host scheme the PDF renderer's files are mapped under. Never reaches another site.</summary>
  private const string PdfHost = "veil-e2-pdf.example";
  /// <summary>The host the translator's own content is served under (its fetch of the translator downloads).</summary>
  private const string TranslatorHost = "veil-e2-translator.example";

  private readonly WebHost _host;

  /// <summary>Hidden view the PDF is printed from (private profile, never shown).</summary>
  private WebView2? _pdfView;
  private bool _pdfBusy;

  private readonly MediaJobs _media = new(Path.Combine(Path.GetTempPath(), Program.Product.FolderName, "media"));

  /// <summary>Where the chat's media has been saved, so only those may be opened back (E2Contract.MayReveal).</summary>
  private readonly HashSet<string> _revealable = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>Hidden view the on-device translation runs in (private profile, never shown).</summary>
  private WebView2? _translatorView;
  /// <summary>The translator start, started at most once; every caller shares it.</summary>
  private Task<WebView2?>? _translatorStart;
  /// <summary>Replies expected back from the translator, by request id.</summary>
  private readonly HashSet<string> _pendingTranslations = new(StringComparer.Ordinal);

  private bool _disposed;

  public E2Bridge(WebHost host) => _host = host;

  private IWin32Window? Owner => _host.View.FindForm();

  /// <summary>
  /// async void: the caller can't await it or see its exceptions. So everything is caught below and
  /// turned into a log entry and, for most types, a reply.
  /// </summary>
  public async void Handle(JsonObject m)
  {
    string type = E2Contract.Str(m, "type", 40);
    JsonNode? id = E2Contract.Id(m);
    try
    {
      // The licence check runs before dispatch, so a refused message does nothing beyond the error
      // reply and the licence screen.
      if (E2Contract.NeedsLicence(type, LicenceMode))
      {
        Reply(WithError(id, "licence"));
        _host.ShowLicence();
        return;
      }
      switch (type)
      {
        case "e2-pdf": await PdfAsync(m, id); break;
        case "e2-media-begin": MediaBegin(m, id); break;
        case "e2-media-chunk":
          // Chunk gives null when the chunk is accepted. Only a failure is answered here.
          if (_media.Chunk(id, E2Contract.Str(m, "name", 400), E2Contract.Str(m, "mime", 100),
            E2Contract.Num(m, "seq", 0), E2Contract.Flag(m, "last"), E2Contract.Str(m, "data", 3145729)) is { } bad) Reply(bad);
          break;
        case "e2-media-end": Reply(_media.End(id)); break;
        case "e2-open-folder": OpenFolder(E2Contract.Str(m, "path", 2048)); break;
        case "e2-translate": await TranslateAsync(m, id); break;
        case "e2-hide-state":
          HideState?.Invoke(E2Contract.Flag(m, "list"), E2Contract.Flag(m, "chat"), E2Contract.Screen(m));
          break;
        case "e2-play-sound": Sounds.Play(E2Contract.Str(m, "name", 60)); break;
        case "e2-licence-state":
          // A missing or empty mode counts as "trial".
          LicenceMode = E2Contract.Str(m, "mode", 20) is { Length: > 0 } mode ? mode : "trial";
          // Days are clamped to 0..3650: -2 becomes 0 and 9999 becomes 3650.
          LicenceDays = (int)Math.Clamp(E2Contract.Num(m, "days", 0), 0, 3650);
          LicenceState?.Invoke(LicenceMode, LicenceDays);
          break;
        case "licence":
          // The licence answer goes back through its own reply script, not through Reply.
          JsonNode? result = await Licence.Handle(E2Contract.LicenceRequest(m), Owner);
          _host.RunScript(E2Contract.LicenceReplyScript(id, result));
          break;
      }
    }
    catch (Exception ex)
    {
      CrashLog.Write(ex);
      // A licence request always gets an answer, with a null result on failure. Open-folder,
      // hide-state, sound and licence-state messages get none. Every other type gets a generic
      // failed reply.
      if (type == "licence") _host.RunScript(E2Contract.LicenceReplyScript(id, null));
      else if (type is not ("e2-open-folder" or "e2-hide-state" or "e2-play-sound" or "e2-licence-state"))
        Reply(new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = "failed" });
    }
  }

  /// <summary>Posts a reply to the page.</summary>
  private void Reply(JsonObject reply) => _host.RunScript(E2Contract.ReplyScript(reply));

  /// <summary>
  /// The id is deep-cloned because a JsonNode can belong to only one parent, and this one is still
  /// attached to the incoming message.
  /// </summary>
  private static JsonObject Answer(JsonNode? id, bool ok) => new() { ["id"] = id?.DeepClone(), ["ok"] = ok };

  private static JsonObject WithError(JsonNode? id, string error)
    => new() { ["id"] = id?.DeepClone(), ["ok"] = false, ["error"] = error };

  // --- PDF export ---------------------------------------------------------

  private async Task PdfAsync(JsonObject m, JsonNode? id)
  {
    string html = E2Contract.Str(m, "html", 64 * 1024 * 1024);
    if (html.Length == 0) { Reply(WithError(id, "empty")); return; }
    if (_pdfBusy) { Reply(WithError(id, "busy")); return; }  // a chat render takes a while; ignore taps until done
    _pdfBusy = true;
    string? temp = null;
    try
    {
      string fileName = E2Contract.PdfFileName(E2Contract.Str(m, "fileName", 300));
      string? path = AskWhereToSave(fileName);
      if (path is null)
      {
        Reply(new JsonObject { ["id"] = id?.DeepClone(), ["ok"] = false, ["cancelled"] = true });
        return;
      }
      // Whatever folder a previous export failed to clear away is swept before a new one is prepared.
      string printRoot = Path.Combine(Path.GetTempPath(), Program.Product.FolderName, "print");
      if (Directory.Exists(printRoot))
        foreach (string stale in Directory.GetDirectories(printRoot)) TryDeleteFolder(stale);
      // Each export gets a new GUID folder, so nothing from an earlier export is served.
      temp = Path.Combine(printRoot, Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(temp);
      // A full document with its inline styles (the web chat is self-contained); the brand's fonts come
      // from the app itself when the conversation's <body> carries the embedded family.
      File.WriteAllText(Path.Combine(temp, "chat.html"), WithBrandFont(html, temp));
      WebView2? view = await PdfViewAsync();
      CoreWebView2? core = view?.CoreWebView2;
      if (core is null || _host.Environment is null) { Reply(WithError(id, "no-web-view")); return; }
      try { core.ClearVirtualHostNameToFolderMapping(PdfHost); } catch (ArgumentException) { }  // nothing mapped yet
      // Deny keeps other origins from loading these files. Only the mapped host itself reads them.
      core.SetVirtualHostNameToFolderMapping(PdfHost, temp, CoreWebView2HostResourceAccessKind.Deny);
      if (!await NavigateAsync(core, $"https://{PdfHost}/chat.html", TimeSpan.FromSeconds(60)))
      { Reply(WithError(id, "load")); return; }
      // Let the renderer decode the embedded font and lay the page out before it is captured.
      await Task.Delay(400);
      CoreWebView2PrintSettings settings = _host.Environment.CreatePrintSettings();
      settings.Orientation = CoreWebView2PrintOrientation.Portrait;
      // 8.27 × 11.69 inches is A4 (210 × 297 mm). The 0.4-inch margins are about 10 mm.
      settings.PageWidth = 8.27;
      settings.PageHeight = 11.69;
      settings.MarginTop = settings.MarginBottom = 0.4;
      settings.MarginLeft = settings.MarginRight = 0.4;
      settings.ShouldPrintBackgrounds = true;
      settings.ShouldPrintHeaderAndFooter = false;
      settings.ShouldPrintSelectionOnly = false;
      bool ok = await core.PrintToPdfAsync(path, settings);
      // Navigating away drops the rendered chat from the print view, which is kept for the next
      // export.
      try { core.Navigate("about:blank"); } catch (Exception x) when (x is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException) { }
      // The file check also covers a true result with nothing written at the chosen path.
      if (!ok || !File.Exists(path))
      { Reply(WithError(id, "print")); return; }
      // Only paths produced by this bridge can later be opened through e2-open-folder.
      _revealable.Add(path);
      Reply(new JsonObject { ["id"] = id?.DeepClone(), ["ok"] = true, ["path"] = path });
    }
    finally
    {
      // Cleared in finally, so every early return or exception frees the next export and removes
      // the temporary folder.
      _pdfBusy = false;
      if (temp is not null) TryDeleteFolder(temp);
    }
  }

  private string? AskWhereToSave(string fileName)
  {
    // The default folder is wherever downloads go, falling back to the real Downloads.
    string folder = WebHost.DownloadFolder(_host.Settings);
    try { Directory.CreateDirectory(folder); }
    catch (Exception x) when (x is IOException or UnauthorizedAccessException) { folder = Native.DownloadsFolder(); }
    using SaveFileDialog dialog = new()
    {
      FileName = fileName,
      InitialDirectory = folder,
      DefaultExt = "pdf",
      AddExtension = true,
      OverwritePrompt = true,
      Filter = "PDF (*.pdf)|*.pdf",
      Title = L.T("Export chat to PDF")
    };
    // Null means cancelled. The overwrite prompt has already confirmed replacing any existing
    // file.
    return dialog.ShowDialog(Owner) == DialogResult.OK ? dialog.FileName : null;
  }

  /// <summary>The document with its Montserrat Arabic rules written through its folder, first,
  /// so a matching <c>font-family</c> on the <c>&lt;body&gt;</c> picks the brand's family up at
  /// print time. A document without the font reads the same with or without these lines.</summary>
  private static string WithBrandFont(string html, string folder)
  {
    var styles = new System.Text.StringBuilder("<style>");
    foreach (var weight in new[] { 400, 500, 600, 700 })
    {
      // These resource names follow the same font.*.ttf pattern BrandFont extracts.
      string file = $"font.MontserratArabic-{weight}.ttf";
      using var s = typeof(E2Bridge).Assembly.GetManifestResourceStream(file);
      if (s is null) continue;                       // no vendored weight: the document's font stack decides
      Directory.CreateDirectory(Path.Combine(folder, "fonts"));
      using (var o = File.Create(Path.Combine(folder, "fonts", $"MontserratArabic-{weight}.ttf"))) s.CopyTo(o);
      styles.Append($"@font-face{{font-family:'Montserrat Arabic';src:url(fonts/MontserratArabic-{weight}.ttf) format('truetype');font-weight:{weight};}}");
    }
    styles.Append("</style>");
    int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
    if (head < 0) return styles + html;              // a fragment: the browser will repair the document around it
    // head + 6 lands just past the six characters of "<head>", so the styles open the head, ahead
    // of the document's own rules.
    return html.Insert(head + 6, styles.ToString());
  }

  /// <summary>The print view, made once: no script, and nothing fetched but its own mapped files.</summary>
  private async Task<WebView2?> PdfViewAsync()
  {
    if (_pdfView?.CoreWebView2 is not null) return _pdfView;
    WebView2? view = await HiddenViewAsync("e2-print", inPrivate: true);
    CoreWebView2? core = view?.CoreWebView2;
    if (core is null) return null;
    // With script off, the exported HTML is rendered as markup only.
    core.Settings.IsScriptEnabled = false;
    core.Settings.AreDevToolsEnabled = false;
    core.Settings.AreDefaultContextMenusEnabled = false;
    // Every request passes through the handler below. Only the mapped host, data: URIs and
    // about:blank get through, and everything else gets a 403.
    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
    core.WebResourceRequested += (_, e) =>
    {
      string uri = e.Request.Uri;
      if (uri.StartsWith($"https://{PdfHost}/", StringComparison.OrdinalIgnoreCase)
        || uri.StartsWith("data:", StringComparison.Ordinal) || uri == "about:blank") return;
      e.Response = _host.Environment!.CreateWebResourceResponse(null, 403, "Blocked", "");
    };
    // Popups are swallowed, not opened.
    core.NewWindowRequested += (_, e) => e.Handled = true;
    _pdfView = view;
    return view;
  }

  // --- Media downloads ----------------------------------------------------

  private void MediaBegin(JsonObject m, JsonNode? id)
  {
    _media.Close();        // a chat can only have one open at a time; the writer closes first
    string root = WebHost.DownloadFolder(_host.Settings);
    string suggested = Path.Combine(root, E2Contract.FolderName(E2Contract.Str(m, "chat", 200)));
    bool created = false;
    // Records whether this visit made the folder, so only such a folder can be removed below.
    try { if (!Directory.Exists(suggested)) { Directory.CreateDirectory(suggested); created = true; } }
    catch (Exception x) when (x is IOException or UnauthorizedAccessException) { suggested = Native.DownloadsFolder(); }
    string? chosen = null;
    using (FolderBrowserDialog dialog = new()
    {
      Description = L.T("Choose a folder for this chat's media"),
      UseDescriptionForTitle = true,
      ShowNewFolderButton = true,
      SelectedPath = suggested
    })
      if (dialog.ShowDialog(Owner) == DialogResult.OK && dialog.SelectedPath.Length > 0)
        chosen = dialog.SelectedPath;
    // No media, no empty folder: a folder this visit created and the user did not choose, left with
    // nothing in it, is taken back out rather than left beside a chat.
    if (created && !Valnovik.Common.AppPaths.SamePath(chosen, suggested))
      try { if (Directory.GetFileSystemEntries(suggested).Length == 0) Directory.Delete(suggested); }
      catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    // The chosen folder becomes openable. A cancelled dialog adds nothing, and Begin receives
    // null.
    if (chosen is not null) _revealable.Add(chosen);
    Reply(_media.Begin(id, chosen));
  }

  /// <summary>
  /// The "unique name" rule, in front of the native one: a file already saved at this folder,
  /// recorded or still on disk, gets its ` (n)` sibling instead of a replace.
  /// </summary>
  internal string RouteDownload(string suggested, Func<string, bool> taken) => _media.Route(suggested, taken);
  internal void RoutedDownloadDone(string folder, bool ok) => _media.RoutedDone(folder, ok);

  /// <summary>
  /// Leaving the page closes any media transfer still open.
  /// </summary>
  internal void PageLeft() => _media.Close();

  private void OpenFolder(string path)
  {
    // Only paths recorded in _revealable open Explorer. Anything else is dropped without a reply.
    if (!E2Contract.MayReveal(path, _revealable, Directory.Exists)) return;
    try
    {
      ProcessStartInfo info;
      if (File.Exists(path))
      {
        // /select, opens the containing folder with the file highlighted. The quotes keep a path
        // with spaces as one argument.
        info = new ProcessStartInfo("explorer.exe") { Arguments = "/select,\"" + path + "\"", UseShellExecute = true };
      }
      else if (Directory.Exists(path))
      {
        info = new ProcessStartInfo("explorer.exe") { Arguments = "\"" + path + "\"", UseShellExecute = true };
      }
      else throw new FileNotFoundException();
      using Process? process = Process.Start(info);
    }
    catch (Exception x) when (x is System.ComponentModel.Win32Exception or FileNotFoundException or InvalidOperationException) { }
  }

  // --- On-device translation ----------------------------------------------

  private async Task TranslateAsync(JsonObject m, JsonNode? id)
  {
    // A request carries 1 to 500 texts.
    if (m["texts"] is not JsonArray texts || texts.Count == 0) { Reply(WithError(id, "empty")); return; }
    if (texts.Count > 500) { Reply(WithError(id, "too-many")); return; }
    string to = E2Contract.Str(m, "to", 12);
    if (to.Length == 0) to = L.Ar ? "ar" : "en";
    CoreWebView2? core = (await TranslatorAsync())?.CoreWebView2;
    if (core is null) { Reply(WithError(id, "translator-missing")); return; }
    // The key is the id's JSON text, so 7 and "7" are different requests, and a missing id is
    // keyed "null".
    string key = id?.ToJsonString() ?? "null";
    _pendingTranslations.Add(key);
    // The translation comes back later through OnTranslatorMessage, not from this call.
    await core.ExecuteScriptAsync(E2Contract.TranslateScript(id, texts, to));
  }

  /// <summary>
  /// Every caller during a start shares one task, so two quick taps never build two views.
  /// </summary>
  private Task<WebView2?> TranslatorAsync()
    => _translatorView?.CoreWebView2 is not null ? Task.FromResult<WebView2?>(_translatorView)
    : _translatorStart ??= StartTranslatorAsync();

  private async Task<WebView2?> StartTranslatorAsync()
  {
    await Task.Yield();                               // _translatorStart is set before a failed start clears it
    WebView2? view = null;
    try
    {
      string? folder = TranslatorFiles.Folder();
      if (folder is null) return null;              // no translator files beside the app
      view = await HiddenViewAsync("e2-translator", inPrivate: false);
      CoreWebView2? core = view?.CoreWebView2;
      if (core is null) return null;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.SetVirtualHostNameToFolderMapping(TranslatorHost, folder, CoreWebView2HostResourceAccessKind.Deny);
      core.NewWindowRequested += (_, e) => e.Handled = true;
      // Any navigation outside the translator host is cancelled.
      core.NavigationStarting += (_, e) =>
      {
        if (!e.Uri.StartsWith($"https://{TranslatorHost}/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
      };
      core.WebMessageReceived += OnTranslatorMessage;
      if (!await NavigateAsync(core, $"https://{TranslatorHost}/index.html", TimeSpan.FromSeconds(60)))
        return null;
      // The transformers library evaluates from its own file after the navigation completes; wait
      // until the page's API is really there (bounded) before any request is sent.
      for (int i = 0; i < 50; i++)
      {
        // Probed up to 50 times, 100 ms apart, about 5 seconds in all; after the last try the view
        // is kept either way. ExecuteScriptAsync returns JSON, so the answer reads "function"
        // inside quotes and is matched with Contains.
        string probe = await core.ExecuteScriptAsync("typeof (window.veilTranslator && window.veilTranslator.translate)");
        if (probe.Contains("function", StringComparison.Ordinal)) break;
        await Task.Delay(100);
      }
      _translatorView = view;
      return view;
    }
    catch (Exception x)
    {
      CrashLog.Write(x);
      return null;
    }
    finally
    {
      // _translatorView is set only on success, so this covers every failed path, exceptions
      // included.
      if (_translatorView is null)
      {
        // A failed start leaves the next tap free to try again with a fresh view.
        _translatorStart = null;
        if (view is not null)
        {
          view.Parent?.Controls.Remove(view);
          view.Dispose();
        }
      }
    }
  }

  private void OnTranslatorMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
  {
    string json;
    try { json = e.TryGetWebMessageAsString(); }
    catch (ArgumentException) { json = e.WebMessageAsJson; }   // a number, not a string
    JsonObject? message = E2Contract.TranslatorMessage(json);
    if (message is null) return;
    string key = message["id"]?.ToJsonString() ?? "null";
    if (!_pendingTranslations.Contains(key)) return;            // not one of this bridge's requests
    // An id stays pending until its final message, so partial results keep reaching the page.
    if (E2Contract.IsFinal(message)) _pendingTranslations.Remove(key);
    Reply(message);
  }

  /// <summary>A WebView2 for a render nobody sees: parented (never top level), hidden, no focus.</summary>
  private async Task<WebView2?> HiddenViewAsync(string profile, bool inPrivate)
  {
    CoreWebView2Environment? env = _host.Environment;
    // The hidden views are added to the main view's parent. Without an environment and that
    // parent, no view is made.
    Control? host = env is null ? null : _host.View.Parent;
    if (env is null || host is null) return null;
    WebView2 view = new() { Visible = false, Size = new System.Drawing.Size(820, 1160), TabStop = false, DefaultBackgroundColor = System.Drawing.Color.White };
    host.Controls.Add(view);
    // Sent to the back so the hidden view sits behind its siblings.
    view.SendToBack();
    _ = view.Handle;                                            // create the HWND now, still hidden
    CoreWebView2ControllerOptions options = env.CreateCoreWebView2ControllerOptions();
    options.ProfileName = profile;
    // The print profile is InPrivate so nothing it renders is kept in its profile. The
    // translator's profile is not.
    options.IsInPrivateModeEnabled = inPrivate;
    await view.EnsureCoreWebView2Async(env, options);
    CoreWebView2 core = view.CoreWebView2;
    core.Settings.AreHostObjectsAllowed = false;
    core.Settings.IsStatusBarEnabled = false;
    core.Settings.IsZoomControlEnabled = false;
    core.DownloadStarting += (_, e) => e.Cancel = true;         // neither render ever produces one
    core.PermissionRequested += (_, e) =>
    { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };   // no camera/mic/clipboard/notification
    return view;
  }

  private static async Task<bool> NavigateAsync(CoreWebView2 core, string url, TimeSpan timeout)
  {
    // Continuations run asynchronously, so the awaiting code doesn't run inside the
    // NavigationCompleted handler.
    TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
    core.NavigationCompleted += OnDone;
    try
    {
      core.Navigate(url);
      Task winner = await Task.WhenAny(done.Task, Task.Delay(timeout));
      // A timeout gives false. A completion that arrives later finds the handler already removed.
      return winner == done.Task && done.Task.Result;
    }
    finally { core.NavigationCompleted -= OnDone; }
  }

  private static void TryDelete(string path)
  { try { File.Delete(path); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { } }

  private static void TryDeleteFolder(string path)
  { try { Directory.Delete(path, recursive: true); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { } }

  public void Dispose()
  {
    // A second Dispose does nothing.
    if (_disposed) return;
    _disposed = true;
    _media.Dispose();
    _pdfView?.Dispose();
    _translatorView?.Dispose();
  }

  /// <summary>The licence state written into every initial script: decides whether the conversations land at all.</summary>
  internal static string LicenceMode { get; private set; } = "";
  /// <summary>
  /// Static, so shared by every bridge. The mode stays empty and the days stay 3 until the page
  /// first reports a state.
  /// </summary>
  internal static int LicenceDays { get; private set; } = 3;
}
