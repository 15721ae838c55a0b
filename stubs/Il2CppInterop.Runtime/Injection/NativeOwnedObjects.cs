// Stand-in for Il2CppInterop.Runtime fork (gives managed-made engine wrappers their native object): helper of the *InitializeOwned stand-ins.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

internal static unsafe partial class NativeOwnedObjects
{
    /// <summary>Creates the native object through the engine's create call and stores it in the wrapper's m_Ptr.</summary>
    internal static void Initialize(Il2CppObjectBase value, string createCall)
    {
        ArgumentNullException.ThrowIfNull(value);
        var create = IL2CPP.il2cpp_resolve_icall(createCall);
        if (create == 0)
            throw new EntryPointNotFoundException("The engine has no internal call " + createCall + ".");
        var native = ((delegate* unmanaged[Cdecl]<nint>)create)();
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        if (value.GetType().GetField("m_Ptr", flags) is { } field)
            field.SetValue(value, native);
        else if (value.GetType().GetProperty("m_Ptr", flags) is { CanWrite: true } property)
            property.SetValue(value, native);
        else
            throw new MissingMemberException(value.GetType().FullName, "m_Ptr");
    }
}
