using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Valnovik.Common;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VeilBasic
{
    // The embedded WhatsApp Web page. The privacy layer reaches it two ways:
    //   * document-start injection into WhatsApp Web's first-party page, so the
    //     layer is on before anything renders;
    //   * a periodic check: if the page turns up without our window.__veil /
    //     window.__veilBridge globals, they are injected again.
    internal sealed class WebHost : IDisposable
    {
        // Keeps WhatsApp Web's timers and rendering running while the window is in
        // the background or covered.
        private const string BrowserArguments =
            "--disable-background-timer-throttling --disable-renderer-backgrounding " +
            "--disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required " +
            "--disable-features=CalculateNativeWinOcclusion";

        private readonly PrivacyState _state;
        private readonly E2Bridge _e2;
        private string _installedWallKey;
        private readonly Account _account;

        private readonly string _bridgeJs = Resources.Text("web.bridge.js");
        private readonly string _privacyJs = Resources.Text("web.privacy.js");
        private readonly string _privacyCss = Resources.Text("web.privacy.css");
        private readonly string _deskJs = Resources.Text("web.desk.js");
        private readonly Dictionary<string, string> _e2Files = E2PageFiles();

        private bool _installing, _installAgain, _checking;
        private bool _badgeApiActive;

        private readonly List<string> _scriptIds = new();
        private readonly HashSet<string> _reservedDownloads = new(StringComparer.OrdinalIgnoreCase);
        private string _installedSignature = "";
        private bool _starting, _disposed, _quiet;
        private CoreWebView2 _core;
        private bool _browserStopped;

        private readonly System.Windows.Forms.Timer _watchdog = new() { Interval = 2000 };
        private readonly System.Windows.Forms.Timer _readyFallback = new() { Interval = 6000 };
        private readonly System.Windows.Forms.Timer _retry = new() { Interval = 15000 };

        private static readonly string[] ContextMenuNamesToRemove =
        {
            "back", "forward", "reload", "saveAs", "savePageAs", "print", "share",
            "webCapture", "webSelect", "webCaptureShare", "inspectElement",
            "viewSource", "emoji", "otherEdge", "browserExtensions",
            "searchWebFor", "searchWeb",
        };

        public WebHost(PrivacyState state, Account account)
        {
            _state = state;
            _account = account;
            // The colour shown before the page paints follows the app's theme.
            View = new WebView2
            {
                Dock = DockStyle.Fill,
                AllowExternalDrop = true,
                DefaultBackgroundColor = ValnovikTheme.IsDark
                    ? System.Drawing.Color.FromArgb(17, 27, 33) : System.Drawing.Color.White,
                TabStop = true,
            };

            _e2 = new E2Bridge(this);
            _e2.HideState += (list, chat, screen) => E2HideState?.Invoke(list, chat, screen);
            _e2.LicenceState += (mode, days) => E2LicenceState?.Invoke(mode, days);
            _watchdog.Tick += (_, __) => Run(EnsureInjectedAsync);
            // This fallback runs 6 s after a document starts loading. If NavigationCompleted never
            // reports success, the page is still marked ready.
            _readyFallback.Tick += (_, __) => { _readyFallback.Stop(); MarkReady(); };
            _retry.Tick += (_, __) =>
            {
                // This retry runs every 15 s, but only while offline. A quiet load keeps the
                // current screen instead of switching to Loading.
                if (_state.Load == LoadState.Offline) Load(quiet: true);
            };
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        public WebView2 View { get; }
        internal VeilSettings Settings => _state.Settings;

        public event Action<bool, bool, bool?> E2HideState;
        public event Action<string, int> E2LicenceState;

        private static Dictionary<string, string> E2PageFiles()
        {
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var file in E2Contract.PageFiles)
            {
                var text = Resources.Text("web." + file);
                // Empty resources are left out. With none present, the E2 runtime is never
                // injected by the repair cycle.
                if (text.Length > 0) files[file] = text;
            }
            return files;
        }

        internal void RunScript(string expression) => Script(expression);

        public async Task<(bool list, bool chat)?> ToggleChatAsync()
        {
            // A local copy, so the null check and the call use the same object.
            var core = _core;
            if (core is null) return null;
            try { return E2Contract.ParseHideState(await core.ExecuteScriptAsync(
                "(function(){var h=window.__veilE2Hide;if(!h||!h.toggle)return 'none';" +
                "var s=h.tap?h.tap():(h.toggle('chat'),h.state?h.state():null);" +
                "return s?JSON.stringify(s):'none';})()")); }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { return null; }
        }

        public async Task<(bool list, bool chat)?> E2HideStateAsync()
        {
            var core = _core;
            if (core is null) return null;
            try
            {
                return E2Contract.ParseHideState(await core.ExecuteScriptAsync(
                    "(function(){var h=window.__veilE2Hide;" +
                    "return h&&typeof h.state==='function'?JSON.stringify(h.state()):'none';})()"));
            }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { return null; }
        }

        public async Task<bool?> ChatOnScreenAsync()
        {
            var core = _core;
            if (core is null) return null;
            try { return E2Contract.ParseChatOnScreen(await core.ExecuteScriptAsync(
                "(function(){var h=window.__veilE2Hide;" +
                "return h&&typeof h.chatOnScreen==='function'?(h.chatOnScreen()?'yes':'no'):'none';})()")); }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { return null; }
        }

        public async Task<bool> ShowLicenceAsync()
        {
            var core = _core;
            if (core is null) return false;
            // True only when the page's licence screen was actually shown.
            try { return ScriptResult.AsString(await core.ExecuteScriptAsync(
                "(window.SOLTEBEXLicence && window.SOLTEBEXLicence.show) ? (window.SOLTEBEXLicence.show(), 'shown') : 'no'")) == "shown"; }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { return false; }
        }

        // The Licence button's click path: the page's own licence screen.
        public void ShowLicence() => Script(
            "window.SOLTEBEXLicence && window.SOLTEBEXLicence.show && window.SOLTEBEXLicence.show()");
        public Account Account => _account;

        // The web strings are embedded files - a damaged install must be stated,
        // never a silent page whose shortcuts do nothing.
        public bool ResourcesHealthy => _bridgeJs.Length > 0 && _privacyJs.Length > 0 && _privacyCss.Length > 0;

        // False after the browser process has died - the app closes then.
        public bool IsAlive => _core is not null && !_browserStopped;

        public string WebView2Version { get; private set; }
        public string UserAgent => _core?.Settings.UserAgent;

        // WhatsApp's own unread total for ALL chats - the taskbar badge needs the
        // grand total regardless of how the list is filtered.
        public event Action<int> UnreadChanged;
        public event Action<NotifyMessage> NotificationReceived;
        public event Action<HideChatMessage> HideChat;
        public event Action<string> HiddenRowClicked;
        public event Action<string> ToolClicked;
        public event Action<bool> RailEyeShown;
        public event Action PdfWait;
        public event Action<string> PdfArrived;
        public event Action PdfFailed;

        // The WebView2 environment - E2Bridge makes its hidden views and print settings from it.
        internal CoreWebView2Environment Environment { get; private set; }

        public event Action<string, string> Toast;
        public event Action<bool> FullScreenChanged;

        public event Func<Keys, bool> ShortcutPressed;
        public event Action BrowserStopped;

        public async Task StartAsync()
        {
            // A second start while one is running, or after disposal, is ignored.
            if (_starting || _disposed) return;
            _starting = true;
            _state.SetLoad(LoadState.Loading);
            try
            {
                // Without the privacy layer's files the page is never loaded at all.
                if (!ResourcesHealthy)
                {
                    _state.SetLoad(LoadState.StartFailed,
                        "Veil E2's privacy layer couldn't be loaded, so WhatsApp Web is not shown. " +
                        "Please install Veil E2 again.");
                    return;
                }
                var userData = Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "WebView2");
                Directory.CreateDirectory(userData);
                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = BrowserArguments,
                    Language = L.Ar ? "ar-AE" : "en-US",
                };
                var env = await CoreWebView2Environment.CreateAsync(
                    null, userData, options);
                WebView2Version = env.BrowserVersionString;
                Environment = env;
                // The main account uses the default profile; any other account has
                // its own named profile.
                if (_account.Id == "main")
                    await View.EnsureCoreWebView2Async(env);
                else
                {
                    var controllerOptions = env.CreateCoreWebView2ControllerOptions();
                    controllerOptions.ProfileName = _account.ProfileName;
                    await View.EnsureCoreWebView2Async(env, controllerOptions);
                }
                _core = View.CoreWebView2;
                Configure(_core);
                // Scripts are registered before the first Navigate so the first document already
                // gets the layer.
                await InstallScriptsAsync();
                ApplyZoom(_state.Settings.Zoom);
                // The watchdog and retry timers start only after a successful setup. A failed
                // start leaves them stopped.
                _watchdog.Start();
                _retry.Start();
                Load();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (!_disposed)
                    _state.SetLoad(LoadState.RuntimeMissing);
            }
            catch (Exception e) when (RuntimeNotInstalled(e))
            {
                if (!_disposed)
                    _state.SetLoad(LoadState.RuntimeMissing);
            }
            catch (Exception e)
            {
                CrashLog.Write(e);
                if (!_disposed)
                    _state.SetLoad(LoadState.StartFailed, StartFailedMessage(e));
            }
            finally { _starting = false; }
        }

        // A missing runtime is the common, fixable cause of a failed start.
        private static bool RuntimeNotInstalled(Exception e)
            => e is FileNotFoundException or DirectoryNotFoundException
               || e is System.Runtime.InteropServices.COMException c
                   && c.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003);

        private static string StartFailedMessage(Exception e)
            => "Windows couldn't start the web component that Veil E2 uses (Microsoft Edge WebView2).\n" +
               e.Message;

        private void Configure(CoreWebView2 core)
        {
            var s = core.Settings;
            s.AreDevToolsEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;          // VeilE2 owns zoom (Settings + shortcuts)
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            s.AreDefaultContextMenusEnabled = true;

            // WhatsApp Web does not work with scripts off.
            s.AreDefaultScriptDialogsEnabled = true;
            s.IsScriptEnabled = true;
            s.IsWebMessageEnabled = true;
            Optional(() => s.IsPinchZoomEnabled = false);
            Optional(() => s.IsSwipeNavigationEnabled = false);

            // Nothing typed into the page is stored by the browser for autofill.
            Optional(() => s.IsPasswordAutosaveEnabled = false);
            Optional(() => s.IsGeneralAutofillEnabled = false);

            // No reputation check that sends downloads to Microsoft.
            Optional(() => s.IsReputationCheckingRequired = false);

            core.WebMessageReceived += OnWebMessage;
            core.NavigationStarting += OnNavigationStarting;
            core.ContentLoading += OnContentLoading;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.DownloadStarting += OnDownloadStarting;
            core.PermissionRequested += OnPermissionRequested;
            core.ProcessFailed += OnProcessFailed;
            core.DocumentTitleChanged += OnTitleChanged;

            // Not available on older runtimes - skipped there.
            Optional(() => core.ContextMenuRequested += OnContextMenuRequested);
            core.ContainsFullScreenElementChanged += (_, _) =>
                FullScreenChanged?.Invoke(core.ContainsFullScreenElement);

            HookAcceleratorKeys();
        }

        // Settings are added per WebView2 release; on an older runtime the call
        // fails. Missing features are simply skipped.
        private static void Optional(Action setting)
        {
            try { setting(); }
            catch (Exception e) when (e is NotSupportedException or InvalidCastException
                or System.Runtime.InteropServices.COMException or InvalidOperationException) { }
        }

        private void HookAcceleratorKeys()
        {
            // WinForms has no public CoreWebView2Controller; the control's private
            // field is read instead.
            try
            {
                // If the field is absent or of another type, ctrl is null and the app's shortcuts
                // are simply not hooked.
                var ctrl = typeof(WebView2)
                    .GetField("_coreWebView2Controller", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(View) as CoreWebView2Controller;
                if (ctrl is not null) ctrl.AcceleratorKeyPressed += OnAcceleratorKey;
            }
            catch (Exception e) when (e is TargetException or FieldAccessException or MemberAccessException or InvalidCastException) { }
        }

        public void Load(bool quiet = false)
        {
            if (_core is null) return;
            _readyFallback.Stop();
            _quiet = quiet;
            // A quiet reload, such as the offline retry, does not switch the screen to Loading.
            if (_state.Load != LoadState.Ready && !quiet)
                _state.SetLoad(LoadState.Loading);
            LangCookie();
            try { _core.Navigate(PrivacyScripts.HomeUrl); }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException)
            {
                _state.SetLoad(LoadState.Offline, "Veil E2 can't reach WhatsApp. Check that this PC is online.");
            }
        }

        public void Reload()
        {
            if (_core is null) return;
            // Reload() reloads whatever page is there; off WhatsApp's own address
            // the home page is loaded instead.
            if (!LinkPolicy.IsWhatsApp(_core.Source)) { Load(); return; }
            try { _core.Reload(); }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                Load();
            }
        }

        public void SetZoom(double zoom) => ApplyZoom(zoom);

        private void ApplyZoom(double zoom)
        {
            if (_core is null) return;
            var clamped = ZoomSteps.Clamp(zoom);
            try
            {
                // The zoom is written only when it differs from the current value by more than
                // 0.001, so a repeated Sync does not set it again.
                if (Math.Abs(View.ZoomFactor - clamped) > .001)
                    View.ZoomFactor = clamped;
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException) { }
        }

        public void ClickNotification(string id) => Script(PrivacyScripts.ClickNotification(id));
        public void SaveFocus() => Script(PrivacyScripts.SaveFocus);
        public void RestoreFocus() => Script(PrivacyScripts.RestoreFocus);

        public async Task<string> DiagnosticsAsync()
        {
            if (_core is null) return null;
            try
            {
                return ScriptResult.AsString(await _core.ExecuteScriptAsync(PrivacyScripts.Diagnostics));
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or System.Threading.Tasks.TaskCanceledException) { return null; }
        }

        public async Task EraseAllDataAsync()
        {
            if (_core is null) return;
            // Not Task.Run: the WebView2 COM objects are single-threaded and must be
            // called on the UI thread.
            try { await _core.Profile.ClearBrowsingDataAsync(); }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or System.Threading.Tasks.TaskCanceledException) { }
            _badgeApiActive = false;
            Load();
        }

        public void Sync()
        {
            if (_core is null || !ResourcesHealthy) return;
            // A settings change that alters the signature re-registers the document-start scripts
            // for future documents. Push below updates the current page.
            if (PrivacyScripts.Signature(_state.Settings) != _installedSignature)
                Run(InstallScriptsAsync);
            var bg = WallKey();
            // The picture is read and base64-encoded only when its key changes, not on every Sync.
            if (bg != _installedWallKey)
            {
                _installedWallKey = bg;
                Script(PrivacyScripts.SetWall(WallCss()));
            }
            Push();
        }

        private string WallKey()
            => PrivacyScripts.ThemeConfig(_state.Settings).TryGetValue("wallKey", out var k)
                ? k as string : null;

        // The saved picture, read at the moment it is wanted. Null when there is
        // nothing to paint.
        private string WallCss() => PrivacyScripts.WallCss(_state.Settings, () =>
        {
            // The file is read fresh on each call. A missing or unreadable file gives null,
            // meaning no picture.
            try { return File.Exists(Wallpaper.FilePath) ? Convert.ToBase64String(File.ReadAllBytes(Wallpaper.FilePath)) : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        });

        // Opens WhatsApp Web already matching Veil E2's own language. Overwritten on
        // every Load, so the page never keeps a language the app doesn't show.
        private void LangCookie()
        {
            try
            {
                var mgr = _core.CookieManager;
                // The old cookie is removed first so only the new value is left.
                mgr.DeleteCookiesWithDomainAndPath("wa_web_lang_pref", "web.whatsapp.com", "/");
                var c = mgr.CreateCookie("wa_web_lang_pref", L.Ar ? "ar_AR" : "en_US", ".web.whatsapp.com", "/");
                // Set to last a year, but it is rewritten on every Load anyway.
                c.IsSecure = true; c.Expires = DateTime.Now.AddYears(1);
                mgr.AddOrUpdateCookie(c);
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException) { CrashLog.Write(e); }
        }

        public void Open(string url)
        {
            if (_core is null || !LinkPolicy.IsWhatsApp(url)) return;
            try { _core.Navigate(url); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException) { CrashLog.Write(e); }
        }

        public async Task<bool> InsertTextAsync(string text)
        {
            var core = _core;
            if (core is null) return false;
            // The script's JSON result must be exactly the text true; anything else, including an
            // error value, counts as not inserted.
            try { return (await core.ExecuteScriptAsync(PrivacyScripts.InsertText(text))).Trim() == "true"; }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { return false; }
        }

        // Which chat is open, as the page reports it: a change-fingerprint (compared
        // only), the phone number when the page states one, and whether it is a
        // group. Null when unknown.
        public async Task<(string fingerprint, string phone, bool group)?> CurrentChatAsync()
        {
            var core = _core;
            if (core is null) return null;
            try
            {
                var raw = ScriptResult.AsString(await core.ExecuteScriptAsync(PrivacyScripts.CurrentChat));
                if (raw is null) return null;
                using var doc = JsonDocument.Parse(raw);
                var r = doc.RootElement;
                // A result without a fingerprint, or a non-object, means the chat is unknown.
                if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("fingerprint", out var f)) return null;
                var fp = f.GetString(); if (fp is null) return null;
                // A missing or non-string phone gives null; group is true only for a JSON true.
                var phone = r.TryGetProperty("phone", out var ph) && ph.ValueKind == JsonValueKind.String ? ph.GetString() : null;
                var group = r.TryGetProperty("group", out var g) && g.ValueKind == JsonValueKind.True;
                return (fp, phone, group);
            }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException or System.Text.Json.JsonException) { return null; }
        }

        private void Push() => Script(PrivacyScripts.PushExpression(PrivacyScripts.LiveConfig(_state)));

        // Registered for every future document before WhatsApp Web runs its own
        // scripts. Serialized against itself: a settings change arriving mid-way
        // queues a re-run, so an old signature never masks the new scripts.
        private async Task InstallScriptsAsync()
        {
            var core = _core;
            if (core is null || !ResourcesHealthy) return;
            // A call that arrives while an install is running only sets _installAgain and returns
            // at once, so its await finishes before the newer scripts are registered. The running
            // loop then makes one more pass with the latest settings.
            if (_installing) { _installAgain = true; return; }
            _installing = true;
            try
            {
                do
                {
                    _installAgain = false;
                    var settings = _state.Settings;
                    var signature = PrivacyScripts.Signature(settings);
                    // Every earlier registration is removed before the new set is added. Without
                    // this, each install would stack another copy of every script on future
                    // documents.
                    foreach (var id in _scriptIds)
                        core.RemoveScriptToExecuteOnDocumentCreated(id);
                    _scriptIds.Clear();
                    foreach (var script in PrivacyScripts.DocumentStartScripts(
                        _bridgeJs, _privacyJs, _privacyCss, settings, WallCss()))
                        _scriptIds.Add(await core.AddScriptToExecuteOnDocumentCreatedAsync(script));
                    // The E2 modules run after the layer.
                    foreach (var script in E2Contract.DocumentStartScripts(
                        _e2Files, settings.Language))
                        _scriptIds.Add(await core.AddScriptToExecuteOnDocumentCreatedAsync(script));
                    // The desk script, registered last - top frame of WhatsApp's page only.
                    if (_deskJs.Length > 0)
                        _scriptIds.Add(await core.AddScriptToExecuteOnDocumentCreatedAsync(
                            PrivacyScripts.ForWhatsAppTopFrame(_deskJs)));
                    // The signature and wall key are recorded only after every add has succeeded.
                    // If an add throws, the old signature stays, and the next Sync sees a mismatch
                    // and installs again.
                    _installedSignature = signature;
                    _installedWallKey = WallKey();
                } while (_installAgain);
            }
            finally { _installing = false; }
        }

        // The repair cycle: probe the page for the bridge and the privacy layer and
        // inject whatever is missing, then re-register the document-start scripts.
        private async Task EnsureInjectedAsync()
        {
            var core = _core;
            // _checking keeps a watchdog tick (every 2 s) and a settle timer from probing and
            // injecting at the same time. A call that finds a check running just returns.
            if (_checking || core is null || _disposed) return;
            if (!LinkPolicy.IsWhatsApp(core.Source)) return;
            _checking = true;
            try
            {
                // The page's origin and whether each of our globals is present.
                var answer = await core.ExecuteScriptAsync(PrivacyScripts.Probe);
                var probe = PrivacyScripts.ParseProbe(answer);
                // Any other origin is out of scope.
                if (!probe.OnWhatsApp) return;
                // Both present: nothing to do.
                if (probe.Healthy) return;

                // The bridge first: the privacy layer depends on it.
                if (!probe.HasBridge)
                    await core.ExecuteScriptAsync(PrivacyScripts.BridgeNow(_bridgeJs));
                if (!probe.HasPrivacy)
                {
                    await core.ExecuteScriptAsync(
                        PrivacyScripts.PrivacyNow(_privacyJs, _privacyCss, _state, WallCss()));
                    // The E2 runtime, once - its own guard makes a repeat a no-op.
                    if (_e2Files.Count > 0)
                        await core.ExecuteScriptAsync(
                            "if (!window.__veilE2Now) { window.__veilE2Now = true;\n" +
                            E2Contract.Now(_e2Files, _state.Settings.Language) + "\n}");
                }
                // The repaired page still needs the document-start scripts for its next document,
                // so they are registered again even though the signature may be unchanged.
                await InstallScriptsAsync();
                Push();
            }
            finally { _checking = false; }
        }

        // ---- event handlers ---------------------------------------------------

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // No other origin's message is ever acted on.
            if (!LinkPolicy.IsWhatsApp(e.Source)) return;
            string raw;
            try { raw = e.WebMessageAsJson; }
            catch (ArgumentException) { return; }   // a non-JSON payload

            string asText = null;
            // A message that is not a JSON string throws here; its raw JSON is then handed to E2's
            // parser instead.
            try { asText = e.TryGetWebMessageAsString(); } catch (ArgumentException) { asText = raw; }
            // E2 messages are checked first and take priority; only messages E2 does not recognise
            // reach the bridge switch.
            var e2Message = E2Contract.Parse(asText);
            if (e2Message is not null)
            {
                _e2.Handle(e2Message);
                return;
            }

            // Message types not listed here are ignored.
            switch (BridgeMessage.FromWebMessageJson(raw))
            {
                case NotifyMessage n:
                    NotificationReceived?.Invoke(n);
                    break;
                case BadgeMessage b:
                    // Once the structured badge message has been seen, title-based counts are
                    // ignored until EraseAllDataAsync resets this flag.
                    _badgeApiActive = true;
                    UnreadChanged?.Invoke(b.Count);
                    break;
                case HideChatMessage h: HideChat?.Invoke(h); break;
                case HiddenRowMessage hr: HiddenRowClicked?.Invoke(hr.Fingerprint); break;
                case VeilToolMessage t: ToolClicked?.Invoke(t.Tool); break;
                case EyeShownMessage s: RailEyeShown?.Invoke(s.Shown); break;
                // A PDF download is accepted for the viewer only within 60 s of the page asking
                // for one. A new request also lifts any earlier drop window.
                case PdfAskMessage: _pdfPendingUntil = DateTime.UtcNow.AddSeconds(60); _pdfDropUntil = DateTime.MinValue; PdfWait?.Invoke(); break;
                case PdfFailMessage: _pdfPendingUntil = DateTime.MinValue; PdfFailed?.Invoke(); break;
            }
        }

        private void OnTitleChanged(object sender, object e)
        {
            // Only the title's unread marker counts, and only while the structured
            // badge signal is not in use.
            if (_badgeApiActive || _core is null) return;
            UnreadChanged?.Invoke(UnreadCount.FromTitle(_core.DocumentTitle));
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            switch (LinkPolicy.Navigation(e.Uri, mainFrame: true))
            {
                case LinkAction.OpenInBrowser:
                    e.Cancel = true;
                    Links.OpenExternally(e.Uri, View.FindForm());
                    break;
                case LinkAction.Ignore:
                    e.Cancel = true;
                    break;
                default:
                    // The first-party page itself: an earlier failure must not keep
                    // showing once WhatsApp Web is loading again.
                    if (_state.Load != LoadState.Ready && !_quiet)
                        _state.SetLoad(LoadState.Loading);
                    break;
            }
        }

        // A new document has started loading; the error page is skipped.
        private void OnContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            if (e.IsErrorPage) return;
            // A new page: any PDF offer still pending is void.
            _e2.PageLeft();
            // A repair check shortly after the page starts, rather than waiting for
            // the next watchdog tick.
            var settle = new System.Windows.Forms.Timer { Interval = 300 };
            // Each settle timer fires once and disposes itself. A burst of documents creates
            // several short-lived timers, not a repeating one.
            settle.Tick += (_, __) => { settle.Stop(); settle.Dispose(); Run(EnsureInjectedAsync); };
            settle.Start();
            // Restarted for each new document, so the 6 s count is measured from the latest one.
            _readyFallback.Stop(); _readyFallback.Start();
        }

        // A successful completed navigation - the actual interface has loaded.
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Quiet applies to one navigation only; the next one shows its loading state again.
            _quiet = false;

            // Push sends the live settings to the fresh document. The repair check then catches a
            // page that came up without the layer.
            if (e.IsSuccess) { MarkReady(); Push(); Run(EnsureInjectedAsync); return; }

            // Failures that are no problem (such as a cancelled navigation) never show
            // an error screen, and neither does a failure while a page is still up.
            var problem = LoadProblem.Message(e.WebErrorStatus.ToString());
            _readyFallback.Stop();
            if (problem is null) return;
            // A failure while a page is already shown leaves it in place rather than covering it
            // with the offline screen.
            if (_state.Load == LoadState.Ready && !string.IsNullOrEmpty(_core?.Source)) return;
            _state.SetLoad(LoadState.Offline, problem);
        }

        private void MarkReady()
        {
            _readyFallback.Stop();
            _state.SetLoad(LoadState.Ready);
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is always set, so WebView2 never opens a window of its own. Actions other
            // than the two below simply drop the request.
            e.Handled = true;
            switch (LinkPolicy.NewWindow(e.Uri))
            {
                case LinkAction.OpenInBrowser:
                    Links.OpenExternally(e.Uri, View.FindForm());
                    break;
                case LinkAction.SaveFile:
                    // A blob: link means "here is the file":
                    // fetch → WebMessage bridge → a real file.
                    Script(PrivacyScripts.DownloadBlob(e.Uri));
                    break;
            }
        }

        private DateTime _pdfPendingUntil = DateTime.MinValue;
        private DateTime _pdfDropUntil = DateTime.MinValue;

        /// <summary>
        /// Fire-and-forget; the result and any failure are not observed.
        /// </summary>
        public void CloseDocViewer() => _core?.ExecuteScriptAsync("window.__veilDesk && window.__veilDesk.closeDocViewer()");
        public void CancelPdf()
        {
            // If a PDF was still expected when cancelled, it may arrive anyway. For the next 60 s
            // one PDF download is then cancelled instead of opening.
            if (DateTime.UtcNow < _pdfPendingUntil) _pdfDropUntil = DateTime.UtcNow.AddSeconds(60);
            _pdfPendingUntil = DateTime.MinValue;
            _core?.ExecuteScriptAsync("window.__veilDesk && window.__veilDesk.cancelPdf()");
        }

        // A requested PDF goes to a temporary folder for the viewer; other
        // downloads are routed by E2, else saved to the configured folder (or
        // asked for).
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            var fileName = Path.GetFileName(e.ResultFilePath);
            var isPdf = string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.DownloadOperation.MimeType, "application/pdf", StringComparison.OrdinalIgnoreCase);
            // The drop window is checked before the pending window. A cancelled PDF is discarded
            // even if a new request is pending, and only one download is dropped.
            if (isPdf && DateTime.UtcNow < _pdfDropUntil)
            {
                _pdfDropUntil = DateTime.MinValue;
                e.Cancel = true;
                return;
            }
            if (isPdf && DateTime.UtcNow < _pdfPendingUntil)
            {
                _pdfPendingUntil = DateTime.MinValue;
                try
                {
                    var pdfRoot = Path.Combine(Path.GetTempPath(), "Veil E2", "pdf");
                    // Earlier viewer folders are cleared on each new PDF, so at most the files
                    // still in use remain.
                    if (Directory.Exists(pdfRoot))
                        foreach (var d in Directory.GetDirectories(pdfRoot))
                        {
                            // A folder whose file is still in use can't be deleted;
                            // it is left for a later pass.
                            try { Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        }
                    // A fresh GUID-named folder lets the page's own file name be kept without ever
                    // colliding with an earlier PDF.
                    var pdfFolder = Path.Combine(pdfRoot, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(pdfFolder);
                    // An empty name from the browser would give a folder path, not a file.
                    var pdfPath = Path.Combine(pdfFolder, fileName.Length > 0 ? fileName : "document.pdf");
                    e.ResultFilePath = pdfPath;
                    e.Handled = true;
                    var op = e.DownloadOperation;
                    op.StateChanged += (_, _) =>
                    {
                        if (op.State == CoreWebView2DownloadState.InProgress) return;
                        if (op.State == CoreWebView2DownloadState.Completed) PdfArrived?.Invoke(pdfPath);
                        else PdfFailed?.Invoke();
                    };
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* falls through to normal routing */ }
            }
            // E2 may pick its own target. A name counts as taken if it exists on disk or is
            // already reserved by a download still running.
            var routed = _e2.RouteDownload(Path.GetFileName(e.ResultFilePath),
                p => File.Exists(p) || _reservedDownloads.Contains(p));
            if (routed is not null)
            {
                // The same ledger as every other download - a routed name is held
                // from selection to completion.
                _reservedDownloads.Add(routed);
                e.ResultFilePath = routed;
                e.Handled = true;
                var job = e.DownloadOperation;
                // An empty folder is passed when the routed path has no directory part.
                var jobFolder = Path.GetDirectoryName(routed) ?? "";
                job.StateChanged += (_, _) =>
                {
                    if (job.State == CoreWebView2DownloadState.InProgress) return;
                    // The reservation is released on any final state, completed or not, so a
                    // failed name can be used again.
                    _reservedDownloads.Remove(routed);
                    _e2.RoutedDownloadDone(jobFolder, job.State == CoreWebView2DownloadState.Completed);
                };
                return;
            }
            var settings = _state.Settings;
            if (settings.AskWhereToSave)
            {
                // The dialog runs after the event returns, on the control's own
                // thread; the deferral completes once it has closed.
                var deferral = e.GetDeferral();
                View.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Openable even if the recorded folder has since been removed.
                        try { Directory.CreateDirectory(DownloadFolder(settings)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        using var dialog = new SaveFileDialog
                        {
                            FileName = Path.GetFileName(e.ResultFilePath),
                            InitialDirectory = DownloadFolder(settings),
                            OverwritePrompt = true,
                            Title = "Save the file",
                        };
                        if (dialog.ShowDialog(View.FindForm()) == DialogResult.OK)
                        {
                            e.ResultFilePath = dialog.FileName;
                            e.Handled = true;
                            // A cancelled dialog cancels the download; nothing is reserved for a
                            // path the user chose, since the dialog already asked about
                            // overwriting.
                            WatchDownload(e.DownloadOperation, dialog.FileName, Path.GetDirectoryName(dialog.FileName) ?? "");
                        }
                        else e.Cancel = true;
                    }
                    finally { deferral.Complete(); }
                }));
                return;
            }
            var folder = DownloadFolder(settings);
            // The folder is created before the download starts; if that fails the
            // download is cancelled.
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The download is cancelled rather than left to save into a folder that does not
                // exist.
                e.Cancel = true;
                Toast?.Invoke("Download failed", null);
                return;
            }
            // Both names in progress and names on disk are avoided. Two downloads of the same file
            // started together get different targets.
            var target = DownloadNames.Unique(folder, Path.GetFileName(e.ResultFilePath),
                p => File.Exists(p) || _reservedDownloads.Contains(p));
            _reservedDownloads.Add(target);
            e.ResultFilePath = target;
            e.Handled = true;
            WatchDownload(e.DownloadOperation, target, folder);
        }

        private void WatchDownload(CoreWebView2DownloadOperation operation, string target, string folder)
        {
            operation.StateChanged += (_, _) =>
            {
                if (operation.State == CoreWebView2DownloadState.InProgress) return;
                _reservedDownloads.Remove(target);
                if (operation.State == CoreWebView2DownloadState.Completed)
                    Toast?.Invoke(L.F("Saved to {}", LeafName(folder)), target);
                else
                    Toast?.Invoke("Download failed", null);
            };
        }

        // The configured download folder if it exists, else a Veil E2 folder in
        // the user's Downloads.
        internal static string DownloadFolder(VeilSettings st)
            => st.DownloadFolder.Length > 0 && Directory.Exists(st.DownloadFolder)
                ? st.DownloadFolder : Path.Combine(Native.DownloadsFolder(), VeilProduct.DownloadsSubfolder);

        // The folder's last name, or the whole path when it has none.
        private static string LeafName(string folder)
            => Path.GetFileName(folder.TrimEnd('\\', '/')) is { Length: > 0 } leaf ? leaf : folder;

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            var allow = PermissionPolicy.Allow(e.PermissionKind.ToString(), e.Uri);
            e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.Handled = true;
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    // After the browser process exits, no further repair checks run, and IsAlive
                    // turns false.
                    _browserStopped = true;
                    _watchdog.Stop();
                    _state.SetLoad(LoadState.StartFailed,
                        "The web component that shows WhatsApp stopped unexpectedly.");
                    BrowserStopped?.Invoke();
                    break;

                // The page's process died: load the first-party page again.
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    // Only the renderer died, so the same core can load the page again.
                    Load();
                    break;
            }
        }

        // Browser-only items that have no place in the app are removed.
        private static void OnContextMenuRequested(object sender,
            CoreWebView2ContextMenuRequestedEventArgs e)
        {
            var items = e.MenuItems;
            // The loop runs backwards so that removing an item does not shift the ones still to be
            // checked.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                if (Array.IndexOf(ContextMenuNamesToRemove, items[i].Name) >= 0)
                    items.RemoveAt(i);
            }
        }

        // WebView2 takes keystrokes before the window sees them; the app's
        // shortcuts are offered the key first.
        private void OnAcceleratorKey(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            // Only key-down events are offered. Key-up is passed on so each press reaches a
            // shortcut at most once.
            if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown &&
                e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)
                return;
            // The browser reports only the virtual key, so the current modifier state is added to
            // form the same Keys value the window would see.
            var key = (Keys)e.VirtualKey | Control.ModifierKeys;
            if (ShortcutPressed?.Invoke(key) == true) e.Handled = true;
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // NetworkAvailabilityChanged is raised on a thread-pool thread. BeginInvoke moves the
            // reload onto the control's thread, and only when the control has a live handle.
            if (!e.IsAvailable || _disposed || View.IsDisposed || !View.IsHandleCreated) return;
            try
            {
                View.BeginInvoke(new Action(() =>
                {
                    if (_state.Load == LoadState.Offline) Load();
                }));
            }
            catch (InvalidOperationException) { }   // no message loop
        }

        private void Script(string expression)
        {
            var core = _core;
            if (core is null || _disposed) return;
            // The core captured here is used even if _core changes before the script runs.
            Run(async () => await core.ExecuteScriptAsync(expression));
        }

        /// <summary>
        /// async void: a failure is written to the crash log instead of being thrown into the
        /// message loop.
        /// </summary>
        private async void Run(Func<Task> work)
        {
            if (_disposed) return;
            try { await work(); }
            catch (Exception e) { CrashLog.Write(e); }
        }

        public void Dispose()
        {
            // Dispose may be called more than once; only the first call acts.
            if (_disposed) return;
            _disposed = true;
            // NetworkChange is static and would otherwise keep this instance alive and call into a
            // disposed view.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _watchdog.Dispose();
            _readyFallback.Dispose();
            _retry.Dispose();
            _e2.Dispose();
            View.Dispose();
        }
    }
}
