/*
 * Tests parent sign-in through ParentService and ApiClient against the fixture server:
 * registration and resending the confirmation email, email sign-in, "remember sign-in" across new
 * ParentService instances that share one Settings object, sign-out clearing the stored tokens, and
 * keeping a stored sign-in through an offline refresh. It also checks the status, code and message
 * that ApiException carries, and the order of the cards' checks before any call. Down gives a
 * local listener that answers 401 and drops refresh connections, so a test can reach a "server up
 * but refresh unreachable" state.
 */
using System.Text.Json.Nodes;
using TalneTec.App;
using TalneTec.Core;

/// <summary>
/// The fixture's Url is captured so each test can restore TALNETEC_API_URL after pointing it
/// somewhere else.
/// </summary>
[Collection("server")]
public class LoginTests(ServerFixture server)
{
    // A family registers as the registration card calls it and is signed in; an address that
    // needs confirmation gets the "check your email" answer and can ask for the email again.
    [Fact]
    public void RegistersFamilyAndResendsConfirmation()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            using var parent = new ParentService(Store.LoadSettings());
            // The family name is passed with spaces around it; the assert on FamilyName below
            // shows it is stored trimmed.
            var (ok, verify, error) = await parent.RegisterWithEmail(" The Tran Family ", "Dad Minh", Family.NewEmail(), "secret12");
            Assert.True(ok, error);
            Assert.False(verify);
            Assert.True(parent.SignedIn);
            Assert.Equal("The Tran Family", parent.FamilyName);

