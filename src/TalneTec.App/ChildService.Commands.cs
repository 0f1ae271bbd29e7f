/*
 * Applies one parent command on the device and reports the result. ProcessLocked runs the command
 * through the normal or paused processor, saves the state, checks that the device ended up limited
 * or unlimited as the command implies, and logs the result. Unless the command is a duplicate, it
 * then shows a notice, queues UI re-evaluation and starts any side effect. When asked, it
 * acknowledges the command to the server, then raises the change event.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TalneTec.Core;

namespace TalneTec.App;

/// Applying one parent command on this device: the state change, the notice, the side
/// effect and the acknowledgement.
public sealed partial class ChildService
{
    /// Runs under the process gate. Returns (state, detail) as recorded for the command.
    private async Task<(string, string)> ProcessLocked(IncomingCommand cmd, string source, bool report)
    {
        // One timestamp serves the processor, the limited check and the notice, so they all judge
        // the same instant.
        var now = DateTime.Now;
        var outcome = EnforcementPaused
            ? BorrowingClock.ApplyWhilePaused(cmd, State, now, ServerNow)
            : CommandProcessor.Apply(cmd, State, now, ServerNow);
        // Saved whatever the outcome, duplicates included, before any notice, side effect or
        // acknowledgement.
        Store.Save(State);
        var detail = outcome.Detail;
        if (!outcome.Duplicate && outcome.State == "APPLIED")
        {
            // A lock must leave the device limited, an unlock must not.
            var limited = (EnforcementPaused ? BorrowingClock.ThawedView(State, now) : State).IsLocked(now);
            // Here `is` binds before `&&`, so the test is (any of the four restrictive types) and
            // not limited.
            if (cmd.Type is CommandTypes.LockApp or CommandTypes.DeviceLock or CommandTypes.RequestImmediateRestriction or CommandTypes.RestoreRestrictions && !limited)
                detail += " " + DesktopText.T("cmd.verify_not_limited");
            else if ((cmd.Type is CommandTypes.UnlockAll || cmd.Type is CommandTypes.UnlockApp or CommandTypes.ReleaseRestriction && cmd.Str("mode") != "TEMP") && limited)
                detail += " " + DesktopText.T("cmd.verify_still_limited");
        }
        Diag.Log("COMMAND", $"{cmd.Type} #{Diag.ShortId(cmd.CommandId)} ({source}): {outcome.State}{(outcome.Duplicate ? ", đã xử lý trước đó" : "")}");
        if (!outcome.Duplicate)
        {
            if (outcome.State == "APPLIED" && ParentActionNotice.Make(cmd, State, now) is { } notice)
            {
                _lastParentAction = notice.Title;
                Toast(notice.Title.ToString(), notice.Sub.ToString());
            }
            // Posted to the UI context so the re-evaluation happens there later, not inline under
            // the process gate.
            _ui.Post(EvaluateSilently, null);
            if (EnforcementPaused && outcome.State == "APPLIED" && BorrowingClock.IsRestrictive(cmd.Type))
                _ui.Post(ReEnforceAfterModeChange, null);
            switch (outcome.Effect)
            {
                // The side-effect tasks are started and discarded; the acknowledgement below does
                // not wait for them.
                case SideEffect.SendHeartbeat: _ = SendHeartbeat(); break;
                case SideEffect.RefreshPolicy: _ = SyncPolicy(); break;
                case SideEffect.UploadInventory: _ = UploadInventory(); break;
            }
        }
        if (report)
        {
            try
            {
                // The acknowledgement carries the detail with any verification note appended; an
                // API failure is recorded through NoteResult rather than thrown.
                await _api.Request("POST", "api/v1/commands/ack", new JsonObject
                {
                    ["commandId"] = cmd.CommandId, ["state"] = outcome.State, ["detail"] = detail,
                }, DevAuth).ConfigureAwait(false);
                NoteResult(null);
            }
            catch (ApiException ex) { NoteResult(ex); }
        }
        Raise();
        return (outcome.State, detail);
    }
}
