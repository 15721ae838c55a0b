// Stand-in for UnityEngine.CoreModule (UnityEngine.Time): frame clock values; the host sets them (or calls Advance each frame).
using System.Diagnostics;

namespace UnityEngine;

public partial class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static float time { get => (float)timeAsDouble; set => timeAsDouble = value; }
    public static double timeAsDouble { get; set; }
    public static float deltaTime { get; set; } = 0.02f;
    /// <summary>
    /// Always equals deltaTime, unlike Unity's smoothed value.
    /// </summary>
    public static float smoothDeltaTime { get => deltaTime; set => deltaTime = value; }
    public static float unscaledTime { get => (float)unscaledTimeAsDouble; set => unscaledTimeAsDouble = value; }
    public static double unscaledTimeAsDouble { get; set; }
    public static float unscaledDeltaTime { get; set; } = 0.02f;
    public static float fixedTime { get => (float)fixedTimeAsDouble; set => fixedTimeAsDouble = value; }
    public static double fixedTimeAsDouble { get; set; }
    public static float fixedUnscaledTime { get => fixedTime; set => fixedTime = value; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float fixedUnscaledDeltaTime { get => fixedDeltaTime; set => fixedDeltaTime = value; }
    public static float maximumDeltaTime { get; set; } = 0.3333333f;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; set; }
    public static bool inFixedTimeStep { get; set; }
    public static float timeSinceLevelLoad { get; set; }
    public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

    /// <summary>Moves the clock one frame on (the host's frame step).</summary>
    public static void Advance(float unscaledDelta)
    {
        frameCount++;
        unscaledDeltaTime = unscaledDelta;
        unscaledTimeAsDouble += unscaledDelta;
        // Not capped at maximumDeltaTime, unlike Unity.
        deltaTime = unscaledDelta * timeScale;
        timeAsDouble += deltaTime;
        timeSinceLevelLoad += deltaTime;
    }

    /// <summary>Moves the fixed-step clock one step on (the host's physics step).</summary>
    public static void AdvanceFixed()
    {
        fixedTimeAsDouble += fixedDeltaTime;
    }
}