            // The test expects the server to require confirmation for an address carrying this
            // tag.
            var pending = Family.NewEmail("+verify");
            // ok false with verify true and no error means "not signed in yet, check your email",
            // not a failure.
            Assert.Equal((false, true, (string?)null), await parent.RegisterWithEmail("The Le Family", "Mom Hoa", pending, "secret12"));
            Assert.Equal(DesktopText.T("auth.verify_resent"), await parent.ResendVerificationEmail(pending));
        });
    }

    // Email sign-in, "remember sign-in" across a restart, sign-out, forgot password.
    [Fact]
    public void SignsInRemembersAndSignsOut()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            var cfg = Store.LoadSettings();
            var email = Family.NewEmail();
            // first, restarted, kept and forgetful all share cfg, so whatever one service stores
            // is seen by the next one.
            using (var first = new ParentService(cfg))
            {
                await first.RegisterWithEmail("The Pham Family", "Mom Thu", email, "secret12");
                // Signs out first, so the failed login below starts from a signed-out state.
                first.Logout();
                Assert.False(await first.LoginWithEmail(email, "wrong-password"));
                Assert.False(first.SignedIn);
                Assert.Equal(DesktopText.T("api.code.INVALID_CREDENTIALS"), first.Banner);
                // Turning "remember" on before the login lets that login's tokens be stored for
                // the restart below.
                first.SetRememberLogin(true);
                Assert.True(await first.LoginWithEmail(email, "secret12"));
                await first.ForgotPassword(email);
                Assert.False(string.IsNullOrEmpty(first.Banner));
            }
            using (var restarted = new ParentService(cfg))
            {
                // Start signs in from the stored tokens, without a password.
                restarted.Start();
                Assert.True(restarted.SignedIn);
                restarted.Logout();
                Assert.False(restarted.SignedIn);
                // LoadSettings reads from disk, which shows that sign-out removed the refresh
                // token stored there.
                Assert.Equal("", Store.LoadSettings().ParentRefreshProtected);
            }
            using (var kept = new ParentService(cfg)) Assert.True(await kept.LoginWithEmail(email, "secret12"));
            // Only the in-memory choice is turned off; the tokens from the line above are still on
            // disk.
            cfg.RememberLogin = false; // a token stored under "remember", then the choice went off
            using (var forgetful = new ParentService(cfg))
            {
                forgetful.Start();
                Assert.False(forgetful.SignedIn);
                // Start with "remember" off leaves the service signed out and clears both stored
                // tokens.
                Assert.Equal(("", ""), (Store.LoadSettings().ParentAccessProtected, Store.LoadSettings().ParentRefreshProtected));
            }
            // An expired access token while the refresh can't reach the server keeps the stored sign-in.
            var tokens = (await new ApiClient().Request("POST", "api/v1/auth/login", new JsonObject { ["email"] = email, ["password"] = "secret12" }))["tokens"]!;
            // The access token is a protected junk value, and the refresh token is a real one from
            // a direct login call, so only the refresh could succeed.
            var stale = new Settings { RememberLogin = true, ParentAccessProtected = Store.Protect("expired"), ParentRefreshProtected = Store.Protect(tokens["refreshToken"]!.ToString()) };
            using (var offline = new ParentService(stale))
            {
                // Down binds port 0, so the system picks a free port, and LocalEndpoint gives the
                // host and port for the URL.
                var down = Down();
                Environment.SetEnvironmentVariable("TALNETEC_API_URL", "http://" + down.LocalEndpoint);
                // The access token gets 401 and the refresh connection is dropped, so LoadSessions
                // answers null instead of throwing.
                try { Assert.Null(await offline.LoadSessions()); }
                finally { Environment.SetEnvironmentVariable("TALNETEC_API_URL", server.Url); down.Stop(); }
                Assert.Equal(DesktopText.T("api.offline"), offline.Banner);
                // Once the real server is back, the kept refresh token still works, which shows
                // the offline failure did not sign the parent out. The banner serves as the
                // failure message.
                Assert.True(await offline.LoadSessions() != null, offline.Banner);
            }
        });
    }

    /// <summary>A server that answers 401 to every call and drops the connection of a token refresh.</summary>
    private static System.Net.Sockets.TcpListener Down()
    {
        var down = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        down.Start();
        // The accept loop has no exit of its own, and the task is discarded, so whatever ends it
        // after down.Stop() is not observed.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await down.AcceptTcpClientAsync();
                var s = c.GetStream();
                var head = new byte[8192];
                // Only one read of up to 8192 bytes is taken; the request line is expected to be
                // inside it.
                var n = await s.ReadAsync(head, 0, head.Length);
                // A refresh gets no reply: continue skips the write, and the using block disposes
                // the client, which closes the connection. The trailing space makes the match end
                // where the path ends in the request line.
                if (System.Text.Encoding.ASCII.GetString(head, 0, n).Contains("/auth/refresh ")) continue;
                // Content-Length 0 and Connection: close tell the client not to wait for a body or
                // reuse the connection.
                var reply = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                await s.WriteAsync(reply, 0, reply.Length);
            }
        });
        return down;
    }

    // The errors the cards show: status and code from the server, catalogue copy for a known code,
    // the server's own words otherwise, and status 0 / OFFLINE (api.offline, read as login.failed) when nothing answers.
    [Fact]
    public void ApiErrorsCarryStatusCodeAndCopy()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            var api = new ApiClient();
            // The email was never registered, so the server refuses the credentials.
            var wrong = await Assert.ThrowsAsync<ApiException>(() => api.Request("POST", "api/v1/auth/login",
                new JsonObject { ["email"] = Family.NewEmail(), ["password"] = "secret12" }));
            // For a known code, the message is the catalogue copy rather than the server's text.
            Assert.Equal((401, "INVALID_CREDENTIALS", DesktopText.T("api.code.INVALID_CREDENTIALS")), (wrong.Status, wrong.Code, wrong.Message));
            var weak = await Assert.ThrowsAsync<ApiException>(() => api.Request("POST", "api/v1/auth/register",
                new JsonObject { ["familyName"] = "F", ["displayName"] = "N", ["email"] = Family.NewEmail(), ["password"] = "short" }));
            // Only the status and code are fixed here; the message is only required to be
            // non-empty.
            Assert.Equal((400, "WEAK_PASSWORD"), (weak.Status, weak.Code));
            Assert.False(string.IsNullOrEmpty(weak.Message));

            Environment.SetEnvironmentVariable("TALNETEC_API_URL", "http://127.0.0.1:9");
            try
            {
                var offline = await Assert.ThrowsAsync<ApiException>(() => api.Request("GET", "api/v1/family"));
                // When nothing answers, status 0 and the code OFFLINE are used, since no HTTP
                // status exists.
                Assert.Equal((0, "OFFLINE", DesktopText.T("api.offline")), (offline.Status, offline.Code, offline.Message));
                using var parent = new ParentService(Store.LoadSettings());
                // LoginWithEmail does not throw when offline; it returns false and puts the
                // offline copy in Banner.
                Assert.False(await parent.LoginWithEmail(Family.NewEmail(), "secret12"));
                Assert.Equal(DesktopText.T("api.offline"), parent.Banner);
            }
            finally { Environment.SetEnvironmentVariable("TALNETEC_API_URL", server.Url); }
        });
    }

    // The cards' own checks, before any call: sign-in first, then the registration form's.
    [Theory]
    [InlineData("Fam", "Me", "  ", "secret12", "secret12", "login.need_email")]
    [InlineData("Fam", "Me", "a@b.example", "", "", "login.need_password")]
    [InlineData(" ", "Me", "a@b.example", "secret12", "secret12", "register.need_family")]
    [InlineData("Fam", "", "a@b.example", "secret12", "secret12", "register.need_name")]
    [InlineData("Fam", "Me", "not-an-email", "secret12", "secret12", "register.bad_email")]
    [InlineData("Fam", "Me", "a@b.example", "short", "short", "register.short_password")]
    [InlineData("Fam", "Me", "a@b.example", "secret12", "secret13", "register.mismatch")]
    [InlineData("Fam", "Me", "a@b.example", "secret12", "secret12", null)]
    public void CardChecksComeBeforeAnyCall(string family, string name, string email, string password, string confirm, string? expected) =>
        Assert.Equal(expected, MainForm.LoginProblem(email, password) ?? MainForm.RegisterProblem(family, name, email, password, confirm));
}
