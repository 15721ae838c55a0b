/*
 * Rewrites CIL that builds or unwraps delegates so it targets restored delegate types, and
 * rewrites `constrained.` prefixes for the same purpose. A planning pass,
 * `FindUnmanagedDelegateCalls`, records the `Marshal` delegate calls it recognises in
 * `unmanagedDelegateCalls`. During emission, `TryTranslateUnmanagedDelegateCall` reads that plan
 * back and replaces each recorded instruction with either a `nop` or a generic `Marshal` call.
 * `TryTranslateDelegateInstruction` draws on the `delegateTargetBoxes`, `delegatePointers` and
 * `delegateConstructors` tables, and fails any other `ldftn`/`ldvirtftn`.
 * `TranslateConstrainedReference` tries a series of receiver-specific translators in a fixed
 * order, then falls back to spilling arguments and converting the receiver; it leaves notes keyed
 * by the following call instruction for later emission steps.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Reflection.PortableExecutable;
using System.Runtime;
using System.Collections.Immutable;
using AsmResolver.Collections;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Builder.Metadata;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.DotNet.Cloning;
using AsmResolver.PE;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns true when it has handled the instruction, and `copy` is then the first instruction
    /// emitted for it, so branches aimed at the source instruction land at the start of its
    /// replacement. The table lookups run in a fixed order: target boxes, then function pointers,
    /// then delegate constructors, and only then the generic rejection of any remaining
    /// function-pointer load.
    /// </summary>
    private bool TryTranslateDelegateInstruction(CilInstruction instruction,
        out CilInstruction? copy)
    {
        copy = null;
        if (delegateTargetBoxes.TryGetValue(instruction, out TypeSignature type))
        {
            copy = body.Add(CilOpCodes.Box, imports.Module.DefaultImporter.ImportType(type.ToTypeDefOrRef()));
            return true;
        }
        if (delegatePointers.TryGetValue(instruction, out DelegateFactory pointer))
        {
            // Managed callbacks skip the native identity checks. Otherwise any instruction the
            // check emitter returns comes before the box and the pointer load.
            CilInstruction? identityCheck = pointer.ManagedCallback
                ? null
                : EmitNativeGenericIdentityChecks(pointer.SourceCallback, pointer.CallbackOwner);
            if (pointer.BoundTargetBox is not null)
            {
                CilInstruction box = body.Add(CilOpCodes.Box,
                    imports.Module.DefaultImporter.ImportType(pointer.BoundTargetBox.ToTypeDefOrRef()));
                // When no identity check was emitted, the box becomes the start of the sequence;
                // the `??=` keeps an earlier identity check as the start.
                identityCheck ??= box;
            }
            // Reuses the source opcode, so an `ldftn` stays `ldftn` and an `ldvirtftn` stays
            // `ldvirtftn`; only the target method is replaced by the planned callback.
            copy = body.Add(instruction.OpCode, imports.Module.DefaultImporter.ImportMethod(pointer.Callback));
            // Points `copy` back at the earliest emitted instruction. With no identity check and
            // no box, this is the pointer load itself.
            copy = identityCheck ?? copy;
            return true;
        }
        if (delegateConstructors.TryGetValue(instruction, out DelegateFactory factory))
        {
            // The constructor is built by hand as `instance void .ctor(object, native int)` on the
            // managed delegate type, matching the object and function-pointer pair the source left
            // on the stack.
            MemberReference constructor = new(factory.ManagedType.ToTypeDefOrRef(), ".ctor",
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void,
                    imports.Module.CorLibTypeFactory.Object,
                    imports.Module.CorLibTypeFactory.IntPtr));
            copy = body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(constructor));
            // For factories with a native counterpart, the new managed delegate is passed straight
            // to a conversion call. `copy` still points at the `newobj`, which is the first
            // instruction of the pair.
            if (factory.NativeType is not null)
            {
                body.Add(CilOpCodes.Call, InteropDelegateContracts.Conversion(imports.Module, factory.NativeType));
            }
            return true;
        }
        // Reached only when none of the tables proved a factory, so a function pointer that would
        // otherwise escape becomes a failure instruction rather than a plain copy.
        if (instruction.OpCode.Code is CilCode.Ldftn or CilCode.Ldvirtftn)
        {
            copy = FailInstruction(
                "delegate-function-pointer-escape",
                "A CLR callback pointer may only feed a proven delegate factory.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Planning pass run before emission. It fills `unmanagedDelegateCalls` either with single
    /// `Marshal` calls or with a four-instruction pattern in which every piece is keyed separately.
    /// </summary>
    private void FindUnmanagedDelegateCalls(CilMethodBody source)
    {
        // Built lazily on the first candidate pattern, so methods without one never pay for
        // `CollectDelegateBoundaries`.
        HashSet<CilInstruction>? reservedBoundaries = null;
        CilInstructionCollection instructions = source.Instructions;
        for (int index = 0; index < instructions.Count; index++)
        {
            CilInstruction instruction = instructions[index];
            if (TryPlanUnmanagedDelegateCall(instruction, out TypeSignature? delegateType, out string? name))
            {
                unmanagedDelegateCalls.Add(instruction, (delegateType, name));
                continue;
            }
            // The four-instruction pattern is `ldtoken T; call GetTypeFromHandle; call
            // GetDelegateForFunctionPointer(IntPtr, Type); castclass T`. It needs three more
            // instructions after the `ldtoken`, and `T` must contain managed-only storage.
            if (index + 3 >= instructions.Count ||
                instruction.OpCode.Code != CilCode.Ldtoken ||
                instruction.Operand is not ITypeDefOrRef sourceType ||
                !InteropRestorationPlan.For(context).ContainsManagedOnlyStorage(sourceType.ToTypeSignature()))
            {
                continue;
            }
            CilInstruction typeFromHandle = instructions[index + 1];
            CilInstruction pointer = instructions[index + 2];
            CilInstruction cast = instructions[index + 3];
            // The `castclass` must name the same type as the `ldtoken`. Depth 0 at the `ldtoken`
            // is the value already on the stack beneath the token, which is the function pointer
            // consumed later by the `Marshal` call.
            if (!IsTypeFromHandle(typeFromHandle)
                || !IsFunctionPointerImport(pointer)
                || cast.OpCode.Code != CilCode.Castclass
                || cast.Operand is not ITypeDefOrRef restoredDelegateType
                || !SignatureComparer.Default.Equals(sourceType, restoredDelegateType)
                || !TryGetStackValue(instruction, 0, out StackValue operand))
            {
                continue;
            }
            // The pointer must be a native int on the stack; any other representation leaves the
            // pattern untouched.
            if (operand.Type is not CorLibTypeSignature { ElementType: ElementType.I })
            {
                continue;
            }
            TypeSignature? sourceDelegateType =
                resolver.ResolveRaw(sourceType.ToTypeSignature(), true);
            TypeDefinition? delegateDefinition = sourceDelegateType?.Resolve();
            if (delegateDefinition is null ||
                !InteropRestoredUnmanagedDelegateSupport.IsRestored(
                    context.GetContextForNewType(delegateDefinition)))
            {
                continue;
            }
            if (reservedBoundaries is null)
            {
                reservedBoundaries = CollectDelegateBoundaries(source);
            }
            // The pattern is skipped if any of its three trailing instructions is in the reserved
            // boundary set, because those instructions are about to collapse into `nop`s.
            if (reservedBoundaries.Contains(typeFromHandle) || reservedBoundaries.Contains(pointer) ||
                reservedBoundaries.Contains(cast))
            {
                continue;
            }
            // Stack trace of the rewrite: the pointer stays on the stack, the `ldtoken` and
            // `GetTypeFromHandle` become `nop`s, the call becomes
            // `GetDelegateForFunctionPointer<T>(IntPtr)` taking the pointer and returning `T`, and
            // the `castclass` becomes a `nop`. The depth before and after is unchanged.
            unmanagedDelegateCalls.Add(instruction, default);
            unmanagedDelegateCalls.Add(typeFromHandle, default);
            unmanagedDelegateCalls.Add(pointer, (sourceDelegateType!, "GetDelegateForFunctionPointer"));
            unmanagedDelegateCalls.Add(cast, default);
            // Together with the loop increment, this skips all four instructions so that none of
            // them is planned twice.
            index += 3;
        }
    }

    /// <summary>
    /// Matches a static single-argument call to `Marshal.GetDelegateForFunctionPointer` or
    /// `Marshal.GetFunctionPointerForDelegate`. On success, `delegateType` is the resolved restored
    /// delegate type and `name` is the method name to re-emit in generic form.
    /// </summary>
    private bool TryPlanUnmanagedDelegateCall(CilInstruction instruction,
        out TypeSignature? delegateType, out string? name)
    {
        delegateType = null;
        name = null;
        if (instruction.OpCode.Code != CilCode.Call ||
            instruction.Operand is not IMethodDescriptor method ||
            !InteropRestoredUnmanagedDelegateSupport.IsSystemType(
                method.DeclaringType, "System.Runtime.InteropServices.Marshal") ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature!.HasThis ||
            method.Signature.ParameterTypes.Count != 1 ||
            !TryGetStackValue(instruction, 0, out StackValue operand))
        {
            return false;
        }
        name = (string)method.Name!;
        // `toDelegate` picks the direction. It decides below which of the parameter and the return
        // type must be the method generic parameter, and which must be native int.
        bool toDelegate = name == "GetDelegateForFunctionPointer";
        if (!toDelegate && name != "GetFunctionPointerForDelegate")
        {
            return false;
        }
        // Generic instantiation case. For `GetDelegateForFunctionPointer<T>`, the return type must
        // be `!!0` and the parameter native int; for `GetFunctionPointerForDelegate<T>` these two
        // are swapped.
        if (method is MethodSpecification specification)
        {
            if (method.Signature.GenericParameterCount != 1 ||
                specification.Signature!.TypeArguments.Count != 1)
            {
                return false;
            }
            TypeSignature parameter = method.Signature.ParameterTypes[0];
            TypeSignature result = method.Signature.ReturnType;
            GenericParameterSignature? generic = (toDelegate ? result : parameter)
                as GenericParameterSignature;
            if (generic is null || generic.ParameterType != GenericParameterType.Method ||
                generic.Index != 0 || (toDelegate ? parameter : result)
                    is not CorLibTypeSignature { ElementType: ElementType.I })
            {
                return false;
            }
            delegateType = specification.Signature.TypeArguments[0];
            // When converting a delegate to a pointer, a non-null operand on the stack must have
            // exactly the type argument's type, so the rewrite does not change which delegate type
            // is marshalled.
            if (!toDelegate && !operand.IsNull && !SignatureComparer.Default.Equals(operand.Type, delegateType))
            {
                return false;
            }
            // When converting a pointer to a delegate, the operand must be a known native int and
            // not the null constant.
            if (toDelegate && (operand.IsNull ||
                operand.Type is not CorLibTypeSignature { ElementType: ElementType.I }))
            {
                return false;
            }
        }
        else
        {
            // Only the non-generic `GetFunctionPointerForDelegate(Delegate)` returning native int
            // is accepted here, and the delegate type is taken from the operand's static stack
            // type. The non-generic `GetDelegateForFunctionPointer` takes two parameters, so the
            // earlier count check has already excluded it.
            if (!toDelegate && method.Signature.GenericParameterCount == 0 && !operand.IsNull &&
                method.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.I } &&
                InteropRestoredUnmanagedDelegateSupport.IsSystemType(
                    method.Signature.ParameterTypes[0].ToTypeDefOrRef(), "System.Delegate"))
            {
                delegateType = operand.Type;
            }
            else
            {
                return false;
            }
        }
        // Calls whose delegate type has no managed-only storage are left to the ordinary copy
        // path.
        if (!InteropRestorationPlan.For(context).ContainsManagedOnlyStorage(delegateType))
        {
            return false;
        }
        TypeSignature? resolved = resolver.ResolveRaw(delegateType, true);
        TypeDefinition? definition = resolved?.Resolve();
        if (definition is null || !InteropRestoredUnmanagedDelegateSupport.IsRestored(
                context.GetContextForNewType(definition)))
        {
            return false;
        }
        // Hands back the resolved signature rather than the source type argument, so the emitted
        // generic call names the restored type.
        delegateType = resolved!;
        return true;
    }

    /// <summary>
    /// Accepts only the static, non-generic `Type.GetTypeFromHandle(RuntimeTypeHandle)` returning
    /// `Type`, which is the second step of the four-instruction pattern.
    /// </summary>
    private static bool IsTypeFromHandle(CilInstruction instruction)
    {
        if (instruction.OpCode.Code != CilCode.Call ||
            instruction.Operand is not IMethodDescriptor method ||
            method is MethodSpecification || method.Name != "GetTypeFromHandle" ||
            !InteropRestoredUnmanagedDelegateSupport.IsSystemType(method.DeclaringType, "System.Type") ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature!.HasThis || method.Signature.GenericParameterCount != 0 ||
            method.Signature.ParameterTypes.Count != 1 ||
            !InteropRestoredUnmanagedDelegateSupport.IsSystemType(
                method.Signature.ParameterTypes[0].ToTypeDefOrRef(), "System.RuntimeTypeHandle"))
        {
            return false;
        }
        return InteropRestoredUnmanagedDelegateSupport.IsSystemType(
            method.Signature.ReturnType.ToTypeDefOrRef(), "System.Type");
    }

    /// <summary>
    /// Accepts only the static, non-generic two-parameter
    /// `Marshal.GetDelegateForFunctionPointer(IntPtr, Type)` returning `Delegate`, which is the
    /// third step of the pattern.
    /// </summary>
    private static bool IsFunctionPointerImport(CilInstruction instruction)
    {
        if (instruction.OpCode.Code != CilCode.Call ||
            instruction.Operand is not IMethodDescriptor method ||
            method is MethodSpecification || method.Name != "GetDelegateForFunctionPointer" ||
            !InteropRestoredUnmanagedDelegateSupport.IsSystemType(
                method.DeclaringType, "System.Runtime.InteropServices.Marshal") ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature!.HasThis || method.Signature.GenericParameterCount != 0 ||
            method.Signature.ParameterTypes.Count != 2 ||
            method.Signature.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.I } ||
            !InteropRestoredUnmanagedDelegateSupport.IsSystemType(
                method.Signature.ParameterTypes[1].ToTypeDefOrRef(), "System.Type"))
        {
            return false;
        }
        return InteropRestoredUnmanagedDelegateSupport.IsSystemType(
            method.Signature.ReturnType.ToTypeDefOrRef(), "System.Delegate");
    }

    /// <summary>
    /// Emission side of the plan built by `FindUnmanagedDelegateCalls`. It returns false for
    /// instructions that were never planned.
    /// </summary>
    private bool TryTranslateUnmanagedDelegateCall(CilInstruction instruction, out CilInstruction? translated)
    {
        translated = null;
        if (!unmanagedDelegateCalls.TryGetValue(
                instruction, out (TypeSignature? DelegateType, string? Name) call))
        {
            return false;
        }
        // A `default` entry marks a piece of the four-instruction pattern whose stack effect is
        // absorbed by the generic call, so it is emitted as a `nop`. That keeps an instruction
        // available as `translated`.
        if (call.DelegateType is null)
        {
            translated = body.Add(CilOpCodes.Nop);
            return true;
        }
        // Looks up the open generic single-parameter `Marshal` overload by name through
        // reflection. `Single` throws unless exactly one such overload exists, and `name` is
        // always one of the two names accepted during planning.
        MethodInfo definition = typeof(System.Runtime.InteropServices.Marshal).GetMethods().Single(
            candidate => candidate.Name == call.Name && candidate.IsGenericMethodDefinition &&
                candidate.GetParameters().Length == 1);
        IMethodDefOrRef imported = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(definition);
        translated = body.Add(CilOpCodes.Call, imported.MakeGenericInstanceMethod(call.DelegateType));
        return true;
    }

    /// <summary>
    /// Translates a `constrained.` prefix together with the `callvirt` that follows it. It returns
    /// the first emitted instruction and records how that call must later be emitted in
    /// `constrainedValueCalls`, `constrainedGenericCalls` or `convertedConstrainedReceivers`.
    /// </summary>
    private CilInstruction TranslateConstrainedReference(CilInstruction prefix)
    {
        CilMethodBody sourceBody = sourceMethod.CilMethodBody!;
        int prefixIndex = sourceBody.Instructions.IndexOf(prefix);
        if (prefix.Operand is not ITypeDefOrRef constrainedType || prefixIndex + 1 >= sourceBody.Instructions.Count)
        {
            return FailInstruction("unsupported-constrained-contract",
                "The constrained call has an unsupported prefix layout.");
        }
        CilInstruction call = sourceBody.Instructions[prefixIndex + 1];
        // The next instruction must be an instance `callvirt`, and the instruction before the
        // prefix must not be an address prefix.
        if (call.OpCode.Code != CilCode.Callvirt || call.Operand is not IMethodDescriptor method ||
            method.Signature?.HasThis != true ||
            (prefixIndex > 0 && IsAddressPrefix(sourceBody.Instructions[prefixIndex - 1].OpCode.Code)))
        {
            return FailInstruction("unsupported-constrained-contract",
                "The constrained call has an unsupported prefix layout.");
        }
        // The replacement sequence stands in for the prefix and the call together. A branch or
        // switch target on the call would skip the receiver conversion, so any such target causes
        // a failure.
        if (sourceBody.Instructions.Any(instruction =>
                instruction.Operand is ICilLabel label && Affected(label) ||
                instruction.Operand is IReadOnlyList<ICilLabel> labels && labels.Any(Affected)))
        {
            return FailInstruction("constrained-interior-entry",
                "A branch enters the call after its receiver conversion.");
        }
        // The same reasoning applies to exception-handler boundaries, including filter starts: a
        // boundary on the call would split the conversion from the call.
        if (sourceBody.ExceptionHandlers.Any(handler => Affected(handler.TryStart) ||
            Affected(handler.TryEnd) || Affected(handler.HandlerStart) || Affected(handler.HandlerEnd) ||
            Affected(handler.FilterStart)))
        {
            return FailInstruction("constrained-interior-entry",
                "An exception boundary splits the receiver conversion and call.");
        }
        TypeSignature receiver = constrainedType.ToTypeSignature();
        InteropRestorationPlan restorationPlan = InteropRestorationPlan.For(context);
        // The specialised translators run in this order and the first match wins. Moving a more
        // general one, such as the interface case, ahead of a specific one would change which
        // translation a receiver gets.
        if (TryTranslateManagedCollectionConstrainedCall(
                prefix, receiver, method, call, out CilInstruction? collectionCall))
        {
            return collectionCall!;
        }
        if (TryTranslateArraySegmentConstrainedCall(
                prefix, receiver, method, call, out CilInstruction? arraySegmentCall))
        {
            return arraySegmentCall!;
        }
        if (TryTranslateNativeArrayConstrainedCall(
                prefix, receiver, method, call, out CilInstruction? nativeArrayCall))
        {
            return nativeArrayCall!;
        }
        if (TryTranslateManagedInterface(prefix, receiver, method, out CilInstruction? managedInterface))
        {
            return managedInterface!;
        }
        // Restored value calls emit only a `nop` here; the actual call is produced later from the
        // `constrainedValueCalls` entry for the call instruction.
        if (TryPlanRestoredValueCall(prefix, receiver, method, out IMethodDescriptor? restoredValueTarget))
        {
            constrainedValueCalls.Add(call, restoredValueTarget!);
            return body.Add(CilOpCodes.Nop);
        }
        if (TryTranslateConstrainedGetType(prefix, receiver, method, out CilInstruction? typeQueryCall))
        {
            convertedConstrainedReceivers.Add(
                call, context.CorLib.GetTypeByName("System.Object").NewType.ToTypeSignature());
            return typeQueryCall!;
        }
        if (TryTranslateConstrainedObjectToString(prefix, receiver, method, out CilInstruction? objectStringCall))
        {
            constrainedGenericCalls.Add(call);
            return objectStringCall!;
        }
        if (TryTranslateConstrainedEnumObjectCall(prefix, receiver, method, out CilInstruction? objectCall))
        {
            convertedConstrainedReceivers.Add(
                call, context.CorLib.GetTypeByName("System.Object").NewType.ToTypeSignature());
            return objectCall!;
        }
        if (TryTranslateConstrainedGenericValue(prefix, receiver, method, out CilInstruction? valueCall))
        {
            constrainedGenericCalls.Add(call);
            return valueCall!;
        }
        if (TryTranslateConstrainedInterface(prefix, receiver, method, out CilInstruction? interfaceCall))
        {
            constrainedGenericCalls.Add(call);
            return interfaceCall!;
        }
        if (TryPlanConstrainedValueCall(prefix, receiver, method, out IMethodDescriptor? valueTarget))
        {
            constrainedValueCalls.Add(call, valueTarget!);
            return body.Add(CilOpCodes.Nop);
        }
        // Generic fallback, for reference receivers only. The address of the receiver must sit
        // beneath the arguments at a depth equal to the parameter count, for example depth 2 for a
        // two-argument method, and must be a byref to exactly the constrained type.
        if (receiver.IsValueType ||
            receiver is GenericParameterSignature managedGeneric && !IsReferenceGeneric(managedGeneric) ||
            restorationPlan.GetNativeIdentityRejection(receiver) is not null ||
            !TryGetStackValue(prefix, method.Signature.ParameterTypes.Count,
                out StackValue parameterAddress) ||
            parameterAddress.Type is not ByReferenceTypeSignature parameterReference ||
            !SignatureComparer.Default.Equals(parameterReference.BaseType, receiver))
        {
            return FailInstruction("unsupported-constrained-receiver",
                "No identity-preserving constrained dispatch is available for this receiver and method.");
        }
        TypeSignature sourceReceiver = resolver.Resolve(receiver)!;
        TypeSignature declaringType = method.DeclaringType!.ToTypeSignature();
        TypeSignature resolvedDeclaringType = resolver.Resolve(declaringType)!;
        TypeDefinition? resolvedDeclaringDefinition = resolvedDeclaringType?.Resolve();
        // The declaring type must resolve to a reference type other than `System.String` and must
        // have no native identity rejection, because the receiver is converted to that type.
        if (sourceReceiver is null || resolvedDeclaringDefinition is null ||
            resolvedDeclaringType!.IsValueType || resolvedDeclaringType.FullName == "System.String" ||
            restorationPlan.GetNativeIdentityRejection(declaringType) is not null)
        {
            return FailInstruction("unsupported-constrained-declarer",
                "The target requires a native reference wrapper.");
        }
        // One local is allocated per argument, so the receiver address can be brought to the top
        // of the stack for conversion.
        CilLocalVariable[] arguments = new CilLocalVariable[method.Signature.ParameterTypes.Count];
        for (int index = 0; index < arguments.Length; index++)
        {
            TypeSignature? resolved = resolver.Resolve(
                method.Signature.ParameterTypes[index].InstantiateGenericTypes(
                    GenericContext.FromMethod(method)));
            if (resolved is null or ByReferenceTypeSignature or PointerTypeSignature)
            {
                return FailInstruction("unsupported-constrained-argument",
                    "This constrained call cannot spill a native alias or unresolved argument.");
            }
            // The argument at index `i` is at depth `Length - i - 1`, since the last argument is
            // on top. Each argument is accepted if it is the null constant, provably assignable to
            // the resolved parameter type, or of the same numeric stack kind.
            if (!TryGetStackValue(prefix, arguments.Length - index - 1, out StackValue argument) ||
                !(argument.IsNull ||
                    ProvesManagedBase(resolver.Resolve(
                            argument.Type), resolved, [], 0, true) ||
                    NumericStackValue(argument.Type).Type is not null &&
                        SameStackValue(NumericStackValue(argument.Type),
                            NumericStackValue(method.Signature.ParameterTypes[index]
                                .InstantiateGenericTypes(GenericContext.FromMethod(method))))))
            {
                return FailInstruction("unsupported-constrained-argument",
                    "The receiver conversion requires directly assignable argument representations.");
            }
            arguments[index] = AddArrayLocal(resolved);
        }
        CilInstruction? sequenceStart = null;
        // The stores pop arguments from the last one down to the first. The first store emitted is
        // therefore the start of the whole replacement sequence.
        for (int index = arguments.Length - 1; index >= 0; index--)
        {
            CilInstruction store = body.Add(CilOpCodes.Stloc, arguments[index]);
            sequenceStart ??= store;
        }
        IMethodDefOrRef conversion = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.ReferenceReceiver))!);
        // With the arguments spilled, only the receiver address remains on the stack.
        // `ReferenceReceiver` is instantiated over the source receiver and the resolved declaring
        // type.
        CilInstruction receiverConversion = body.Add(CilOpCodes.Call,
            conversion.MakeGenericInstanceMethod(
                sourceReceiver!, resolvedDeclaringType));
        // Reloads the arguments in declaration order, restoring the stack shape the `callvirt`
        // expects, now with the converted receiver beneath them.
        foreach (CilLocalVariable argument in arguments)
        {
            body.Add(CilOpCodes.Ldloc, argument);
        }
        // Tells the later emission of the call to treat its receiver as the resolved declaring
        // type.
        convertedConstrainedReceivers.Add(call, resolvedDeclaringType);
        // For a method with no parameters nothing is spilled, so the conversion call is the first
        // instruction emitted.
        return sequenceStart ?? receiverConversion;

        // True only for labels that point at the constrained call instruction itself.
        bool Affected(ICilLabel? label) =>
            label is CilInstructionLabel { Instruction: { } labelled } && ReferenceEquals(labelled, call);
    }

    /// <summary>
    /// Handles `constrained. !T callvirt object::GetType()` on a generic receiver whose address is
    /// on top of the stack. It replaces the receiver with a `TypeQueryReceiver` conversion; the
    /// caller then records `System.Object` as the converted receiver type.
    /// </summary>
    private bool TryTranslateConstrainedGetType(CilInstruction prefix,
        TypeSignature receiver, IMethodDescriptor method, out CilInstruction? conversion)
    {
        conversion = null;
        MethodSignature signature = method.Signature!;
        if (receiver is not GenericParameterSignature || method is MethodSpecification ||
            method.Name != "GetType" ||
            !SignatureComparer.Default.Equals(method.DeclaringType,
                sourceMethod.DeclaringModule!.CorLibTypeFactory.Object.Type) ||
            !InteropDelegateContracts.HasStandardConvention(signature) ||
            !signature.HasThis || signature.GenericParameterCount != 0 ||
            signature.ParameterTypes.Count != 0 ||
            !TryGetStackValue(prefix, 0, out StackValue address) ||
            address.Type is not ByReferenceTypeSignature reference ||
            !SignatureComparer.Default.Equals(reference.BaseType, receiver))
        {
            return false;
        }
        InteropTypeContext objectContext = context.CorLib.GetTypeByName("System.Object");
        InteropTypeContext typeContext = context.CorLib.GetTypeByName("System.Type");
        TypeSignature returnType = resolver.Resolve(signature.ReturnType)!;
        TypeSignature source = resolver.Resolve(receiver)!;
        // Both the `System.Object` and `System.Type` contexts must have original types, and the
        // call's resolved return type must be the new `System.Type`.
        if (source is null || objectContext?.OriginalType is null ||
            typeContext?.OriginalType is null ||
            !SignatureComparer.Default.Equals(returnType, typeContext.NewType.ToTypeSignature()))
        {
            return false;
        }
        // The mapped native `Object.GetType` must be a non-generic instance method that is neither
        // virtual nor abstract, and it must have a method-info pointer field.
        InteropMethodContext? implementation = FindMappedNativeMethod(method, objectContext);
        if (implementation?.NonGenericMethodInfoPointerField is null ||
            implementation.OriginalMethod.IsStatic ||
            implementation.OriginalMethod.IsVirtual ||
            implementation.OriginalMethod.IsAbstract)
        {
            return false;
        }
        IMethodDefOrRef helper = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.TypeQueryReceiver))!);
        // Instantiates the helper over the resolved receiver and the new `System.Object` type,
        // turning the byref receiver on the stack into an object the following call can use.
        conversion = body.Add(CilOpCodes.Call,
            helper.MakeGenericInstanceMethod(
                source!,
                objectContext.NewType.ToTypeSignature()));
        return true;
    }
}
