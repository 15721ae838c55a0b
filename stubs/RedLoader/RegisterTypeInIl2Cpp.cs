// Stand-in for RedLoader (RedLoader.RegisterTypeInIl2Cpp): only the members Dortelio calls.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace RedLoader;

/// <summary>
/// Marks a mod class to be injected into the IL2CPP runtime. RegisterAssembly injects an
/// assembly's marked classes; before SetReady it only queues the assembly, and SetReady injects
/// what was queued.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public partial class RegisterTypeInIl2Cpp : Attribute
{
    private static readonly object Sync = new();
    private static readonly List<Assembly> Pending = new();
    private static bool _ready;

    public static void RegisterAssembly(Assembly assembly)
    {
        if (assembly is null) return;
        lock (Sync)
        {
            if (!_ready)
            {
                if (!Pending.Contains(assembly)) Pending.Add(assembly);
                return;
            }
        }
        Inject(assembly);
    }

    public static void SetReady()
    {
        Assembly[] queued;
        lock (Sync)
        {
            _ready = true;
            queued = Pending.ToArray();
            Pending.Clear();
        }
        foreach (Assembly assembly in queued) Inject(assembly);
    }

    private static void Inject(Assembly assembly)
    {
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(type => type is not null).ToArray()!; }
        foreach (Type type in types)
        {
            if (type.GetCustomAttribute<RegisterTypeInIl2Cpp>(false) is null) continue;
            try { ClassInjector.RegisterTypeInIl2Cpp(type); }
            catch (Exception ex) { RLog.Error("Could not register " + type.FullName + " in IL2CPP: " + ex.Message); }
        }
    }
}
