/*
 * Reads whether particle-system modules are enabled by calling Unity's native injected getters
 * directly through resolved IL2CPP icalls; the getters are bound once, and only on 64-bit Windows.
 * TryReadSafety reports safe when the collision, trigger and sub-emitter modules are off and the
 * stop action is zero. TryReadImpactSafety additionally requires lights and external forces to be
 * off. Both return false if the getters could not be bound, the object is gone, its pointer
 * changed during the reads, or a call throws; the out value means something only when they return
 * true.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2CppIL2CPP = Il2CppInterop.Runtime.IL2CPP;
using Il2CppObjectBase = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
using ParticleSystem = UnityEngine.ParticleSystem;
using ParticleSystem_EmissionModule = UnityEngine.ParticleSystem.EmissionModule;
using ParticleSystem_ExternalForcesModule = UnityEngine.ParticleSystem.ExternalForcesModule;
using ParticleSystem_LightsModule = UnityEngine.ParticleSystem.LightsModule;
using ParticleSystem_SubEmittersModule = UnityEngine.ParticleSystem.SubEmittersModule;
using ParticleSystem_TriggerModule = UnityEngine.ParticleSystem.TriggerModule;
using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;

namespace Dortelio.Sons.Combat;

/// <summary>Supported Unity 6 read-only particle-module queries for prepared projectile safety.</summary>
internal static class StrictCombatParticleEffects
{
    /// <summary>
    /// Each Lazy resolves at most once; a null result is cached too, so a failed binding stays
    /// failed for the rest of the process.
    /// </summary>
    private static readonly Lazy<Bindings> Accessors = new(Resolve);
    private static readonly Lazy<ImpactBindings> ImpactAccessors = new(ResolveImpact);

    internal static bool TryReadImpactSafety(ParticleSystem particles, out bool safe)
    {
        safe = default;
        try
        {
            // A base module set that is not clear returns false rather than true with safe =
            // false, so callers see it the same way as an unreadable system.
            if (!TryReadSafety(particles, out var moduleEffectWasClear) ||
                !moduleEffectWasClear)
            {
                return false;
            }
            var accessors = ImpactAccessors.Value;
            if (accessors == null || particles.WasCollected || !particles)
            {
                return false;
            }
            // The injected getters take the native object pointer by reference.
            var pointer = Il2CppIL2CPP.Il2CppObjectBaseToPtrNotNull(particles);
            var clear = accessors.Lights(ref pointer) == 0 &&
                        accessors.ExternalForces(ref pointer) == 0;
            // Checked again after the native calls, so results read from an object that was
            // destroyed or swapped are discarded.
            if (particles.WasCollected || !particles || pointer != particles.Pointer)
            {
                return false;
            }
            safe = clear;
            return true;
        }
        catch (Exception) { return false; }
        finally { GC.KeepAlive(particles); }
    }

    /// <summary>
    /// Returns null unless both getters resolve, so a partial binding is never used.
    /// </summary>
    private static ImpactBindings ResolveImpact()
    {
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return null;
        }
        try
        {
            var result = new ImpactBindings
            {
                Lights = Il2CppIL2CPP
                    .ResolveICall<EnabledGetter>(
                        "UnityEngine.ParticleSystem/LightsModule::get_enabled_Injected"),
                ExternalForces = Il2CppIL2CPP
                    .ResolveICall<EnabledGetter>(
                        "UnityEngine.ParticleSystem/ExternalForcesModule::get_enabled_Injected")
            };
            return result.Lights != null && result.ExternalForces != null ? result : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Native getter returning the module's enabled flag as a byte, where 0 means disabled.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte EnabledGetter(ref IntPtr particleSystem);

    /// <summary>
    /// Native getter for the main module's stop action as an int; zero is
    /// ParticleSystemStopAction.None.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StopActionGetter(ref IntPtr particleSystem);

    private sealed class Bindings
    {
        internal EnabledGetter Collision;
        internal EnabledGetter Trigger;
        internal EnabledGetter SubEmitters;
        internal StopActionGetter StopAction;
    }

    private sealed class ImpactBindings
    {
        internal EnabledGetter Lights;
        internal EnabledGetter ExternalForces;
    }

    /// <summary>
    /// The getters are combined with &amp;&amp;, so once one reports a nonzero value the remaining
    /// ones are not called.
    /// </summary>
    internal static bool TryReadSafety(ParticleSystem particles, out bool safe)
    {
        safe = default;
        try
        {
            if (particles == null || particles.WasCollected || !particles) { return false; }
            var accessors = Accessors.Value;
            if (accessors == null) { return false; }
            var pointer = Il2CppIL2CPP.Il2CppObjectBaseToPtrNotNull(particles);
            var ok = accessors.Collision(ref pointer) == 0 && accessors.Trigger(ref pointer) == 0 &&
                     accessors.SubEmitters(ref pointer) == 0 && accessors.StopAction(ref pointer) == 0;
            if (particles.WasCollected || !particles || pointer != particles.Pointer) { return false; }
            safe = ok;
            return true;
        }
        catch (Exception) { return false; }
        finally { GC.KeepAlive(particles); }
    }

    /// <summary>
    /// The same platform guard as ResolveImpact; all four getters must resolve, or none are used.
    /// </summary>
    private static Bindings Resolve()
    {
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return null;
        }
        try
        {
            var result = new Bindings
            {
                Collision = Il2CppIL2CPP
                    .ResolveICall<EnabledGetter>(
                        "UnityEngine.ParticleSystem/CollisionModule::get_enabled_Injected"),
                Trigger = Il2CppIL2CPP
                    .ResolveICall<EnabledGetter>(
                        "UnityEngine.ParticleSystem/TriggerModule::get_enabled_Injected"),
                SubEmitters = Il2CppIL2CPP
                    .ResolveICall<EnabledGetter>(
                        "UnityEngine.ParticleSystem/SubEmittersModule::get_enabled_Injected"),
                StopAction = Il2CppIL2CPP
                    .ResolveICall<StopActionGetter>(
                        "UnityEngine.ParticleSystem/MainModule::get_stopAction_Injected")
            };
            return result.Collision != null && result.Trigger != null &&
                   result.SubEmitters != null && result.StopAction != null ? result : null;
        }
        catch (Exception) { return null; }
    }
}
