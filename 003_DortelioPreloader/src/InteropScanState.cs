using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Common.XrefScans;

namespace Dortelio.Preloader;

internal sealed class InteropScanState
{
    internal HashSet<long> LiveMethods { get; private set; } = [];
    internal bool HasObfuscatedMethods { get; set; }
    internal IDictionary<long, List<XrefInstance>> Callers { get; private set; }
        = new Dictionary<long, List<XrefInstance>>();
    internal long MetadataInitRva { get; private set; }

    /// <summary>
    /// Stores the given map and set as they are, without copying, and replaces all three results in
    /// one call.
    /// </summary>
    internal void Publish(IDictionary<long, List<XrefInstance>> callerMap, HashSet<long> reachableMethods, long metadataInitRva)
    {
        Callers = callerMap;
        LiveMethods = reachableMethods;
        MetadataInitRva = metadataInitRva;
    }

    /// <summary>
    /// Resets to the empty state. The collections are replaced with new instances rather than
    /// cleared, so a map or set passed to Publish earlier is left as it was.
    /// </summary>
    internal void Clear(ref ExceptionDispatchInfo? failure)
    {
        MetadataInitRva = 0;
        InteropConversion.Cleanup(ref failure, "clear interop obfuscated-method flag", () => HasObfuscatedMethods = false);
        InteropConversion.Cleanup(ref failure, "clear interop caller map", () => Callers = new Dictionary<long, List<XrefInstance>>());
        InteropConversion.Cleanup(
            ref failure,
            "clear interop live-method set",
            () => LiveMethods = [.. Array.Empty<long>()]);
    }
}
