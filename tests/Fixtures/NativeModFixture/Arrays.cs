using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Dortelio.Preloader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace NativeModFixture;

/// <summary>
/// The interop support's own calls on the game's runtime: AllocateArray of three ints, three strings and two of
/// the game's SledGrab events, each with an item set through the wrapper and read back through a second wrap of
/// the same pointer and from the runtime's memory; a negative length; a pinned string argument before and after
/// its release; the class pointer store's classes of bool, long and double; and the game's float[,] wrapper
/// (BepInEx/interop's Il2Cppmscorlib, loaded beside this mod) made 2 by 3, an item set and read back through it and
/// a second wrap of its pointer, its length and rank, and a negative length. Writes arrays.log beside the
/// assembly, one line each (a failure as its exception type and message).
/// </summary>
internal static class Arrays
{
    internal static void Check()
    {
        string folder = Path.GetDirectoryName(typeof(Arrays).Assembly.Location)!;
        File.WriteAllText(Path.Combine(folder, "arrays.log"),
            $"int: {Try(Ints)}\nstring: {Try(Strings)}\ngame class: {Try(GameClass)}\n" +
            $"negative: {Try(() => InteropGenericValueSupport.AllocateArray<int>(-1).Length.ToString())}\n" +
            $"pin: {Try(Pin)}\nprimitives: {Try(Primitives)}\nrectangular: {Try(Rectangular)}\n");
    }

    private static string Ints()
    {
        Il2CppArrayBase<int> array = InteropGenericValueSupport.AllocateArray<int>(3);
        array[1] = 7;
        return $"{Described(array)}, second wrap {Il2CppArrayBase<int>.WrapNativeGenericArrayPointer(array.Pointer)![1]}, " +
            $"memory {Marshal.ReadInt32(Item(array, 1, 4))}";
    }

    private static string Strings()
    {
        Il2CppArrayBase<string> array = InteropGenericValueSupport.AllocateArray<string>(3);
        array[2] = "Ann";
        return $"{Described(array)}, second wrap {Il2CppArrayBase<string>.WrapNativeGenericArrayPointer(array.Pointer)![2]}, " +
            $"memory {IL2CPP.Il2CppStringToManaged(Marshal.ReadIntPtr(Item(array, 2, IntPtr.Size)))}";
    }

    private static string GameClass()
    {
        Il2CppArrayBase<SledGrab> array = InteropGenericValueSupport.AllocateArray<SledGrab>(2);
        var grab = new SledGrab();
        array[0] = grab;
        return $"{Described(array)}, second wrap same {Il2CppArrayBase<SledGrab>.WrapNativeGenericArrayPointer(array.Pointer)![0].Pointer == grab.Pointer}, " +
            $"memory same {Marshal.ReadIntPtr(Item(array, 0, IntPtr.Size)) == grab.Pointer}";
    }

    private static string Pin()
    {
        nint handle = InteropGenericValueSupport.PinStringArgument("x");
        string? target = IL2CPP.Il2CppStringToManaged(IL2CPP.il2cpp_gchandle_get_target(handle));
        InteropNativeValueStorage.ReleaseArgument(handle);
        return $"target {target}, after release {IL2CPP.il2cpp_gchandle_get_target(handle)}";
    }

    private static string Primitives() =>
        $"{Name(Il2CppClassPointerStore<bool>.NativeClassPtr)} {Name(Il2CppClassPointerStore<long>.NativeClassPtr)} " +
        Name(Il2CppClassPointerStore<double>.NativeClassPtr);

    private static string Rectangular()
    {
        Type heights = new AssemblyLoadContext("fixture-arrays").LoadFromAssemblyPath(Path.Combine(BepInEx.Paths.BepInExRootPath,
            "interop", "Il2Cppmscorlib.dll")).GetType("Dortelio.Interop.NativeSingleArray2D", true)!;
        object New(params object[] arguments) => Activator.CreateInstance(heights, BindingFlags.DoNotWrapExceptions, null, arguments, null)!;
        object? Call(object array, string name, params object[] arguments) =>
            heights.GetMethod(name)!.Invoke(array, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        object array = New(2, 3);
        Call(array, "Set", 1, 2, 5.5f);
        return $"[1,2] {Call(array, "Get", 1, 2)}, second wrap {Call(New(((Il2CppObjectBase)array).Pointer), "Get", 1, 2)}, " +
            $"length {Call(array, "get_Length")} rank {Call(array, "get_Rank")}, negative {Try(() => New(-1, 3).ToString()!)}";
    }

    private static string Described<T>(Il2CppArrayBase<T> array) =>
        $"length {array.Length} of {Name(IL2CPP.il2cpp_class_get_element_class(IL2CPP.il2cpp_object_get_class(array.Pointer)))}";

    private static IntPtr Item(Il2CppArrayBase array, int index, int size) =>
        array.Pointer + IL2CPP.il2cpp_array_object_header_size() + index * size;

    private static string? Name(IntPtr klass) => klass == IntPtr.Zero ? "none" : IL2CPP.il2cpp_class_get_name_(klass);

    private static string Try(Func<string> check)
    {
        try
        {
            return check();
        }
        catch (Exception error)
        {
            return error.GetType().Name + ": " + error.Message;
        }
    }
}
