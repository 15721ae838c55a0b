// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeScreenInfo): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

/// <summary>A display as the engine describes it: handle, size, refresh rate, work area and name.</summary>
public partial struct NativeScreenInfo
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
    public string? Name;
}
