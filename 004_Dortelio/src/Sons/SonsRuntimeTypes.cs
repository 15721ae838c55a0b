/*
 * Holds a snapshot of player survival settings as nine fade/regeneration rate pairs plus health
 * regeneration, a thirst threshold, a sleep flag, a fade-delegate bit mask, two rest comfort
 * ranges and awake/asleep override profiles, all in one fixed 472-byte little-endian layout.
 * TryCapture reads these values from the live native objects and builds the snapshot, Encode
 * writes it, and TryDecode rebuilds one from bytes. IsValid is the shared gate: TryCapture and
 * TryDecode each return a snapshot only if IsValid holds for it. ReadProjectFade is used both
 * during capture and from outside, and it reads the project-wide fade rates that a stat's fade
 * delegate points to.
 */
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Exact player survival stat rates preserved from the native fade and additive regeneration contract.
/// </summary>
public readonly record struct PlayerSurvivalRate(float Fade, float Regeneration) : IEquatable<PlayerSurvivalRate>
{
    /// <summary>Native stat fade rate.</summary>
    public float Fade { get; init; } = Fade;
    /// <summary>Native stat regeneration rate.</summary>
    public float Regeneration { get; init; } = Regeneration;
}

/// <summary>
/// Server-approved snapshot of mutable player survival rate settings.
/// </summary>
public sealed class PlayerSurvivalSettings
{
    /// <summary>
    /// Layout: 9 rate pairs × 8 bytes = 72 bytes, then 32 bytes of scalars and ranges (offsets 72
    /// to 103), then two 184-byte override profiles at 104 and 288, giving 104 + 184 + 184 = 472.
    /// </summary>
    internal const int EncodedLength = 472;
    /// <summary>
    /// The order is fixed at health, sickness, stamina, vitality, hydration, fullness, rested,
    /// strength, temperature. Bit positions in FadeDelegateMask, the ReadProjectFade indexes and
    /// the encoded byte offsets all depend on this order.
    /// </summary>
    private readonly PlayerSurvivalRate[] _rates;

    /// <summary>Shared additive health regeneration per second.</summary>
    public float HealthRegenerationPerSecond { get; }
    /// <summary>Thirst threshold used by native notifications.</summary>
    public float ThirstyThreshold { get; }
    /// <summary>Effective awake/asleep survival profile captured by the server.</summary>
    public bool IsAsleep { get; }
    /// <summary>Exact ordered stat delegates that used the native project settings fade-rate reader.</summary>
    public uint FadeDelegateMask { get; }
    /// <summary>Indoor indexes one and two shared by native rest comfort ranges.</summary>
    public Vector2 IndoorRestGainComfortRange { get; }
    /// <summary>Outdoor indexes one and two shared by native rest comfort ranges.</summary>
    public Vector2 OutdoorRestGainComfortRange { get; }

    /// <summary>Exact native awake profile.</summary>
    public PlayerSurvivalOverrideProfile AwakeOverrides { get; }
    /// <summary>Exact native asleep profile.</summary>
    public PlayerSurvivalOverrideProfile AsleepOverrides { get; }

    /// <summary>Native health fade and regeneration rates.</summary>
    public PlayerSurvivalRate Health => _rates[0];
    /// <summary>Native sickness fade and regeneration rates.</summary>
    public PlayerSurvivalRate Sickness => _rates[1];
    /// <summary>Native stamina fade and regeneration rates.</summary>
    public PlayerSurvivalRate Stamina => _rates[2];
    /// <summary>Native vitality fade and regeneration rates.</summary>
    public PlayerSurvivalRate Vitality => _rates[3];
    /// <summary>Native hydration fade and regeneration rates.</summary>
    public PlayerSurvivalRate Hydration => _rates[4];
    /// <summary>Native fullness fade and regeneration rates.</summary>
    public PlayerSurvivalRate Fullness => _rates[5];
    /// <summary>Native rested fade and regeneration rates.</summary>
    public PlayerSurvivalRate Rested => _rates[6];
    /// <summary>Native strength fade and regeneration rates.</summary>
    public PlayerSurvivalRate Strength => _rates[7];
    /// <summary>Native temperature fade and regeneration rates.</summary>
    public PlayerSurvivalRate Temperature => _rates[8];

    /// <summary>
    /// Performs no bounds check beyond the array's own, so index must be 0 to 8.
    /// </summary>
    internal PlayerSurvivalRate Rate(int index) => _rates[index];

