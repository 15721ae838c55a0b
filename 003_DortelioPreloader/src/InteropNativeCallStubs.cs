/*
 * Generates the IL that calls native code through a delegate. CreateDelegateType builds a nested
 * private sealed MulticastDelegate subtype whose runtime-implemented Invoke passes value types
 * unchanged and reference or by-ref values as IntPtr. AddInitializer and PrependInitializer add
 * code to the enclosing type's static constructor that calls a resolved initializer with a
 * "Type::Method" string and stores the result in a static readonly field. FillBody then appends
 * the stub to target: it loads that field, pushes the converted arguments, calls Invoke and turns
 * the raw result back into the managed return type. The delegate type and its field must exist
 * before FillBody runs, because it reads both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal static class InteropNativeCallStubs
{
    /// <summary>
    /// Names the type after original, so a method "Jump" gives "JumpDelegate", while target
    /// supplies the signature. The (object, IntPtr) constructor and the bodiless Invoke both carry
    /// Runtime and Managed impl flags, so the runtime provides their code.
    /// </summary>
    internal static TypeDefinition CreateDelegateType(
        MethodDefinition original,
        MethodDefinition target,
        InteropRuntimeReferences imports)
    {
        var module = imports.Module;
        var factory = module.CorLibTypeFactory;
        var multicast = module.DefaultImporter.ImportTypeSignature(typeof(MulticastDelegate))
            .ToTypeDefOrRef();
        const uint nestedPrivateSealedDelegate = (uint)(
            TypeAttributes.NestedPrivate |
            TypeAttributes.Sealed);
        const uint publicConstructor = (uint)(
            MethodAttributes.Public |
            MethodAttributes.HideBySig |
            MethodAttributes.SpecialName |
            MethodAttributes.RuntimeSpecialName);
        const uint publicVirtualInvoke = (uint)(
            MethodAttributes.Public |
            MethodAttributes.Virtual |
            MethodAttributes.HideBySig |
            MethodAttributes.NewSlot);
        var type = new TypeDefinition(
            string.Empty,
            original.Name + "Delegate",
            (TypeAttributes)nestedPrivateSealedDelegate,
            multicast);
        type.Methods.Add(new MethodDefinition(
            ".ctor",
            (MethodAttributes)publicConstructor,
            MethodSignature.CreateInstance(
                factory.Void,
                factory.Object,
                factory.IntPtr))
        {
            ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed,
        });
        var returnType = target.Signature!.ReturnType;
        var invoke = new MethodDefinition(
            nameof(Action.Invoke),
            (MethodAttributes)publicVirtualInvoke,
            MethodSignature.CreateInstance(
                InteropTypeReferences.IsValueType(returnType) ? returnType : factory.IntPtr))
        {
            ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed,
        };
        type.Methods.Add(invoke);
        // @this is added before the loop, so it becomes Invoke's first parameter, matching the
        // instance pointer FillBody pushes ahead of the arguments.
        if (!target.IsStatic)
        {
            InteropMethodDeclarations.AddParameter(invoke, factory.IntPtr, "@this");
        }
        foreach (var source in target.Parameters)
        {
            var sourceType = source.ParameterType;
            // By-ref parameters become IntPtr even when they point at a value type, because the
            // by-ref test comes first; only plain value types keep their type.
            var parameterType = source.ParameterType as ByReferenceTypeSignature is null &&
                InteropTypeReferences.IsValueType(sourceType)
                ? sourceType
                : factory.IntPtr;
            InteropMethodDeclarations.AddParameter(
                invoke,
                parameterType,
                source.Name,
                source.Definition!.Attributes & ~ParameterAttributes.Optional);
        }
        return type;
    }

    /// <summary>
    /// Appends the initialization to the end of the static constructor; use PrependInitializer to
    /// run it before the existing code instead. The string is the declaring type's full name, "::"
    /// and the method name, for example "Game.Player::Jump".
    /// </summary>
    internal static FieldDefinition AddInitializer(
        TypeDefinition enclosingType,
        TypeDefinition delegateType,
        MethodDefinition original,
        InteropRuntimeReferences imports)
    {
        var field = CreateDelegateField(enclosingType, delegateType);
        var instructions = enclosingType.GetOrCreateStaticConstructor().CilMethodBody!.Instructions;
        // Assumes the last instruction is the closing ret; once it is dropped, the new code runs
        // before the constructor returns, and a new ret is appended at the end.
        instructions.Remove(instructions.Last());
        instructions.Add(
            CilOpCodes.Ldstr,
            original.DeclaringType!.FullName + "::" + (string)original.Name!);
        var initializer = InteropAnimationCallBoundary.ResolveInitializer(
            original,
            delegateType,
            imports);
        instructions.Add(
            CilOpCodes.Call,
            enclosingType.DeclaringModule!.DefaultImporter.ImportMethod(initializer));
        instructions.Add(CilOpCodes.Stsfld, field);
        instructions.Add(CilOpCodes.Ret);
        return field;
    }

    /// <summary>
    /// The field is named after the delegate type plus "Field", for example "JumpDelegateField".
    /// InitOnly lets only the static constructor assign it.
    /// </summary>
    internal static FieldDefinition CreateDelegateField(
        TypeDefinition enclosingType,
        TypeDefinition delegateType)
    {
        var field = new FieldDefinition(
            delegateType.Name + "Field",
            (AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes)(
                (uint)AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes.Private |
                (uint)AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes.Static |
                (uint)AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes.InitOnly),
            new FieldSignature(delegateType.ToTypeSignature()));
        enclosingType.Fields.Add(field);
        return field;
    }

    /// <summary>
    /// Each of the three inserts goes to index 0, so they are added in reverse and end up as ldstr,
    /// call, stsfld ahead of any existing code.
    /// </summary>
    internal static void PrependInitializer(
        FieldDefinition field,
        TypeDefinition delegateType,
        MethodDefinition original,
        InteropRuntimeReferences imports)
    {
        var enclosingType = field.DeclaringType!;
        var instructions = enclosingType.GetOrCreateStaticConstructor().CilMethodBody!.Instructions;
        var initializer = InteropAnimationCallBoundary.ResolveInitializer(
            original,
            delegateType,
            imports);
        instructions.Insert(0, new CilInstruction(CilOpCodes.Stsfld, field));
        instructions.Insert(0, new CilInstruction(
            CilOpCodes.Call,
            enclosingType.DeclaringModule!.DefaultImporter.ImportMethod(initializer)));
        instructions.Insert(0, new CilInstruction(
            CilOpCodes.Ldstr,
            original.DeclaringType!.FullName + "::" + (string)original.Name!));
        // A count of exactly three means the constructor had no instructions before, so it still
        // needs a ret.
        if (instructions.Count == 3)
        {
            instructions.Add(CilOpCodes.Ret);
        }
    }

    /// <summary>
    /// Appends to target's body without clearing it. Returns the indices of original's by-ref
    /// value-type parameters that pins handled while nativeArguments is null, or null if there are
    /// none.
    /// </summary>
    internal static HashSet<int>? FillBody(
        MethodDefinition original,
        MethodDefinition target,
        FieldDefinition delegateField,
        TypeDefinition delegateType,
        InteropTypeContext enclosingType,
        InteropRuntimeReferences imports,
        bool[]? nativeArguments = null,
        MethodDefinition? parameterTemplate = null)
    {
        var instructions = target.CilMethodBody!.Instructions;
        var pins = new InteropNativeValueArgumentPins(target, imports);
        HashSet<int>? copies = null;
        // offset only matters in native-argument mode for an instance original. There, target's
        // first parameter holds the instance and is retained by pins, so original parameter i maps
        // to target parameter i + 1.
        var offset = nativeArguments is null || original.IsStatic ? 0 : 1;
        if (offset != 0)
        {
            pins.RetainReference(target.Parameters[0]);
        }
        // One reference scope covers every flagged argument; for example, [true, false, true] asks
        // for two slots.
        var valueSlots = nativeArguments is null
            ? null
            : pins.CreateReferenceScope(nativeArguments.Count(value => value));
        var referenceWritebacks = new List<(
            Parameter Parameter,
            int Index,
            CilLocalVariable Holder)>();
        // Single throws unless exactly one Invoke exists, which holds for types from
        // CreateDelegateType.
        var bridge = delegateType.Methods.Single(method => method.Name == "Invoke");
        var lifecycle = InteropJobHandleObservation.TryCreate(
            original,
            target,
            enclosingType,
            imports,
            pins,
            directCall: true);
        // The delegate is loaded first because it is the receiver of the later Invoke call; the
        // instance pointer follows as its first argument.
        instructions.Add(CilOpCodes.Ldsfld, delegateField);
        if (!original.IsStatic)
        {
            instructions.Add(CilOpCodes.Ldarg_0);
            instructions.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
        }
        // argumentOffset shifts indices into Invoke's parameters past @this, unlike offset, which
        // indexes target's parameters.
        var argumentOffset = original.IsStatic ? 0 : 1;
        for (var index = 0; index < original.Parameters.Count; index++)
        {
            var source = target.Parameters[index + offset];
            var parameterType = source.ParameterType;
            if (nativeArguments is not null && nativeArguments[index])
            {
                // In native-argument mode, parameterTemplate must be non-null and its parameter
                // must be by-ref, or this cast fails. The by-ref base type becomes the generic
                // argument of ArgumentAddress.
                var storageType = ((ByReferenceTypeSignature)parameterTemplate!.Parameters[index].ParameterType)
                    .BaseType;
                instructions.Add(CilOpCodes.Ldloc, valueSlots!);
                instructions.Add(CilOpCodes.Ldarg, source);
                instructions.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module.DefaultImporter
                    .ImportMethod(typeof(InteropNativeReferenceValue)
                        .GetMethod(nameof(InteropNativeReferenceValue.ArgumentAddress))!))
                    .MakeGenericInstanceMethod(storageType));
                lifecycle?.RecordDirectArgument(
                    index,
                    bridge.Signature!.ParameterTypes[index + argumentOffset]);
                continue;
            }
            // Arguments that pins can emit skip the general conversion below.
            if (pins.TryEmit(original.Parameters[index].ParameterType, source))
            {
                if (nativeArguments is null &&
                    original.Parameters[index].ParameterType is ByReferenceTypeSignature byReference &&
                    InteropTypeReferences.IsValueType(byReference.BaseType))
                {
                    (copies ??= []).Add(index);
                }
                lifecycle?.RecordDirectArgument(
                    index,
                    bridge.Signature!.ParameterTypes[index + argumentOffset]);
                continue;
            }
            // Value types and by-refs to value types are loaded as they are. Everything else is
            // converted to a native pointer, and a returned holder marks an argument that must be
            // copied back after the call.
            if (InteropTypeReferences.IsValueType(parameterType) ||
                (parameterType is ByReferenceTypeSignature valueReference &&
                 InteropTypeReferences.IsValueType(valueReference.BaseType)))
            {
                instructions.Add(CilOpCodes.Ldarg, source);
            }
            else
            {
                InteropNativeValues.EmitObjectToPointer(
                    instructions,
                    parameterType,
                    parameterType,
                    enclosingType,
                    index + argumentOffset,
                    false,
                    true,
                    true,
                    true,
                    out var holder);
                if (holder is not null)
                {
                    referenceWritebacks.Add((source, index + argumentOffset, holder));
                }
            }
            lifecycle?.RecordDirectArgument(
                index,
                bridge.Signature!.ParameterTypes[index + argumentOffset]);
        }
        // The invocation is captured and pins are marked before the call instruction, so the code
        // they track comes before the native call.
        lifecycle?.CaptureDirectInvocation();
        pins.MarkInvocation();
        instructions.Add(CilOpCodes.Call, bridge);
        if (lifecycle is not null)
        {
            // A non-void result is parked in a local while DirectInvocationSucceeded adds its
            // code, then reloaded so it is back on top of the stack.
            CilLocalVariable? rawResult = null;
            if (bridge.Signature!.ReturnType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void)
            {
                rawResult = new CilLocalVariable(bridge.Signature.ReturnType);
                target.CilMethodBody!.LocalVariables.Add(rawResult);
                instructions.Add(CilOpCodes.Stloc, rawResult);
            }
            lifecycle.DirectInvocationSucceeded(rawResult);
            if (rawResult is not null)
            {
                instructions.Add(CilOpCodes.Ldloc, rawResult);
            }
        }
        if (referenceWritebacks.Count != 0)
        {
            // The same save-and-reload keeps the result intact while EmitUpdateRef writes the
            // holder values back into the by-ref arguments.
            CilLocalVariable? resultCopy = null;
            if (bridge.Signature!.ReturnType.ElementType !=
                AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void)
            {
                resultCopy = new CilLocalVariable(bridge.Signature.ReturnType);
                target.CilMethodBody!.LocalVariables.Add(resultCopy);
                instructions.Add(CilOpCodes.Stloc, resultCopy);
            }
            foreach (var (parameter, index, holder) in referenceWritebacks)
            {
                InteropNativeValues.EmitUpdateRef(instructions, parameter, index, holder, imports);
            }
            if (resultCopy is not null)
            {
                instructions.Add(CilOpCodes.Ldloc, resultCopy);
            }
        }
        // Any other return type reaches this point as a raw IntPtr from Invoke and must be rebuilt
        // as an object.
        if (target.Signature!.ReturnType is not
            {
                IsValueType: true,
            } and not PointerTypeSignature and not ByReferenceTypeSignature)
        {
            // Class/interface wrappers lower to their single pointer ABI.
            var holder = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr);
            target.CilMethodBody!.LocalVariables.Add(holder);
            instructions.Add(CilOpCodes.Stloc, holder);
            InteropNativeValues.EmitPointerToObject(
                instructions,
                target.Signature.ReturnType,
                target.Signature.ReturnType,
                enclosingType,
                holder);
        }
        instructions.Add(CilOpCodes.Ret);
        // Complete runs only after ret has been appended, when the body's instruction list is
        // complete.
        pins.Complete();
        return copies;
    }
}
