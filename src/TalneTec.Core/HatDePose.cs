namespace TalneTec.Core;

/// <summary>A 2-D pose override: translation, rotation, scale and opacity.</summary>
public struct HatDePose
{
    public double Tx, Ty, R, S, Sy, O;
    /// <summary>
    /// A default struct would have zero scale and zero opacity, which renders invisible.
    /// </summary>
    public static HatDePose Rest => new() { S = 1, Sy = 1, O = 1 };
}

/// <summary>One keyframe of a sequence: a time plus only the overridden values.</summary>
public sealed record HatDeKey(double T, Dictionary<string, double> Values);