    /// <summary>
    /// Stores the arrays and profiles it is given without copying them and without checking them.
    /// Both callers check IsValid before they hand the instance out.
    /// </summary>
    private PlayerSurvivalSettings(
        PlayerSurvivalRate[] rates,
        float regeneration,
        float thirst,
        bool asleep,
        uint fadeDelegateMask,
        Vector2 indoor,
        Vector2 outdoor,
        PlayerSurvivalOverrideProfile awake,
        PlayerSurvivalOverrideProfile sleeping)
    {
        _rates = rates;
        HealthRegenerationPerSecond = regeneration;
        ThirstyThreshold = thirst;
        IsAsleep = asleep;
        FadeDelegateMask = fadeDelegateMask;
        IndoorRestGainComfortRange = indoor;
        OutdoorRestGainComfortRange = outdoor;
        AwakeOverrides = awake;
        AsleepOverrides = sleeping;
    }

    /// <summary>
    /// The mask 0x170 allows only bits 4, 5, 6 and 8 (hydration, fullness, rested, temperature),
    /// the same indexes ReadProjectFade supports. A snapshot marked asleep must also carry an
    /// asleep profile that is actually present.
    /// </summary>
    internal bool IsValid =>
        _rates.Length == 9 &&
        float.IsFinite(HealthRegenerationPerSecond) &&
        HealthRegenerationPerSecond >= 0f &&
        float.IsFinite(ThirstyThreshold) &&
        (FadeDelegateMask & ~0x170u) == 0 &&
        Finite(IndoorRestGainComfortRange) && Finite(OutdoorRestGainComfortRange) &&
        AwakeOverrides?.IsValid == true &&
        AsleepOverrides?.IsValid == true &&
        (!IsAsleep || AsleepOverrides.IsPresent) &&
        Array.TrueForAll(_rates, c => float.IsFinite(c.Fade) && float.IsFinite(c.Regeneration));

