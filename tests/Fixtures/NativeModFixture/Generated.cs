using System.Reflection;
using System.Runtime.Loader;
using Dortelio.Preloader;
using Il2CppInterop.Runtime;

namespace NativeModFixture;

/// <summary>
/// What the fixture mod asks of the generated wrappers of the game's UnityEngine.CoreModule (BepInEx/interop's,
/// loaded beside this mod): Debug.LogFormat with a null params array, which its wrapper replaces by a new empty
/// array; and the GlobalKeyword value, whose constructor, get_name and Create pass InteropNativeValueStorage's
/// constructor, method and static-method checks (get_name refused as a static method) and are then called through
/// their wrappers, with whether the runtime's GC handle table is as before them (their pinned arguments released).
/// Writes generated.log beside the assembly, one line each (a failure as its exception type and message).
/// </summary>
public static class Generated
{
    public static void Check()
    {
        Assembly unity = new InteropContext(Path.Combine(BepInEx.Paths.BepInExRootPath, "interop"))
            .LoadFromAssemblyName(new AssemblyName("UnityEngine.CoreModule"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Generated).Assembly.Location)!, "generated.log"),
            $"params: {Try(() => Params(unity))}\nvalue: {Try(() => Value(unity.GetType("UnityEngine.Rendering.GlobalKeyword", true)!))}\n");
    }

    private static string Params(Assembly unity)
    {
        unity.GetType("UnityEngine.Debug", true)!.GetMethod("LogFormat")!.Invoke(null, ["fixture {0}", null]);
        return "LogFormat returned";
    }

    private static string Value(Type keyword)
    {
        nint Pointer(string field) => (nint)keyword.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // As a generated call does: the check returns the method and caches it as validated.
        string Checked(string check, nint method, params object[] facts)
        {
            object[] arguments = [method, .. facts, (nint)0];
            object result = typeof(InteropNativeValueStorage).GetMethod(check)!.MakeGenericMethod(keyword).Invoke(null, arguments)!;
            return $"{check} {(nint)result == method && (nint)arguments[^1] == method}";
        }
        nint constructor = Pointer("NativeMethodInfoPtr__ctor_0"), name = Pointer("NativeMethodInfoPtr_get_name_1"), create = Pointer("NativeMethodInfoPtr_Create_2");
        string checks = $"{Checked("Constructor", constructor, 1)}, {Checked("Method", name, "get_name", 0)}, {Checked("StaticMethod", create, "Create", 1)}, " +
            $"get_name as static: {Try(() => Checked("StaticMethod", name, "get_name", 0))}";

        nint probe = IL2CPP.il2cpp_gchandle_new(IL2CPP.ManagedStringToIl2Cpp("probe"), false);
        IL2CPP.il2cpp_gchandle_free(probe);
        object value = Activator.CreateInstance(keyword, "fixture")!;
        object? read = keyword.GetMethod("get_name")!.Invoke(value, null);
        object? created = keyword.GetMethod("Create")!.Invoke(null, ["fixture"]);
        nint next = IL2CPP.il2cpp_gchandle_new(IL2CPP.ManagedStringToIl2Cpp("probe"), false);
        IL2CPP.il2cpp_gchandle_free(next);
        return $"{checks}; new {value.GetType().Name}, name {read ?? "null"}, Create {created ?? "null"}; pins released {next == probe}";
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
