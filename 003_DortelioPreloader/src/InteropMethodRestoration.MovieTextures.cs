/*
 * Restores a native MovieTexture wrapper and a MuscleHandle array adapter by emitting IL into
 * generated wrapper types. PrepareMovieTextureBindings collects eleven restored bodies per wrapper
 * into the shared movieTextureBindings list and records their dependencies.
 * MarkUnavailableMovieTextureContracts and BindMovieTextureBodies only read that list, so they act
 * on nothing until preparation has run. BindMovieTextureBodies validates each body, wraps it in a
 * static dispatcher and appends delegate construction plus a runtime BindBodies call to the
 * wrapper's class initializer. TryRestoreMuscleHandles replaces one internal call with a managed
 * adapter, but only when the source and wrapper match an exact shape.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Registers a binding only when the AudioModule wrapper exists and the runtime reports its
    /// original type as prepared; otherwise nothing is recorded and later steps skip it.
    /// </summary>
    private void PrepareMovieTextureBindings(InteropRewriteContext context)
    {
        var audio = context.TryGetAssemblyByName("UnityEngine.AudioModule");
        var owner = audio?.TryGetTypeByName("UnityEngine.MovieTexture");
        if (owner is null || !InteropNativeMovieTextureType.IsPrepared(owner.OriginalType!))
            return;
        // Single throws if the original assembly or type is missing or appears more than once, so
        // preparation fails loudly instead of binding the wrong definition.
        var original = context.UnityAssemblies.Assemblies
            .Single(candidate => candidate.Name == "UnityEngine.AudioModule").ManifestModule!.GetAllTypes()
            .Single(type => type.FullName == "UnityEngine.MovieTexture");
        // Slot index maps to a fixed token offset, so index 0 matches 0x06000146 and index 10
        // matches 0x06000150. A slot with no pending body keeps a null Target, which later steps
        // treat as unavailable.
        var bodies = Enumerable.Range(0, 11).Select(index =>
        {
            var current = pendingBodies.SingleOrDefault(item => item.Type == owner &&
                item.Original.MetadataToken.ToInt32() == unchecked((int)(0x06000146u + index)));
            return (current.Target, current.Entry);
        }).ToArray();
        movieTextureBindings.Add(new MovieTextureBinding(owner, original, bodies));
        // Slot 1 is the one later required to be the restored reference initializer. The other
        // present targets are recorded as its dependencies, so they are tied to it.
        if (bodies[1].Target is not null)
            movieTextureDependencies.Add(bodies[1].Target!, bodies.Where((method, index) => index != 1 && method.Target is not null)
                .Select(method => method.Target!).ToArray());
    }

    /// <summary>
    /// Downgrades the slot-1 outcome from fully translated to partial when any of the eleven slots
    /// lacks a restored target, because construction cannot be bound without all of them.
    /// </summary>
    private void MarkUnavailableMovieTextureContracts()
    {
        foreach (var binding in movieTextureBindings)
            if (binding.Methods[1].Entry?.Outcome == "managed-body-translated" && binding.Methods.Any(method => method.Target is null))
                binding.Methods[1].Entry!.Set("managed-body-partial", "native-movie-texture-bodies-unavailable",
                    "Native MovieTexture requires all eleven original method bodies before construction or callback binding.");
    }

    /// <summary>
    /// For each binding, reopens the wrapper's finished static constructor and appends either a
    /// throwing body or the delegate wiring, then restores the final ret.
    /// </summary>
    private void BindMovieTextureBodies()
    {
        if (movieTextureBindings.Count == 0)
            return;
        var bindBodies = InteropNativeMovieTextureType.RequireRuntimeMethod("BindBodies");
        foreach (var binding in movieTextureBindings)
        {
            var owner = binding.Owner;
            var imports = owner.AssemblyContext.Imports;
            var importer = imports.Module.DefaultImporter;
            var types = new InteropUnstripTypeResolver(owner.AssemblyContext.GlobalContext, imports);
            var initializer = owner.NewType.GetOrCreateStaticConstructor().CilMethodBody?.Instructions;
            // The appended code relies on the constructor ending in ret. That ret is removed next
            // and re-emitted after the new instructions, so code never runs past it.
            if (initializer is null || initializer.Count == 0 || initializer[^1].OpCode.Code != CilCode.Ret)
                throw new InvalidOperationException("The MovieTexture wrapper has no completed class initializer.");
            // Clearing beforefieldinit makes the CLR run the initializer at first access to the
            // type, so the binding or the exception happens at a predictable point.
            owner.NewType.IsBeforeFieldInit = false;
            initializer.RemoveAt(initializer.Count - 1);
            TypeSignature wrapperType = owner.NewType.ToTypeSignature();
            var unit = imports.Module.CorLibTypeFactory.Void;
            var boolean = imports.Module.CorLibTypeFactory.Boolean;
            var objectType = importer.ImportTypeSignature(typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase));
            // If any slot is missing or not fully translated, the initializer throws
            // NotSupportedException. Any use of the wrapper then fails with a type initialization
            // error instead of binding a subset.
            if (binding.Methods.Any(method => method.Target is null || method.Entry?.Outcome != "managed-body-translated"))
            {
                initializer.Add(CilOpCodes.Ldstr,
                    "Native MovieTexture is unavailable because its original bodies or dependencies could not be restored.");
                initializer.Add(CilOpCodes.Newobj,
                    importer.ImportMethod(typeof(NotSupportedException).GetConstructor([typeof(string)])!));
                initializer.Add(CilOpCodes.Throw);
                continue;
            }
            // The class pointer is pushed first and stays on the stack. Each loop pass adds one
            // delegate, so BindBodies receives the pointer followed by eleven delegates in slot
            // order.
            initializer.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef!);
            for (int index = 0; index < binding.Methods.Length; index++)
            {
                var source = binding.Source.Methods[index];
                var target = binding.Methods[index].Target!;
                // Source types are mapped to wrapper-side types. A null result for the return or
                // any parameter aborts, because the expected signature could not be built.
                TypeSignature returnType = types.Resolve(source.Signature!.ReturnType)!;
                TypeSignature[] signatureParameters = [.. source.Signature.ParameterTypes.Select(types.Resolve)];
                if (returnType is null || signatureParameters.Any(argument => argument is null))
                    throw new InvalidOperationException("A MovieTexture callback signature could not be resolved: " + source.FullName);
                var expectedSignature = source.IsStatic
                    ? MethodSignature.CreateStatic(returnType, signatureParameters)
                    : MethodSignature.CreateInstance(returnType, signatureParameters);
                // A target must be declared on this wrapper, be non-generic and match the resolved
                // signature. Slots other than 1 must also keep the source name and attributes.
                // Slot 1 must be the wrapper's restored reference initializer for this source and
                // be a private instance method.
                if (!ReferenceEquals(target.DeclaringType, owner.NewType) || target.GenericParameters.Count != 0 ||
                    !SignatureComparer.Default.Equals(target.Signature, expectedSignature) ||
                    index != 1 && (target.Name != source.Name || target.Attributes != source.Attributes) ||
                    index == 1 && (!ReferenceEquals(owner.TryGetRestoredReferenceInitializer(source), target) ||
                        !target.IsPrivate || target.IsStatic))
                    throw new InvalidOperationException("A restored MovieTexture body differs from its native signature: " + target.FullName);
                // Dispatcher names are unique per slot, for example __MovieTextureDispatch5. A
                // pre-existing method with that name means the wrapper was already processed, so
                // binding aborts instead of adding a duplicate.
                string bridgeName = "__MovieTextureDispatch" + index;
                if (owner.NewType.Methods.Any(method => method.Name == bridgeName))
                    throw new InvalidOperationException("The MovieTexture dispatcher already exists: " + bridgeName);

                // Slot 5 returns the restored value typed as Il2CppObjectBase, which matches its
                // Func<wrapper, Il2CppObjectBase> callback. Every other slot keeps the resolved
                // return type.
                var bridgeReturn = index == 5 ? objectType : returnType;
                // Instance targets become static dispatchers whose first parameter is the wrapper
                // instance. Static targets keep their parameter list unchanged.
                TypeSignature[] bridgeParameters = source.IsStatic ? signatureParameters : [wrapperType, .. signatureParameters];
                var bridge = new MethodDefinition(bridgeName,
                    MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig,
                    MethodSignature.CreateStatic(bridgeReturn, bridgeParameters))
                {
                    CilMethodBody = new CilMethodBody()
                };
                // Each argument is forwarded in order and the target is called directly, so the
                // dispatcher only adapts the calling shape.
                for (int parameter = 0; parameter < bridgeParameters.Length; parameter++)
                    bridge.CilMethodBody.Instructions.Add(CilOpCodes.Ldarg, bridge.Parameters[parameter]);
                bridge.CilMethodBody.Instructions.Add(CilOpCodes.Call, target);
                bridge.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
                owner.NewType.Methods.Add(bridge);
                // The delegate type must match the dispatcher signature. Slot 0 takes no
                // arguments, and slots 5 to 10 return or take a value. Any other slot, including
                // 1, becomes Action<wrapper>.
                TypeSignature callbackType = index switch
                {
                    0 => importer.ImportTypeSignature(typeof(Action)),
                    5 => new GenericInstanceTypeSignature(importer.ImportType(typeof(Func<,>)), false, wrapperType, objectType),
                    6 or 8 or 9 => new GenericInstanceTypeSignature(importer.ImportType(typeof(Func<,>)), false, wrapperType, boolean),
                    7 => new GenericInstanceTypeSignature(importer.ImportType(typeof(Action<,>)), false, wrapperType, boolean),
                    10 => new GenericInstanceTypeSignature(importer.ImportType(typeof(Func<,>)), false, wrapperType, imports.Module.CorLibTypeFactory.Single),
                    _ => new GenericInstanceTypeSignature(importer.ImportType(typeof(Action<>)), false, wrapperType)
                };
                // ldnull, ldftn and newobj with an (object, IntPtr) constructor is the standard
                // CIL pattern for a delegate over a static method with no target object.
                initializer.Add(CilOpCodes.Ldnull);
                initializer.Add(CilOpCodes.Ldftn, bridge);
                initializer.Add(CilOpCodes.Newobj, new MemberReference(callbackType.ToTypeDefOrRef(), ".ctor",
                    MethodSignature.CreateInstance(unit, [imports.Module.CorLibTypeFactory.Object, imports.Module.CorLibTypeFactory.IntPtr])));
            }
            // BindBodies is instantiated with the wrapper type and consumes the stacked pointer
            // and delegates, and then the removed ret is restored.
            initializer.Add(CilOpCodes.Call, importer.ImportMethod(bindBodies).MakeGenericInstanceMethod(wrapperType));
            initializer.Add(CilOpCodes.Ret);
        }
    }

    /// <summary>
    /// Returns false without changing anything unless every condition matches. This includes an
    /// Out-marked array parameter of the type's own value elements and a wrapper with no original
    /// type or class pointer in the same assembly. A false result leaves the method for other
    /// restoration paths.
    /// </summary>
    private static bool TryRestoreMuscleHandles(MethodDefinition source, InteropTypeContext owner, InteropRuntimeReferences imports, InteropRestorationEntry entry)
    {
        if (source.DeclaringModule!.Assembly!.Name != "UnityEngine.AnimationModule" ||
            source.DeclaringType!.FullName != "UnityEngine.Animations.MuscleHandle" || source.Name != "GetMuscleHandles" ||
            source.MetadataToken.ToInt32() != 0x0600062B || source.Attributes != (MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig) ||
            source.ImplAttributes != MethodImplAttributes.InternalCall || source.HasMethodBody ||
            !InteropDelegateContracts.HasStandardConvention(source.Signature!) || source.Signature!.HasThis ||
            source.Signature.GenericParameterCount != 0 || source.GenericParameters.Count != 0 ||
            source.Signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void } ||
            source.Signature.ParameterTypes.Count != 1 || source.Parameters.Count != 1 ||
            source.Signature.ParameterTypes[0] is not SzArrayTypeSignature elementArray ||
            elementArray.BaseType is not TypeDefOrRefSignature elementType || !elementType.IsValueType ||
            elementType.Resolve() != source.DeclaringType ||
            source.Parameters[0].Definition?.Attributes != ParameterAttributes.Out ||
            !source.Parameters[0].Definition!.CustomAttributes.Any(attribute => attribute.Constructor?.DeclaringType?.FullName == "System.Runtime.InteropServices.OutAttribute") ||
            owner.OriginalType is not null || owner.ClassPointerFieldRef is not null || owner.NewType.DeclaringModule != imports.Module ||
            owner.NewType.DeclaringModule!.Assembly!.Name != source.DeclaringModule!.Assembly!.Name ||
            owner.NewType.FullName != source.DeclaringType!.FullName ||
            !HasMuscleHandleArrayLayout(source.DeclaringType!) || !HasMuscleHandleArrayLayout(owner.NewType))
            return false;

        var wrapperElement = owner.NewType.ToTypeSignature();
        // The adapter keeps the source name and attributes. Setting ImplAttributes to 0 drops
        // InternalCall, so the CLR runs the IL body below instead of looking for a native entry.
        var adapter = new MethodDefinition(source.Name!, source.Attributes, MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void))
        {
            ImplAttributes = 0,
            CilMethodBody = new CilMethodBody()
        };
        // The single parameter becomes an array of the wrapper element, with the source
        // parameter's name and Out attributes copied.
        InteropMethodDeclarations.AddParameter(adapter, new SzArrayTypeSignature(wrapperElement), source.Parameters[0].Name, source.Parameters[0].Definition!.Attributes);
        // The body forwards argument 0 to InteropMuscleHandleSupport.GetMuscleHandles closed over
        // the wrapper element type.
        var runtimeBridge = imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropMuscleHandleSupport).GetMethod(nameof(InteropMuscleHandleSupport.GetMuscleHandles))!).MakeGenericInstanceMethod(wrapperElement);
        adapter.CilMethodBody.Instructions.Add(CilOpCodes.Ldarg_0);
        adapter.CilMethodBody.Instructions.Add(CilOpCodes.Call, runtimeBridge);
        adapter.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
        owner.NewType.Methods.Add(adapter);
        // Registering the adapter against the source lets other restoration code resolve calls to
        // the original method to this managed replacement.
        owner.AddRestoredManagedMethod(source, adapter);
        entry.Set("managed-array-adapter", null, "CLR MuscleHandle[] enumeration with managed bounds preflight; no native array identity or internal call.");
        return true;
    }

    /// <summary>
    /// Accepts only a non-generic sequential struct that is 8 bytes by layout: a HumanPartDof at
    /// offset 0 and an int32 dof at offset 4. An explicit ClassSize must be 0 or 8 and packing 0, 4
    /// or 8.
    /// </summary>
    private static bool HasMuscleHandleArrayLayout(TypeDefinition type)
    {
        if (!type.IsValueType || type.IsEnum || !type.IsSequentialLayout || type.GenericParameters.Count != 0 ||
            type.ClassLayout is not (null or { PackingSize: 0 or 4 or 8, ClassSize: 0 or 8 }))
            return false;
        // Static fields are ignored, so only the two instance fields define the element layout,
        // and marshaling or RVA data on them rejects the type.
        var fields = type.Fields.Where(field => !field.IsStatic).ToArray();
        if (fields.Length != 2 || fields[0].Name != "<humanPartDof>k__BackingField" ||
            fields[1].Name != "<dof>k__BackingField" || fields[0].FieldOffset is not (null or 0) ||
            fields[1].FieldOffset is not (null or 4) ||
            fields.Any(field => field.HasFieldMarshal || field.FieldRva is not null) ||
            fields[1].Signature?.FieldType is not CorLibTypeSignature { ElementType: ElementType.I4 } ||
            fields[0].Signature?.FieldType is not TypeDefOrRefSignature valueType || !valueType.IsValueType ||
            valueType.Resolve() is not { IsEnum: true, FullName: "UnityEngine.HumanPartDof" } valueDefinition ||
            valueDefinition.DeclaringModule != type.DeclaringModule || valueDefinition.GenericParameters.Count != 0)
            return false;
        // HumanPartDof counts only if it is a non-generic enum in the same module whose sole
        // instance field is an int32 value__, keeping the first field at 4 bytes.
        var backing = valueDefinition.Fields.Where(field => !field.IsStatic).ToArray();
        return backing.Length == 1 && backing[0].Name == "value__" &&
            backing[0].Signature?.FieldType is CorLibTypeSignature { ElementType: ElementType.I4 };
    }
}
