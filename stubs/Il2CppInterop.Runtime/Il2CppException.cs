// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Il2CppException): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

/// <summary>A managed exception that carries a native System.Exception object.</summary>
public partial class Il2CppException : Exception
{
    /// <summary>Marks that <see cref="GetNativeExceptionObject"/> gives the retained native object.</summary>
    public const int NativeIdentityVersion = 1;

    private readonly IntPtr _exception;

    public Il2CppException(IntPtr exception)
        : base("Native exception 0x" + exception.ToInt64().ToString("X"))
    {
        _exception = exception;
    }

    public Il2CppObjectBase GetNativeExceptionObject() =>
        Il2CppObjectBase.FromPointer(_exception) ?? new Il2CppObjectBase(_exception);

    /// <summary>Throws when a native call reported an exception object.</summary>
    public static void RaiseExceptionIfNecessary(IntPtr returnedException)
    {
        if (returnedException != IntPtr.Zero)
            throw new Il2CppException(returnedException);
    }
}
