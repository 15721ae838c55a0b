// Stand-in for Il2CppInterop.Common (Il2CppInterop.Common.XrefScans.XrefInstance): only the members Dortelio calls.
namespace Il2CppInterop.Common.XrefScans;

/// <summary>One cross-reference found in native code: what it points to and where it was found.</summary>
public readonly partial struct XrefInstance
{
    public XrefInstance(XrefType type, IntPtr pointer, IntPtr foundAt)
    {
        Type = type;
        Pointer = pointer;
        FoundAt = foundAt;
    }

    public XrefType Type { get; }

    public IntPtr Pointer { get; }

    public IntPtr FoundAt { get; }
}
