/*
 * Reads the buffer pointer and element count out of a Unity NativeArray or NativeSlice of
 * JobHandle held as raw payload memory, and hands them to NativeJobHandles.CaptureBuffer. The
 * field offsets are resolved once for each constructed container type, in the static constructor
 * of Container<TContainer>. That constructor checks the managed type, the native class and both
 * fields, and turns each field's offset into an offset within the payload. Capture then makes sure
 * the domain, the class pointer and the interop runtime are still the ones seen at resolution
 * before it reads memory through the cached offsets.
 */
#nullable enable
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Startup;
using Runtime = Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

public static class InteropNativeJobContainers
{
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint il2cpp_object_header_size();

    public static unsafe NativeJobHandles.Scope? Capture<TContainer>(nint payload)
    {
        // This early return comes before the payload check and before Layout is touched, so a zero
        // payload returns null without resolving anything while no handles are tracked.
        if (NativeJobHandles.TrackedHandleCount == 0) return null;
        if (payload == nint.Zero)
            throw new ArgumentNullException(nameof(payload));

        // The first access runs Resolve. If Resolve throws, every later access raises
        // TypeInitializationException instead of trying again.
        var layout = Container<TContainer>.Layout;
        // The cached offsets are only valid for the domain, class and runtime seen at resolution,
        // so any mismatch refuses the read.
        if (IL2CPP.il2cpp_domain_get() != layout.Domain ||
            Il2CppClassPointerStore<TContainer>.NativeClassPtr != layout.Class ||
            !ReferenceEquals(Il2CppInteropRuntime.Instance, layout.Runtime))
        {
            throw new NotSupportedException(
                "Native job container layouts cannot survive runtime, domain or class replacement.");
        }

        // The reads are unaligned because nothing here guarantees how the payload pointer is
        // aligned.
        var buffer = Unsafe.ReadUnaligned<nint>((byte*)payload + layout.BufferOffset);
        var length = Unsafe.ReadUnaligned<int>((byte*)payload + layout.LengthOffset);
        return NativeJobHandles.CaptureBuffer(buffer, length);
    }

    /// <summary>
    /// Looks up a field by name, requires it to be declared directly on nativeClass with the
    /// expected type kind, and returns its offset within the value payload. The offset IL2CPP
    /// reports counts the object header first, so the header is subtracted.
    /// </summary>
    private static unsafe int ResolveField(
        nint nativeClass,
        string name,
        Runtime.Il2CppTypeEnum kind,
        int fieldSize,
        uint header,
        int payloadSize)
    {
        var field = IL2CPP.il2cpp_class_get_field_from_name(nativeClass, name);
        if (field == nint.Zero)
            throw new MissingFieldException("The native job container field " + name + " is unavailable.");
        // A field whose flags overlap the 0x50 mask is rejected, as is one inherited from another
        // class.
        if (IL2CPP.il2cpp_field_get_parent(field) != nativeClass ||
            (IL2CPP.il2cpp_field_get_flags(field) & 0x50) != 0)
        {
            throw new NotSupportedException(
                "Native job container field " + name + " is not an exact instance field.");
        }

        var type = IL2CPP.il2cpp_field_get_type(field);
        if (type == nint.Zero ||
            IL2CPP.il2cpp_type_is_byref(type) ||
            IL2CPP.il2cpp_type_get_type(type) != (byte)kind)
        {
            throw new NotSupportedException(
                "Native job container field " + name + " has an incompatible type.");
        }

        // For a pointer field, Data of the type struct points to the pointee type, which must be a
        // non-by-ref void.
        if (kind == Runtime.Il2CppTypeEnum.IL2CPP_TYPE_PTR)
        {
            var pointer = Runtime.UnityVersionHandler.Wrap((Runtime.Il2CppTypeStruct*)type);
            if (pointer.ValueType || pointer.Data == nint.Zero)
                throw new NotSupportedException("The native job container buffer must be a void pointer.");
            var target = Runtime.UnityVersionHandler.Wrap((Runtime.Il2CppTypeStruct*)pointer.Data);
            if (target.ByRef || target.Type != Runtime.Il2CppTypeEnum.IL2CPP_TYPE_VOID)
                throw new NotSupportedException("The native job container buffer must point to void.");
        }

        // Example with header 16 and payloadSize 16: m_Buffer at 16 with size 8 gives 16-16+8=8 ≤
        // 16 and returns 0, and m_Length at 24 with size 4 gives 12 ≤ 16 and returns 8. The sum is
        // done in ulong so it cannot wrap.
        var offset = IL2CPP.il2cpp_field_get_offset(field);
        if (offset < header || offset > int.MaxValue ||
            (ulong)offset - header + (uint)fieldSize > (uint)payloadSize)
        {
            throw new NotSupportedException(
                "Native job container field " + name + " lies outside its value payload.");
        }
        return checked((int)(offset - header));
    }

