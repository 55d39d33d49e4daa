/*
 * Holds one process-wide static snapshot of the battle royale zone: whether a match runs or is
 * starting, the current and next circles, the shrink origin, phase timing and damage settings.
 * Write and Read move every field through a ZPackage in one fixed order. Read parses into locals
 * and validates them all before assigning, so a rejected package throws InvalidDataException and
 * leaves the previous state unchanged. Reset restores the same defaults used as field
 * initializers.
 */
using UnityEngine;

namespace ValheimBattleRoyale;

/// <summary>
/// Read accepts only the integers from Idle to Shrinking, 0 to 2, so new phases must keep that
/// range contiguous.
/// </summary>
internal enum ZonePhase
{
    Idle,
    Waiting,
    Shrinking
}

internal static class ZoneState
{
    internal static bool Running;
    internal static bool Starting;
    internal static bool HasCurrent;
    internal static bool HasNext;

    internal static Vector3 CurrentCenter;
    internal static Vector3 NextCenter;
    internal static Vector3 ShrinkFromCenter;

    internal static float CurrentRadius;
    internal static float NextRadius;
    internal static float ShrinkFromRadius;
    internal static float WaitSecondsAtAssignment;
    /// <summary>
    /// These defaults are repeated in Reset; change both together.
    /// </summary>
    internal static float ShrinkSeconds = 180f;
    internal static float DamageTick = 2f;
    internal static float DamageAmount = 10f;

    internal static ZonePhase Phase = ZonePhase.Idle;
    /// <summary>
    /// Read rejects negative or non-finite values for both timestamps.
    /// </summary>
    internal static double PhaseStartedAt;
    internal static double MatchStartAt;

    internal static void Reset()
    {
        Running = Starting = HasCurrent = HasNext = false;
        CurrentCenter = NextCenter = ShrinkFromCenter = Vector3.zero;
        CurrentRadius = NextRadius = ShrinkFromRadius = WaitSecondsAtAssignment = 0f;
        ShrinkSeconds = 180f;
        DamageTick = 2f;
        DamageAmount = 10f;
        Phase = ZonePhase.Idle;
        PhaseStartedAt = MatchStartAt = 0d;
    }

    /// <summary>
    /// The order here must match Read exactly; adding a field means appending it at the same
    /// position in both.
    /// </summary>
    internal static void Write(ZPackage p)
    {
        p.Write(Running);
        p.Write(Starting);
        p.Write(MatchStartAt);
        p.Write(HasCurrent);
        p.Write(HasNext);
        p.Write(CurrentCenter);
        p.Write(CurrentRadius);
        p.Write(NextCenter);
        p.Write(NextRadius);
        p.Write((int)Phase);
        p.Write(PhaseStartedAt);
        p.Write(ShrinkFromCenter);
        p.Write(ShrinkFromRadius);
        p.Write(WaitSecondsAtAssignment);
        p.Write(ShrinkSeconds);
        p.Write(DamageTick);
        p.Write(DamageAmount);
    }

    internal static void Read(ZPackage p)
    {
        var running = p.ReadBool();
        var starting = p.ReadBool();
        var matchStart = p.ReadDouble();
        var hasCurrent = p.ReadBool();
        var hasNext = p.ReadBool();
        var curCenter = p.ReadVector3();
        var curRadius = p.ReadSingle();
        var nextCenter = p.ReadVector3();
        var nextRadius = p.ReadSingle();
        int phase = p.ReadInt();
        var phaseStart = p.ReadDouble();
        var shrinkFrom = p.ReadVector3();
        var shrinkFromRadius = p.ReadSingle();
        var wait = p.ReadSingle();
        var shrinkSeconds = p.ReadSingle();
        var damageTick = p.ReadSingle();
        var damageAmount = p.ReadSingle();

        // Ranges: radii 0..100000, wait 0..86400, shrink seconds 0.01..86400, damage tick
        // 0.1..3600. Consistency: running and starting are never both set; running, starting or a
        // next zone require a current zone; any present circle needs a radius of at least 1; a
        // non-Idle phase needs a next zone; Shrinking needs a shrink-from radius of at least 1.
        // For example, phase Waiting with hasNext false throws.
        if (!ValheimBattleRoyalePlugin.Finite(curCenter) ||
            !ValheimBattleRoyalePlugin.Finite(nextCenter) ||
            !ValheimBattleRoyalePlugin.Finite(shrinkFrom) ||
            !Valid(curRadius, 0f, 100000f) || !Valid(nextRadius, 0f, 100000f) ||
            !Valid(shrinkFromRadius, 0f, 100000f) || !Valid(wait, 0f, 86400f) ||
            !Valid(shrinkSeconds, 0.01f, 86400f) ||
            !Valid(damageTick, 0.1f, 3600f) || !Valid(damageAmount, 0f, 100000f) ||
            !ValheimBattleRoyalePlugin.Finite(phaseStart) ||
            !ValheimBattleRoyalePlugin.Finite(matchStart) ||
            phaseStart < 0d || matchStart < 0d || phase < (int)ZonePhase.Idle || phase > (int)ZonePhase.Shrinking ||
            (running && starting) ||
            ((running || starting || hasNext) && !hasCurrent) ||
            (hasCurrent && curRadius < 1f) ||
            (hasNext && nextRadius < 1f) ||
            (phase != (int)ZonePhase.Idle && !hasNext) ||
            (phase == (int)ZonePhase.Shrinking && shrinkFromRadius < 1f))
            throw new System.IO.InvalidDataException("Invalid zone snapshot");

        // Assignment starts only after every check has passed, so a bad snapshot never leaves
        // state half updated.
        Running = running;
        Starting = starting;
        MatchStartAt = matchStart;
        HasCurrent = hasCurrent;
        HasNext = hasNext;
        CurrentCenter = curCenter;
        CurrentRadius = curRadius;
        NextCenter = nextCenter;
        NextRadius = nextRadius;
        Phase = (ZonePhase)phase;
        PhaseStartedAt = phaseStart;
        ShrinkFromCenter = shrinkFrom;
        ShrinkFromRadius = shrinkFromRadius;
        WaitSecondsAtAssignment = wait;
        ShrinkSeconds = shrinkSeconds;
        DamageTick = damageTick;
        DamageAmount = damageAmount;
    }

    /// <summary>
    /// Bounds are inclusive and are checked only after the plugin's Finite test.
    /// </summary>
    private static bool Valid(float value, float min, float max) =>
        ValheimBattleRoyalePlugin.Finite(value) && value >= min && value <= max;

    /// <summary>
    /// Shows only x and z of each center, prints "none" when there is no next zone, and rounds
    /// positions and radii to whole units.
    /// </summary>
    internal static string Describe()
    {
        return $"BR running={Running}, starting={Starting}, phase={Phase}, current=({CurrentCenter.x:F0},{CurrentCenter.z:F0}) R={CurrentRadius:F0}, next={(HasNext ? $"({NextCenter.x:F0},{NextCenter.z:F0}) R={NextRadius:F0}" : "none")}, wait={WaitSecondsAtAssignment:F1}, shrink={ShrinkSeconds:F1}, damage={DamageAmount:F1}/{DamageTick:F1}s";
    }
}
