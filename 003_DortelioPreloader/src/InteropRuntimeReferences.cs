using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Dortelio.Preloader;

/// <summary>
/// The Il2CppInterop.Runtime types and methods that generated code calls, imported once into one
/// generated module. Method references are made on first use.
/// </summary>
internal sealed class InteropRuntimeReferences
{
    internal InteropRuntimeReferences(ModuleDefinition module, InteropRewriteContext context)
    {
        Module = module;
        var importer = module.DefaultImporter;
        var factory = module.CorLibTypeFactory;
        // The generic array types are imported open. They are closed per element type by
        // Il2CppInstance.
        Il2CppObjectBase = importer.ImportTypeSignature(typeof(Il2CppObjectBase));
        Il2CppStructArray = importer.ImportTypeSignature(typeof(Il2CppStructArray<>));
        Il2CppReferenceArray = importer.ImportTypeSignature(typeof(Il2CppReferenceArray<>));
        Il2CppStringArray = importer.ImportTypeSignature(typeof(Il2CppStringArray));
        Il2CppArrayBase = importer.ImportTypeSignature(typeof(Il2CppArrayBase<>));
        Il2CppClassPointerStore = importer.ImportTypeSignature(typeof(Il2CppClassPointerStore<>));
        Il2Cpp = importer.ImportTypeSignature(typeof(IL2CPP));

        // Reflection and import run only on first Value. GetMethod needs the name to match exactly
        // one public method, or it throws or returns null.
        Lazy<IMethodDefOrRef> Import(Type type, string name) =>
            new(() => (IMethodDefOrRef)importer.ImportMethod(type.GetMethod(name)!));
        Il2CppObjectBase_Cast = Import(typeof(Il2CppObjectBase), nameof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Cast));
        Il2CppObjectBase_TryCast = Import(typeof(Il2CppObjectBase), nameof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.TryCast));
        Il2CppException_RaiseExceptionIfNecessary = Import(typeof(Il2CppException), nameof(Il2CppException.RaiseExceptionIfNecessary));
        IL2CPP_ResolveICall = Import(typeof(IL2CPP), nameof(IL2CPP.ResolveICall));
        IL2CPP_Il2CppObjectBaseToPtr = Import(typeof(IL2CPP), nameof(IL2CPP.Il2CppObjectBaseToPtr));
        IL2CPP_Il2CppObjectBaseToPtrNotNull = Import(typeof(IL2CPP), nameof(IL2CPP.Il2CppObjectBaseToPtrNotNull));
        IL2CPP_il2cpp_object_new = Import(typeof(IL2CPP), nameof(IL2CPP.il2cpp_object_new));
        IL2CPP_il2cpp_object_get_class = Import(typeof(IL2CPP), nameof(IL2CPP.il2cpp_object_get_class));
        IL2CPP_il2cpp_object_get_virtual_method = Import(typeof(IL2CPP), nameof(IL2CPP.il2cpp_object_get_virtual_method));
        IL2CPP_il2cpp_class_get_type = Import(typeof(IL2CPP), nameof(IL2CPP.il2cpp_class_get_type));
        IL2CPP_il2cpp_runtime_class_init = Import(typeof(IL2CPP), nameof(IL2CPP.il2cpp_runtime_class_init));
        IL2CPP_il2cpp_runtime_invoke = Import(typeof(IL2CPP), nameof(IL2CPP.il2cpp_runtime_invoke));

        // Array members are referenced on the generic instance over the element type, with the
        // member signature written over the open type's parameter (!0).
        var element = new GenericParameterSignature(GenericParameterType.Type, 0);
        // The signature factory runs once per element type, so each cached reference gets its own
        // signature object.
        Memoized Member(TypeSignature array, string name, Func<MethodSignature> signature) =>
            new(type => new MemberReference(
                Il2CppInstance(array, type), name, signature()));
        // Both array constructors take the size as Int64, so callers must pass a 64-bit length.
        Il2CppStructArrayctor_size = Member(Il2CppStructArray, ".ctor", () => MethodSignature.CreateInstance(factory.Void, factory.Int64));
        Il2CppRefrenceArrayctor_size = Member(Il2CppReferenceArray, ".ctor", () => MethodSignature.CreateInstance(factory.Void, factory.Int64));
        // The indexer returns !0 and takes an Int32 index. For Il2CppArrayBase<int>, !0 resolves
        // to int on the instance.
        Il2CppArrayBase_get_Item = Member(Il2CppArrayBase, "get_Item", () => MethodSignature.CreateInstance(element, factory.Int32));
        Il2CppArrayBase_set_Item = Member(Il2CppArrayBase, "set_Item", () => MethodSignature.CreateInstance(factory.Void, factory.Int32, element));
        // Il2CppStringArray is not generic, so one lazy reference serves every use instead of a
        // per-element cache.
        Il2CppStringArrayctor_size = new(() => new MemberReference(Il2CppStringArray.ToTypeDefOrRef(), ".ctor",
            MethodSignature.CreateInstance(factory.Void, factory.Int64)));
        // Length is imported from the non-generic Il2CppArrayBase getter, so it needs no element
        // type.
        Il2CppArrayBase_get_Length = new(() => (IMethodDefOrRef)importer.ImportMethod(
            typeof(Il2CppArrayBase).GetProperty(nameof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase.Length))!.GetMethod!));
        // The handle getter lives on the generated Il2CppSystem.RuntimeTypeHandle, so it is
        // referenced by name once the corlib context exists.
        Il2CppSystemRuntimeTypeHandleGetRuntimeTypeHandle = new(() =>
        {
            // context.CorLib is read on first Value, not at construction. The corlib context must
            // therefore be registered before anything requests this reference.
            var handle = importer.ImportType(context.CorLib.GetTypeByName("System.RuntimeTypeHandle").NewType);
            // A static method with one generic parameter and no value parameters, returning the
            // handle type.
            return new MemberReference(handle, "GetRuntimeTypeHandle",
                MethodSignature.CreateStatic(handle.ToTypeSignature(), 1));
        });
    }

    internal ModuleDefinition Module { get; }

    internal TypeSignature Il2CppObjectBase { get; }
    internal TypeSignature Il2CppStructArray { get; }
    internal TypeSignature Il2CppReferenceArray { get; }
    internal TypeSignature Il2CppStringArray { get; }
    internal TypeSignature Il2CppArrayBase { get; }
    internal TypeSignature Il2CppClassPointerStore { get; }
    internal TypeSignature Il2Cpp { get; }

    internal Lazy<IMethodDefOrRef> Il2CppObjectBase_Cast { get; }
    internal Lazy<IMethodDefOrRef> Il2CppObjectBase_TryCast { get; }
    internal Lazy<IMethodDefOrRef> Il2CppException_RaiseExceptionIfNecessary { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_ResolveICall { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_Il2CppObjectBaseToPtr { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_Il2CppObjectBaseToPtrNotNull { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_il2cpp_object_new { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_il2cpp_object_get_class { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_il2cpp_object_get_virtual_method { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_il2cpp_class_get_type { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_il2cpp_runtime_class_init { get; }
    internal Lazy<IMethodDefOrRef> IL2CPP_il2cpp_runtime_invoke { get; }
    internal Lazy<IMethodDefOrRef> Il2CppStringArrayctor_size { get; }
    internal Lazy<IMethodDefOrRef> Il2CppArrayBase_get_Length { get; }
    internal Lazy<IMethodDefOrRef> Il2CppSystemRuntimeTypeHandleGetRuntimeTypeHandle { get; }
    internal Memoized Il2CppStructArrayctor_size { get; }
    /// <summary>The misspelling is kept from Il2CppInterop's generator, whose name callers use.</summary>
    internal Memoized Il2CppRefrenceArrayctor_size { get; }
    internal Memoized Il2CppArrayBase_get_Item { get; }
    internal Memoized Il2CppArrayBase_set_Item { get; }

    /// <summary>
    /// Builds Array&lt;element&gt; as a type specification. It is flagged as a reference type
    /// because these array wrappers are classes.
    /// </summary>
    private static ITypeDefOrRef Il2CppInstance(TypeSignature array, TypeSignature element) =>
        new GenericInstanceTypeSignature(array.ToTypeDefOrRef(), false, element).ToTypeDefOrRef();

    /// <summary>
    /// One method reference per element type; equal signatures share the reference.
    /// </summary>
    internal sealed class Memoized(Func<TypeSignature, IMethodDefOrRef> create)
    {
        /// <summary>
        /// SignatureComparer.Default makes structurally equal signatures from different instances
        /// hit the same entry. Get is not synchronised.
        /// </summary>
        private readonly Dictionary<TypeSignature, IMethodDefOrRef> cache = new(SignatureComparer.Default);

        internal IMethodDefOrRef Get(TypeSignature type)
        {
            if (!cache.TryGetValue(type, out var method))
                cache.Add(type, method = create(type));
            return method;
        }
    }
}
