/*
 * Fixed timings for a rupture sequence plus three curve helpers. Ease maps a value to a
 * smoothstepped 0–1 between two times. Crosses reports whether a frame step overlaps a burst's
 * damage window. Charge builds a glow level from a ramp-and-fade envelope plus spikes at each
 * eruption.
 */
using UnityEngine;

namespace LeylineGuardian {
internal static class RuptureRules
{
    internal const int Clip = 5;
    internal const float Range = 26f, Duration = 5.25f, DamageWindow = 0.32f, Width = 0.7f;
    internal const float ScatterRadius = 0.6f, ScatterDanger = 0.75f, ScatterLastDelay = 0.5f, ScatterSpacing = 1.75f, LaneRockClearance = 1.25f;
    internal const int ScatterCount = 16;
    internal static readonly float[] Marks = { 1.4f, 2f, 2.6f };
    internal static readonly float[] Eruptions = { 2.3f, 2.9f, 3.5f };
    internal const float WardChargeStart = 1.2f, WardChargeReady = 2.15f, WardFadeStart = 3.75f, WardFadeEnd = 4.25f;
    internal static float Ease(float start, float end, float value)
    { return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, value)); }
    /// <summary>
    /// Example: burst 0 erupts at 2.3, so steps from 2.25 to 2.35 or from 2.6 to 2.7 cross. A step
    /// from 2.63 to 2.7 does not, because 2.63 exceeds 2.62.
    /// </summary>
    internal static bool Crosses(float before, float after, int burst)
    { return after >= Eruptions[burst] && before <= Eruptions[burst] + DamageWindow; }
    internal static float Charge(float time)
    {
        // At 2.9 the envelope is 1 and the second eruption adds a 1.4 spike, giving about 2.4. A
        // spike shrinks to about 0.03 at 0.2 s from its eruption.
        float amount = Ease(0.15f, WardChargeStart, time) * (1f - Ease(WardFadeStart, WardFadeEnd + 0.65f, time));
        foreach (float eruption in Eruptions)
            amount += 1.4f * Mathf.Exp(-Mathf.Pow((time - eruption) / 0.1f, 2f));
        return amount;
    }
}
}
