/*
 * Named keyframe clips are stored in a static table. Each clip has a duration in milliseconds and
 * keys at normalized times from 0 to 1 that map channel names to values. Pose samples every
 * channel at a clamped time: tx, ty and r default to 0, and s, sy and o default to 1.
 * HatDeTimeline places the known clips end to end. PoseAt finds the clip covering a millisecond
 * offset and samples it at the relative time. Under reduced motion, PoseAt ignores the clips and
 * fades the opacity of the rest pose in and out over a fixed span.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalneTec.Core;

/// <summary>
/// Compact keyframe motion runtime. A clip may carry an <c>overlay</c> name
/// that is reported alongside its pose.
/// </summary>
public sealed record HatDeAnimation(string Name, int Ms, string? Overlay, HatDeKey[] Keys)
{
    /// <summary>
    /// A key can leave out a channel, so each channel interpolates only between the keys that list
    /// it. In wave, ty first appears at 0.30, so before that it holds -0.01.
    /// </summary>
    public static readonly Dictionary<string, HatDeAnimation> All = new()
    {
        ["idle"] = new HatDeAnimation("idle", 2600, null, new[] {
            K(0, ("ty", 0.0), ("s", 1.0)),
            K(0.50, ("ty", -0.012), ("s", 1.008)),
            K(1.0, ("ty", 0.0), ("s", 1.0)),
        }),
        ["peek"] = new HatDeAnimation("peek", 650, null, new[] {
            K(0, ("ty", 1.05)), K(0.70, ("ty", -0.03)), K(1.0, ("ty", 0.0)),
        }),
        ["wave"] = new HatDeAnimation("wave", 1600, null, new[] {
            K(0, ("r", 0.0)),
            K(0.15, ("r", -6.0)), K(0.30, ("r", 5.0), ("ty", -0.01)), K(0.45, ("r", -6.0)),
            K(0.60, ("r", 5.0), ("ty", -0.01)), K(0.80, ("r", -3.0)),
            K(1.00, ("r", 0.0), ("ty", 0.0)),
        }),
        ["reminder"] = new HatDeAnimation("reminder", 1400, null, new[] {
            K(0, ("ty", 0.0), ("sy", 1.0)),
            K(0.20, ("ty", -0.06), ("sy", 1.03)), K(0.35, ("ty", 0.0), ("sy", 0.97)),
            K(0.50, ("ty", -0.04), ("sy", 1.02)), K(0.65, ("ty", 0.0), ("sy", 0.98)),
            K(1.0, ("ty", 0.0), ("sy", 1.0)),
        }),
        ["sleepy"] = new HatDeAnimation("sleepy", 2800, "zzz", new[] {
            K(0, ("r", 0.0), ("ty", 0.0), ("sy", 1.0)),
            K(0.40, ("r", 7.0), ("ty", 0.02), ("sy", 0.985)),
            K(0.70, ("r", 6.0), ("ty", 0.025), ("sy", 0.98)),
            K(1.0, ("r", 0.0), ("ty", 0.0), ("sy", 1.0)),
        }),
        ["goodbye"] = new HatDeAnimation("goodbye", 1300, null, new[] {
            K(0, ("r", 0.0), ("ty", 0.0), ("o", 1.0)), K(0.20, ("r", -6.0)), K(0.40, ("r", 5.0)),
            K(0.55, ("r", 0.0), ("ty", -0.03), ("o", 1.0)), K(1.0, ("ty", 1.05), ("o", 0.0)),
        }),
    };

    /// <summary>
    /// ToDictionary throws if one key names the same channel twice.
    /// </summary>
    private static HatDeKey K(double t, params (string c, double v)[] vals)
        => new(t, vals.ToDictionary(x => x.c, x => x.v));

    /// <summary>
    /// Channel value at normalized time: smoothstep interpolation over the
    /// channel's explicit keyframes, held at the first/last key outside them.
    /// A channel with no keys returns the fallback.
    /// </summary>
    private double Channel(string c, double p, double fallback)
    {
        // Keys must already be sorted by T, because the held ends and the segment search below
        // depend on that order.
        var keys = Keys.Where(k => k.Values.ContainsKey(c)).ToArray();
        if (keys.Length == 0) return fallback;
        if (p <= keys[0].T) return keys[0].Values[c];
        if (p >= keys[^1].T) return keys[^1].Values[c];
        for (int i = 0; i < keys.Length - 1; i++)
        {
            if (p >= keys[i].T && p <= keys[i + 1].T)
            {
                double d = keys[i + 1].T - keys[i].T;
                // Two keys at the same time give d = 0, so x = 1 and the later key's value is
                // used.
                double x = d > 0 ? (p - keys[i].T) / d : 1;
                // In idle at p = 0.25, x = 0.5 and smooth = 0.5, so ty is -0.006. At x = 0.25,
                // smooth is 0.15625.
                double smooth = x * x * (3 - 2 * x);
                return keys[i].Values[c] + (keys[i + 1].Values[c] - keys[i].Values[c]) * smooth;
            }
        }
        return keys[^1].Values[c];
    }

    public HatDePose Pose(double p)
    {
        p = Math.Clamp(p, 0, 1);
        return new HatDePose
        {
            Tx = Channel("tx", p, 0), Ty = Channel("ty", p, 0), R = Channel("r", p, 0),
            S = Channel("s", p, 1), Sy = Channel("sy", p, 1), O = Channel("o", p, 1),
        };
    }
}

/// <summary>
/// Continuous emotion timeline. Under reduced motion the whole animation
/// collapses to one fade in/out.
/// </summary>
public sealed class HatDeTimeline
{
    public const int ReducedFadeMs = 300;
    public const int ReducedHoldMs = 4000;
    public readonly List<(HatDeAnimation Anim, int Start)> Segments = new();
    public readonly int TotalMs;
    public readonly bool ReducedMotion;

    public HatDeTimeline(IEnumerable<string> sequence, bool reducedMotion)
    {
        ReducedMotion = reducedMotion;
        int at = 0;
        foreach (var name in sequence)
        {
            if (!HatDeAnimation.All.TryGetValue(name, out var anim)) continue;
            Segments.Add((anim, at));
            at += anim.Ms;
        }
        // Reduced motion always lasts 300 + 4000 + 300 = 4600 ms, whatever the sequence.
        TotalMs = reducedMotion ? ReducedFadeMs + ReducedHoldMs + ReducedFadeMs : at;
    }

    /// <summary>Start offset of the LAST segment matching <paramref name="name"/>.</summary>
    public int StartOf(string name, int fallback)
    {
        // When a clip repeats in the sequence, the later start is returned.
        int i = Segments.FindLastIndex(s => s.Anim.Name == name);
        return i >= 0 ? Segments[i].Start : fallback;
    }

    public (HatDePose Pose, string? Overlay) PoseAt(int ms)
    {
        if (ReducedMotion)
        {
            var p = HatDePose.Rest;
            // At ms 150, O is 0.5. During fade-out, ms 4450 gives (4600 - 4450) / 300 = 0.5.
            if (ms < ReducedFadeMs) p.O = ms / (double)ReducedFadeMs;
            else if (ms > TotalMs - ReducedFadeMs) p.O = Math.Max(0, (TotalMs - ms) / (double)ReducedFadeMs);
            return (p, null);
        }
        if (Segments.Count == 0) return (HatDePose.Rest, null);
        // Starts ascend, so this finds the covering segment. A negative ms gives -1, and the first
        // segment is used instead.
        int i = Segments.FindLastIndex(s => s.Start <= ms);
        var seg = Segments[Math.Max(0, i)];
        // Past the end, relative goes above 1, and Pose clamps it so the last segment holds its
        // final key. The Max guards against a zero duration.
        var relative = (ms - seg.Start) / (double)Math.Max(1, seg.Anim.Ms);
        return (seg.Anim.Pose(relative), seg.Anim.Overlay);
    }
}
