// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeJobHandles): only the members Dortelio calls.
using System.Collections.Concurrent;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Keeps track of engine job handles that are still running, so a call that takes or returns handles
/// can complete them or pass their state on. Jobs of the stand-in scheduler finish when scheduled, so a
/// handle is only tracked while a scope says its job is not complete.
/// </summary>
public static unsafe partial class NativeJobHandles
{
    /// <summary>An engine job handle is two pointer-sized words.</summary>
    private static readonly int HandleSize = 2 * sizeof(nint);

    private static readonly ConcurrentDictionary<(nint, nint), byte> Pending = new();

    public static int TrackedHandleCount => Pending.Count;

    /// <summary>The handles stored one after another at a buffer.</summary>
    public static Scope CaptureBuffer(nint buffer, int length)
    {
        var handles = new List<(nint, nint)>();
        for (var index = 0; buffer != 0 && index < length; index++)
            handles.Add(Read(buffer + index * HandleSize));
        return new Scope(handles);
    }

    /// <summary>Up to three handles, each at its own address (zero for an unused position).</summary>
    public static Scope CaptureLocations(nint first, nint second, nint third) =>
        new(new[] { first, second, third }.Where(address => address != 0).Select(Read).ToList());

    private static (nint, nint) Read(nint address) => (((nint*)address)[0], ((nint*)address)[1]);

    /// <summary>The handles one native call takes; ended by completing them or by combining them into its result.</summary>
    public sealed partial class Scope : IDisposable
    {
        private readonly List<(nint, nint)> _handles;

        internal Scope(List<(nint, nint)> handles)
        {
            _handles = handles;
        }

        /// <summary>The call waited for the handles: they are no longer pending.</summary>
        public void Complete()
        {
            foreach (var handle in _handles)
                Pending.TryRemove(handle, out _);
        }

        /// <summary>The call returned a handle that depends on the captured ones: it is pending while any of them is.</summary>
        public void CombinedBuffer(nint resultAddress)
        {
            if (resultAddress != 0 && _handles.Any(Pending.ContainsKey))
                Pending.TryAdd(Read(resultAddress), 0);
        }

        public void Dispose() => _handles.Clear();
    }
}
