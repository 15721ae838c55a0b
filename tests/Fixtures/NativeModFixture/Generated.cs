using System.Reflection;
using System.Runtime.Loader;
using Il2CppInterop.Runtime;

namespace NativeModFixture;

/// <summary>
/// What the fixture mod asks of the generated wrappers of the game's UnityEngine.CoreModule (BepInEx/interop's,
/// loaded beside this mod): Debug.LogFormat with a null params array, which its wrapper replaces by a new empty
/// array; and the GlobalKeyword value, made in place and its name read at a native field by the restored bodies of
/// GlobalKeywordSetting.NameOf and its name getter, whose generated adapters pass InteropNativeValueStorage's constructor
/// and method checks (each leaving the native method it validated in its validation field), with whether the
/// runtime's GC handle table is as before them (their pinned arguments released).
/// Writes generated.log beside the assembly, one line each (a failure as its exception type and message).
/// </summary>
public static class Generated
{
    public static void Check()
    {
        Assembly unity = new InteropContext(Path.Combine(BepInEx.Paths.BepInExRootPath, "interop"))
            .LoadFromAssemblyName(new AssemblyName("UnityEngine.CoreModule"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Generated).Assembly.Location)!, "generated.log"),
            $"params: {Try(() => Params(unity))}\nvalue: {Try(() => Value(unity))}\n");
    }

    private static string Params(Assembly unity)
    {
        unity.GetType("UnityEngine.Debug", true)!.GetMethod("LogFormat")!.Invoke(null, ["fixture {0}", null]);
        return "LogFormat returned";
    }

    private static string Value(Assembly unity)
    {
        Type keyword = unity.GetType("UnityEngine.Rendering.GlobalKeyword", true)!, setting = unity.GetType("UnityEngine.Rendering.GlobalKeywordSetting", true)!;
        nint Pointer(string prefix) => (nint)keyword.GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(field => field.Name.StartsWith(prefix, StringComparison.Ordinal)).GetValue(null)!;
        nint probe = IL2CPP.il2cpp_gchandle_new(IL2CPP.ManagedStringToIl2Cpp("probe"), false);
        IL2CPP.il2cpp_gchandle_free(probe);
        object holder = Activator.CreateInstance(setting)!;
        object? made = setting.GetMethod("NameOf")!.Invoke(null, ["fixture"]);
        object? name = setting.GetMethod("get_name")!.Invoke(holder, null);
        nint next = IL2CPP.il2cpp_gchandle_new(IL2CPP.ManagedStringToIl2Cpp("probe"), false);
        IL2CPP.il2cpp_gchandle_free(next);
        // An adapter's check leaves the native method it validated in the adapter's validation field.
        bool Checked(string adapter, string method) => Pointer(adapter) is not 0 and var validated && validated == Pointer(method);
        return $"constructor checked {Checked("__DortelioInvokeValueConstructor_", "NativeMethodInfoPtr__ctor_")}, " +
            $"get_name checked {Checked("__DortelioInvokeValueMethod_", "NativeMethodInfoPtr_get_name_")}; " +
            $"NameOf {made ?? "null"}, name {name ?? "null"}; pins released {next == probe}";
    }

    private static string Try(Func<string> check)
    {
        try
        {
            return check();
        }
        catch (Exception error)
        {
            Exception cause = error is TargetInvocationException { InnerException: { } inner } ? inner : error;
            return cause.GetType().Name + ": " + cause.Message;
        }
    }

    /// <summary>The generated interop assemblies of the game folder; everything else as this mod sees it.</summary>
    private sealed class InteropContext(string folder) : AssemblyLoadContext("fixture-generated")
    {
        protected override Assembly? Load(AssemblyName name) =>
            File.Exists(Path.Combine(folder, name.Name + ".dll")) ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
    }
}