    /// <summary>
    /// bytes must be at least EncodedLength long. The layout mirrors TryDecode exactly, so any
    /// change to an offset here has to be made there too.
    /// </summary>
    internal void Encode(Span<byte> bytes)
    {
        // Pair i takes bytes i*8 to i*8+7. For example, temperature (i = 8) writes its fade at 64
        // and its regeneration at 68.
        for (int i = 0; i < _rates.Length; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes[(i * 8)..], _rates[i].Fade);
            BinaryPrimitives.WriteSingleLittleEndian(bytes[(4 + i * 8)..], _rates[i].Regeneration);
        }
        BinaryPrimitives.WriteSingleLittleEndian(bytes[72..], HealthRegenerationPerSecond);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[76..], ThirstyThreshold);
        // The sleep flag is stored as a full uint 0 or 1. TryDecode rejects any other value.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[80..], IsAsleep ? 1u : 0u);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[84..], FadeDelegateMask);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[88..], IndoorRestGainComfortRange.x);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[92..], IndoorRestGainComfortRange.y);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[96..], OutdoorRestGainComfortRange.x);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[100..], OutdoorRestGainComfortRange.y);
        // Each profile gets its own 184-byte window. The second slice runs from 288 to the end of
        // the buffer, which is 184 bytes only when the buffer is exactly EncodedLength long.
        AwakeOverrides.Encode(bytes.Slice(104, 184));
        AsleepOverrides.Encode(bytes[288..]);
    }

    /// <summary>
    /// Checks the length first, then checks each field as it reads it, and finally runs IsValid on
    /// the built instance. On any failure settings stays null.
    /// </summary>
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, out PlayerSurvivalSettings settings)
    {
        settings = null;
        if (bytes.Length != EncodedLength) return false;
        var rates = new PlayerSurvivalRate[9];
        for (int i = 0; i < rates.Length; i++)
        {
            float fade = BinaryPrimitives.ReadSingleLittleEndian(bytes[(i * 8)..]);
            float regeneration = BinaryPrimitives.ReadSingleLittleEndian(bytes[(4 + i * 8)..]);
            // Stops at the first non-finite value. A NaN or infinity in any rate pair rejects the
            // whole payload.
            if (!float.IsFinite(fade) || !float.IsFinite(regeneration)) return false;
            rates[i] = new(fade, regeneration);
        }
        float regen = BinaryPrimitives.ReadSingleLittleEndian(bytes[72..]), thirst = BinaryPrimitives.ReadSingleLittleEndian(bytes[76..]);
        if (!float.IsFinite(regen) || regen < 0f || !float.IsFinite(thirst)) return false;
        uint asleep = BinaryPrimitives.ReadUInt32LittleEndian(bytes[80..]);
        if (asleep > 1) return false;
        uint mask = BinaryPrimitives.ReadUInt32LittleEndian(bytes[84..]);
        var indoor = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(bytes[88..]), BinaryPrimitives.ReadSingleLittleEndian(bytes[92..]));
        var outdoor = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(bytes[96..]), BinaryPrimitives.ReadSingleLittleEndian(bytes[100..]));
        // Both profiles must decode. If either fails the payload is rejected, so no partial
        // snapshot is built.
        if (!PlayerSurvivalOverrideProfile.TryDecode(bytes.Slice(104, 184), out var awake) ||
            !PlayerSurvivalOverrideProfile.TryDecode(bytes[288..], out var sleeping)) return false;
        var result = new PlayerSurvivalSettings(
            rates,
            regen,
            thirst,
            asleep != 0,
            mask,
            indoor,
            outdoor,
            awake,
            sleeping);
        // Checks left to IsValid here are the fade mask bits, the finite comfort ranges and the
        // rule that an asleep snapshot needs an asleep profile.
        if (!result.IsValid) return false;
        settings = result;
        return true;
    }

    /// <summary>
    /// Captures the snapshot only while the game build is recognized and, when a lifecycle is
    /// given, while it is paused. The captured runtime state must equal runtime in every field
    /// except StaminaActionAge.
    /// </summary>
    internal static bool TryCapture(
        PlayerStats source,
        PlayerLifecycle lifecycle,
        PlayerAuthorityRuntimeState runtime,
        out PlayerSurvivalSettings settings,
        out string detail)
    {
        settings = null;
        detail = "The exact held source snapshot and initialized native survival settings are required.";
        if (!Dortelio.Loader.GameBuild.IsRecognized || (lifecycle is not null && !lifecycle.IsPaused) || !Alive(source) || !Alive(source._vitals))
            return false;
        try
        {
            // The with expression copies the caller's StaminaActionAge into the captured state.
            // The equality test therefore ignores only that field.
            if (!PlayerAuthorityDynamics.TryCaptureRuntimeState(source, lifecycle, out var capturedRuntime, out detail) ||
                capturedRuntime with { StaminaActionAge = runtime.StaminaActionAge } != runtime)
                return false;
            // The frame number is saved so the final check can confirm all reads happened within
            // one frame.
            int frame = Time.frameCount;
            var vitals = source._vitals;
            var statsManager = vitals._statsManager;
            var project = global::Sons.StatSystem.StatProjectSettings._instance;
            var survival = global::TheForest.Utils.Settings.GameSettings.Survival;
            var thirst = vitals.ThirstSettings;
            if (statsManager is null || statsManager.WasCollected ||
                !global::Sons.StatSystem.StatProjectSettings._initialized ||
                !Alive(project) || !global::TheForest.Utils.Settings.GameSettings.InitDone || survival is null || survival.WasCollected ||
                thirst is null || thirst.WasCollected)
                return false;

            var current = statsManager._overrides;
            var awake = vitals._playerAwakeStatOverrides;
            var asleep = vitals._playerAsleepStatOverrides;
            // The awake and asleep sets must be different objects. If they were the same, the
            // pointer test below could not tell sleeping from awake.
            if ((awake is not null && !Alive(awake)) || (asleep is not null && !Alive(asleep)) ||
                (awake is not null && asleep is not null && awake.Pointer == asleep.Pointer)) return false;

            // The profile is asleep only when the active override is the same object as the asleep
            // set.
            bool sleeping = asleep is not null && current is not null && current.Pointer == asleep.Pointer;
            // When not asleep, the active override must match the awake set exactly: both null, or
            // the same live object. Any other active set rejects the capture.
            if (!sleeping && (current is null != (awake is null) || (current is not null && (!Alive(current) || current.Pointer != awake!.Pointer))))
            {
                detail = "The active override is not the exact awake or asleep native set.";
                return false;
            }

            var vitalStats = new global::Sons.StatSystem.Stat[]
            {
                vitals._health,
                vitals._sickness,
                vitals._stamina,
                vitals._vitality,
                vitals._hydration,
                vitals._fullness,
                vitals._rested,
                vitals._strength,
                vitals._temperature
            };
            // These profiles are compared again by Matches after the rate loop, to detect any
            // change made during capture.
            var awakeProfile = PlayerSurvivalOverrideProfile.Capture(awake, vitalStats);
            var asleepProfile = PlayerSurvivalOverrideProfile.Capture(asleep, vitalStats);

            var rates = new PlayerSurvivalRate[vitalStats.Length];
            uint delegates = 0;
            float overrideFade = 0f, overrideRegeneration = 0f;
            for (int i = 0; i < vitalStats.Length; i++)
            {
                var stat = vitalStats[i];
                if (stat is null || stat.WasCollected) return false;
                string name = stat.GetName();
                if (string.IsNullOrEmpty(name)) return false;
                float fade = stat._fadeRate;
                float regeneration = stat._regenRate;
                // A stat with a fade delegate takes its base fade from the project settings and
                // sets its bit in the mask. For example, delegates on hydration and rested give
                // mask 0x50. For an index other than 4, 5, 6 or 8, ReadProjectFade throws, and the
                // catch below turns that into a failed capture.
                if (stat._fadeRateMethod != null)
                {
                    fade = ReadProjectFade(i);
                    delegates |= 1u << i;
                    var method = stat._fadeRateMethod.Method;
                    // Apart from the supported index, the delegate must also point to the named
                    // reader on StatProjectSettings that matches the stat.
                    if (method == null || method.Name != (i == 4 ? "GetHydrationFadeRate" : i == 5 ? "GetFullnessFadeRate" : i == 6 ? "GetRestFadeRate" : "GetTemperatureFadeRate") ||
                        method.DeclaringType?.FullName != "Sons.StatSystem.StatProjectSettings")
                        throw new InvalidOperationException("A custom fade delegate is not the qualified native settings reader.");
                }
                // Values from the active override set take the place of the base or delegate fade
                // and of the regeneration. When the set has no entry for the stat, the value
                // already read is kept.
                if (current is not null && current.TryGetFadeRate(name, ref overrideFade)) fade = overrideFade;
                if (current is not null && current.TryGetRegenRate(name, ref overrideRegeneration)) regeneration = overrideRegeneration;
                if (!float.IsFinite(fade) || !float.IsFinite(regeneration)) return false;
                rates[i] = new(fade, regeneration);
            }
            float healthApi = survival.HealthRegenPerSecond;
            float thirstyApi = thirst.ThirstyNotificationThreshold;
            // Reads everything a second time and refuses the capture if anything changed: the
            // frame, the pause state, the vitals or stats manager object, any override set, or the
            // profiles compared by Matches.
            if (!float.IsFinite(healthApi) || healthApi < 0f || !float.IsFinite(thirstyApi) ||
                frame != Time.frameCount || (lifecycle is not null && !lifecycle.IsPaused) ||
                source._vitals.Pointer != vitals.Pointer || vitals._statsManager.Pointer != statsManager.Pointer ||
                !awakeProfile.Matches(awake, vitalStats) || !asleepProfile.Matches(asleep, vitalStats) ||
                (vitals._playerAwakeStatOverrides?.Pointer ?? IntPtr.Zero) != (awake?.Pointer ?? IntPtr.Zero) ||
                (vitals._playerAsleepStatOverrides?.Pointer ?? IntPtr.Zero) != (asleep?.Pointer ?? IntPtr.Zero) ||
                (statsManager._overrides?.Pointer ?? IntPtr.Zero) != (current?.Pointer ?? IntPtr.Zero)) return false;
            var result = new PlayerSurvivalSettings(
                rates,
                healthApi,
                thirstyApi,
                sleeping,
                delegates,
                source._indoorRestGainComfortRangeModifier,
                source._outdoorRestGainComfortRangeModifier,
                awakeProfile,
                asleepProfile);
            if (!result.IsValid) return false;
            settings = result;
            detail = "Native awake/asleep profiles, mutable multipliers and health/thirst settings captured; server approval is still required.";
            return true;
        }
        catch (Exception error)
        {
            // Exceptions from the native objects or the delegate checks become a refusal. The
            // message is kept in detail.
            detail = "Survival settings capture refused: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// The bool conversion on a Unity Object also rejects objects that have been destroyed but are
    /// still referenced.
    /// </summary>
    private static bool Alive(UnityEngine.Object value) => value is not null && !value.WasCollected && value;
    private static bool Finite(Vector2 value) => float.IsFinite(value.x) && float.IsFinite(value.y);
    /// <summary>
    /// Throws when the project settings are uninitialized or have been destroyed, and also for any
    /// index other than 4, 5, 6 or 8.
    /// </summary>
    internal static float ReadProjectFade(int index)
    {
        var project = global::Sons.StatSystem.StatProjectSettings._instance;
        if (!global::Sons.StatSystem.StatProjectSettings._initialized || !Alive(project)) throw new InvalidOperationException("The initialized native fade settings are unavailable.");
        return index switch
        {
            4 => project._hydrationFadeRate,
            5 => project._fullnessFadeRate,
            6 => project._restFadeRate,
            8 => project._temperatureFadeRate,
            _ => throw new InvalidOperationException("An unsupported stat fade delegate needs its own owner.")
        };
    }
}
