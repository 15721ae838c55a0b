// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeScreenCalls): only the members Dortelio calls.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>The engine's screen internal calls, found by name through il2cpp_resolve_icall.</summary>
public static unsafe partial class NativeScreenCalls
{
    public static NativeScreenInfo GetMainWindowDisplayInfo(Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        DisplayInfo native;
        ((delegate* unmanaged[Cdecl]<DisplayInfo*, void>)Call("UnityEngine.Screen::GetMainWindowDisplayInfo_Injected"))(&native);
        return new NativeScreenInfo
        {
            Handle = native.Handle,
            Width = native.Width,
            Height = native.Height,
            RefreshNumerator = native.RefreshNumerator,
            RefreshDenominator = native.RefreshDenominator,
            WorkX = native.WorkX,
            WorkY = native.WorkY,
            WorkWidth = native.WorkWidth,
            WorkHeight = native.WorkHeight,
            Name = IL2CPP.Il2CppStringToManaged(native.Name)
        };
    }

    /// <summary>Starts moving the main window to the display; gives the engine's operation object.</summary>
    public static T? MoveMainWindow<T>(NativeScreenInfo display, int x, int y, Func<Il2CppObjectBase, Exception> exceptionFactory)
        where T : Il2CppObjectBase
    {
        var native = new DisplayInfo
        {
            Handle = display.Handle,
            Width = display.Width,
            Height = display.Height,
            RefreshNumerator = display.RefreshNumerator,
            RefreshDenominator = display.RefreshDenominator,
            WorkX = display.WorkX,
            WorkY = display.WorkY,
            WorkWidth = display.WorkWidth,
            WorkHeight = display.WorkHeight,
            Name = IL2CPP.ManagedStringToIl2Cpp(display.Name)
        };
        var position = stackalloc int[] { x, y };
        var operation = ((delegate* unmanaged[Cdecl]<DisplayInfo*, int*, nint>)Call("UnityEngine.Screen::MoveMainWindowImpl_Injected"))(&native, position);
        return IL2CPP.PointerToValueGeneric<T>(operation, false, false);
    }

    /// <summary>The engine fills an engine list of displays; the stand-in runtime has no engine lists to hand it.</summary>
    public static void GetDisplayLayout<T>(List<T> list, Func<NativeScreenInfo, T> convert, Func<Il2CppObjectBase, Exception> exceptionFactory)
        where T : struct =>
        throw new NotSupportedException("Reading the display layout needs the engine's own display list.");

    private static nint Call(string name)
    {
        var pointer = IL2CPP.il2cpp_resolve_icall(name);
        return pointer != 0 ? pointer : throw new EntryPointNotFoundException("The engine has no internal call " + name + ".");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayInfo
    {
        public ulong Handle;
        public int Width;
        public int Height;
        public uint RefreshNumerator;
        public uint RefreshDenominator;
        public int WorkX;
        public int WorkY;
        public int WorkWidth;
        public int WorkHeight;
        public nint Name;
    }
}
