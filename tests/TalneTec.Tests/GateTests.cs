/*
 * Exercises ParentGate, which guards actions on a child's PC behind the family PIN. The tests
 * check a typed PIN against a paired family online, offline, and on a legacy PC, run a command on
 * this PC and see it reach the parent's history, reset the PIN with the family account, and check
 * the reset form's validation. Each test calls TestData.Fresh for its own data folder and runs its
 * body on the shared UI thread through Ui.Run. Tests that go offline point TALNETEC_API_URL at an
 * unreachable address and put the fixture's URL back in a finally block, because the variable is
 * shared by the whole process.
 */
using System.Text.Json.Nodes;
using TalneTec.App;
using TalneTec.Core;

/// <summary>
/// The "server" collection shares one ServerFixture process with the other classes in that
/// collection, and Support turns off parallel runs, so these tests run one after another.
/// </summary>
[Collection("server")]
public class GateTests
{
    private readonly ServerFixture _server;
    public GateTests(ServerFixture server) => _server = server;

    /// <summary>
    /// Expected strings come from the same DesktopText catalogue the app uses, with the named
    /// arguments filled in, so the asserts follow the catalogue's wording.
    /// </summary>
    private static string T(string key, params (string, object)[] args) => DesktopText.T(key, args);

    // The right PIN opens the gate and the action on this PC reaches the family's history; a wrong PIN is refused;
    // offline the stored verifiers decide, the report waits in local_reports.json and goes out with the next one.
    [Fact]
    public void GateChecksThePinAndReportsLocalActions()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            // Paired registers a new family with the trial and Family.Pin, pairs a fresh child PC,
            // and waits for the live channel. cfg is the child's own Settings object, which is
            // needed later to clear its stored verifiers.
            var (parent, child, cfg) = await Family.Paired();
            // Check answers (pin, key): on refusal the pin is null and the second item is a
            // catalogue key, not translated text.
            Assert.Equal((null, "gate.pin_incorrect"), await ParentGate.Check(child, "1357"));
            Assert.Equal((Family.Pin, null), await ParentGate.Check(child, Family.Pin));
            var line = await ParentGate.RunLocal(child, Family.Pin, CommandTypes.GrantExtraTime, new JsonObject { ["grantedMinutes"] = 30 });
            Assert.Equal(T("gate.done_applied", ("command", Viet.Command(CommandTypes.GrantExtraTime)!)), line);
            // The grant was 30 minutes; the assert allows one minute for the time spent between
            // the grant and this check.
            Assert.True(child.State.TempAllowedUntil > DateTime.Now.AddMinutes(29));

            var queue = Path.Combine(Store.Dir, "local_reports.json");
            // The try/finally restores the fixture URL even if an assert fails, so later tests
            // still reach the server.
            Environment.SetEnvironmentVariable("TALNETEC_API_URL", "http://127.0.0.1:9");
            try
            {
                // Offline, the answers come from verifiers kept on this PC after the earlier
                // online checks, and they match the online results.
                Assert.Equal((Family.Pin, null), await ParentGate.Check(child, Family.Pin));
                Assert.Equal((null, "gate.pin_incorrect"), await ParentGate.Check(child, "1357"));
                line = await ParentGate.RunLocal(child, Family.Pin, CommandTypes.UnlockAll, new JsonObject());
                Assert.Equal(T("gate.done_applied", ("command", Viet.Command(CommandTypes.UnlockAll)!)) + " " + T("gate.history_not_saved"), line);
                Assert.True(File.Exists(queue));
                // Clears the verifiers held in cfg, so an offline PC has nothing to compare
                // against and refuses even the right PIN.
                Store.ClearVerifiers(cfg);
                Assert.Equal((null, "gate.offline_no_verifiers"), await ParentGate.Check(child, Family.Pin));
            }
            finally { Environment.SetEnvironmentVariable("TALNETEC_API_URL", _server.Url); }

