/*
 * Holds one process-wide graphics snapshot built from Unity's SystemInfo and limits capture to a
 * single thread. Initialize binds the calling managed thread as owner. TryCapture then checks that
 * thread, reads the device, stores the result under a lock and reports whether it was Available,
 * while Snapshot returns whatever was last stored. A small helper class alongside makes sure a
 * Unity EventSystem is active, by switching on a persistent enabler object when no active one
 * exists.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dortelio.Loader
{
    /// <summary>
    /// Creates one named, scene-persistent GameObject carrying an SUI.SUI.EventSystemEnabler
    /// component on first need, and toggles it so that EventSystem.current ends up active; Release
    /// switches the object off again.
    /// </summary>
    internal sealed class UiEventSystem
    {
        private readonly string _name;
        /// <summary>
        /// Stays null until Acquire first finds no active EventSystem, then is kept and reused on
        /// later calls.
        /// </summary>
        private GameObject _enabler;

        internal UiEventSystem(string name)
        {
            _name = name;
        }

        internal UnityEngine.EventSystems.EventSystem Acquire()
        {
            // True only when this call turned the enabler on, so a failed attempt undoes only its
            // own change and leaves an already-active enabler alone.
            bool createdEnabler = false;
            if (!IsActive(UnityEngine.EventSystems.EventSystem.current))
            {
                if (_enabler == null)
                {
                    // Created inactive so the component is added before the object is activated;
                    // DontDestroyOnLoad keeps it across scene loads.
                    _enabler = new GameObject(_name);
                    _enabler.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_enabler);
                    _enabler.AddComponent<SUI.SUI.EventSystemEnabler>();
                }
                createdEnabler = !_enabler.activeSelf;
                _enabler.SetActive(true);
            }

            // Re-read after activation: returns the active system whether it existed already or
            // appeared once the enabler switched on; null means none became active.
            UnityEngine.EventSystems.EventSystem active = UnityEngine.EventSystems.EventSystem.current;
            if (IsActive(active))
            {
                return active;
            }

            if (createdEnabler)
            {
                _enabler.SetActive(false);
            }
            return null;
        }

        internal void Release()
        {
            if (_enabler != null && _enabler.activeSelf)
            {
                _enabler.SetActive(false);
            }
        }

        /// <summary>
        /// Null-safe; a disabled component or an inactive GameObject counts as not active.
        /// </summary>
        private static bool IsActive(UnityEngine.EventSystems.EventSystem system)
        {
            return system != null && system.isActiveAndEnabled;
        }
    }

    public static class GraphicsCapabilities
    {
        /// <summary>
        /// Guards _snapshot and _ownerThreadId; every read and write of both goes through this
        /// lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Starts as Unknown with every detail null until a capture stores an Available or
        /// Unavailable result.
        /// </summary>
        private static GraphicsCapabilitiesSnapshot _snapshot = new GraphicsCapabilitiesSnapshot(
            GraphicsCapabilityStatus.Unknown,
            "Graphics capabilities have not been observed.",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
        /// <summary>
        /// Managed thread id recorded by Initialize; 0 marks that no thread has been bound yet.
        /// </summary>
        private static int _ownerThreadId;

        public static GraphicsCapabilitiesSnapshot Snapshot()
        {
            lock (SyncRoot)
            {
                return _snapshot;
            }
        }

        /// <summary>
        /// Returns true only for Available. An Unavailable result is stored and returns false; an
        /// exception, including a wrong-thread call, gives the caller a Failed snapshot with the
        /// exception text but leaves the stored snapshot unchanged.
        /// </summary>
        public static bool TryCapture(out GraphicsCapabilitiesSnapshot snapshot)
        {
            try
            {
                EnsureRuntimeThread();
                snapshot = Observe();
            }
            catch (Exception exception)
            {
                snapshot = new GraphicsCapabilitiesSnapshot(
                    GraphicsCapabilityStatus.Failed,
                    "Graphics capability capture failed: " + exception,
                    null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null);
                return false;
            }

            lock (SyncRoot)
            {
                _snapshot = snapshot;
            }
            return snapshot.Status == GraphicsCapabilityStatus.Available;
        }

        /// <summary>
        /// Repeated calls from the same thread are accepted; a call from any other thread after the
        /// first throws.
        /// </summary>
        internal static void Initialize()
        {
            lock (SyncRoot)
            {
                int currentThreadId = Environment.CurrentManagedThreadId;
                if (_ownerThreadId != 0 && _ownerThreadId != currentThreadId)
                {
                    throw new InvalidOperationException(
                        "Graphics capabilities already belong to another Unity lifecycle thread.");
                }
                _ownerThreadId = currentThreadId;
            }
        }

        private static void EnsureRuntimeThread()
        {
            lock (SyncRoot)
            {
                // Throws both before Initialize has run and on any thread other than the owner.
                if (_ownerThreadId == 0 || Environment.CurrentManagedThreadId != _ownerThreadId)
                {
                    throw new InvalidOperationException(
                        "Graphics capability capture requires the initialized Unity lifecycle thread.");
                }
            }
        }

        /// <summary>
        /// Reads SystemInfo directly; with a Null device only the type name, its numeric value and
        /// a round-trip UTC timestamp are filled in.
        /// </summary>
        private static GraphicsCapabilitiesSnapshot Observe()
        {
            GraphicsDeviceType deviceType = SystemInfo.graphicsDeviceType;
            if (deviceType == GraphicsDeviceType.Null)
            {
                return new GraphicsCapabilitiesSnapshot(
                    GraphicsCapabilityStatus.Unavailable,
                    "Unity reports a Null graphics device; device details and support flags were not read.",
                    deviceType.ToString(),
                    (int)deviceType,
                    null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null,
                    DateTimeOffset.UtcNow.ToString("O"));
            }

            return new GraphicsCapabilitiesSnapshot(
                GraphicsCapabilityStatus.Available,
                "Unity graphics capabilities observed; feature activation was not inspected.",
                deviceType.ToString(),
                (int)deviceType,
                SystemInfo.graphicsDeviceName,
                SystemInfo.graphicsDeviceVendor,
                SystemInfo.graphicsDeviceID,
                SystemInfo.graphicsDeviceVendorID,
                SystemInfo.graphicsDeviceVersion,
                SystemInfo.graphicsShaderLevel,
                SystemInfo.supportsComputeShaders,
                SystemInfo.supportsInstancing,
                SystemInfo.supportsGeometryShaders,
                SystemInfo.supportsTessellationShaders,
                SystemInfo.supportsAsyncCompute,
                SystemInfo.supportsGraphicsFence,
                SystemInfo.supportsRayTracing,
                SystemInfo.supportsAsyncGPUReadback,
                DateTimeOffset.UtcNow.ToString("O"));
        }
    }
}