    private readonly record struct ContainerLayout(
        Il2CppInteropRuntime Runtime,
        nint Domain,
        nint Class,
        int BufferOffset,
        int LengthOffset);

    /// <summary>
    /// One instance per container type, so the layout of each TContainer is resolved at most once.
    /// </summary>
    private static class Container<TContainer>
    {
        internal static readonly ContainerLayout Layout;

        static Container()
        {
            Layout = Resolve();
        }

        private static ContainerLayout Resolve()
        {
            var managed = typeof(TContainer);
            // Only the exact generic definitions from UnityEngine.CoreModule are accepted, checked
            // by full name and assembly name.
            if (!managed.IsConstructedGenericType || managed.ContainsGenericParameters ||
                managed.Assembly.GetName().Name != "UnityEngine.CoreModule" ||
                (managed.GetGenericTypeDefinition().FullName
                    is not ("Unity.Collections.NativeArray`1"
                        or "Unity.Collections.NativeSlice`1")))
            {
                throw new NotSupportedException(
                    "Job container capture requires an exact Unity NativeArray or NativeSlice wrapper.");
            }
            var arguments = managed.GetGenericArguments();
            if (arguments.Length != 1 ||
                arguments[0].FullName != "Unity.Jobs.JobHandle" ||
                arguments[0].Assembly.GetName().Name != "UnityEngine.CoreModule")
            {
                throw new NotSupportedException(
                    "Job container capture requires the exact Unity JobHandle element type.");
            }

            var runtime = Il2CppInteropRuntime.Instance;
            var domain = IL2CPP.il2cpp_domain_get();
            if (domain == nint.Zero)
                throw new InvalidOperationException("No active IL2CPP domain is available.");
            var nativeClass = Il2CppClassPointerStore<TContainer>.NativeClassPtr;
            if (nativeClass == nint.Zero || !IL2CPP.il2cpp_class_is_valuetype(nativeClass) ||
                !IL2CPP.il2cpp_class_is_inflated(nativeClass))
            {
                throw new NotSupportedException(
                    "Job container capture requires an exact constructed native value type.");
            }

            uint alignment = 0;
            // The header plus the payload must fit inside the boxed instance size, or the offset
            // bounds checks in ResolveField would mean nothing.
            var payloadSize = IL2CPP.il2cpp_class_value_size(nativeClass, ref alignment);
            var header = il2cpp_object_header_size();
            if (payloadSize <= 0 || header == 0 ||
                (ulong)header + (uint)payloadSize > IL2CPP.il2cpp_class_instance_size(nativeClass))
            {
                throw new NotSupportedException(
                    "The native job container has no bounded boxed payload layout.");
            }

            // Both offsets must lie inside the same payload, and Capture reads nint.Size bytes at
            // one and 4 bytes at the other.
            var bufferOffset = ResolveField(
                nativeClass, "m_Buffer", Runtime.Il2CppTypeEnum.IL2CPP_TYPE_PTR,
                nint.Size, header, payloadSize);
            var lengthOffset = ResolveField(
                nativeClass, "m_Length", Runtime.Il2CppTypeEnum.IL2CPP_TYPE_I4, 4,
                header, payloadSize);
            return new(runtime, domain, nativeClass, bufferOffset, lengthOffset);
        }
    }
}
