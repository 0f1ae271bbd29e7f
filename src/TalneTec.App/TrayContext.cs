/*
 * Runs the app from the tray. On construction it loads and migrates the settings, creates the main
 * window and tray icon, and starts the parent and child services that suit the mode and lending
 * state. Screen choice goes to Core.ScreenRouter, based on the settings, the session and the two
 * card flags. Lending changes save LendingActive first, then adjust the child service and
 * autostart, then refresh the form. The window can only be closed for good through RequestExit or
 * when the Windows session ends.
 */
using System.Text.Json;
using TalneTec.Core;

namespace TalneTec.App;

public sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly MainForm _form;
    /// <summary>
    /// Null whenever no child service exists. The lending methods, ChooseMode, ReleaseThisDevice
    /// and OnRemovedFromFamily dispose it and set it back to null.
    /// </summary>
    private ChildService? _child;
    private ParentService? _parent;
    /// <summary>
    /// Set only by RequestExit, after the parent gate passes if the device is locked.
    /// </summary>
    private bool _authorizedExit;
    private bool _sessionEnding;
    /// <summary>
    /// Set when ValidateSession fails in RequestParentArea, and cleared on sign-in or a successful
    /// GoHome. While set, SessionOk is false even if the parent service reports a login.
    /// </summary>
    private bool _sessionRejected;
    private System.Windows.Forms.Timer? _updateTimer;
    /// <summary>
    /// Gives each notice cue a distinct negative id: the first is -1001, the second -1002.
    /// </summary>
    private int _noticeSeq;
    /// <summary>
    /// Loaded once, before the constructor body runs. Every later change edits this object and is
    /// written back with Store.Save.
    /// </summary>
    private readonly Settings _cfg = Store.LoadSettings();
    // The window's view refresh runs only while the window is actually visible.
    private readonly System.Windows.Forms.Timer _ui = new() { Interval = 1000 };

    public TrayContext(bool background, EventWaitHandle showEvent)
    {
        if (string.IsNullOrEmpty(_cfg.DeviceId)) _cfg.DeviceId = "dev_win_" + Guid.NewGuid().ToString("N");
        LanguagePreference.SystemPreferred = WindowsLanguages.Preferred();
        // The Windows language list is recorded first, then the stored choice is passed through
        // Apply and written back to the settings.
        _cfg.Language = LanguagePreference.Apply(_cfg.Language);
        Diag.Log("LANGUAGE", $"chọn trong app: '{_cfg.Language}', Windows: {string.Join(",", LanguagePreference.SystemPreferred)} / {LanguagePreference.SystemUiCulture.Name} → {UpgradeCopy.CurrentLang(null)}");
        // Runs after the language is applied, because the culture depends on
        // LanguagePreference.Override.
        ApplyFormattingCulture();
        // The mode is read before migration so the log can note that an old solo machine was
        // converted.
        var wasSolo = _cfg.Mode == "solo";
        (_cfg.Mode, _cfg.LendingActive) = LendingRules.Migrate(_cfg.Mode, _cfg.LendingActive);
        if (wasSolo) Diag.Log("MIGRATE_SOLO", "máy dùng chung cũ → máy cho mượn (giữ giới hạn)");
        // Clear a stale local pause so the limits apply again.
        if (_cfg.ChildPausedLocally)
        {
            _cfg.ChildPausedLocally = false;
            Diag.Log("MIGRATE_CHILD_PAUSE", "bỏ tạm dừng tại máy con, áp lại giới hạn");
        }
        // One save persists the device id, the migrated mode and lending flag, and the cleared
        // pause.
        Store.Save(_cfg);
        // The form exists before the tray handlers and services that call into it.
        _form = new MainForm(this);

        _tray = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "TalneTec",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };
        // The menu is rebuilt on every opening, so it always shows the current state.
        _tray.ContextMenuStrip.Opening += (_, _) => BuildMenu();
        _tray.DoubleClick += (_, _) => ShowWindow();

        // Session ending: the OS is about to close our windows, so CanClose
        // lets them go.
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => _sessionEnding = true;

        // Drives _form.Tick once a second. ShowWindow starts this timer and WindowHidden stops it.
        _ui.Tick += (_, _) => _form.Tick();

        // A second launch lands here: open the window.
        ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) => _form.BeginInvoke(new Action(() =>
        {
            // The wait has an infinite timeout and is not one-shot, so every signal of showEvent
            // ends up here. BeginInvoke moves the work onto the form's UI thread.
            ShowWindow();
            // A second instance may have left a pending return URL here.
            var bridgeFile = Path.Combine(Store.Dir, "pending_url.txt");
            try
            {
                if (File.Exists(bridgeFile))
                {
                    // The file is deleted right after it is read, so the same URL is delivered
                    // once. Any IO error skips delivery, but the window is already shown.
                    var pending = File.ReadAllText(bridgeFile).Trim();
                    File.Delete(bridgeFile);
                    OAuth.Deliver(pending);
                }
            }
            catch { }
        })), null, -1, false);

        // Reading Handle forces the window handle to exist. BeginInvoke needs it, even before the
        // window has ever been shown.
        _ = _form.Handle;
        StartMode();
        // A background start stays in the tray unless there is nothing to watch over: no lock, no
        // managed kind and no signed-in parent. A foreground start always shows the window.
        if (!background || (!ChildLocked && Kind == Core.ScreenRouter.Kind.None && !(_parent?.SignedIn ?? false)))
            ShowWindow();
    }

    private static System.Drawing.Icon LoadIcon()
    {
        // Uses the executable's own icon, or the generic application icon if extraction returns
        // null or throws.
        try { return System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application; }
        catch { return System.Drawing.SystemIcons.Application; }
    }

    // Sets number and date formatting for this thread and for threads started later.
    public static void ApplyFormattingCulture()
    {
        // Đang đè ngôn ngữ thì số/ngày cũng theo ngôn ngữ bắt buộc.
        var culture = LanguagePreference.Override.HasValue
            ? DesktopText.Culture()
            : LanguagePreference.SystemUiCulture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    public Settings Config => _cfg;
    public ChildService? Child => _child;
    public ParentService? Parent => _parent;
    // Card UI state: the family/password card was asked for. The routing
    // decision is Core.ScreenRouter.
    public bool WantsParent { get; private set; }
    // Card UI state: the welcome card is up.
    public bool ShowingWelcome { get; private set; }
    /// <summary>
    /// Lending only counts when this device is not managed. A managed device with LendingActive set
    /// passes false as the third argument.
    /// </summary>
    public Core.ScreenRouter.Kind Kind => Core.ScreenRouter.KindOf(_cfg.Mode, ThisDeviceManaged, _cfg.LendingActive && !ThisDeviceManaged);
    /// <summary>
    /// True only when the parent service reports a login and the last validation did not reject it.
    /// </summary>
    private bool SessionOk => (_parent?.SignedIn ?? false) && !_sessionRejected;
    public Core.ScreenRouter.Screen Route() =>
        Core.ScreenRouter.Route(Kind, _cfg.LendingActive, SessionOk, WantsParent, _cfg.Mode == "child" && !ThisDeviceManaged, ShowingWelcome);

    // "Xem thiết bị gia đình này bị quản lý": the card becomes the child's.
    public void WelcomeChildCard()
    {
        // If the machine already has a kind, the welcome card just closes. Only an unconfigured
        // machine switches to child mode.
        if (Kind != Core.ScreenRouter.Kind.None) { ShowingWelcome = false; WantsParent = false; _form.RefreshView(); return; }
        ChooseMode("child");
    }

    public void StartMode()
    {
        // Both calls return early if already started, so StartMode can safely be called again.
        StartUpdateChecks();
        EnsureParent();
        // An existing child service is kept; one is created only when none exists.
        if (_child == null)
        {
            if (_cfg.Mode == "child")
            {
                _child = NewChild();
                _child.Start();
            }
            else if (Kind == Core.ScreenRouter.Kind.Lending)
            {
                // Lending starts the service paused when lending is off. A remote restrictive
                // change while paused turns lending back on, but only if the kind is still Lending
                // and lending is still off.
                _child = NewChild();
                _child.RemovedFromFamily += OnRemovedFromFamily;
                _child.RemoteRestrictiveWhilePaused += () =>
                {
                    if (Kind == Core.ScreenRouter.Kind.Lending && !_cfg.LendingActive)
                        ResumeBorrowing("remote");
                };
                _child.StartLending(paused: !_cfg.LendingActive);
            }
        }
        // Child, lending or managed this device: run with Windows. A parent
        // device that opted out of "Khởi động cùng Windows" stays opted out.
        Autostart.SetUser(_cfg.Mode == "child" || Kind != Core.ScreenRouter.Kind.None || _cfg.ParentLaunchAtLogin);
        _form.RefreshView();
    }

    private void EnsureParent()
    {
        // One ParentService per context, so its handlers are wired only once.
        if (_parent != null) return;
        _parent = new ParentService(_cfg);
        _parent.Changed += () => _form.RefreshView();
        _parent.Notify += (t, b) => ShowNotice(t, b);
        // Parent commands aimed at this machine run against the local row through WithLocalDevice.
        _parent.LocalExecutor = cmd => WithLocalDevice(c => c.ApplyLocal(cmd));
        _parent.ThisDeviceManaged = () => ThisDeviceManaged;
        _parent.ThisDeviceOverlay = d =>
        {
            if (_child == null) return;
            // Overlays this machine's local lock and limit state onto the device row shown to the
            // parent.
            var (ls, lu, limit) = _child.LocalCardState();
            d.LockState = ls; d.LockUntilEpoch = lu; d.LimitEnabled = limit;
            // Server time is local UTC plus the stored offset rounded to whole seconds, so an
            // offset of 2.6 adds 3 seconds.
            d.ServerNowEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)Math.Round(_cfg.ServerOffsetSeconds);
            d.ReceivedAt = DateTime.UtcNow;
        };
        // The synchronous password dialog is wrapped in an already-completed task.
        _parent.PasswordPrompt = () => Task.FromResult(_form.AskPassword());
        _parent.AfterPinChanged = () => WithLocalDevice(async c =>
        {
            // Refresh this machine's verifiers after a PIN change.
            await c.RefreshVerifiers(force: true);
            return true;
        });
        _parent.SessionChanged += OnSessionChanged;
        // Start is called only after every callback and event is wired.
        _parent.Start();
    }

    private void OnSessionChanged(bool signedIn)
    {
        if (signedIn)
        {
            _sessionRejected = false;
            ShowingWelcome = false;
            // On sign-in, the router decides whether borrowing ends. WantsParent is passed as it
            // stands.
            if (Core.ScreenRouter.EndBorrowingAfterLogin(Kind, _cfg.LendingActive, WantsParent))
                EndLending(DesktopText.T("lend.ended"));
        }
        else
        {
            // On sign-out both card flags drop, and the router decides whether borrowing resumes.
            WantsParent = false;
            ShowingWelcome = false;
            if (Core.ScreenRouter.ResumeBorrowingOnSessionLost(Kind, _cfg.LendingActive))
                ResumeBorrowing("session-lost");
        }
        _form.RefreshView();
    }

    // The welcome card's "Bắt đầu quản lý": always opens the family/password
    // card, signed in or not, raising the window if it is down.
    public async Task RequestParentArea()
    {
        // The flag is set and the window raised before the await, so the card request stands while
        // the session is being checked.
        WantsParent = true;
        ShowWindow();
        var stillValid = _parent != null && await _parent.ValidateSession();
        // A failed check marks the session rejected, which makes SessionOk false.
        _sessionRejected = !stillValid;
        if (stillValid && Core.ScreenRouter.EndBorrowingAfterLogin(Kind, _cfg.LendingActive, true))
        {
            EndLending(DesktopText.T("lend.ended"));
            // EndLending already refreshes the view, so the method returns here.
            return;
        }
        _form.RefreshView();
    }
    public void CancelParentArea()
    {
        WantsParent = false;
        _form.RefreshView();
    }

    private ChildService NewChild()
    {
        var child = new ChildService(_cfg);
        child.Changed += () => _form.RefreshView();
        child.Notify += (t, b) => ShowNotice(t, b);
        // Mascot cue: an overlay when it can play, a balloon otherwise.
        child.Mascot += cue => { if (!HatDeOverlay.TryPlay(cue, false)) Balloon(cue.Title, cue.Message, 5000); };
        return child;
    }

    /// <summary>
    /// Managed means paired, a non-empty family id, and a protected secret that decrypts to
    /// something non-empty.
    /// </summary>
    public bool ThisDeviceManaged => _cfg.IsPaired && _cfg.FamilyId.Length > 0 && Store.Unprotect(_cfg.SecretProtected).Length > 0;

    // A ChildService for this machine's own row: reuse the running one, or build
    // a temporary one that is never started.
    public async Task<T> WithLocalDevice<T>(Func<ChildService, Task<T>> work)
    {
        if (_child != null) return await work(_child);
        // The temporary service is disposed when the method returns.
        using var temp = new ChildService(_cfg);
        return await work(temp);
    }

    // "Đăng nhập và cho mượn máy này": needs a signed-in parent and the user's
    // PIN; enrol this machine, refresh its verifiers, then start lending.
    public async Task BeginLendThisDevice(IWin32Window? owner)
    {
        // Order of steps: login, PIN dialog, self-enrolment, verifier refresh, then lending. Any
        // failing step returns before lending starts.
        if (_parent?.SignedIn != true)
        {
            MessageBox.Show(owner, DesktopText.T("lend.need_login"), "TalneTec");
            return;
        }
        if (!await _form.ShowUserPinDialog(forSelf: true)) return;
        var enrollError = await _parent.SelfEnroll();
        if (enrollError != null) { MessageBox.Show(owner, enrollError, "TalneTec"); return; }
        await WithLocalDevice(async c => { await c.RefreshVerifiers(force: true); return true; });
        ResumeBorrowing("lend-this-device");
        ShowNotice("TalneTec", DesktopText.T("lend.started"));
    }

    private void ResumeBorrowing(string why)
    {
        // The flag is saved before the child service changes, so a restart comes back in lending.
        _cfg.LendingActive = true;
        Store.Save(_cfg);
        WantsParent = false;
        Diag.Log("LENDING_ON", why);
        // A running service just resumes enforcement; with none, StartMode is left to create one.
        if (_child != null) _child.SetEnforcementPaused(false);
        else StartMode();
        Autostart.SetUser(true);
        _form.RefreshView();
    }

    public void EndLending(string notice)
    {
        _cfg.LendingActive = false;
        Store.Save(_cfg);
        // Only a managed machine with a running service keeps it; otherwise the service is
        // disposed.
        if (ThisDeviceManaged && _child != null)
        {
            // A managed machine keeps its child service, only with enforcement paused.
            _child.SetEnforcementPaused(true);
        }
        else
        {
            _child?.Dispose();
            _child = null;
        }
        Diag.Log("LENDING_OFF", "kết thúc cho mượn sau khi đăng nhập");
        // Autostart stays on only for a machine with a kind, or for a parent who chose to launch
        // at login.
        Autostart.SetUser(Kind != Core.ScreenRouter.Kind.None || _cfg.ParentLaunchAtLogin);
        _form.RefreshView();
        ShowNotice("TalneTec", notice);
    }

    private void OnRemovedFromFamily()
    {
        // Removal from the family turns lending off and drops the child service without starting a
        // new one.
        _cfg.LendingActive = false;
        Store.Save(_cfg);
        _child?.Dispose();
        _child = null;
        _form.RefreshView();
    }

    private void StartUpdateChecks()
    {
        if (_updateTimer != null) return;
        // The first check runs two minutes after start. The first tick then switches to 86,400,000
        // ms, so later checks are 24 hours apart.
        _updateTimer = new System.Windows.Forms.Timer { Interval = 120_000 };
        _updateTimer.Tick += async (_, _) =>
        {
            _updateTimer.Interval = 86_400_000; // daily
            var offer = await AppUpdater.QuietCheckAsync();
            if (offer != null) ShowNotice(DesktopText.T("update.available", ("version", offer.Version)), DesktopText.T("update.available_hint"));
        };
        _updateTimer.Start();
    }

    public void ShowNotice(string title, string body)
    {
        Diag.Log("NOTICE", title);
        // Play the notice as a mascot cue; fall back to a balloon.
        if (HatDeOverlay.TryPlay(new HatDeCue(-1000 - ++_noticeSeq, title,
                string.IsNullOrWhiteSpace(body) ? " " : body, new[] { "peek", "wave", "idle", "goodbye" }), false))
            return;
        // The cue id is -1000 minus the counter, and a blank body becomes a single space. If the
        // overlay cannot play, a 6-second balloon is shown instead.
        Balloon(title, body, 6000);
    }

    private void Balloon(string title, string body, int ms)
    {
        // An empty title becomes the app name, and an empty body repeats the title. Failures are
        // only logged.
        try { _tray.ShowBalloonTip(ms, string.IsNullOrWhiteSpace(title) ? "TalneTec" : title, string.IsNullOrWhiteSpace(body) ? title : body, ToolTipIcon.None); }
        catch (Exception ex) { Diag.Log("BALLOON_ERROR", ex.GetType().Name); }
    }

    public void ChooseMode(string mode)
    {
        // Only "child", "parent" and the empty string are accepted; anything else is ignored.
        if (mode != "child" && mode != "parent" && mode != "") return;
        if (mode == "" && ThisDeviceManaged) return; // gỡ gia đình qua phiếu rời khỏi
        // Clearing the mode discards an inactive child service and its state. An active one is
        // kept.
        if (mode == "" && _child != null && !_child.Active)
        {
            _child.ForgetForModeChange();
            _child.Dispose();
            _child = null;
        }
        _cfg.Mode = mode;
        Store.Save(_cfg);
        StartMode();
    }

    public async Task ReleaseThisDevice()
    {
        if (!ThisDeviceManaged) return;
        // Releasing a child's device is a parent action: verify the PIN first.
        var pin = await WithLocalDevice(c => Task.FromResult(ParentGate.VerifyPin(_form, this, c)));
        // A null PIN means verification did not pass, and nothing changes.
        if (pin == null) return;
        // The family name is shown only when the parent's family is this device's family.
        var family = _cfg.ParentFamilyId == _cfg.FamilyId && _cfg.ParentFamilyName.Length > 0 ? _cfg.ParentFamilyName : DesktopText.T("leave.family_unknown");
        if (MessageBox.Show(_form, DesktopText.T("leave.confirm", ("family", family)), "TalneTec",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;
        // A failed release keeps this machine paired.
        if (!await LeaveFamily(pin)) return;
        // Runs only after a successful leave: the service goes, mode and lending reset, the
        // settings are saved, and StartMode rebuilds from an empty mode.
        _child?.Dispose();
        _child = null;
        _cfg.Mode = "";
        _cfg.LendingActive = false;
        Store.Save(_cfg);
        WantsParent = false;
        StartMode();
        if (_parent?.SignedIn ?? false) _parent.ReloadAll();
    }

    // Enter the family card only while a validated login exists; otherwise the
    // welcome card takes over.
    public async Task GoHome()
    {
        var valid = _parent != null && await _parent.ValidateSession();
        // A validated session leads to the parent home. Anything else shows the welcome card.
        var outcome = Core.GoHomeRules.Decide(valid);
        if (outcome == Core.GoHomeRules.Outcome.ParentHome)
        {
            WantsParent = true;
            ShowingWelcome = false;
            _sessionRejected = false;
            // Entering the parent home may end borrowing. EndLending refreshes the view itself,
            // hence the early return.
            if (Core.ScreenRouter.EndBorrowingAfterLogin(Kind, _cfg.LendingActive, true))
            {
                EndLending(DesktopText.T("lend.ended"));
                return;
            }
        }
        else
        {
            WantsParent = false;
            ShowingWelcome = true;
        }
        ShowWindow();
        _form.RefreshView();
    }

    // A failed release must leave this machine paired, so callers know whether
    // the release actually took.
    public async Task<bool> LeaveFamily(string pin)
    {
        // An unmanaged machine has nothing to release, so this counts as success.
        if (!ThisDeviceManaged) return true;
        try
        {
            await WithLocalDevice<bool>(async c =>
            {
                await c.SelfUnpair(pin, _parent?.AccessTokenForDeviceAction);
                return true;
            });
            return true;
        }
        catch (ApiException ex)
        {
            // Status 0 is shown as offline; any other ApiException shows its message. Other
            // exception types are not caught here.
            MessageBox.Show(_form, ex.Status == 0 ? DesktopText.T("unpair.offline") : DesktopText.T("unpair.failed", ("error", ex.Message)), "TalneTec");
            return false;
        }
    }

    /// <summary>
    /// The child kind is locked while its service is active, the lending kind while lending is on;
    /// every other kind is unlocked.
    /// </summary>
    public bool ChildLocked => Kind == Core.ScreenRouter.Kind.Child ? (_child?.Active ?? false)
        : Kind == Core.ScreenRouter.Kind.Lending && _cfg.LendingActive;

    public void ShowWindow()
    {
        _form.Show();
        // A minimised window is restored before being activated.
        if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
        _form.Activate();
        _parent?.SetUIVisible(true);
        // Marks the parent UI visible, refreshes extra-time info without forcing it, and starts
        // the view timer.
        _child?.RefreshExtraTimeInfo(force: false);
        _ui.Start();
    }

    public void WindowHidden()
    {
        Diag.Log("WINDOW_HIDDEN", "cửa sổ ẩn xuống khay, tiếp tục chạy nền");
        // The open card closes with the window.
        if (WantsParent || ShowingWelcome) { WantsParent = false; ShowingWelcome = false; _form.RefreshView(); }
        // The parent service learns the UI is hidden, and the view timer stops.
        _parent?.SetUIVisible(false);
        _ui.Stop();
    }

    /// <summary>
    /// Window closing is allowed only after an authorised exit or when the Windows session is
    /// ending.
    /// </summary>
    public bool CanClose => _authorizedExit || _sessionEnding;

    public void RequestExit()
    {
        // A locked device needs the parent gate before exiting.
        if (ChildLocked && !ParentGate.Verify(_form, this)) return;
        _authorizedExit = true;
        Diag.Log("APP_EXIT", "thoát hẳn (ba mẹ cho phép)");
        // The tray icon is hidden and both services disposed before the message loop ends.
        _tray.Visible = false;
        _child?.Dispose();
        _parent?.Dispose();
        ExitThread();
    }

    private void BuildMenu()
    {
        var m = _tray.ContextMenuStrip!;
        m.Items.Clear();
        void Info(string t) => m.Items.Add(new ToolStripMenuItem(t) { Enabled = false });

        // Child lines appear in child mode, or while lending with a child service present.
        if (_child != null && (_cfg.Mode == "child" || _cfg.LendingActive))
        {
            if (_child.IsSolo) { Info(_child.Headline); if (_child.Countdown is { } cd) Info($"{Core.Viet.Duration(cd.seconds)} {cd.suffix}"); }
            else if (!_child.Active) Info(DesktopText.T("tray.pairing", ("code", _child.PairingCode)));
            else
            {
                Info(_child.Headline);
                if (_child.Countdown is { } cd) Info($"{Core.Viet.Duration(cd.seconds)} {cd.suffix}");
                Info(_child.Connected ? DesktopText.T("child.connected") : DesktopText.T("child.offline"));
                // Only the Button state adds a clickable item; Pending adds a disabled line; any
                // other state adds nothing.
                switch (_child.AskShow)
                {
                    case ExtraAskRule.Show.Button:
                        // Asks for the configured minutes, then shows the service's note, or an
                        // empty body if there is none.
                        m.Items.Add(new ToolStripMenuItem(DesktopText.T("tray.ask_extra", ("n", _child.ExtraRequestMinutes)), null, async (_, _) => { await _child.AskExtraTime(_child.ExtraRequestMinutes); ShowNotice("TalneTec", _child.Note ?? ""); }));
                        break;
                    case ExtraAskRule.Show.Pending:
                        Info(DesktopText.T("child.ask_pending"));
                        break;
                }
            }
        }
        else if (Route() == Core.ScreenRouter.Screen.ParentHome && _parent != null)
        {
            if (_parent.Requests.Count > 0) Info(DesktopText.T("tray.requests", ("n", _parent.Requests.Count)));
            // At most eight devices are listed.
            foreach (var d in _parent.Devices.Take(8)) Info(d.Name + ": " + d.StateText);
            var auto = new ToolStripMenuItem(DesktopText.T("tray.autostart")) { Checked = _cfg.ParentLaunchAtLogin };
            // The toggle saves the choice and applies autostart right away.
            auto.Click += (_, _) => { _cfg.ParentLaunchAtLogin = !_cfg.ParentLaunchAtLogin; Store.Save(_cfg); Autostart.SetUser(_cfg.ParentLaunchAtLogin); };
            m.Items.Add(auto);
        }
        m.Items.Add(new ToolStripSeparator());
        // Logout is offered only when signed in and not locked.
        if ((_parent?.SignedIn ?? false) && !ChildLocked) m.Items.Add(DesktopText.T("settings.logout"), null, (_, _) => { _parent.Logout(); ShowWindow(); });
        // When locked, the update and quit labels change and both actions pass through the parent
        // gate.
        m.Items.Add(DesktopText.T(ChildLocked ? "tray.update_parent" : "tray.update"), null, async (_, _) =>
        {
            if (ChildLocked && !ParentGate.Verify(_form, this)) return;
            await AppUpdater.CheckInteractivelyAsync(_form);
        });
        m.Items.Add(DesktopText.T("tray.open"), null, (_, _) => ShowWindow());
        m.Items.Add(DesktopText.T(ChildLocked ? "tray.quit_parent" : "tray.quit"), null, (_, _) => RequestExit());
    }
}
