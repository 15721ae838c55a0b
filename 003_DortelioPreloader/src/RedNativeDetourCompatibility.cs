/*
 * Wraps a NativeDetour from NativeDetourFactory behind RedLoader's INativeDetour interface, so
 * RedLoader callers drive the same detour. On first use of Library, reflection finds Dobby's
 * Prepare, Commit and Destroy inside RedLoader's assembly and binds them once into a DobbyLibrary
 * shared by every instance. State reads, trampoline generation and disposal all lock
 * NativeDetourFactory.Sync.
 */
using System.Reflection;

namespace Dortelio.Preloader;

// Adapts RedLoader's native detour API to our own native detour, using the
// Dobby binding that ships inside RedLoader.
internal sealed class RedNativeDetourCompatibility :
    RedLoader.Unity.IL2CPP.Hook.INativeDetour
{
    private readonly NativeDetour _native;
    private MethodBase? _trampolineMethod;

    private RedNativeDetourCompatibility(NativeDetour native)
    {
        _native = native;
    }

    internal static RedNativeDetourCompatibility Create(
        IntPtr original,
        Delegate target)
    {
        DobbyLibrary provider;
        try
        {
            // The first access runs CreateLibrary; a default Lazy caches an exception thrown
            // there, so every later Create call rethrows that same failure.
            provider = Library.Value;
        }
        catch (Exception exception)
        {
            NativeDetourFactory.RecordFailure(
                "RedLoader provider binding",
                exception);
            // Rethrows after recording, keeping the original stack trace.
            throw;
        }

        return new RedNativeDetourCompatibility(
            NativeDetourFactory.CreateRedLoader(original, target, provider));
    }

    public IntPtr OriginalMethodPtr => _native.Target;
    public IntPtr DetourMethodPtr => _native.Detour;
    public MonoMod.RuntimeDetour.DetourConfig? Config => null;

    public bool IsValid
    {
        get
        {
            lock (NativeDetourFactory.Sync) { return _native.IsValid; }
        }
    }

    public bool IsApplied
    {
        get
        {
            lock (NativeDetourFactory.Sync) { return _native.IsApplied; }
        }
    }

    public IntPtr TrampolinePtr
    {
        get
        {
            lock (NativeDetourFactory.Sync)
            {
                return _native.OriginalTrampoline;
            }
        }
    }

    public MethodBase? GenerateTrampoline(MethodBase? signature = null)
    {
        lock (NativeDetourFactory.Sync)
        {
            _native.PrepareTrampoline();
            // Only the first non-null signature is stored; later calls return it whatever they
            // pass.
            _trampolineMethod ??= signature;
            return _trampolineMethod;
        }
    }

    public TDelegate? GenerateTrampoline<TDelegate>()
        where TDelegate : Delegate
    {
        lock (NativeDetourFactory.Sync)
        {
            TDelegate? trampoline = _native.GenerateTrampoline<TDelegate>();
            // Stores the delegate's Invoke method as the signature unless one is already set, so
            // the non-generic overload returns it afterwards.
            _trampolineMethod ??= typeof(TDelegate).GetMethod("Invoke");
            return trampoline;
        }
    }

    public void Apply() => _native.Apply();
    internal void ApplyForProcessLifetime() => _native.ApplyForProcessLifetime();
    public void Undo() => _native.Undo();
    public void Free() => Dispose();

    public void Dispose()
    {
        lock (NativeDetourFactory.Sync)
        {
            _native.Dispose();
            _trampolineMethod = null;
        }
    }

    private static unsafe DobbyLibrary CreateLibrary()
    {
        // With throwOnError true, a missing type raises an exception instead of returning null.
        Type library = typeof(RedLoader.Unity.IL2CPP.Hook.INativeDetour)
            .Assembly.GetType(
                "RedLoader.Unity.IL2CPP.Hook.Dobby.DobbyLib",
                throwOnError: true)
            !;

        // RedLoader's Prepare returns the trampoline through a pointer, while DobbyLibrary expects
        // an out parameter; PrepareAdapter bridges the two.
        RedPrepareDelegate prepare = Bind<RedPrepareDelegate>(
            library,
            "Prepare",
            typeof(nint),
            typeof(nint),
            typeof(nint*));
        var commit = Bind<DobbyLibrary.CommitDelegate>(
            library,
            "Commit",
            typeof(nint));
        var destroy = Bind<DobbyLibrary.DestroyDelegate>(
            library,
            "Destroy",
            typeof(nint));

        unsafe int PrepareAdapter(nint target, nint replacement, out nint trampoline)
        {
            // A stack local can have its address taken without pinning; its value is copied into
            // the out parameter after the call.
            nint raw = 0;
            int status = prepare(target, replacement, &raw);
            trampoline = raw;
            return status;
        }

        return new DobbyLibrary(PrepareAdapter, commit, destroy);
    }

    private static T Bind<T>(Type owner, string name, params Type[] parameters)
        where T : Delegate
    {
        // Exact parameter types select the overload; if none matches, a MissingMethodException
        // names the type and method.
        MethodInfo method = owner.GetMethod(
            name,
            BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static,
            binder: null,
            types: parameters,
            modifiers: null)
            ?? throw new MissingMethodException(owner.FullName, name);

        // Throws if the found method's signature does not fit T.
        return method.CreateDelegate<T>();
    }

    private static readonly Lazy<DobbyLibrary> Library =
        new(CreateLibrary);

    private unsafe delegate int RedPrepareDelegate(
        nint target,
        nint replacement,
        nint* trampoline);
}
