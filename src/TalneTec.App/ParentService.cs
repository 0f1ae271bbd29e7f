using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TalneTec.Core;

namespace TalneTec.App;

/// Client side of the family-control API. One instance per parent session: it talks to
/// /api/v1 (tokens, devices, commands, history, requests) and keeps one RealtimeClient for
/// the live signals.
public sealed class ParentService : IDisposable
{
    public sealed record SignedInSession(string Id, string Platform, string? DeviceName, string? LoginMethod, string? LastUsedAt, string? Country, bool IsCurrent)
    {
        /// <summary>
        /// A non-empty device name wins; otherwise the label comes from the platform, and unknown
        /// platforms get the generic one.
        /// </summary>
        public string Title => !string.IsNullOrEmpty(DeviceName) ? DeviceName! : Platform switch
        {
            "iOS" => "iPhone",
            "iPadOS" => "iPad",
            "Android" => DesktopText.T("platform.android_phone"),
            "macOS" => DesktopText.T("platform.mac"),
            "Windows" => DesktopText.T("platform.windows"),
            "Web" => DesktopText.T("platform.web"),
            _ => DesktopText.T("platform.other")
        };
        public string Detail
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                if (IsCurrent) parts.Add(DesktopText.T("sessions.current"));
                else if (System.DateTime.TryParse(LastUsedAt, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var last))
                {
                    // Clamped at 0, so a clock ahead of this PC reads as "now".
                    int min = (int)System.Math.Max(0, (System.DateTime.UtcNow - last).TotalMinutes);
                    // Under 2 min "now", under 60 minutes, under 1440 hours, else days: 150 min
                    // gives 2 hours, 3000 min gives 2 days.
                    parts.Add(min < 2 ? DesktopText.T("sessions.used_now") : min < 60 ? DesktopText.T("sessions.used_min", ("n", min))
                        : min < 1440 ? DesktopText.T("sessions.used_hour", ("n", min / 60)) : DesktopText.T("sessions.used_day", ("n", min / 1440)));
                }
                if (LoginMethod is "google" or "apple") parts.Add(DesktopText.T("sessions.via", ("provider", LoginMethod == "google" ? "Google" : "Apple")));
                if (!string.IsNullOrEmpty(Country)) parts.Add(Country!);
                return string.Join(" · ", parts);
            }
        }
    }
    private readonly ApiClient _api = new();
    private readonly Settings _cfg;
    private readonly System.Threading.SynchronizationContext _ui;
    private RealtimeClient? _rt;
    private readonly System.Windows.Forms.Timer _refresh = new();
    public bool SignedIn { get; private set; }
    /// Whether the live channel is open right now (reported by RealtimeClient).
    public bool Connected { get; private set; }
    /// True while the parent window is visible; @c SyncCadence shortens the poll interval.
    public bool UIVisible { get; private set; }
    /// Server truth for the family's plan and trial — the only source the Parent Console renders from.
    public FamilyEntitlement? Entitlement { get; private set; }
    /// The backend could not be reached (offline, timeout, or a 5xx). Drives the upgrade panel's
    /// dedicated offline presentation — kept separate from @c Entitlement so a stale value is not
    /// mistaken for authoritative. Cleared by each successful load.
    public bool EntitlementOfflineError { get; private set; }
    /// A manual subscription check is in flight — drives the upgrade panel's button spinner.
    public bool CheckingSubscription { get; private set; }
    /// Computed, testable access state for the upgrade panel. Offline-with-no-prior-value
    /// classifies as Unknown, NEVER None, so an unreachable server cannot be mistaken for
    /// "no plan" and gate the family.
    public TalneTec.Core.EntitlementAccessState EntitlementAccessState
        => TalneTec.Core.FamilyEntitlement.Classify(Entitlement, EntitlementOfflineError);
    public List<FamilyDevice> Devices { get; private set; } = [];
    public List<HistoryItem> History { get; private set; } = [];
    public List<ExtraRequest> Requests { get; private set; } = [];
    public string? Banner { get; set; }

    /// True when this device's login is persisted under DPAPI; otherwise it lives only in
    /// <see cref="_sessionAccess"/>/<see cref="_sessionRefresh"/> and dies with the process.
    private bool Persist => TalneTec.Core.RememberLoginRules.Persist(_cfg.RememberLogin);
    private string? _sessionAccess;
    private string? _sessionRefresh;

    /// Runs after the PIN was saved or reset.
    public Func<Task>? AfterPinChanged;
    /// Asks the user for their password when the server wants a fresh sign-in; null or empty cancels.
    public Func<Task<string?>>? PasswordPrompt;
    /// Executes a command on this machine and returns (result, detail).
    public Func<TalneTec.Core.IncomingCommand, Task<(string result, string detail)>>? LocalExecutor;
    /// Applied to this install's own entry whenever the device list is loaded.
    public Action<FamilyDevice>? ThisDeviceOverlay;
    /// Whether this machine is currently a managed device.
    public Func<bool>? ThisDeviceManaged;

    /// Published whenever anything changes; raised on the UI thread for controls to read.
    public event Action? Changed;

    public ParentService(Settings cfg)
    {
        _cfg = cfg;
        // Captured at construction; when no context is current, a new WinForms context is used
        // instead.
        _ui = System.Threading.SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        _refresh.Tick += async (_, _) =>
        {
            // The scope decides how much a tick loads. LoadDevices raises nothing itself, hence
            // the explicit Raise; LoadRequests raises on success.
            switch (TalneTec.Core.SyncCadence.ParentRefresh(UIVisible, Connected).Scope)
            {
                case TalneTec.Core.SyncCadence.Scope.Full: await ReloadAll(); break;
                case TalneTec.Core.SyncCadence.Scope.DevicesOnly: await LoadDevices(); Raise(); break;
                default: await LoadRequests(); break;
            }
        };
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetwork;
    }

    /// Network came back: bring the live channel up immediately instead of waiting out the
    /// reconnect backoff, and reload everything.
    private void OnNetwork(object? s, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        // A lost network, or a signed-out service, does nothing.
        if (!e.IsAvailable || !SignedIn) return;
        // NetworkAvailabilityChanged fires off the UI thread, so the reconnect and reload are
        // posted to it.
        _ui.Post(async _ => { _rt?.ReconnectNow(); await ReloadAll(); }, null);
    }

    private string InstallId
    {
        get
        {
            // Created once and saved, so the same id is sent on every later launch.
            if (string.IsNullOrEmpty(_cfg.DeviceId))
            {
                _cfg.DeviceId = "dev_win_" + Guid.NewGuid().ToString("N");
                Store.Save(_cfg);
            }
            return _cfg.DeviceId;
        }
    }
    /// The current access token, for device actions performed outside this service.
    public string? AccessTokenForDeviceAction => Access;
    /// <summary>
    /// The in-memory token wins. The stored copy is read only when remembering is on, and an empty
    /// decryption counts as no token.
    /// </summary>
    private string? Access => _sessionAccess ??
        (Persist ? Store.Unprotect(_cfg.ParentAccessProtected) is { Length: > 0 } t ? t : null : null);

    /// The family this install is signed in to (display label).
    public string FamilyName => _cfg.ParentFamilyName;

    /// Whether sign-in is kept between launches (DPAPI) — "remember me" on the sign-in screens.
    public bool RememberLogin => Persist;
    /// Whether the signed-in session is still the same device's — flips to false when the family
    /// replaces this login (SESSION_REVOKED/REPLACED_BY_NEW_LOGIN), so an open Service Access
    /// window can close itself without waiting for its next refresh.
    public event Action<bool>? SessionChanged;
    private void Raise() => _ui.Post(_ => Changed?.Invoke(), null);

    public void Start()
    {
        // Only the stored refresh token decides whether a saved session exists.
        bool hasStored = Store.Unprotect(_cfg.ParentRefreshProtected).Length > 0;
        if (!TalneTec.Core.RememberLoginRules.RestoreOnStart(_cfg.RememberLogin, hasStored))
        {
            // "Don't remember": a token left by an earlier run is discarded, not just unused.
            if (_cfg.ParentAccessProtected.Length > 0 || _cfg.ParentRefreshProtected.Length > 0
                || _cfg.ParentRememberedEmail.Length > 0)
            {
                _cfg.ParentAccessProtected = "";
                _cfg.ParentRefreshProtected = "";
                _cfg.ParentRememberedEmail = "";
                Store.Save(_cfg);
            }
            return;
        }
        // AfterSignIn is not awaited; Start returns before the first load finishes.
        if (Access is not null) { SignedIn = true; AfterSignIn(); }
    }
    /// Apply the "Keep me signed in" choice on the next sign-in. Turning it off discards any
    /// persisted token immediately; the live session is unaffected either way.
    public void SetRememberLogin(bool on)
    {
        // Saved first, so the install-type default no longer applies.
        _cfg.RememberLogin = on;   // explicit user choice — beats the install-type default
        // Only a session with both tokens in memory is persisted.
        if (on && _sessionAccess is not null && _sessionRefresh is not null)
        {   // the current session was never persisted (it was live-only) — save it now
            _cfg.ParentAccessProtected = Store.Protect(_sessionAccess);
            _cfg.ParentRefreshProtected = Store.Protect(_sessionRefresh);
        }
        if (!on)
        {
            _cfg.ParentAccessProtected = "";
            _cfg.ParentRefreshProtected = "";
            _cfg.ParentRememberedEmail = "";
        }
        Store.Save(_cfg);
        Diag.Log("REMEMBER_LOGIN", on ? "ON" : "OFF");
    }
    /// True only when the remembered token is still a real account session: a cheap authenticated
    /// read (registers nothing, mutates nothing) confirms the server and the account still exist.
    /// Used before skipping the sign-in screen so an account deleted while the app was closed
    /// returns to sign-in instead of restoring onto an empty family.
    public async Task<bool> ValidateSession()
    {
        if (Access is null) return false;
        try
        {   await Call("GET", "api/v1/auth/pin/status");
            return SignedIn;   // Call signs us out (SessionChanged(false)) on a permanent 401
        }
        catch { return false; }   // offline etc. — unconfirmed session means sign-in
    }
    public void Logout()
    {
        // The stored token is read whatever the remember setting, so a persisted session is also
        // logged out on the server.
        var access = _sessionAccess ?? (Store.Unprotect(_cfg.ParentAccessProtected) is { Length: > 0 } t ? t : null);
        // Not awaited: the local sign-out never waits on the network, and a failed logout request
        // is ignored.
        if (access is not null) _ = _api.Request("POST", "api/v1/auth/logout", null, new ApiClient.Bearer(access));
        _rt?.Stop(); _refresh.Stop();
        _sessionAccess = null; _sessionRefresh = null;
        _cfg.ParentAccessProtected = ""; _cfg.ParentRefreshProtected = ""; _cfg.ParentRememberedEmail = ""; Store.Save(_cfg);
        // SessionChanged(false) fires only on a real sign-out, so repeated calls stay silent.
        bool wasSignedIn = SignedIn;
        SignedIn = false;
        Devices = []; History = []; Requests = [];
        Entitlement = null;
        Raise();
        if (wasSignedIn) _ui.Post(_ => SessionChanged?.Invoke(false), null);
    }

    // MARK: - Auth (email → tokens)

    /// True if a session was adopted. Sets @c Banner on failure.
    public async Task<bool> LoginWithEmail(string email, string password)
    {
        try
        {
            var json = await _api.Request("POST", "api/v1/auth/login", new JsonObject
            {
                ["email"] = email.Trim(),
                ["password"] = password,
                ["deviceId"] = InstallId
            });
            return AdoptLogin(json);
        }
        catch (ApiException e) when (e.Code == "CHILD_DEVICE_LOCKED")
        {
            // The dedicated machine signed in as a CHILD earlier (mode switch + lock) — it is a
            // protected machine now, so a parent login here is meaningless.
            Banner = DesktopText.T("auth.device_locked"); Diag.Log("LOGIN_DEVICE_LOCKED", "409"); Raise();
            return false;
        }
        catch (ApiException e) { Banner = e.Message; Raise(); return false; }
    }
    /// Store tokens from an auth response. Returns false (Banner set) if unusable.
    public bool AdoptLogin(JsonObject json)
    {
        var access = json["tokens"]?["accessToken"]?.ToString();
        var refresh = json["tokens"]?["refreshToken"]?.ToString();
        // Both tokens are required; a reply missing either leaves the current state untouched.
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
        {
            Banner = DesktopText.T("auth.no_session"); Raise(); return false;
        }
        _sessionAccess = access; _sessionRefresh = refresh;
        // "Remember me" off → the token stays memory-only (cleared any earlier persisted copy).
        _cfg.ParentAccessProtected = Persist ? Store.Protect(access) : "";
        _cfg.ParentRefreshProtected = Persist ? Store.Protect(refresh) : "";
        _cfg.ParentFamilyId = json["user"]?["familyId"]?.ToString() ?? "";
        _cfg.ParentFamilyName = json["user"]?["familyName"]?.ToString() ?? "";
        Store.Save(_cfg);
        // Tokens are stored before SignedIn and AfterSignIn, which read them through Access.
        Banner = null; SignedIn = true; Raise(); AfterSignIn();
        _ui.Post(_ => SessionChanged?.Invoke(true), null);
        return true;
    }
    /// Request a password-reset email. Shows the server's message, or the generic confirmation
    /// line when it sends none.
    public async Task ForgotPassword(string email)
    {
        try
        {
            var data = await _api.Request("POST", "api/v1/auth/password/forgot",
                new JsonObject { ["email"] = email.Trim() });
            // A reply without a message still shows the generic confirmation.
            Banner = data["message"]?.ToString() ?? DesktopText.T("auth.reset_sent");
        }
        catch (ApiException e) { Banner = e.Message; }
        Raise();
    }
    /// POST /auth/register. @c RequiresVerification when the server answered with
    /// @c requiresVerification — the caller shows the "check your email" screen.
    public async Task<(bool ok, bool requiresVerification, string? error)> RegisterWithEmail(string familyName, string displayName, string email, string password)
    {
        try
        {
            var json = await _api.Request("POST", "api/v1/auth/register", new JsonObject
            {
                ["familyName"] = familyName.Trim(),
                ["displayName"] = displayName.Trim(),
                ["email"] = email.Trim(),
                ["password"] = password,
                ["deviceId"] = InstallId
            });
            // Nothing is adopted while the address awaits verification; the caller shows the
            // check-your-email screen.
            if (json["requiresVerification"]?.GetValue<bool>() == true) return (false, true, null);
            // Copies the entered family name into a reply that lacks it, so AdoptLogin stores it.
            if (json["user"] is JsonObject user && user["familyName"] is null) user["familyName"] = familyName.Trim();
            return AdoptLogin(json) ? (true, false, null) : (false, false, DesktopText.T("auth.no_session"));
        }
        catch (ApiException e) when (e.Code == "CHILD_DEVICE_LOCKED")
        {   // a machine used as a child device cannot start a parent family.
            return (false, false, DesktopText.T("auth.device_locked"));
        }
        catch (ApiException e) { return (false, false, e.Message); }
    }
    public async Task<string?> ResendVerificationEmail(string email)
    {
        try
        {
            await _api.Request("POST", "api/v1/auth/email/resend", new JsonObject { ["email"] = email.Trim() });
            return DesktopText.T("auth.verify_resent");
        }
        catch (ApiException e) { return e.Message; }
    }
    /// <summary>
    /// A reply without hasPin throws instead of reading as "no PIN".
    /// </summary>
    public async Task<bool> GetPinStatusAsync()
        => (await Call("GET", "api/v1/auth/pin/status"))["hasPin"]?.GetValue<bool>()
            ?? throw new InvalidOperationException(DesktopText.T("pin.status_failed"));

    public async Task VerifyUserPinAsync(string pin)
    {
        var response = await Call("POST", "api/v1/auth/pin/verify", new JsonObject { ["pin"] = pin });
        // Anything but an explicit true, missing included, counts as a failed check.
        if (response["ok"]?.GetValue<bool>() is not true)
        {
            throw new InvalidOperationException(DesktopText.T("pin.verify_failed"));
        }
    }

    public async Task SaveUserPinAsync(string currentPin, string newPin)
    {
        var payload = new JsonObject { ["newPin"] = newPin };
        // currentPin is left out when empty, as when the first PIN is set.
        if (!string.IsNullOrEmpty(currentPin)) payload["currentPin"] = currentPin;
        await Call("POST", "api/v1/auth/pin", payload);
        if (AfterPinChanged is not null) await AfterPinChanged();
    }

    public async Task ResetUserPinAsync(string password, string newPin)
    {
        await Call("POST", "api/v1/auth/pin/reset", new JsonObject { ["password"] = password, ["newPin"] = newPin });
        if (AfterPinChanged is not null) await AfterPinChanged();
    }

    /// Rename the family. The trimmed name is sent cut to at most 60 characters; an empty name
    /// is ignored.
    public async Task RenameFamily(string name)
    {
        var clean = name.Trim();
        if (clean.Length == 0) return;
        // A 75-character name is sent as its first 60.
        if (clean.Length > 60) clean = clean[..60];
        try
        {
            await Call("PUT", "api/v1/family", new JsonObject { ["familyName"] = clean });
            _cfg.ParentFamilyName = clean;
            Store.Save(_cfg);
            Banner = DesktopText.T("family.renamed", ("name", clean));
        }
        catch (ApiException e) { Banner = e.Message; }
        // Reloads even after a failure, so the screen shows the server's name.
        await ReloadAll();
    }

    /// Permanent account deletion — the only way back in afterwards is registering again. If the
    /// server demands a reauth the password prompt collects one; a cancelled prompt fails with
    /// its own message.
    public async Task<bool> DeleteAccount(string confirmText)
    {
        try
        {
            await WithReauth(() => Call("DELETE", "api/v1/auth/me", new JsonObject { ["confirmText"] = confirmText }));
            Logout();
            Banner = DesktopText.T("account.deleted");
            return true;
        }
        catch (ApiException e) { Banner = e.Message; Raise(); return false; }
    }

    /// Runs @p attempt; on @c REAUTH_REQUIRED it asks the user for their password via
    /// @p PasswordPrompt, fresh-stamps the session via @c POST /auth/reauth, and retries once.
    /// A wrong password surfaces the server's message and does not retry; a cancelled prompt
    /// throws REAUTH_CANCELLED.
    private async Task WithReauth(Func<Task> attempt)
    {
        // Only REAUTH_REQUIRED goes on to the prompt; any other error propagates from the first
        // attempt.
        try { await attempt(); return; }
        catch (ApiException e) when (e.Code == "REAUTH_REQUIRED") { }
        var password = PasswordPrompt is null ? null : await PasswordPrompt();
        // No prompt, a cancelled prompt and an empty password all count as cancelled.
        if (string.IsNullOrEmpty(password))
            throw new ApiException(0, "REAUTH_CANCELLED", DesktopText.T("reauth.cancelled"));
        try
        {
            await Call("POST", "api/v1/auth/reauth", new JsonObject { ["provider"] = "password", ["password"] = password });
        }
        catch (ApiException e) when (e.Code is "INVALID_CREDENTIALS" or "PASSWORD_NOT_SET" or "REAUTH_LOCKED")
        {
            var messageKey = e.Code == "PASSWORD_NOT_SET" ? "reauth.not_set"
                : e.Code == "REAUTH_LOCKED" ? "reauth.locked" : "reauth.invalid";
            // Keeps the status and code for callers and swaps in the local message.
            throw new ApiException(e.Status, e.Code, DesktopText.T(messageKey));
        }
        // One retry only; a second REAUTH_REQUIRED propagates as is.
        await attempt();
    }

    /// Exchange the refresh token; returns false when it is no longer usable (signed out).
    private async Task<bool> RefreshTokens()
    {
        var refresh = _sessionRefresh ?? (Store.Unprotect(_cfg.ParentRefreshProtected) is { Length: > 0 } r ? r : null);
        // No refresh token in memory or storage means the session is over.
        if (refresh is null) { Logout(); return false; }
        try
        {
            var json = await _api.Request("POST", "api/v1/auth/refresh", new JsonObject { ["refreshToken"] = refresh });
            var access = json["tokens"]?["accessToken"]?.ToString();
            var newRefresh = json["tokens"]?["refreshToken"]?.ToString();
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(newRefresh)) { Logout(); return false; }
            _sessionAccess = access; _sessionRefresh = newRefresh;
            // Rotating tokens are only persisted under "remember me".
            _cfg.ParentAccessProtected = Persist ? Store.Protect(access) : "";
            _cfg.ParentRefreshProtected = Persist ? Store.Protect(newRefresh) : "";
            Store.Save(_cfg);
            return true;
        }
        catch (ApiException e) when (e.Status != 0)
        {
            Logout();
            // Classify the server's verdict instead of always blaming the account's age.
            Banner = e.Code is "TOKEN_THEFT_DETECTED" or "TOKEN_REVOKED" ? DesktopText.T("auth.replaced") : DesktopText.T("auth.expired");
            return false;
        }
    }

    /// The account's signed-in sessions plus the paired-device count, or null on failure
    /// (@c Banner is set then).
    public async Task<(List<SignedInSession> sessions, int pairedDevices)?> LoadSessions()
    {
        try
        {
            var json = await Call("GET", "api/v1/auth/sessions");
            var items = new List<SignedInSession>();
            foreach (var node in json["sessions"] as JsonArray ?? new JsonArray())
            {
                if (node is not JsonObject s) continue;
                string? id = s["sessionId"]?.ToString();
                if (id is null) continue;
                items.Add(new SignedInSession(id, s["platform"]?.ToString() ?? "unknown",
                    s["deviceName"]?.ToString(), s["loginMethod"]?.ToString(),
                    s["lastUsedAt"]?.ToString(), s["country"]?.ToString(),
                    s["isCurrent"]?.GetValue<bool>() ?? false));
            }
            return (items, json["summary"]?["pairedDevices"]?.GetValue<int>() ?? 0);
        }
        catch (ApiException e) { Banner = e.Message; Raise(); return null; }
    }
    /// Revoke one session, or — with @p sessionId null — every other one. REAUTH_REQUIRED
    /// re-asks the password and retries, like delete-account.
    public async Task<bool> Revoke(string? sessionId)
    {
        try
        {
            await WithReauth(async () =>
            {
                if (sessionId is not null)
                    await Call("DELETE", "api/v1/auth/sessions/" + Uri.EscapeDataString(sessionId));
                else await Call("POST", "api/v1/auth/sessions/revoke-others", new JsonObject());
            });
            return true;
        }
        catch (ApiException e) { Banner = e.Message; Raise(); return false; }
    }

    private async Task<JsonObject> Call(string method, string path, JsonObject? body = null, System.Collections.Generic.IDictionary<string, string>? query = null)
    {
        // Without a token this fails as a 401 before any request is sent.
        var access = Access ?? throw new ApiException(401, null, DesktopText.T("auth.not_signed_in"));
        try
        {
            return await _api.Request(method, path, body, new ApiClient.Bearer(access), query);
        }
        catch (ApiException e) when (e.Status == 401)
        {
            // One refresh and one retry; a second 401 propagates without another refresh.
            if (await RefreshTokens() && Access is { } retryAccess)
                return await _api.Request(method, path, body, new ApiClient.Bearer(retryAccess), query);
            throw;
        }
    }

    private async Task AfterSignIn()
    {
        // Refresh the family label from the server (the login payload may not carry it).
        try
        {
            var response = await Call("GET", "api/v1/family");
            // A missing name is stored as empty; a missing id keeps the one from the login reply.
            _cfg.ParentFamilyName = response["family"]?["familyName"]?.ToString() ?? "";
            _cfg.ParentFamilyId = response["family"]?["familyId"]?.ToString() ?? _cfg.ParentFamilyId;
            Store.Save(_cfg);
        }
        catch (ApiException) { }
        await ReloadAll();
        // The old live client is disposed first, so only one socket runs per service.
        _rt?.Dispose();
        // The URL is built on each connect, so a reconnect uses the latest token. Null while there
        // is no token or family id.
        _rt = new RealtimeClient(() =>
        {
            var access = Access;
            if (access is null || _cfg.ParentFamilyId.Length == 0) return null;
            return Server.WebSocketUrl(new Dictionary<string, string>
            {
                ["familyId"] = _cfg.ParentFamilyId,
                ["deviceId"] = InstallId,
                ["token"] = access
            });
        });
        _rt.Message += node => _ui.Post(async _ =>
        {
            // Only a replacement by a new login signs out; every other message triggers a reload.
            if (node?["type"]?.ToString() == "SESSION_REVOKED"
                && node?["reason"]?.ToString() == "REPLACED_BY_NEW_LOGIN")
            {   // replaced by a new login elsewhere — leave this window too, not just refresh
                Logout();
                Banner = DesktopText.T("auth.replaced");
                return;
            }
            await ReloadAll();
        }, null);
        _rt.ConnectedChanged += c =>
        {
            // Any change re-plans the tick. On RECONNECT, reload too: signals missed during the
            // gap must not leave the UI behind the server until the next user action.
            bool wasConnected = Connected;
            Connected = c;
            Raise();
            _ui.Post(async _ =>
            {
                ScheduleRefresh();
                if (c && !wasConnected) await ReloadAll();
            }, null);
        };
        // Token revoked → re-authenticate (tokens, then the reconnect) once.
        _rt.AuthRejected += () => _ = RefreshTokens();
        _rt.Start();
        // Posted so the timer starts on the UI thread with the current connection state.
        _ui.Post(_ => ScheduleRefresh(), null);   // arm the backstop poll per connection state
    }

    /// (Re)plan the periodic refresh from UIVisible × Connected. Called on connection changes, so
    /// the interval tracks reality.
    private void ScheduleRefresh()
    {
        // Stopped first, so a signed-out service is left with no timer running.
        _refresh.Stop();
        if (!SignedIn) return;
        // SyncCadence gives seconds; the timer wants milliseconds, so 30 becomes 30000.
        _refresh.Interval = TalneTec.Core.SyncCadence.ParentRefresh(UIVisible, Connected).IntervalSeconds * 1000;
        _refresh.Start();
    }

    /// The parent window being shown/hidden. Re-plans the periodic refresh; showing it while
    /// signed in reloads everything.
    public void SetUIVisible(bool v)
    {
        // Repeated calls with the same value don't restart the timer.
        if (v == UIVisible) return;
        UIVisible = v;
        ScheduleRefresh();
        // Not awaited; the reload finishes in the background and raises Changed.
        if (v && SignedIn) ReloadAll();
    }

    public async Task ReloadAll()
    {
        // The loads run one after another, and Changed is raised once at the end.
        await LoadEntitlement();
        await LoadDevices();
        await LoadHistory();
        await LoadRequests();
        Raise();
    }

    /// Refreshes @c Entitlement in isolation, without pulling devices/history/requests along
    /// for the ride. A transport failure sets @c EntitlementOfflineError and keeps the previous
    /// value; other API errors leave both unchanged.
    public async Task LoadEntitlement()
    {
        try
        {
            var json = await Call("GET", "api/v1/billing/entitlement",
                query: new Dictionary<string, string> { ["deviceId"] = InstallId });
            Entitlement = FamilyEntitlement.From(json);
            // Cleared on every successful load, so a recovered connection drops the offline state.
            EntitlementOfflineError = false;   // back online — the dedicated offline state must clear too
        }
        catch (TalneTec.Core.ApiException e) when (e.Status == 0)   // status 0 = transport (RequestError in ApiClient)
        {
            // Record the distinct offline error so the upgrade panel renders its own
            // "can't reach the subscription server" presentation rather than the normal
            // add-family card or a generic error banner.
            EntitlementOfflineError = true;
        }
        catch (System.Net.Http.HttpRequestException) { EntitlementOfflineError = true; }
        catch (TaskCanceledException) { EntitlementOfflineError = true; }   // HttpClient timeout
        catch (TalneTec.Core.ApiException) { }   // other API errors (e.g. an HTTP 500 reply) leave Entitlement unchanged
    }

    /// Manual "check subscription": refreshes the whole load set (a billing change can flip
    /// which of devices/history/requests is reachable too), re-renders, and — when this reveals
    /// an active subscription — clears a stale offline banner. While in flight, exposes
    /// @c CheckingSubscription so the panel can spin its button.
    public async Task CheckSubscriptionAsync()
    {
        CheckingSubscription = true;
        Raise();
        try
        {
            await ReloadAll();
            // The offline title shows only when there is no earlier entitlement to fall back on. A
            // live plan clears the banner; other outcomes leave it as it was.
            if (EntitlementOfflineError && Entitlement is null)
                Banner = UpgradeCopy.ForLang(UpgradeCopy.CurrentLang(null)).OfflineTitle;
            else if (Entitlement is { IsExpiredOrNone: false })
                Banner = null;   // genuine active subscription — the offline banner is stale
        }
        finally
        {
            CheckingSubscription = false;
            Raise();
        }
    }

    /// Start the trial (backed by POST /api/v1/billing/trial/start). Sets @c Banner on
    /// failure; reloads the entitlement either way so the screen reflects server truth.
    public async Task StartTrial()
    {
        try
        {
            await Call("POST", "api/v1/billing/trial/start", new JsonObject { ["source"] = "windows", ["deviceId"] = InstallId });
            Banner = DesktopText.T("plan.trial_started");
            await ReloadAll();
        }
        catch (ApiException e)
        {
            Banner = e.Message;
            await LoadEntitlement();
            Raise();
        }
    }

    private async Task LoadDevices()
    {
        try
        {
            var json = await Call("GET", "api/v1/devices");
            // Entries without an id are dropped. This PC sorts first; the ordering is stable, so
            // the others keep the server's order. A missing array gives an empty list.
            Devices = (json["devices"] as JsonArray)?.Select(FamilyDevice.From).OfType<FamilyDevice>()
                .Select(x =>
                {
                    x.IsThisDevice = x.Id == InstallId;
                    // The overlay edits this PC's entry before it lands in Devices.
                    if (x.IsThisDevice) ThisDeviceOverlay?.Invoke(x);
                    return x;
                })
                .OrderByDescending(x => x.IsThisDevice).ToList() ?? [];
        }
        catch (ApiException e) when (e.Status == 0)   // transport failure
        {
            // The previous Devices list is kept.
            Banner = DesktopText.T("parent.offline_banner");   // device status will be stale until back online
        }
        catch (ApiException) { }
    }

    private async Task LoadHistory()
    {
        try
        {
            var json = await Call("GET", "api/v1/commands/history",
                query: new Dictionary<string, string> { ["limit"] = "50" });
            History = (json["commands"] as JsonArray)?.OfType<JsonObject>().Select(c =>
            {
                // A missing or unparsable time (0 or less) gives a null date.
                long created = TalneTec.Core.IncomingCommand.SqliteUtcEpoch(c["created_at"]?.ToString());
                return new HistoryItem(c["command_id"]?.ToString() ?? "", c["type"]?.ToString() ?? "",
                    c["state"]?.ToString() ?? "", c["target_device_id"]?.ToString() ?? "",
                    created > 0 ? DateTimeOffset.FromUnixTimeSeconds(created).LocalDateTime : null);
            }).ToList() ?? [];
        }
        catch (ApiException) { }
    }

    private async Task LoadRequests()
    {
        try
        {
            var json = await Call("GET", "api/v1/family/extra-time");
            Requests = (json["requests"] as JsonArray)?.OfType<JsonObject>().Select(x =>
                new ExtraRequest(x["requestId"]?.ToString() ?? "", x["deviceId"]?.ToString() ?? "",
                    x["deviceName"]?.ToString() ?? DesktopText.T("child.title"), (int)(x["requestedMinutes"]?.GetValue<double>() ?? 15))).ToList() ?? [];
            // New pending requests notify once per request — the query marks none seen, so the
            // known-id set is what decides "new".
            foreach (var r in Requests.Where(q => _knownRequests.Add(q.Id)))
                _ui.Post(_ => Notify?.Invoke(DesktopText.T("request.title"), DesktopText.T("request.body", ("device", r.DeviceName), ("n", r.Minutes))), null);
            Raise();
        }
        catch (ApiException) { }
    }
    private readonly HashSet<string> _knownRequests = [];
    /// Raised for a notification (title/body).
    public event Action<string, string>? Notify;

    public string DeviceName(string id) => Devices.FirstOrDefault(d => d.Id == id)?.DisplayName ?? DesktopText.T("platform.device");

    // MARK: - Lending / local self-control

    /// This install's family device id, so @c ManagedDevice.id matches it for own-device detection.
    public string ThisDeviceId => InstallId;

    /// Register this install in its own family's device list as a managed Windows device —
    /// the "lend this computer" entry point for an installation that never went through the
    /// child pairing flow. Returns null on success (or when this machine is already managed),
    /// an error string otherwise. Safe to call repeatedly.
    public async Task<string?> SelfEnroll()
    {
        // A managed machine is never enrolled again as a self-controlled device.
        if (ThisDeviceManaged?.Invoke() == true) return null;   // never self-enroll over managed control
        try
        {
            var json = await Call("POST", "api/v1/devices/self-enroll", new JsonObject
            {
                ["deviceId"] = InstallId,
                ["platform"] = "Windows",
                ["osVersion"] = Environment.OSVersion.VersionString,
                ["deviceName"] = Environment.MachineName
            });
            string secret = json["sharedSecret"]?.ToString() ?? "";
            string family = json["familyId"]?.ToString() ?? _cfg.ParentFamilyId;
            // Without a secret or family id nothing is saved.
            if (secret.Length == 0 || family.Length == 0)
                return DesktopText.T("lend.enroll_failed", ("error", "missing secret"));
            // Verifiers from another family are dropped before the new family is stored.
            if (_cfg.FamilyId != family) Store.ClearVerifiers(_cfg);
            _cfg.SecretProtected = Store.Protect(secret);
            _cfg.PendingSecretProtected = "";
            _cfg.FamilyId = family;
            _cfg.IsPaired = true;
            _cfg.PairedHost = Server.BaseUrl.Host;
            Store.Save(_cfg);
            Diag.Log("SELF_ENROLL", "máy này đã vào danh sách gia đình");
            await LoadDevices();
            Raise();
            return null;
        }
        catch (ApiException e) when (e.Code is "DEVICE_IN_OTHER_FAMILY" or "DEVICE_ALREADY_REGISTERED")
        {
            return DesktopText.T("link.other_family");
        }
        catch (ApiException e) { return DesktopText.T("lend.enroll_failed", ("error", e.Message)); }
    }

    // MARK: - Send command

    public async Task Send(string type, string deviceId, JsonObject? payload = null)
    {
        // Self-control never touches the transport: the command executes locally and the
        // result is recorded through a submit. Remote devices keep the normal path.
        if (TalneTec.Core.LendingRules.IsSelfTarget(deviceId, InstallId))
        {
            // Reloads after the local path too, so the history shows the recorded result.
            await SendToThisDevice(type, payload ?? new JsonObject());
            await ReloadAll();
            return;
        }
        var envelope = new JsonObject
        {
            ["commandId"] = "cmd_" + Guid.NewGuid(),
            ["familyId"] = _cfg.ParentFamilyId,
            ["senderDeviceId"] = InstallId,
            ["targetDeviceId"] = deviceId,
            ["type"] = type,
            ["payload"] = payload ?? new JsonObject(),
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["nonce"] = "nonce_" + Guid.NewGuid(),
            ["ttlSeconds"] = 900,
            ["signature"] = ""
        };
        try
        {
            var result = await Call("POST", "api/v1/commands/submit", envelope);
            // Any state other than DELIVERED is shown as queued.
            Banner = result["state"]?.ToString() == "DELIVERED"
                ? DesktopText.T("send.delivered", ("command", Viet.Command(type)), ("device", DeviceName(deviceId)))
                : DesktopText.T("send.queued", ("command", Viet.Command(type)), ("device", DeviceName(deviceId)));
        }
        catch (ApiException e) { Banner = DesktopText.T("send.failed", ("error", e.Message)); }
        await ReloadAll();
    }

    /// Execute a command locally (we ARE the device being controlled) and stream the result into
    /// the server-side command record via submit, so history/timeline stay truthful even though
    /// the server routed nothing. The report is best-effort — enforcement already happened
    /// locally; a connectivity lapse must never block the control itself.
    private async Task SendToThisDevice(string type, JsonObject payload)
    {
        // An unmanaged PC, or one without an executor, runs nothing and reports nothing.
        if (ThisDeviceManaged?.Invoke() != true || LocalExecutor is null)
        {
            Banner = DesktopText.T("self.not_managed"); return;
        }
        string commandId = "cmd_" + Guid.NewGuid();
        var (result, detail) = await LocalExecutor(new TalneTec.Core.IncomingCommand
        {
            CommandId = commandId, Type = type, Payload = (JsonObject)payload.DeepClone(), CreatedAtEpoch = 0
        });
        var envelope = new JsonObject
        {
            ["commandId"] = commandId,
            ["familyId"] = _cfg.ParentFamilyId,
            ["senderDeviceId"] = InstallId,
            ["targetDeviceId"] = InstallId,
            ["type"] = type,
            ["payload"] = payload,
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["nonce"] = "nonce_" + Guid.NewGuid(),
            ["ttlSeconds"] = 900,
            ["signature"] = "",
            ["localResult"] = TalneTec.Core.LendingRules.LocalResult(result, detail)
        };
        string shown = result == "APPLIED"
            ? DesktopText.T("self.applied", ("command", Viet.Command(type)))
            : DesktopText.T("self.failed", ("command", Viet.Command(type)), ("detail", detail));
        try
        {
            // Sent after the command has run; a failed report never undoes it.
            await Call("POST", "api/v1/commands/submit", envelope);
            Banner = shown;
        }
        catch (ApiException e) when (e.Code == "THIS_DEVICE_NOT_MANAGED")
        {
            Banner = DesktopText.T("self.not_managed");
        }
        catch (ApiException e)
        {
            Banner = shown + " " + DesktopText.T("self.not_recorded", ("error", e.Message));
        }
    }

    public async Task Respond(ExtraRequest r, bool approve, int? minutes = null)
    {
        var envelope = new JsonObject { ["requestId"] = r.Id, ["approve"] = approve };
        // minutes is left out when null.
        if (minutes is not null) envelope["minutes"] = minutes;
        try
        {
            await Call("POST", "api/v1/family/extra-time/respond", envelope);
            // Without explicit minutes, the text shows the minutes asked for.
            Banner = approve ? DesktopText.T("request.approved", ("device", r.DeviceName), ("n", minutes ?? r.Minutes)) : DesktopText.T("request.denied");
        }
        catch (ApiException e) { Banner = e.Message; }
        await ReloadAll();
    }

    // MARK: - Schedule

    /// The managed device's policy: (policyVersion, schedule rules, raw payload). The raw
    /// payload is handed back to @c SavePolicy so the reminder settings and requested
    /// restrictions are carried through a save.
    public async Task<(int version, List<TalneTec.Core.ScheduleRule> rules, JsonObject raw)> LoadPolicy(string deviceId)
    {
        var json = await Call("GET", "api/v1/policies", query: new Dictionary<string, string> { ["deviceId"] = deviceId });
        var p = json["policy"] as JsonObject ?? new JsonObject();
        // Read as double and truncated; a missing version counts as 0.
        int version = (int)(p["policyVersion"]?.GetValue<double>() ?? 0);
        var rules = (p["scheduleRules"] as JsonArray)?.Select(TalneTec.Core.ScheduleRule.FromJson)
            .OfType<TalneTec.Core.ScheduleRule>().ToList() ?? [];
        return (version, rules, p);
    }

    public async Task<bool> SavePolicy(string deviceId, int baseVersion, JsonObject raw, List<TalneTec.Core.ScheduleRule> rules)
    {
        var body = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["baseVersion"] = baseVersion,
            ["restrictionMode"] = raw["restrictionMode"]?.ToString() ?? "BLOCKLIST",
            ["scheduleRules"] = new JsonArray(rules.Select(r => (JsonNode)r.ToJson()).ToArray()),
            ["reminderSettings"] = raw["reminderSettings"]?.DeepClone() ?? new JsonObject(),
            ["requestedRestrictions"] = raw["requestedRestrictions"]?.DeepClone() ?? new JsonObject()
        };
        try
        {
            await Call("POST", "api/v1/policies/update", body);
            // Send sets its own banner and reloads; the next line replaces that banner.
            await Send(CommandTypes.ApplyPolicy, deviceId, new JsonObject { ["reason"] = "schedule-changed" });
            Banner = DesktopText.T("schedule.saved", ("device", DeviceName(deviceId)));
            return true;
        }
        catch (ApiException e) when (e.Status == 409)
        {
            Banner = DesktopText.T("schedule.conflict"); return false;
        }
        catch (ApiException e) { Banner = e.Message; return false; }
    }

    // MARK: - App content controls

    /// Launcher-visible apps on a managed device plus its lists, for the parent UI's picker.
    /// Read-only: nothing here sends a command, so opening the dialog never changes the device.
    public async Task<(List<(string Package, string Label)> apps, HashSet<string> managed,
                       HashSet<string> allowed, HashSet<string> blocked, bool reported, string mode)?>
        LoadApps(string deviceId)
    {
        try
        {
            var json = await Call("GET", $"api/v1/devices/{Uri.EscapeDataString(deviceId)}/apps");
            var apps = (json["apps"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(a => (Package: a["packageName"]?.ToString() ?? "", Label: a["label"]?.ToString() ?? ""))
                .Where(a => a.Package.Length > 0).OrderBy(a => a.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
            var managed = (json["managedPackages"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? "").ToHashSet();
            // Any mode other than ALLOWLIST is treated as BLOCKLIST.
            string mode = json["restrictionMode"]?.ToString() == "ALLOWLIST" ? "ALLOWLIST" : "BLOCKLIST";
            // A missing list falls back to the managed set only for the active mode; otherwise it is
            // empty, so an unreported list never turns into "all apps blocked".
            var allowed = json["allowedPackages"] is JsonArray ja1 ? ja1.Select(x => x?.ToString() ?? "").ToHashSet()
                : mode == "ALLOWLIST" ? managed : [];
            var blocked = json["blockedPackages"] is JsonArray ja2 ? ja2.Select(x => x?.ToString() ?? "").ToHashSet()
                : mode == "BLOCKLIST" ? managed : [];
            return (apps, managed, allowed, blocked, json["reported"]?.GetValue<bool>() ?? false, mode);
        }
        catch (ApiException) { return null; }
    }

    // MARK: - Device management

    public async Task RenameDevice(string id, string name)
    {
        var clean = name.Trim();
        if (clean.Length == 0) return;
        try
        {
            await Call("PUT", "api/v1/devices/" + Uri.EscapeDataString(id),
                new JsonObject { ["deviceName"] = clean.Length <= 60 ? clean : clean[..60] });
            Banner = DesktopText.T("device.renamed", ("name", clean));
        }
        catch (ApiException e) { Banner = e.Message; }
        await ReloadAll();
    }

    public async Task DeleteDevice(string id)
    {
        // Read before the delete, since the device is gone from the list after the reload.
        string name = DeviceName(id);
        try
        {
            await Call("DELETE", "api/v1/devices/" + Uri.EscapeDataString(id));
            Banner = DesktopText.T("device.removed", ("name", name));
        }
        catch (ApiException e) { Banner = e.Message; }
        await ReloadAll();
    }

    /// Pair a new device by its pairing code. Returns true on success (ReloadAll surfaces the
    /// new device). The server verifies the code, then confirm completes the pairing.
    /// @p name optional — left out of the request when blank.
    public async Task<bool> PairDevice(string code, string name)
    {
        // When Normalize gives null, the code is sent trimmed and upper-cased.
        string pairingCode = TalneTec.Core.PairingCode.Normalize(code) ?? code.Trim().ToUpperInvariant();
        try
        {
            // Confirm runs only after verify succeeds; a refused code stops before it.
            await Call("POST", "api/v1/devices/pair/verify",
                new JsonObject { ["pairingCode"] = pairingCode });
            var body = new JsonObject { ["pairingCode"] = pairingCode };
            if (!string.IsNullOrWhiteSpace(name)) body["deviceName"] = name.Trim();
            await Call("POST", "api/v1/devices/pair/confirm", body);
            Banner = DesktopText.T("device.added");
            await ReloadAll();
            return true;
        }
        catch (ApiException e) when (e.Code is "DEVICE_IN_OTHER_FAMILY" or "DEVICE_ALREADY_REGISTERED")
        {
            Banner = DesktopText.T("link.other_family"); Raise(); return false;
        }
        catch (ApiException e) { Banner = e.Message; Raise(); return false; }
    }

    public void Dispose()
    {
        // The static network event would otherwise keep this instance reachable and keep calling
        // it.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetwork;
        _rt?.Dispose();
        _refresh.Dispose();
    }
}