            // Back online, this command is expected to report FAILED. Only the text up to the
            // detail is compared, because the detail is not fixed.
            line = await ParentGate.RunLocal(child, Family.Pin, CommandTypes.ReduceExtraTime, new JsonObject { ["minutes"] = 15 });
            Assert.StartsWith(T("gate.done_failed", ("command", Viet.Command(CommandTypes.ReduceExtraTime)!), ("detail", "")), line);
            Assert.False(File.Exists(queue));
            await parent.ReloadAll();
            // History lists the newest entry first, so the order is the reverse of the run order.
            // UNLOCK_ALL, which was queued offline, sits in the middle, which shows the queued
            // report reached the server. The "gate_" filter keeps only reports from the gate.
            Assert.Equal(new[] { "REDUCE_EXTRA_TIME:FAILED", "UNLOCK_ALL:APPLIED", "GRANT_EXTRA_TIME:APPLIED" },
                parent.History.Where(h => h.Id.StartsWith("gate_")).Select(h => h.Type + ":" + h.State));
            child.Dispose();
            parent.Dispose();
        });
    }

    // Forgot PIN: the family's own e-mail and password set the PIN (also when none was set, or after too many wrong tries);
    // another family's account or a wrong password is refused.
    [Fact]
    public void ResetByTheFamilysAccount()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            var email = Family.NewEmail();
            // The family is made without a PIN, so Check answers pin_not_set before any
            // comparison.
            var (parent, child, _) = await Family.Paired(email, withPin: false);
            Assert.Equal((null, "gate.pin_not_set"), await ParentGate.Check(child, Family.Pin));
            var other = Family.NewEmail();
            // The second family uses the same Family.Password, so only the account's family tells
            // it apart from the child's own.
            using var stranger = await Family.NewParent(other);
            // Unlike Check, Reset returns its refusal as translated text, which is why T is used
            // here.
            Assert.Equal((null, T("gate.wrong_family")), await ParentGate.Reset(child, other, Family.Password, "1357", "1357"));
            var (pin, message) = await ParentGate.Reset(child, email, "not-the-password", "1357", "1357");
            Assert.Null(pin);
            // Only the prefix is compared; the error text after it is not asserted.
            Assert.StartsWith(T("gate.reset_failed", ("error", "")), message);

            Assert.Equal(("1357", null), await ParentGate.Reset(child, email, Family.Password, "1357", "1357"));
            Assert.Equal(("1357", null), await ParentGate.Check(child, "1357"));
            // After one correct check, four wrong tries each answer pin_incorrect, and the fifth
            // in a row answers pin_locked.
            for (var i = 0; i < 4; i++) Assert.Equal((null, "gate.pin_incorrect"), await ParentGate.Check(child, "9999"));
            Assert.Equal((null, "gate.pin_locked"), await ParentGate.Check(child, "9999"));
            // Reset still works while the gate is locked, and the new PIN is accepted straight
            // away.
            Assert.Equal(("2580", null), await ParentGate.Reset(child, email, Family.Password, "2580", "2580"));
            Assert.Equal(("2580", null), await ParentGate.Check(child, "2580"));
            child.Dispose();
            parent.Dispose();
        });
    }

    // A PC of the old shared mode (no device secret) checks its own legacy PIN; a malformed PIN goes nowhere.
    [Theory]
    [InlineData("1234", "1234", null)]
    [InlineData("4321", null, "gate.pin_incorrect")]
    [InlineData("12a4", null, "gate.pin_format")]
    public void LegacyPinIsCheckedOnThisPc(string typed, string? pin, string? key)
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            // PinHash is stored as salt, a colon, then the hash of the PIN made with that salt.
            // The Settings carry no device secret, so this PC checks the PIN itself.
            using var child = new ChildService(new Settings { PinHash = "salt:" + ParentPin.Hash("1234", "salt") });
            Assert.True(child.HasLegacyPin);
            // "12a4" is refused on format before any comparison; a wrong four-digit PIN is refused
            // as incorrect.
            Assert.Equal((pin, key), await ParentGate.Check(child, typed));
        });
    }

    // The reset form's own checks, before any call.
    [Theory]
    [InlineData("", "pw", "1234", "1234", "gate.required")]
    [InlineData("a@b.c", "pw", "", "", "gate.required")]
    [InlineData("a@b.c", "pw", "123", "123", "gate.pin_format")]
    [InlineData("a@b.c", "pw", "1234", "4321", "gate.pin_mismatch")]
    [InlineData("a@b.c", "pw", "123456", "123456", null)]
    public void ResetFormChecks(string email, string password, string pin, string confirm, string? key)
        => Assert.Equal(key, ParentGate.ResetProblem(email, password, pin, confirm));
}
