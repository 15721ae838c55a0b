/*
 * Rewrites source CIL instructions that carry a type or metadata token into their native-interop
 * form, and computes the evaluation stack that reaches each source instruction. TranslateType
 * first rejects type operations on managed collection, dictionary, array segment and span storage.
 * It then hands casts and boxing of non-array types to TryTranslateNativeTypeOperation, and
 * otherwise emits cast, default or array helper calls or re-emits the opcode with the resolved
 * type. Failures produce an instruction from FailInstruction or a bool from Fail.
 * FindArrayOperands fills inputStacks with a worklist pass; the stack checks here read values of
 * currentInstruction through TryGetStackValue.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System;
using System.Collections.Generic;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// The order of checks matters: storage rejections come before TryTranslateNativeTypeOperation,
    /// and the opcode-specific helpers after it. For castclass, isinst, unbox.any and box on a
    /// non-array type, that call always returns true. So the later cast branches only see array
    /// source types.
    /// </summary>
    private CilInstruction TranslateType(CilOpCode code, ITypeDefOrRef type)
    {
        // A CLR collection reference is storage, not a native object. Block
        // conversions on it before rewriting the type operand.
        if (code.Code is CilCode.Castclass or CilCode.Isinst or CilCode.Unbox or CilCode.Unbox_Any or CilCode.Box &&
            TryGetStackValue(currentInstruction, 0, out StackValue source) &&
            InteropManagedCollectionLowering.IsStorage(context, source.Type))
        {
            return FailInstruction(
                "managed-collection-native-conversion",
                "A CLR collection reference cannot use native boxing, unboxing or object/interface conversions.");
        }

        // The resolved signature is the rewritten type; null means the operand has no resolvable
        // counterpart. The original signature is still used below for the storage and identity
        // checks.
        TypeSignature signature = resolver.Resolve(type.ToTypeSignature());
        if (signature is null)
        {
            return FailInstruction("unresolved-instruction-type", "Could not resolve the instruction type operand.");
        }

        // Sizeof returns before the storage checks, so it is allowed on dictionary, collection,
        // array segment and span types. It is the only opcode that gets both the original and the
        // resolved signature.
        if (code.Code == CilCode.Sizeof)
        {
            return TranslateSizeOf(type.ToTypeSignature(), signature);
        }

        // Only value-type dictionary storage is rejected here. For it, cpobj, ldobj, stobj and
        // initobj are still allowed because they copy or zero a CLR value in place. Every other
        // type operation, such as box or newarr, fails.
        if (InteropManagedDictionaryLowering.TryGetStorage(
                context,
                type.ToTypeSignature(),
                out _,
                out _,
                out Type managedDictionarySource) && managedDictionarySource.IsValueType &&
            code.Code is not (CilCode.Cpobj or CilCode.Ldobj or CilCode.Stobj or CilCode.Initobj))
        {
            return FailInstruction(
                "managed-dictionary-type-operation",
                "Dictionary pairs and enumerators require CLR value storage, not native identity or private-layout operations.");
        }

        // The same rule as the dictionary case applies, but only when the collection's managed
        // source type is a value type.
        if (InteropManagedCollectionLowering.TryGetStorage(
                context,
                type.ToTypeSignature(),
                out _,
                out Type managedCollectionSource) && managedCollectionSource.IsValueType &&
            code.Code is not (CilCode.Cpobj or CilCode.Ldobj or CilCode.Stobj or CilCode.Initobj))
        {
            return FailInstruction(
                "managed-collection-type-operation",
                "A collection enumerator requires CLR value storage, not native identity or private-layout operations.");
        }

        // Array segments are rejected for every opcode except the four value-copy opcodes, whether
        // or not their source is a value type.
        if (InteropArraySegmentLowering.TryGetStorage(
                context,
                type.ToTypeSignature(),
                out _,
                out _) &&
            code.Code is not (CilCode.Cpobj or CilCode.Ldobj or CilCode.Stobj or CilCode.Initobj))
        {
            return FailInstruction(
                "managed-array-segment-type-operation",
                "An array segment supports CLR value storage, not native identity, boxing or private-layout operations.");
        }

        // Spans follow the same four-opcode rule as array segments.
        if (InteropSpanLowering.TryGetSpan(context, type.ToTypeSignature(), out _, out _) &&
            code.Code is not (CilCode.Cpobj or CilCode.Ldobj or CilCode.Stobj or CilCode.Initobj))
        {
            return FailInstruction(
                "managed-span-type-operation",
                "A span supports CLR value storage, not native identity, boxing or private-layout operations.");
        }

        if (TryTranslateNativeTypeOperation(code, type.ToTypeSignature(), signature, out CilInstruction emitted))
        {
            return emitted;
        }

        // Conversions and allocations require the source type's native identity.
        if (code.Code is CilCode.Castclass or CilCode.Isinst or CilCode.Unbox or CilCode.Unbox_Any or CilCode.Box or CilCode.Newarr &&
            InteropRestorationPlan.For(context).GetNativeIdentityRejection(type.ToTypeSignature()) is { } identityRejection)
        {
            return FailInstruction("native-type-identity-unavailable", identityRejection);
        }

        // An array cast to a reference type, or an unbox.any whose resolved type is a generic
        // parameter, becomes a call to the generic cast helper instantiated on the resolved type.
        if (code.Code == CilCode.Castclass && !signature.IsValueType ||
            code.Code == CilCode.Unbox_Any && signature is GenericParameterSignature)
        {
            MethodSpecification castMethod = imports.Il2CppObjectBase_Cast.Value.MakeGenericInstanceMethod(signature);
            return body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(castMethod));
        }

        // Isinst becomes the try-cast helper, which leaves its result on the stack in place of the
        // source instruction's result.
        if (code.Code == CilCode.Isinst && !signature.IsValueType)
        {
            MethodSpecification tryCastMethod = imports.Il2CppObjectBase_TryCast.Value.MakeGenericInstanceMethod(signature);
            return body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(tryCastMethod));
        }

        // Every unbox that reaches this point fails. It could only expose an interior address
        // inside a native boxed value.
        if (code.Code == CilCode.Unbox)
        {
            return FailInstruction(
                "unsupported-native-box-address",
                "An interior native boxed-value address cannot escape as a CLR managed reference.");
        }

        // Initobj takes this path when its operand is a generic parameter, or a value type whose
        // resolved type is not a value type.
        if (code.Code == CilCode.Initobj &&
            (type.ToTypeSignature() is GenericParameterSignature ||
             type.ToTypeSignature().IsValueType && !signature.IsValueType))
        {
            // An object/interface default is a single-word native value, but
            // its CLR representation is null. The generic helper preserves that
            // conversion.
            if (!TryGetStackValue(currentInstruction, 0, out StackValue defaultDestination) ||
                defaultDestination.Type is not ByReferenceTypeSignature referenceType ||
                !SignatureComparer.Default.Equals(referenceType.BaseType, type.ToTypeSignature()))
            {
                return FailInstruction(
                    "unsupported-native-generic-default-address",
                    "A generic default requires an exact managed location; native aliases use the reference lowering.");
            }

            // InitializeDefault is instantiated on the resolved type and consumes the address that
            // initobj would have consumed.
            return body.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.InitializeDefault))!))
                    .MakeGenericInstanceMethod(signature));
        }

        // Newarr pushes an int32 or native-int length. Conv.i8 widens it for the 64-bit length
        // parameter. In each case the conversion, the first emitted instruction, is returned
        // instead of the call.
        if (code.Code == CilCode.Newarr)
        {
            if (signature is GenericParameterSignature)
            {
                CilInstruction generic = body.Add(CilOpCodes.Conv_I8);
                body.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                    typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.AllocateArray))!))
                        .MakeGenericInstanceMethod(signature));
                return generic;
            }

            // A value-type element picks the struct array constructor, and exactly System.String
            // picks the string array constructor. Every other element picks the reference array
            // constructor. For example, newarr int32 becomes a struct array of the resolved int32.
            IMethodDefOrRef listConstructor = signature.IsValueType
                ? imports.Il2CppStructArrayctor_size.Get(signature)
                : signature.FullName == "System.String"
                ? imports.Il2CppStringArrayctor_size.Value
                : imports.Il2CppRefrenceArrayctor_size.Get(signature);

            CilInstruction conv = body.Add(CilOpCodes.Conv_I8);
            body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(listConstructor));
            return conv;
        }

        // Ldelema fails because no CLR reference is produced into native array storage.
        if (code.Code == CilCode.Ldelema)
        {
            return FailInstruction("unsupported-array-element-address", "Native array element addresses are not supported.");
        }

        // Ldelem and stelem share TranslateArrayAccess; the flag selects a store (true) or a load
        // (false).
        if (code.Code == CilCode.Ldelem)
        {
            return TranslateArrayAccess(false, signature);
        }

        if (code.Code == CilCode.Stelem)
        {
            return TranslateArrayAccess(true, signature);
        }

        // Any remaining opcode, for example ldobj or cpobj on an ordinary value type, is
        // re-emitted unchanged with the resolved type operand.
        return body.Add(code, signature.ToTypeDefOrRef());
    }

    /// <summary>
    /// Translates ldtoken. Only type tokens are accepted; the failure code records whether a
    /// method, a field or another operand was refused.
    /// </summary>
    private CilInstruction TranslateToken(object operand)
    {
        if (operand is not ITypeDefOrRef type)
        {
            string code = operand is IMethodDescriptor
                ? "unsupported-method-token"
                : operand is IFieldDescriptor
                ? "unsupported-field-token"
                : "unsupported-token";
            return FailInstruction(code, "Only type tokens are supported.");
        }

        TypeSignature signature = resolver.Resolve(type.ToTypeSignature());
        if (signature is null)
        {
            return FailInstruction("unresolved-token-type", "Could not resolve the type token.");
        }

        // The token needs the type's native identity, so it is checked against the restoration
        // plan before the runtime handle call is emitted.
        if (InteropRestorationPlan.For(context).GetNativeIdentityRejection(type.ToTypeSignature()) is { } identityRejection)
        {
            return FailInstruction("native-type-identity-unavailable", identityRejection);
        }

        // The token becomes a call that produces the runtime type handle for the resolved type,
        // instantiated on that type.
        return body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
            imports.Il2CppSystemRuntimeTypeHandleGetRuntimeTypeHandle.Value.MakeGenericInstanceMethod(signature)));
    }

    /// <summary>
    /// Returns false when the call is not a constructor call inside the restored reference
    /// initializer of a prepared MovieTexture owner; the caller then translates it normally.
    /// Returning true means translated holds either a failure or the replacement call.
    /// </summary>
    private bool TryTranslateMovieTextureBaseConstructor(
        CilOpCode code,
        IMethodDescriptor method,
        out CilInstruction translated)
    {
        translated = null;
        // All three conditions must hold before this path is taken. Otherwise other constructor
        // calls in the same body keep their usual translation.
        if (code.Code != CilCode.Call || method.Name != ".ctor" ||
            !InteropNativeMovieTextureType.IsPrepared(ownerType.OriginalType) ||
            !ReferenceEquals(ownerType.TryGetRestoredReferenceInitializer(sourceMethod), target))
        {
            return false;
        }

        // The source type's resolved base must equal the new type's base. This keeps the
        // replacement base initializer aimed at the same Texture base that the source constructor
        // called.
        ITypeDefOrRef sourceBase = sourceMethod.DeclaringType.BaseType;
        if (!InteropNativeMovieTextureType.IsSourceConstructor(sourceMethod) ||
            !InteropNativeMovieTextureType.IsTextureBaseConstructor(method, sourceMethod) ||
            !SignatureComparer.Default.Equals(
                resolver.Resolve(sourceBase.ToTypeSignature()), ownerType.NewType.BaseType?.ToTypeSignature()))
        {
            translated = FailInstruction(
                "native-movie-texture-base-constructor-contract",
                "Only the original Texture constructor can initialize the prepared MovieTexture receiver.");
            return true;
        }

        // The runtime's InitializeTextureBase is called in place of the source base constructor
        // call.
        translated = body.Add(
            CilOpCodes.Call,
            imports.Module.DefaultImporter.ImportMethod(InteropNativeMovieTextureType.RequireRuntimeMethod(
                "InitializeTextureBase")));
        return true;
    }

    /// <summary>
    /// Returns true when nothing contradicts the conversion: an unknown stack value, or a
    /// non-reference value, passes. Only a by-reference whose element lacks native layout calls
    /// Fail, whose result is returned.
    /// </summary>
    private bool ValidateNativePointerConversion()
    {
        if (!TryGetStackValue(currentInstruction, 0, out StackValue address))
        {
            return true;
        }

        TypeSignature source = address.Type;
        // Pinned wrappers, including nested ones, are stripped so that a pinned by-reference local
        // is judged by its element.
        while (source is PinnedTypeSignature { BaseType: { } pinnedBase })
        {
            source = pinnedBase;
        }

        if (source is not ByReferenceTypeSignature byRef)
        {
            return true;
        }

        TypeSignature native = resolver.Resolve(byRef.BaseType);
        // A pointer element, or an element that HasStackAddressLayout accepts with an empty
        // starting set, keeps a layout that a native pointer can address.
        if (native is PointerTypeSignature ||
            (native is not null && HasStackAddressLayout(byRef.BaseType, native, [])))
        {
            return true;
        }

        return Fail(
            "unsupported-native-pointer-layout",
            "A CLR reference can become a native pointer only when its element retains its native value layout.",
            currentInstruction);
    }

    /// <summary>
    /// Returns false only for opcodes other than castclass, isinst, unbox.any and box, or for array
    /// sources. Every other case produces either a failure or a helper call, so the caller stops
    /// here.
    /// </summary>
    private bool TryTranslateNativeTypeOperation(
        CilOpCode code,
        TypeSignature source,
        TypeSignature rewritten,
        out CilInstruction translated)
    {
        translated = null;
        if (code.Code is not (CilCode.Castclass or CilCode.Isinst or CilCode.Unbox_Any or CilCode.Box) ||
            source is ArrayBaseTypeSignature)
        {
            return false;
        }

        InteropRestorationPlan restoration = InteropRestorationPlan.For(context);
        // A cast to a managed reference type keeps the plain CLR opcode with the rewritten type.
        // The value being cast must be a proven managed reference or a known null. An unknown
        // stack fails.
        if (code.Code is CilCode.Castclass or CilCode.Isinst &&
            restoration.IsManagedReference(source))
        {
            if (!TryGetStackValue(currentInstruction, 0, out StackValue value) ||
                (!value.IsNull && !restoration.IsManagedReference(value.Type)))
            {
                translated = FailInstruction(
                    "managed-reference-cast",
                    "A managed helper cast requires a proven CLR reference, not a native wrapper.");
                return true;
            }

            translated = body.Add(code, rewritten.ToTypeDefOrRef());
            return true;
        }
        if (restoration.GetNativeIdentityRejection(source) is { } nativeRejection)
        {
            translated = FailInstruction("native-type-identity-unavailable", nativeRejection);
            return true;
        }

        // System.Object from the core library is the second type argument of the boxed helpers. It
        // is the static type of the boxed result or operand.
        TypeSignature objectType = context.CorLib.GetTypeByName("System.Object").NewType.ToTypeSignature();
        string operation;
        TypeSignature[] arguments;
        switch (code.Code)
        {
            case CilCode.Box:
                // Box becomes Box instantiated on the rewritten type and object. For example, box
                // of int32 becomes Box<int32, object>.
                operation = nameof(InteropGenericValueSupport.Box);
                arguments = [rewritten, objectType];
                break;

            case CilCode.Unbox_Any:
                operation = nameof(InteropGenericValueSupport.UnboxAny);
                arguments = [rewritten];
                break;

            case CilCode.Castclass:
                // The source counts as boxed when it is a value type, or a generic parameter that
                // is not proven to be a reference type. Such a parameter is handled by the boxed
                // helper.
                bool boxed = source.IsValueType || source is GenericParameterSignature generic && !IsReferenceGeneric(generic);
                operation = boxed
                    ? nameof(InteropGenericValueSupport.CastBoxed)
                    : nameof(InteropGenericValueSupport.CastReference);
                arguments = boxed ? [rewritten, objectType] : [rewritten];
                break;

            // The default branch handles isinst, the only opcode left after the earlier filter. It
            // chooses between a boxed instance test and a reference try-cast.
            default:
                boxed = source.IsValueType || source is GenericParameterSignature genericParameter && !IsReferenceGeneric(genericParameter);
                operation = boxed
                    ? nameof(InteropGenericValueSupport.IsInstanceBoxed)
                    : nameof(InteropGenericValueSupport.TryCastReference);
                arguments = boxed ? [rewritten, objectType] : [rewritten];
                break;
        }

        // The helper is looked up by name with GetMethod and instantiated with either one or two
        // type arguments, depending on the case.
        IMethodDefOrRef method = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropGenericValueSupport).GetMethod(operation)!);
        translated = body.Add(CilOpCodes.Call, method.MakeGenericInstanceMethod(arguments));
        return true;
    }

    /// <summary>
    /// A fresh visited set is used for each query, so the results of one query do not affect
    /// another.
    /// </summary>
    private bool IsReferenceGeneric(GenericParameterSignature parameter)
    {
        // A reference-constrained generic is a CLR object.
        HashSet<(GenericParameterType Type, int Index)> visited = [];
        return IsReferenceGeneric(parameter, visited);
    }

    private bool IsReferenceGeneric(
        GenericParameterSignature parameter,
        HashSet<(GenericParameterType Type, int Index)> visited)
    {
        // The set stops constraint cycles such as T : U with U : T. A parameter seen a second time
        // adds no proof.
        if (!visited.Add((parameter.ParameterType, parameter.Index)))
        {
            return false;
        }

        // A parameter is looked up on the source method or on its declaring type, depending on its
        // kind. An index outside that list gives false.
        IList<GenericParameter> source = parameter.ParameterType == GenericParameterType.Method
            ? sourceMethod.GenericParameters
            : sourceMethod.DeclaringType.GenericParameters;
        if (parameter.Index < 0 || parameter.Index >= source.Count)
        {
            return false;
        }

        GenericParameter genericParameter = source[parameter.Index];
        if ((genericParameter.Attributes & GenericParameterAttributes.ReferenceTypeConstraint) != 0)
        {
            return true;
        }

        // Constraints are searched until one proves a reference type. A nested generic constraint
        // is proven through its own constraints.
        foreach (GenericParameterConstraint constraint in genericParameter.Constraints)
        {
            TypeSignature constraintType = constraint.Constraint?.ToTypeSignature();
            if (constraintType is GenericParameterSignature nested)
            {
                if (IsReferenceGeneric(nested, visited))
                {
                    return true;
                }
            }
            else if (constraintType is not null &&
                constraintType.FullName is not ("System.Object" or "System.ValueType" or "System.Enum") &&
                constraintType.Resolve() is { IsValueType: false, IsInterface: false })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Emits one RequireNativeType call per type argument: first the declaring type's arguments,
    /// then the method's. For example, Pair&lt;int, string&gt;.Get&lt;T&gt; emits three calls.
    /// Returns the first emitted instruction, or null when nothing is emitted.
    /// </summary>
    private CilInstruction EmitNativeGenericIdentityChecks(
        IMethodDescriptor method,
        InteropTypeContext declarer)
    {
        if (declarer?.OriginalType is null)
        {
            return null;
        }

        CilInstruction first = null;
        // Each argument is resolved before instantiating the check. The first instruction is kept
        // so the caller can label the start of the sequence.
        void Check(TypeSignature argument)
        {
            TypeSignature nativeArgument = resolver.Resolve(argument);
            IMethodDefOrRef checkMethod = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.RequireNativeType))!);
            CilInstruction instruction = body.Add(
                CilOpCodes.Call,
                checkMethod.MakeGenericInstanceMethod(nativeArgument));
            first ??= instruction;
        }

        if (method.DeclaringType.ToTypeSignature() is GenericInstanceTypeSignature declaringType)
        {
            foreach (TypeSignature argument in declaringType.TypeArguments)
            {
                Check(argument);
            }
        }

        if (method is MethodSpecification methodSpec)
        {
            foreach (TypeSignature argument in methodSpec.Signature.TypeArguments)
            {
                Check(argument);
            }
        }

        return first;
    }

    /// <summary>
    /// Builds inputStacks, the stack that reaches each instruction, as a forward dataflow pass. It
    /// also sets sourceReturnType and sourceObjectType, including for an empty body.
    /// </summary>
    private void FindArrayOperands(CilMethodBody original)
    {
        sourceReturnType = original.Owner.Signature.ReturnType;
        sourceObjectType = original.Owner.DeclaringModule.CorLibTypeFactory.Object;

        if (original.Instructions.Count == 0)
        {
            return;
        }

        // Reference equality keeps identical-looking instructions distinct, and the position map
        // gives each instruction its fall-through successor.
        Dictionary<CilInstruction, int> positions = new(ReferenceEqualityComparer.Instance);
        for (int position = 0; position < original.Instructions.Count; position++)
        {
            positions.Add(original.Instructions[position], position);
        }

        Queue<CilInstruction> pending = new();

        // Labels that point outside this body's instruction list are ignored.
        void MergeLabel(ICilLabel label, List<StackValue> stack)
        {
            if (label is CilInstructionLabel { Instruction: { } target } && positions.ContainsKey(target))
            {
                Merge(target, stack);
            }
        }

        // The first arrival stores a copy of the incoming stack and queues the instruction. Later
        // arrivals are merged into the stored list in place.
        void Merge(CilInstruction instruction, List<StackValue> incoming)
        {
            if (!inputStacks.TryGetValue(instruction, out List<StackValue> existing))
            {
                inputStacks.Add(instruction, incoming is null ? null : [.. incoming]);
                pending.Enqueue(instruction);
                return;
            }

            // A null stack is unknown, never an empty one, and stays unknown.
            if (existing is null)
            {
                if (incoming?.Exists(IsManagedCollectionStackValue) == true)
                {
                    managedCollectionStackMismatch = true;
                }

                if (incoming?.Exists(IsManagedReferenceStackValue) == true)
                {
                    managedReferenceStackMismatch = true;
                }

                return;
            }

            // If the stack heights differ, or the incoming stack is unknown, the stored stack
            // becomes unknown and is re-queued. The mismatch flags record whether a managed
            // collection or managed reference value was lost.
            if (incoming is null || incoming.Count != existing.Count)
            {
                bool hadManagedCollection = existing.Exists(IsManagedCollectionStackValue);
                bool hadManagedReference = existing.Exists(IsManagedReferenceStackValue);
                if (hadManagedCollection || incoming?.Exists(IsManagedCollectionStackValue) == true)
                {
                    managedCollectionStackMismatch = true;
                }

                if (hadManagedReference || incoming?.Exists(IsManagedReferenceStackValue) == true)
                {
                    managedReferenceStackMismatch = true;
                }

                inputStacks[instruction] = null;
                pending.Enqueue(instruction);
                return;
            }

            // With equal heights, the stacks are merged slot by slot. The instruction is queued
            // again only when some slot actually changed, which lets the worklist drain.
            bool changed = false;
            for (int index = 0; index < existing.Count; index++)
            {
                StackValue value = MergeStackValue(existing[index], incoming[index]);
                if (!SameStackValue(existing[index], value))
                {
                    existing[index] = value;
                    changed = true;
                }
            }

            if (changed)
            {
                pending.Enqueue(instruction);
            }
        }

        // The method entry starts with an empty stack.
        Merge(original.Instructions[0], []);
        foreach (CilExceptionHandler handler in original.ExceptionHandlers)
        {
            // Exception and filter handlers begin with the caught object on the stack. Fault and
            // finally handlers begin empty. A filter handler's value is typed as object; a catch
            // handler's value has its declared exception type.
            bool hasObject = handler.HandlerType is CilExceptionHandlerType.Exception or CilExceptionHandlerType.Filter;
            ICilLabel nonnullHandlerType = handler.HandlerStart;
            List<StackValue> catchStack = [];
            if (hasObject)
            {
                catchStack.Add(new StackValue(
                    handler.HandlerType == CilExceptionHandlerType.Filter
                        ? sourceObjectType
                        : handler.ExceptionType?.ToTypeSignature(),
                    false, null));
            }

            MergeLabel(nonnullHandlerType, catchStack);
            // The filter block itself always starts with the exception as object.
            MergeLabel(handler.FilterStart, [new StackValue(sourceObjectType, false, null)]);
        }

        while (pending.Count > 0)
        {
            CilInstruction instruction = pending.Dequeue();
            List<StackValue> input = inputStacks[instruction];
            List<StackValue> output = TransferStack(original, instruction, input);

            // Branch targets, including every switch target, receive the output stack.
            if (instruction.Operand is ICilLabel label)
            {
                MergeLabel(label, output);
            }
            else if (instruction.Operand is IReadOnlyList<ICilLabel> labels)
            {
                foreach (ICilLabel branchLabel in labels)
                {
                    MergeLabel(branchLabel, output);
                }
            }

            // Unconditional branches, leave, throw and return have no fall-through. Conditional
            // branches fall through to the next instruction.
            switch (instruction.OpCode.FlowControl)
            {
                case CilFlowControl.Branch or CilFlowControl.Throw or CilFlowControl.Return:
                    continue;
            }

            switch (instruction.OpCode.Code)
            {
                // Jmp, endfinally and endfilter also end their block without falling through.
                case CilCode.Jmp or CilCode.Endfinally or CilCode.Endfilter:
                    continue;
            }

            int position = positions[instruction];
            if (position + 1 < original.Instructions.Count)
            {
                Merge(original.Instructions[position + 1], output);
            }
        }
    }

    /// <summary>
    /// Two stack values are the same when their null flags match and their Type and BoxedType are
    /// equal by signature. Merge relies on this to decide whether a slot changed.
    /// </summary>
    private static bool SameStackValue(StackValue left, StackValue right)
    {
        return left.IsNull == right.IsNull &&
            SignatureComparer.Default.Equals(left.Type, right.Type) &&
            SignatureComparer.Default.Equals(left.BoxedType, right.BoxedType);
    }
}
