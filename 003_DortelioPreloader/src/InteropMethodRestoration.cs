/*
 * Rebuilds managed bodies for selected Unity engine methods in generated interop types, replacing
 * native stubs with IL that forwards to helper classes in this preloader. Each Try method first
 * records a rejection on the restoration entry. It then checks the source method, and the interop
 * types it resolves to, against one exact expected shape. On success it emits an adapter,
 * registers it with the owning type context and overwrites the entry with the outcome.
 * AnimationBulkHelper picks the helper name that TryRestoreAnimationBulk needs, and
 * HasAudioHandlerSignature checks the callback delegate taken by the audio provider's handler
 * setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Code.Native;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using AsmResolver.PE.File;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Both the source type and the generated interop type must have exactly this FullName before
    /// any audio provider member is rebuilt.
    /// </summary>
    private const string AudioProviderType = "UnityEngine.Experimental.Audio.AudioSampleProvider";
    /// <summary>
    /// Uses '/' because it is compared against AsmResolver FullName values, which separate nested
    /// types that way; both the handler-setter parameter list and HasAudioHandlerSignature match
    /// against it.
    /// </summary>
    private const string AudioFramesHandlerType = "UnityEngine.Experimental.Audio.AudioSampleProvider/SampleFramesEventNativeFunction";
    private readonly InteropRestorationReport report;
    private Dictionary<MethodDefinition, List<MethodDefinition>>? interfaceImplementations;
    private const string NavMeshModule = "UnityEngine.AIModule";
    private const string NavMeshType = "UnityEngine.AI.NavMesh";
    private const string NavMeshTriangulationType = "UnityEngine.AI.NavMeshTriangulation";
    private const string ParticleTriggerModule = "UnityEngine.ParticleSystemModule";
    private const string ParticleTriggerOwner = "UnityEngine.ParticleSystemExtensionsImpl";
    private const string ParticleTriggerSystem = "UnityEngine.ParticleSystem";
    private const string ParticleTriggerData = "UnityEngine.ParticleSystem+ColliderData";
    private const string ShaderWarmupOwner = "UnityEngine.Experimental.Rendering.ShaderWarmup";
    private const string ShaderWarmupSetup = "UnityEngine.Experimental.Rendering.ShaderWarmupSetup";
    private const string TransitionModule = "UnityEngine.UIElementsModule";
    private const string TransitionInterface = "UnityEngine.UIElements.Experimental.ITransitionAnimations";
    private const string TransitionElement = "UnityEngine.UIElements.VisualElement";
    private const string UQueryModule = "UnityEngine.UIElementsModule";
    private const string UQueryBuilderType = "UnityEngine.UIElements.UQueryBuilder`1";

    /// <summary>
    /// Maps a method from the animation module to a public static generic method name on
    /// InteropAnimationBulkSupport; null, forced non-null, means bulk restoration does not apply.
    /// Example: AnimationStreamHandleUtility.WriteFloats gives "WriteStreamFloats", while ReadInts
    /// on SceneHandleUtility gives "ReadSceneInts".
    /// </summary>
    private static string AnimationBulkHelper(MethodDefinition source)
    {
        if (source.DeclaringModule!.Assembly!.Name != "UnityEngine.AnimationModule") return null!;
        return (source.DeclaringType!.FullName, (string?)source.Name) switch
        {
            ("UnityEngine.Animations.AnimationSceneHandleUtility", "ReadInts") => "ReadSceneInts",
            ("UnityEngine.Animations.AnimationSceneHandleUtility", "ReadFloats") => "ReadSceneFloats",
            ("UnityEngine.Animations.AnimationStreamHandleUtility", "ReadInts") => "ReadStreamInts",
            ("UnityEngine.Animations.AnimationStreamHandleUtility", "ReadFloats") => "ReadStreamFloats",
            ("UnityEngine.Animations.AnimationStreamHandleUtility", "WriteInts") => "WriteStreamInts",
            ("UnityEngine.Animations.AnimationStreamHandleUtility", "WriteFloats") => "WriteStreamFloats",
            _ => null!
        };
    }

    /// <summary>
    /// Returns false whenever the source or its resolved types do not match; the entry then keeps
    /// the rejection recorded at the start.
    /// </summary>
    private static bool TryRestoreAnimationBulk(MethodDefinition source, InteropTypeContext owner,
        InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry, string helperName)
    {
        var context = owner.AssemblyContext.GlobalContext;
        // Recorded before any check so that every early return leaves this rejection on the entry;
        // only the success path at the end overwrites it.
        entry.Set("signature-rejected", "animation-bulk-array-contract",
            "Bulk animation requires the exact source signature and closed CLR handle storage with native numeric buffers.");
        // Only WriteInts and WriteFloats take a fourth bool argument, so this flag sets whether
        // three or four parameters are expected.
        var signature = source.Signature; bool valueStoreParameter = source.Name == "WriteInts" ||
            source.Name == "WriteFloats";
        // The helper name, not the source name, tells scene handles from stream handles, because
        // both utility types declare ReadInts and ReadFloats.
        bool sceneHandle = helperName.StartsWith("ReadScene", StringComparison.Ordinal);
        bool integer = source.Name == "ReadInts" || source.Name == "WriteInts"; var parameters = signature?.ParameterTypes;
        // The source must be a public, static, non-generic, void method with a body and no impl
        // flags, in a non-generic type. Its parameters must be: AnimationStream as a value type
        // from the animation module; native handle storage whose element is PropertySceneHandle or
        // PropertyStreamHandle; a core-module NativeArray<int> for Ints or NativeArray<float> for
        // Floats; and, for writes, a bool.
        if (!source.IsPublic || !source.IsStatic || source.IsAbstract || !source.HasMethodBody ||
            source.ImplAttributes != default || source.GenericParameters.Count != 0 ||
            source.DeclaringType!.GenericParameters.Count != 0 ||
            !InteropDelegateContracts.HasStandardConvention(signature!) || signature!.HasThis ||
            signature.GenericParameterCount != 0 ||
            (signature.ReturnType as CorLibTypeSignature)?.ElementType != ElementType.Void ||
            parameters!.Count != (valueStoreParameter ? 4 : 3) || source.Parameters.Count != parameters.Count ||
            parameters[0] is not TypeDefOrRefSignature { IsValueType: true } valueStore ||
            valueStore.FullName != "UnityEngine.Animations.AnimationStream" ||
            InteropRestoredTypeSupport.GetAssemblyName(valueStore) != "UnityEngine.AnimationModule" ||
            !InteropNativeArrayLowering.TryGetElement(context, parameters[1], out var handleStore,
                out bool handleRejected) || handleRejected ||
            handleStore!.FullName != (sceneHandle
                ? "UnityEngine.Animations.PropertySceneHandle"
                : "UnityEngine.Animations.PropertyStreamHandle") ||
            parameters[2] is not GenericInstanceTypeSignature { IsValueType: true } nativeArray ||
            nativeArray.GenericType.FullName != "Unity.Collections.NativeArray`1" ||
            nativeArray.TypeArguments.Count != 1 ||
            InteropRestoredTypeSupport.GetAssemblyName(nativeArray.GenericType.ToTypeSignature()) !=
                "UnityEngine.CoreModule" ||
            nativeArray.TypeArguments[0] is not CorLibTypeSignature { ElementType: var elementType } ||
            elementType != (integer ? ElementType.I4 : ElementType.R4) ||
            (valueStoreParameter && (parameters[3] as CorLibTypeSignature)?.ElementType != ElementType.Boolean))
        {
            return false;
        }

        // Each source parameter and the handle element are mapped into interop module types; a
        // null for any of them aborts.
        var closedParameters = parameters.Select(parameter => resolver.Resolve(parameter)).ToArray();
        var closedHandle = resolver.Resolve(handleStore);
        // After resolution the stream must still be a value type and the handle storage a
        // value-type generic instance. The numeric buffer must become a reference-type generic
        // instance, the interop wrapper, and NativeArray`1 must exist with an original type in the
        // global context.
        if (closedParameters.Any(parameter => parameter is null) || closedHandle is null ||
            !closedParameters[0]!.IsValueType ||
            closedParameters[1] is not GenericInstanceTypeSignature { IsValueType: true } ||
            closedParameters[2] is not GenericInstanceTypeSignature { IsValueType: false } runtimeArray ||
            context.TryGetTypeByName("UnityEngine.CoreModule", "Unity.Collections.NativeArray`1")?.OriginalType is null)
        {
            return false;
        }

        // Starts as a parameterless void static method; parameters are appended below, so the
        // signature and the argument loads follow the same order.
        var adapter = new MethodDefinition(source.Name, MethodAttributes.Public |
            MethodAttributes.Static | MethodAttributes.HideBySig,
            MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void))
        {
            ImplAttributes = default,
            CilMethodBody = new CilMethodBody()
        };
        // Copies name, attributes and default constant from each source parameter, and pushes each
        // argument so the helper call receives them in source order.
        for (int index = 0; index < closedParameters.Length; index++)
        {
            var original = source.Parameters[index];
            var parameter = InteropMethodDeclarations.AddParameter(adapter, closedParameters[index]!,
                original.Name, original.Definition?.Attributes ?? default);
            parameter.Definition!.Constant = original.Definition?.Constant;
            adapter.CilMethodBody.Instructions.Add(CilOpCodes.Ldarg, parameter);
        }

        // The helper is found by reflection on this assembly's own type, imported, then closed
        // over stream, handle and array wrapper. Example: ReadStreamFloats over AnimationStream,
        // PropertyStreamHandle and the NativeArray<float> wrapper.
        var bulkType = typeof(InteropAnimationBulkSupport);
        var bulk = bulkType.GetMethod(helperName)!;
        var specialized = ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(bulk)).MakeGenericInstanceMethod(
            closedParameters[0]!, closedHandle, closedParameters[2]!);
        adapter.CilMethodBody.Instructions.Add(CilOpCodes.Call, specialized);
        adapter.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
        owner.NewType.Methods.Add(adapter);
        owner.AddRestoredManagedMethod(source, adapter);
        // Replaces the rejection recorded at the start; reached only after the adapter is added
        // and registered.
        entry.Set("managed-native-array-adapter", null,
            "Closed CLR handle storage and native numeric buffers through the protected bulk boundary; " +
            "no native handle-array identity.");
        return true;
    }

    /// <summary>
    /// Returns false only when the method lies outside the audio provider family, so other
    /// restorations may try it. Every other path returns true, meaning the method is claimed:
    /// rebuilt, recorded as native-owned, or left with the rejection set below.
    /// </summary>
    private static bool TryRestoreAudioProvider(MethodDefinition original, MethodDefinition? target,
        InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        if (original.DeclaringModule!.Assembly!.Name != "UnityEngine.AudioModule" ||
            original.DeclaringType!.FullName != AudioProviderType)
        {
            return false;
        }

        string name = original.Name!;
        // Maps public members to public static methods on NativeAudioSampleProvider; most names
        // map to themselves, while getters drop the prefix, e.g. get_trackIndex becomes
        // GetTrackIndex.
        string? helperName = name switch
        {
            "Create" => "Create",
            "Lookup" => "Lookup",
            "get_id" => "GetId",
            "get_trackIndex" => "GetTrackIndex",
            "get_channelCount" => "GetChannelCount",
            "get_sampleRate" => "GetSampleRate",
            "get_owner" => "GetOwner",
            "Dispose" => "Dispose",
            "ConsumeSampleFrames" => "ConsumeSampleFrames",
            "SetSampleFramesAvailableNativeHandler" => "SetSampleFramesAvailableNativeHandler",
            "SetSampleFramesOverflowNativeHandler" => "SetSampleFramesOverflowNativeHandler",
            "ClearSampleFramesAvailableNativeHandler" => "ClearSampleFramesAvailableNativeHandler",
            "ClearSampleFramesOverflowNativeHandler" => "ClearSampleFramesOverflowNativeHandler",
            _ => null
        };
        // The private constructor and setters are claimed only so they can be recorded as
        // native-owned; they are never rebuilt.
        bool nativeLifecycleMember = original.IsPrivate && name is ".ctor" or "set_id" or
            "set_trackIndex" or "set_channelCount" or "set_sampleRate" or "set_owner";
        // Finalize has no helper but is still claimed; any other unlisted member is left to other
        // restorations.
        if (helperName is null && name != "Finalize" && !nativeLifecycleMember) return false;
        entry.Set("signature-rejected", "audio-provider-state-contract",
            "Audio provider state requires the matched source family and retained native wrapper identity.");
        var sourceType = original.DeclaringType!;
        // The source module must carry one fixed MVID, and the type must be a non-abstract,
        // non-sealed, non-nested, non-generic class. The interop type must share its name, live in
        // imports.Module and be what the resolver maps the source type to. A mismatch returns true
        // with the rejection kept.
        if (original.DeclaringModule.Mvid != new Guid("7eea753e-2c77-4819-ad69-c9242cbac7a4") ||
            sourceType.IsValueType || sourceType.IsInterface || sourceType.IsAbstract || sourceType.IsSealed ||
            sourceType.GenericParameters.Count != 0 || sourceType.DeclaringType is not null ||
            !original.HasMethodBody || original.GenericParameters.Count != 0 ||
            original.Signature!.GenericParameterCount != 0 ||
            owner.OriginalType is not { } providerType || owner.ClassPointerFieldRef is null ||
            providerType.FullName != AudioProviderType || providerType.IsValueType ||
            providerType.IsInterface || providerType.GenericParameters.Count != 0 ||
            providerType.DeclaringModule!.Assembly!.Name != "UnityEngine.AudioModule" ||
            owner.NewType.FullName != AudioProviderType || owner.NewType.IsValueType ||
            owner.NewType.IsInterface || owner.NewType.GenericParameters.Count != 0 ||
            owner.NewType.DeclaringModule != imports.Module ||
            resolver.ResolveRaw(sourceType.ToTypeSignature())?.Resolve() != owner.NewType)
        {
            return true;
        }
        // Create and Lookup are the only static members. ConsumeSampleFrames is the poller, whose
        // NativeArray parameter is checked separately. The two Set handlers take a delegate as
        // their first argument.
        bool statik = name is "Create" or "Lookup"; bool poller = name == "ConsumeSampleFrames";
        bool handler = name is "SetSampleFramesAvailableNativeHandler" or
            "SetSampleFramesOverflowNativeHandler";
        // Expected parameter type names per member; .ctor shares Lookup's list. The poller's empty
        // list is never compared.
        string[] sourceParameters = name switch
        {
            "Create" => ["System.UInt16", "System.UInt32"],
            "Lookup" or ".ctor" => ["System.UInt32", "UnityEngine.Object", "System.UInt16"],
            "set_id" or "set_sampleRate" => ["System.UInt32"],
            "set_trackIndex" or "set_channelCount" => ["System.UInt16"],
            "set_owner" => ["UnityEngine.Object"],
            "SetSampleFramesAvailableNativeHandler" or "SetSampleFramesOverflowNativeHandler" =>
                [AudioFramesHandlerType, "System.IntPtr"],
            _ => System.Array.Empty<string>()
        };
        string result = name switch
        {
            "Create" or "Lookup" => AudioProviderType,
            "get_id" or "get_sampleRate" or "ConsumeSampleFrames" => "System.UInt32",
            "get_trackIndex" or "get_channelCount" => "System.UInt16",
            "get_owner" => "UnityEngine.Object",
            _ => "System.Void"
        };
        // A static member must have no implicit this and an instance member must have one, so
        // HasThis equal to statik is a mismatch.
        if (original.IsStatic != statik || original.Signature!.HasThis == statik ||
            original.Signature.ReturnType.FullName != result ||
            (!poller && !original.Signature.ParameterTypes.Select(parameter => parameter.FullName).SequenceEqual(sourceParameters)))
        {
            return true;
        }
        if (poller)
        {
            // ConsumeSampleFrames must take exactly one core-module NativeArray<float>.
            if (original.Signature.ParameterTypes.Count != 1 ||
                original.Signature.ParameterTypes[0] is not GenericInstanceTypeSignature { IsValueType: true } spanMarker ||
                spanMarker.GenericType.FullName != "Unity.Collections.NativeArray`1" ||
                spanMarker.TypeArguments.Count != 1 ||
                spanMarker.TypeArguments[0] is not CorLibTypeSignature { ElementType: ElementType.R4 } ||
                InteropRestoredTypeSupport.GetAssemblyName(spanMarker.GenericType.ToTypeSignature()) != "UnityEngine.CoreModule")
            {
                return true;
            }
        }
        if (handler)
        {
            // The source delegate must be nested in the provider type and pass
            // HasAudioHandlerSignature.
            var sourceHandler = original.Signature.ParameterTypes[0].Resolve();
            if (sourceHandler?.DeclaringType != sourceType || !HasAudioHandlerSignature(sourceHandler))
                return true;
        }
        if (nativeLifecycleMember)
        {
            // A supplied target here would be an existing method to replace, so the member stays
            // claimed with the rejection rather than being recorded.
            if (target is not null) return true;
            entry.Set("native-audio-lifecycle-member", null,
                "The private initialization/mutation path is owned by native factories and disposal; " +
                "no private reflection entrypoint is restored.");
            return true;
        }
        if (name == "Finalize")
        {
            if (target is not null) return true;
            entry.Set("native-audio-finalizer", null,
                "Provider teardown is owned by the shared native object; no CLR wrapper finalizer is restored.");
            return true;
        }
        // Any type that fails to resolve aborts with the rejection kept.
        var returnType = resolver.Resolve(original.Signature.ReturnType);
        var parameterTypes = original.Signature.ParameterTypes.Select(parameter =>
            resolver.Resolve(parameter)!).ToArray();
        if (returnType is null || parameterTypes.Any(parameter => parameter is null)) return true;
        // The resolved delegate must still match, and its type context must have unmanaged
        // delegate support restored.
        if (handler)
        {
            var handlerType = parameterTypes[0].Resolve();
            if (!HasAudioHandlerSignature(handlerType) ||
                !InteropRestoredUnmanagedDelegateSupport.IsRestored(
                    owner.AssemblyContext.GlobalContext.GetContextForNewType(handlerType!)))
            {
                return true;
            }
        }
        if (poller)
        {
            // The NativeArray`1 context needs an original type and a class pointer field. The
            // buffer must resolve to its reference-type wrapper over float, with the context's
            // NewType as generic type.
            var arrayContext = owner.AssemblyContext.GlobalContext.TryGetTypeByName(
                "UnityEngine.CoreModule", "Unity.Collections.NativeArray`1");
            if (arrayContext?.OriginalType is null || arrayContext.ClassPointerFieldRef is null ||
                parameterTypes[0] is not GenericInstanceTypeSignature { IsValueType: false,
                    TypeArguments.Count: 1 } marshalledArray ||
                marshalledArray.TypeArguments[0] is not CorLibTypeSignature { ElementType: ElementType.R4 } ||
                marshalledArray.GenericType.Resolve() != arrayContext.NewType)
            {
                return true;
            }
        }
        // Built to compare against a supplied target or existing methods; a new target gets its
        // parameters from AddParameter instead.
        var signature = statik
            ? MethodSignature.CreateStatic(returnType, parameterTypes)
            : MethodSignature.CreateInstance(returnType, parameterTypes);
        // With a supplied target, that method gets the new body in place instead of a new method
        // being added.
        bool accessorReuse = target is not null;
        if (accessorReuse)
        {
            // A reused target must belong to the interop type, be non-generic and have exactly the
            // resolved signature.
            if (target!.DeclaringType != owner.NewType || target.GenericParameters.Count != 0 ||
                !SignatureComparer.Default.Equals(target.Signature, signature)) return true;
        }
        else
        {
            // An existing method with the same name and signature means the member is already
            // present, so nothing is added.
            if (owner.NewType.Methods.Any(method => method.Name == original.Name &&
                    SignatureComparer.Default.Equals(method.Signature, signature)))
                return true;
            // Keeps the source attributes apart from access, which is forced to Public.
            target = new MethodDefinition(original.Name,
                (original.Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Public, statik
                    ? MethodSignature.CreateStatic(returnType)
                    : MethodSignature.CreateInstance(returnType));
            for (int index = 0; index < parameterTypes.Length; index++)
            {
                InteropMethodDeclarations.AddParameter(target, parameterTypes[index],
                    original.Parameters[index].Name, original.Parameters[index].Definition?.Attributes ?? default);
            }
        }

        // The body pushes this for instance members, then each parameter in order, then calls the
        // helper.
        var body = new CilMethodBody { InitializeLocals = true };
        var instructions = body.Instructions;
        if (!statik) instructions.Add(CilOpCodes.Ldarg_0);
        foreach (var parameter in target.Parameters) instructions.Add(CilOpCodes.Ldarg, parameter);
        // Single throws unless exactly one public static method on the helper type has this name.
        var helperType = imports.Module.DefaultImporter.ImportType(typeof(NativeAudioSampleProvider)).Resolve()!;
        IMethodDescriptor helper = imports.Module.DefaultImporter.ImportMethod(helperType.Methods.Single(method =>
            method.Name == helperName && method.IsPublic && method.IsStatic)!);
        // Poller and handler helpers are generic, closed over the resolved first parameter, e.g.
        // the NativeArray<float> wrapper or the delegate type.
        if (poller || handler) helper = ((IMethodDefOrRef)helper).MakeGenericInstanceMethod(parameterTypes[0]);
        instructions.Add(CilOpCodes.Call, helper);
        // Create, Lookup and get_owner receive an object from the helper that must be converted to
        // the interop return type.
        if (statik || name == "get_owner")
        {
            // The helper result is copied to a local. A second copy is tested: on null the copy is
            // popped and null returned. Otherwise Cast<T> runs on the remaining copy, then the
            // local is passed to GC.KeepAlive so the object stays reachable through the cast,
            // leaving the cast value to return.
            var resultLocal = new CilLocalVariable(helper.Signature!.ReturnType);
            body.LocalVariables.Add(resultLocal);
            instructions.Add(CilOpCodes.Dup);
            instructions.Add(CilOpCodes.Stloc, resultLocal);
            var cast = new CilInstruction(CilOpCodes.Call,
                imports.Module.DefaultImporter.ImportMethod(
                    imports.Il2CppObjectBase_Cast.Value.MakeGenericInstanceMethod(returnType)));
            instructions.Add(CilOpCodes.Dup);
            instructions.Add(CilOpCodes.Brtrue, cast.CreateLabel());
            instructions.Add(CilOpCodes.Pop);
            instructions.Add(CilOpCodes.Ldnull);
            instructions.Add(CilOpCodes.Ret);
            instructions.Add(cast);
            instructions.Add(CilOpCodes.Ldloc, resultLocal);
            instructions.Add(CilOpCodes.Call,
                imports.Module.DefaultImporter.ImportMethod(typeof(GC).GetMethod(nameof(GC.KeepAlive))!));
        }
        instructions.Add(CilOpCodes.Ret);
        // Clearing these flags, including the code type bits, marks the method as plain IL, so the
        // new body is used instead of an internal-call or native implementation.
        target.ImplAttributes &= ~(MethodImplAttributes.InternalCall | MethodImplAttributes.Unmanaged |
            MethodImplAttributes.Native | MethodImplAttributes.CodeTypeMask);
        target.CilMethodBody = body;
        if (!accessorReuse) owner.NewType.Methods.Add(target);
        owner.AddRestoredManagedMethod(original, target);
        // A getter is also set as GetMethod on the property returned by GetOrCreateProperty.
        if (original.IsGetMethod)
            GetOrCreateProperty(original, target).GetMethod = target;
        entry.Set("native-audio-state-adapter", null,
            "Routes audio provider operations through the matched native runtime.");
        return true;
    }

    /// <summary>
    /// True only for the nested frames handler whose TryDescribe count is 2 and whose invoke method
    /// returns void and takes IntPtr, uint and uint.
    /// </summary>
    private static bool HasAudioHandlerSignature(TypeDefinition? type)
    {
        if (type?.FullName != AudioFramesHandlerType ||
            !InteropRestoredUnmanagedDelegateSupport.TryDescribe(type, out var invoke, out int count, out _) ||
            count != 2 || invoke!.Signature is not { } signature ||
            signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void } ||
            signature.ParameterTypes.Count != 3 ||
            signature.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.I } ||
            signature.ParameterTypes[1] is not CorLibTypeSignature { ElementType: ElementType.U4 } ||
            signature.ParameterTypes[2] is not CorLibTypeSignature { ElementType: ElementType.U4 })
        {
            return false;
        }
        return true;
    }
}
