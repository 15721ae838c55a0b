/*
 * Holds one read-only result of a graphics capability observation: a status and detail text, plus
 * optional backend, device, shader-level and feature values. Every optional value is nullable, so
 * anything that was not observed stays null instead of reading as false or zero.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Security.Cryptography;
using UdpKit;
using UdpKit.Platform;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Dortelio.Loader
{
    public sealed class GraphicsCapabilitiesSnapshot
    {
        /// <summary>
        /// Only code in the same assembly can build a snapshot. Every argument after status and
        /// detail defaults to null, so a caller reporting a failure can pass just those two and
        /// leave the rest unset.
        /// </summary>
        internal GraphicsCapabilitiesSnapshot(GraphicsCapabilityStatus status, string detail,
            string backend = null, int? backendId = null, string deviceName = null,
            string deviceVendor = null, int? deviceId = null, int? vendorId = null,
            string deviceVersion = null, int? shaderLevel = null,
            bool? supportsComputeShaders = null, bool? supportsInstancing = null,
            bool? supportsGeometryShaders = null,
            bool? supportsTessellationShaders = null, bool? supportsAsyncCompute = null,
            bool? supportsGraphicsFence = null, bool? supportsRayTracing = null,
            bool? supportsAsyncGpuReadback = null, string observedUtc = null)
        {
            Status = status;
            Detail = detail;
            Backend = backend;
            BackendId = backendId;
            DeviceName = deviceName;
            DeviceVendor = deviceVendor;
            DeviceId = deviceId;
            VendorId = vendorId;
            DeviceVersion = deviceVersion;
            ShaderLevel = shaderLevel;
            SupportsComputeShaders = supportsComputeShaders;
            SupportsInstancing = supportsInstancing;
            SupportsGeometryShaders = supportsGeometryShaders;
            SupportsTessellationShaders = supportsTessellationShaders;
            SupportsAsyncCompute = supportsAsyncCompute;
            SupportsGraphicsFence = supportsGraphicsFence;
            SupportsRayTracing = supportsRayTracing;
            SupportsAsyncGpuReadback = supportsAsyncGpuReadback;
            ObservedUtc = observedUtc;
        }

        /// <summary>
        /// All properties are get-only and assigned once in the constructor, so a snapshot does not
        /// change after it is created.
        /// </summary>
        public GraphicsCapabilityStatus Status { get; }
        public string Detail { get; }
        public string Backend { get; }
        public int? BackendId { get; }
        public string DeviceName { get; }
        public string DeviceVendor { get; }
        public int? DeviceId { get; }
        public int? VendorId { get; }
        public string DeviceVersion { get; }
        public int? ShaderLevel { get; }
        /// <summary>
        /// Each Supports flag has three states: true, false, or null when the capability was not
        /// read.
        /// </summary>
        public bool? SupportsComputeShaders { get; }
        public bool? SupportsInstancing { get; }
        public bool? SupportsGeometryShaders { get; }
        public bool? SupportsTessellationShaders { get; }
        public bool? SupportsAsyncCompute { get; }
        public bool? SupportsGraphicsFence { get; }
        public bool? SupportsRayTracing { get; }
        public bool? SupportsAsyncGpuReadback { get; }
        /// <summary>
        /// The observation time is kept as a string, not a DateTime, so its format is whatever the
        /// creator passed in.
        /// </summary>
        public string ObservedUtc { get; }
    }
}
