/*
 * Exposes the particle record Unity passes to a particle-system job as typed views, and guards
 * every read with a check that the managed struct definitions and the IL2CPP runtime agree byte
 * for byte. Read runs RequireLayout before reinterpreting the raw pointer. RequireLayout validates
 * sizes, explicit layouts, class identities and each field's offset and type, then caches the
 * native class pointer in a static so later calls only compare it. The view copies the 256-byte
 * record, but its spans and vector views still point into Unity's buffers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;

namespace Dortelio.Jobs;

using NativeListData = UnityEngine.ParticleSystemJobs.NativeListData;

/// <summary>
/// A non-owning view over Unity's unmanaged particle-additional data.
/// The borrowed storage is deliberately scoped to one synchronous callback.
/// </summary>
public readonly ref struct ParticleJobData
{
    private readonly NativeParticleData _data;
    /// <summary>
    /// Zero until the first full layout check succeeds, then the validated native class pointer;
    /// read with Volatile outside the lock and written only after all checks pass.
    /// </summary>
    private static nint _particleClass;
    private static readonly object LayoutGate = new();

    /// <summary>
    /// The record is copied into the field, so the scoped in parameter never escapes the
    /// constructor.
    /// </summary>
    internal ParticleJobData(scoped in NativeParticleData data) => _data = data;

    public int Count => _data.count;
    public ParticleVector3Data Positions => new(in _data.positions, Count);
    public ParticleVector3Data Velocities => new(in _data.velocities, Count);
    public ParticleVector3Data AxisOfRotations => new(in _data.axisOfRotations, Count);
    public ParticleVector3Data Rotations => new(in _data.rotations, Count);
    public ParticleVector3Data RotationalSpeeds => new(in _data.rotationalSpeeds, Count);
    public ParticleVector3Data Sizes => new(in _data.sizes, Count);
    public Span<Color32> StartColors => Borrow<Color32>(_data.startColors, Count);
    public Span<float> AliveTimePercent => Borrow<float>(_data.aliveTimePercent, Count);
    public Span<float> InverseStartLifetimes => Borrow<float>(_data.inverseStartLifetimes, Count);
    public Span<uint> RandomSeeds => Borrow<uint>(_data.randomSeeds, Count);
    public ParticleVector4Data CustomData1 => new(in _data.customData1, Count);
    public ParticleVector4Data CustomData2 => new(in _data.customData2, Count);
    public Span<int> MeshIndices => Borrow<int>(_data.meshIndices, Count);

    /// <summary>
    /// Views the record Unity hands a particle job as its additional data, once the layout check has
    /// passed.
    /// </summary>
    internal static unsafe ParticleJobData Read(nint additionalData)
    {
        // The layout check must come before the cast, because the dereference below relies on
        // NativeParticleData matching Unity's 256-byte record.
        RequireLayout();
        if (additionalData == nint.Zero)
            throw new InvalidOperationException("Unity supplied no particle job data.");
        return new ParticleJobData(in *(NativeParticleData*)additionalData);
    }

    /// <summary>
    /// Wraps a raw stream pointer as a span of length elements; a null pointer or a zero count
    /// gives an empty span instead of a span over address zero, and a negative length makes the
    /// Span constructor throw.
    /// </summary>
    private static unsafe Span<T> Borrow<T>(nint pointer, int length)
        where T : unmanaged
    {
        if (pointer == nint.Zero || length == 0) return Span<T>.Empty;
        return new Span<T>(pointer.ToPointer(), length);
    }

    private static unsafe void RequireLayout()
    {
        // Fast path without the lock: once a class pointer is cached, the check reduces to
        // confirming the interop store still reports that same class, and throws if it does not.
        var cached = Volatile.Read(in _particleClass);
        if (cached != nint.Zero)
        {
            if (cached != Il2CppClassPointerStore<NativeParticleData>.NativeClassPtr)
                throw new NotSupportedException("The particle data native class identity has changed.");
            return;
        }
        lock (LayoutGate)
        {
            // Read again under the lock because another thread may have finished validation
            // between the volatile read and entering LayoutGate.
            cached = _particleClass;
            if (cached != nint.Zero)
            {
                if (cached != Il2CppClassPointerStore<NativeParticleData>.NativeClassPtr)
                    throw new NotSupportedException("The particle data native class identity has changed.");
                return;
            }
            // Managed-side checks: a 64-bit process, the record at 256 bytes, Array3 at 24 (three
            // 8-byte pointers), Array4 at 32 (four pointers), NativeListData at 16 and Color32 at
            // 4, with the three particle types declared with explicit layout.
            if (nint.Size != 8 || sizeof(NativeParticleData) != 256 ||
                sizeof(NativeParticleData.Array3) != 24 ||
                sizeof(NativeParticleData.Array4) != 32 ||
                sizeof(NativeListData) != 16 || sizeof(Color32) != 4 ||
                !typeof(NativeParticleData).IsExplicitLayout ||
                !typeof(NativeParticleData.Array3).IsExplicitLayout ||
                !typeof(NativeParticleData.Array4).IsExplicitLayout)
                throw new NotSupportedException(
                    "The CLR particle data layout differs from Unity 2022.2.16 x64.");
            // NativeListData must hold a pointer at 0 and two ints at 8 and 12, filling its 16
            // bytes exactly.
            RequireManagedField<NativeListData>(nameof(NativeListData.system), 0, typeof(nint));
            RequireManagedField<NativeListData>(nameof(NativeListData.length), 8, typeof(int));
            RequireManagedField<NativeListData>(nameof(NativeListData.capacity), 12, typeof(int));
            var particleClass = Il2CppClassPointerStore<NativeParticleData>.NativeClassPtr;
            var array3Class = Il2CppClassPointerStore<NativeParticleData.Array3>.NativeClassPtr;
            var array4Class = Il2CppClassPointerStore<NativeParticleData.Array4>.NativeClassPtr;
            var colorClass = Il2CppClassPointerStore<Color32>.NativeClassPtr;
            // Each class pointer from the interop store must be non-zero and equal to the class
            // IL2CPP resolves by assembly, namespace and name, with Array3 and Array4 looked up as
            // nested types of the particle class.
            if (particleClass == nint.Zero ||
                particleClass != IL2CPP.GetIl2CppClass(
                    "UnityEngine.ParticleSystemModule.dll",
                    "UnityEngine.ParticleSystemJobs",
                    nameof(NativeParticleData)) ||
                array3Class == nint.Zero ||
                array3Class != IL2CPP.GetIl2CppNestedType(
                    particleClass, nameof(NativeParticleData.Array3)) ||
                array4Class == nint.Zero ||
                array4Class != IL2CPP.GetIl2CppNestedType(
                    particleClass, nameof(NativeParticleData.Array4)) ||
                colorClass == nint.Zero ||
                colorClass != IL2CPP.GetIl2CppClass(
                    "UnityEngine.CoreModule.dll", "UnityEngine", nameof(Color32)))
                throw new NotSupportedException(
                    "Particle data native class identities do not match the SDK.");
            // Native sizes must equal the managed ones, with 8-byte alignment for the particle
            // types and 4-byte alignment for Color32.
            RequireNativeSize(particleClass, 256, 8);
            RequireNativeSize(array3Class, 24, 8);
            RequireNativeSize(array4Class, 32, 8);
            RequireNativeSize(colorClass, 4, 4);
            // count sits at offset 0; bytes 4 to 7 belong to no checked field, so the first stream
            // starts at 8.
            RequireField<NativeParticleData>(particleClass, nameof(NativeParticleData.count),
                0, typeof(int), Il2CppClassPointerStore<int>.NativeClassPtr);
            // Six Array3 fields follow back to back, 24 bytes each: slot n sits at 8 + n*24, so
            // sizes (slot 5) is at 128 and the block ends at 152.
            foreach (var (name, slot) in new[]
            {
                (nameof(NativeParticleData.positions), 0),
                (nameof(NativeParticleData.velocities), 1),
                (nameof(NativeParticleData.axisOfRotations), 2),
                (nameof(NativeParticleData.rotations), 3),
                (nameof(NativeParticleData.rotationalSpeeds), 4),
                (nameof(NativeParticleData.sizes), 5),
            })
                RequireField<NativeParticleData>(particleClass, name, 8 + slot * 24,
                    typeof(NativeParticleData.Array3), array3Class);
            // Four raw pointers follow at 152 + n*8, that is 152, 160, 168 and 176;
            // IL2CPP_TYPE_VOID requires each native field to be a void pointer, matching the nint
            // on the managed side.
            foreach (var (name, slot) in new[]
            {
                (nameof(NativeParticleData.startColors), 0),
                (nameof(NativeParticleData.aliveTimePercent), 1),
                (nameof(NativeParticleData.inverseStartLifetimes), 2),
                (nameof(NativeParticleData.randomSeeds), 3),
            })
                RequireField<NativeParticleData>(particleClass, name, 152 + slot * 8,
                    typeof(nint), nint.Zero, Il2CppTypeEnum.IL2CPP_TYPE_VOID);
            // The two Array4 blocks take 32 bytes each, 184 to 216 and 216 to 248, leaving the
            // void pointer meshIndices at 248 to end the record at exactly 256.
            RequireField<NativeParticleData>(particleClass, nameof(NativeParticleData.customData1),
                184, typeof(NativeParticleData.Array4), array4Class);
            RequireField<NativeParticleData>(particleClass, nameof(NativeParticleData.customData2),
                216, typeof(NativeParticleData.Array4), array4Class);
            RequireField<NativeParticleData>(particleClass, nameof(NativeParticleData.meshIndices),
                248, typeof(nint), nint.Zero, Il2CppTypeEnum.IL2CPP_TYPE_VOID);
            // Each component is a float pointer at slot*8; only Array4 has w at 24, so the slot <
            // 3 test skips it for Array3.
            foreach (var (name, slot) in new[] { ("x", 0), ("y", 1), ("z", 2), ("w", 3) })
            {
                if (slot < 3)
                    RequireField<NativeParticleData.Array3>(
                        array3Class, name, slot * 8, typeof(nint), nint.Zero, Il2CppTypeEnum.IL2CPP_TYPE_R4);
                RequireField<NativeParticleData.Array4>(
                    array4Class, name, slot * 8, typeof(nint), nint.Zero, Il2CppTypeEnum.IL2CPP_TYPE_R4);
            }
            foreach (var (name, slot) in new[] { ("r", 0), ("g", 1), ("b", 2), ("a", 3) })
                RequireField<Color32>(colorClass, name, slot, typeof(byte),
                    Il2CppClassPointerStore<byte>.NativeClassPtr);
            // Published only after every check passed; a failing check throws with the field still
            // zero, so the next call repeats the validation and throws again.
            Volatile.Write(ref _particleClass, particleClass);
        }
    }

    /// <summary>
    /// Requires a value type holding no managed references, whose value size and array element size
    /// both equal size and whose reported alignment equals expectedAlignment.
    /// </summary>
    private static void RequireNativeSize(nint type, int size, uint expectedAlignment)
    {
        uint alignment = 0;
        if (!IL2CPP.il2cpp_class_is_valuetype(type) ||
            IL2CPP.il2cpp_class_has_references(type) ||
            IL2CPP.il2cpp_class_value_size(type, ref alignment) != size ||
            alignment != expectedAlignment ||
            IL2CPP.il2cpp_class_array_element_size(type) != size)
            throw new NotSupportedException(
                "The native particle value layout differs from the SDK.");
    }

    /// <summary>
    /// Checks the managed side by reflection: an instance field of that name, public or not, must
    /// exist with exactly fieldType at the offset Marshal.OffsetOf reports.
    /// </summary>
    private static void RequireManagedField<T>(
        string name,
        int offset,
        Type fieldType)
        where T : struct
    {
        var field = typeof(T).GetField(
            name,
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic);
        if (field is null || field.FieldType != fieldType ||
            Marshal.OffsetOf<T>(name) != new nint(offset))
            throw new NotSupportedException(
                "The CLR particle field layout differs from the SDK: " +
                typeof(T).Name + "." + name);
    }

    /// <summary>
    /// Validates one field on both sides; native offsets are compared as 16 + offset, so sizes at
    /// managed 128 must report 144. With pointerElement left at IL2CPP_TYPE_END the native field's
    /// class must equal nativeFieldClass; otherwise the field must be a pointer to pointerElement.
    /// </summary>
    private static unsafe void RequireField<T>(
        nint type,
        string name,
        int offset,
        Type managedFieldType,
        nint nativeFieldClass,
        Il2CppTypeEnum pointerElement = Il2CppTypeEnum.IL2CPP_TYPE_END)
        where T : struct
    {
        RequireManagedField<T>(name, offset, managedFieldType);
        var info = IL2CPP.il2cpp_class_get_field_from_name(type, name);
        // 0x0010 is the ECMA-335 static field attribute, so a static field of that name is
        // rejected.
        if (info == nint.Zero ||
            (IL2CPP.il2cpp_field_get_flags(info) & 0x0010) != 0 ||
            IL2CPP.il2cpp_field_get_offset(info) != 16 + offset)
            throw new NotSupportedException(
                "The native particle field offset differs from the SDK: " +
                typeof(T).Name + "." + name);
        var fieldType = IL2CPP.il2cpp_field_get_type(info);
        if (fieldType == nint.Zero || IL2CPP.il2cpp_type_is_byref(fieldType))
            throw new NotSupportedException(
                "The native particle field type differs from the SDK: " +
                typeof(T).Name + "." + name);
        if (pointerElement == Il2CppTypeEnum.IL2CPP_TYPE_END)
        {
            if (nativeFieldClass == nint.Zero ||
                IL2CPP.il2cpp_class_from_type(fieldType) != nativeFieldClass)
                throw new NotSupportedException(
                    "The native particle field class differs from the SDK: " +
                    typeof(T).Name + "." + name);
            return;
        }
        // For a pointer type, Data is read as the element's own type record; the field type must
        // be a non-value pointer with non-null Data before that element is unwrapped and compared.
        var wrappedFieldType = UnityVersionHandler.Wrap(
            (Il2CppTypeStruct*)fieldType);
        if (wrappedFieldType.ValueType ||
            wrappedFieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_PTR ||
            wrappedFieldType.Data == nint.Zero)
            throw new NotSupportedException(
                "The native particle field is not the expected pointer: " +
                typeof(T).Name + "." + name);
        var element = UnityVersionHandler.Wrap(
            (Il2CppTypeStruct*)wrappedFieldType.Data);
        if (element.ByRef || element.Type != pointerElement)
            throw new NotSupportedException(
                "The native particle pointer element differs from the SDK: " +
                typeof(T).Name + "." + name);
    }
}
