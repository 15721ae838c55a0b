using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

public static partial class InteropNativeReferenceCall
{
    /// <summary>
    /// Calls the native method whose MethodInfo pointer the generated type keeps in the named
    /// field. Wrappers pass their object pointer, strings a native string, IntPtr values pass
    /// through and other values pass the address of their boxed data, pinned for the call. A
    /// native exception is raised as Il2CppException. Construct calls a constructor on the
    /// receiver and returns nothing; Invoke wraps the returned object.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeCore(
        Type declaringType,
        string methodPointerName,
        object? receiver,
        bool virtualDispatch,
        object?[]? arguments,
        bool construct)
    {
        var method = ReadMetadataPointer(declaringType, methodPointerName);
        var target = receiver switch
        {
            null => IntPtr.Zero,
            Il2CppObjectBase wrapper => IL2CPP.Il2CppObjectBaseToPtrNotNull(wrapper),
            _ => throw new ArgumentException("The receiver must be an interop object.", nameof(receiver)),
        };
        if (virtualDispatch && target != IntPtr.Zero)
            method = IL2CPP.il2cpp_object_get_virtual_method(target, method);
        var pins = new List<GCHandle>();
        try
        {
            var count = arguments?.Length ?? 0;
            var slots = stackalloc IntPtr[count];
            for (var index = 0; index < count; index++)
                slots[index] = arguments![index] switch
                {
                    null => IntPtr.Zero,
                    Il2CppObjectBase wrapper => IL2CPP.Il2CppObjectBaseToPtr(wrapper),
                    string text => IL2CPP.ManagedStringToIl2Cpp(text),
                    IntPtr pointer => pointer,
                    var value => Pin(value, pins),
                };
            var exception = IntPtr.Zero;
            var result = IL2CPP.il2cpp_runtime_invoke(method, target, (void**)slots, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
            return construct || result == IntPtr.Zero ? null : new Il2CppObjectBase(result);
        }
        finally
        {
            foreach (var pin in pins)
                pin.Free();
        }
    }

    private static IntPtr Pin(object value, List<GCHandle> pins)
    {
        var handle = GCHandle.Alloc(value, GCHandleType.Pinned);
        pins.Add(handle);
        return handle.AddrOfPinnedObject();
    }
}
