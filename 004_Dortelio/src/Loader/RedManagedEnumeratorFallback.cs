/*
 * Backs IL2CPP-wrapped managed enumerators. Each wrapper is paired with a ManagedEnumerator that
 * serves Current, MoveNext and Reset. Values are turned into IL2CPP objects: strings by
 * conversion, and primitives through generated boxing methods cached per type.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using RedLoader.Unity.IL2CPP.Utils.Collections;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;

namespace Dortelio.Loader;

internal sealed class RedManagedEnumeratorFallback : IManagedEnumeratorFallback
{
    private static readonly RedManagedEnumeratorFallback Driver = new();
    /// <summary>
    /// ConditionalWeakTable ties each enumerator to its wrapper without keeping the wrapper alive,
    /// and GetValue creates the enumerator on first access only.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppManagedEnumerator, ManagedEnumerator> Enumerators = new();

    private RedManagedEnumeratorFallback()
    {
    }

    internal static IManagedEnumeratorFallback Create() => Driver;

    public Il2CppSystem.Object Current(Il2CppManagedEnumerator wrapper)
        => GetEnumerator(wrapper).Current;

    public bool MoveNext(Il2CppManagedEnumerator wrapper)
        => GetEnumerator(wrapper).MoveNext();

    public void Reset(Il2CppManagedEnumerator wrapper)
        => GetEnumerator(wrapper).Reset();

    private static ManagedEnumerator GetEnumerator(Il2CppManagedEnumerator wrapper)
        => Enumerators.GetValue(wrapper,
            static value => ManagedEnumerator.CreateRedLoader(value.enumerator));

    public Func<object?, Il2CppSystem.Object>? GetValueBoxer(Type t)
    {
        if (Il2CppManagedEnumerator.boxers.TryGetValue(t, out var result))
            return result;

        // On a cache miss, IL is emitted for a method that takes object and returns
        // Il2CppSystem.Object.
        var method = new DynamicMethod(
            $"Il2CppUnbox_{t.FullDescription()}",
            typeof(Il2CppSystem.Object),
            new[] { typeof(object) });
        var generator = method.GetILGenerator();
        var local = generator.DeclareLocal(t);

        var nativeClassPtrField = typeof(Il2CppClassPointerStore<>)
            .MakeGenericType(t)
            .GetField("NativeClassPtr")!;

        // The stack order matches il2cpp_value_box(class pointer, data pointer): the class pointer
        // for t is pushed, then the argument is unboxed into a local whose address is pushed. For
        // t = int and argument 5, the local holds 5 and its address is boxed as an IL2CPP int.
        generator.Emit(OpCodes.Ldsfld, nativeClassPtrField);
        generator.Emit(OpCodes.Ldarg_0);
        generator.Emit(OpCodes.Unbox_Any, t);
        generator.Emit(OpCodes.Stloc, local);
        generator.Emit(OpCodes.Ldloca, local);
        generator.Emit(OpCodes.Call, typeof(IL2CPP).GetMethod("il2cpp_value_box")!);
        // The returned native pointer is wrapped in a new Il2CppSystem.Object.
        generator.Emit(OpCodes.Newobj,
            typeof(Il2CppSystem.Object).GetConstructor(new[] { typeof(nint) })!);
        generator.Emit(OpCodes.Ret);

        result = method.CreateDelegate(
            typeof(Func<object?, Il2CppSystem.Object>)) as Func<object?, Il2CppSystem.Object>;
        // Storing the delegate in boxers means each type is emitted once; later calls return from
        // the lookup at the top.
        Il2CppManagedEnumerator.boxers[t] = result;
        return result;
    }

    public Il2CppSystem.Object? ManagedToIl2CppObject(object? obj)
    {
        // A null argument throws NullReferenceException at GetType. Strings and primitives are
        // converted, and any other type throws NotSupportedException.
        var type = obj!.GetType();
        if (obj is string str)
            return new Il2CppSystem.Object(IL2CPP.ManagedStringToIl2Cpp(str));
        if (type.IsPrimitive)
            return Il2CppManagedEnumerator.GetValueBoxer(type)!(obj);

        throw new NotSupportedException(
            $"Type {type} cannot be converted directly to an Il2Cpp object");
    }
}
