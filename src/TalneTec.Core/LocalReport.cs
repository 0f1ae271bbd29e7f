/*
 * Represents a locally decided command result to be reported, with a stored form and a request
 * body that adds a PIN. Failed sends are queued, one entry per command ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TalneTec.Core;

public sealed record LocalReport(string CommandId, string Type, JsonObject Payload, string State, string Detail)
{
    public const int MaxQueued = 50;
    public JsonObject Body(string pin) => new()
    {
        ["commandId"] = CommandId, ["type"] = Type, ["payload"] = Payload.DeepClone(), ["pin"] = pin,
        ["localResult"] = LendingRules.LocalResult(State, Detail),
    };
    public JsonObject ToStored() => new() { ["commandId"] = CommandId, ["type"] = Type, ["payload"] = Payload.DeepClone(), ["state"] = State, ["detail"] = Detail };
    public static LocalReport? FromStored(JsonNode? n)
    {
        // Entries with a command ID under 6 characters or no type are discarded; missing state
        // defaults to FAILED.
        if (n is not JsonObject o || o["commandId"]?.ToString() is not { Length: >= 6 } id || o["type"]?.ToString() is not { Length: > 0 } t) return null;
        return new LocalReport(id, t, (o["payload"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject(), o["state"]?.ToString() ?? "FAILED", o["detail"]?.ToString() ?? "");
    }
    /// <summary>
    /// Status 0 or 500 and above counts as retryable; other statuses are not queued.
    /// </summary>
    public static bool ShouldQueue(int status) => status == 0 || status >= 500;
    public static List<LocalReport> Enqueue(List<LocalReport> queue, LocalReport r)
    {
        var kept = queue.Where(x => x.CommandId != r.CommandId).Append(r).ToList();
        // Keeps only the newest 50; a repeated ID moves to the end.
        return kept.Count <= MaxQueued ? kept : kept.Skip(kept.Count - MaxQueued).ToList();
    }
    public static string NewCommandId() => "gate_" + Guid.NewGuid().ToString("N");
}
