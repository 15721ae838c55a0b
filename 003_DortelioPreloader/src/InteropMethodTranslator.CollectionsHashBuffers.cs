/*
 * Rewrites Unity's generic Hash128 buffer-hashing helpers into bodies that pin a by-reference
 * value input, get a native address for it and call the translated hash consumer inside a
 * try/finally. FindGenericHashBuffer checks a source method and its nop-free instructions against
 * one fixed shape, with IsValueSizeIntrinsic vetting the SizeOf call, and returns the consumer
 * call. TranslateGenericHashBuffer and TranslateHash128ValueBuffer emit into the shared body,
 * locals map and target. Both begin with PinHashValue, whose first instruction opens the protected
 * region. In each, the finally block releases the pin handle and clears the pinned locals.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Pins either this or the address of the third original local's mapped copy, gets the input
    /// address through PinHashValue with the unmanaged-only kind check, computes a buffer size and
    /// emits the translated hashCall. Returns false when that call cannot be translated; otherwise
    /// the body closes a finally region, and static targets return the value of that local.
    /// </summary>
    private bool TranslateHash128ValueBuffer(CilMethodBody original, CilInstruction hashCall)
    {
        bool thisCall = !target.IsStatic;
        TypeSignature inputType = ((ByReferenceTypeSignature)target.Signature!.ParameterTypes[0]).BaseType;
        TypeSignature pointerOwner = target.DeclaringType!.ToTypeSignature();
        CilLocalVariable outputAddress = locals[original.LocalVariables[1]];
        // A pinned by-ref local of the declaring type: storing a reference here keeps it fixed
        // until the finally writes zero into it.
        CilLocalVariable pin = AddArrayLocal(pointerOwner.MakeByReferenceType().MakePinnedType());
        CilLocalVariable status = AddArrayLocal(imports.Module.CorLibTypeFactory.IntPtr);
        CilLocalVariable outputSize = locals[original.LocalVariables[0]];
        // Instance targets never read oldInput, so it stays null; static targets use the third
        // original local both as the pinned value and as the return value.
        CilLocalVariable oldInput = thisCall
            ? null!
            : locals[original.LocalVariables[2]];
        ReferenceImporter importer = imports.Module.DefaultImporter;
        void CallBuffer(string name)
        {
            body.Add(CilOpCodes.Call,
                importer.ImportMethod(typeof(InteropGenericValueSupport).GetMethod(name)!)
                    .MakeGenericInstanceMethod(inputType));
        }

        // Zero-initialized locals leave status at zero when PinHashValue takes the direct branch
        // and never stores a handle; that zero is what the finally then passes to ReleaseArgument.
        target.CilMethodBody!.InitializeLocals = true;
        // PinHashValue's first emitted instruction becomes the try start, so the pinning and
        // handle acquisition fall inside the protected region.
        CilInstructionLabel tryStart = new(PinHashValue(outputAddress, status, outputSize, inputType, true));
        if (thisCall)
            body.Add(CilOpCodes.Ldarg, target.Parameters.ThisParameter);
        else
            body.Add(CilOpCodes.Ldloca, oldInput);
        body.Add(CilOpCodes.Stloc, pin);
        // The input address that PinHashValue stored in this local is converted to native int and
        // passed with the constants 0 and 1 to ValueBufferSize<T>. Its result and the pinned
        // reference stay on the stack for the translated hash call.
        body.Add(CilOpCodes.Ldloc, outputSize);
        body.Add(CilOpCodes.Conv_I);
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Ldc_I4_1);
        CallBuffer("ValueBufferSize");
        body.Add(CilOpCodes.Ldloc, pin);
        currentInstruction = hashCall;
        // A null result means the matched call could not be translated, which rejects the whole
        // rewrite.
        if (TranslateValueAwareMethod(CilOpCodes.Call, (IMethodDescriptor)hashCall.Operand!) is null)
            return false;
        CilInstructionLabel end = new();
        body.Add(CilOpCodes.Leave, end);
        // The status load starts the handler and also ends the try region, so the leave above is
        // the last protected instruction.
        CilInstructionLabel handler = new(body.Add(CilOpCodes.Ldloc, status));
        body.Add(CilOpCodes.Call,
            importer.ImportMethod(typeof(InteropNativeValueStorage).GetMethod("ReleaseArgument")!));
        // Storing zero into both pinned locals releases their pins before the finally ends.
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Stloc, outputAddress);
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Stloc, pin);
        body.Add(CilOpCodes.Endfinally);
        // The end label must point past endfinally because it doubles as HandlerEnd. For static
        // targets it reloads oldInput to return it.
        end.Instruction = thisCall ? body.Add(CilOpCodes.Ret) : body.Add(CilOpCodes.Ldloc, oldInput);
        if (!thisCall)
            body.Add(CilOpCodes.Ret);
        target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = tryStart,
            TryEnd = handler,
            HandlerStart = handler,
            HandlerEnd = end
        });
        return true;
    }

    /// <summary>
    /// Returns the consumer call instruction when sourceMethod is a static
    /// UnityEngine.HashUtilities.ComputeHash128&lt;T&gt;(ref T, ref Hash128) from
    /// UnityEngine.CoreModule whose body matches exactly and whose target has the matching resolved
    /// signature. Any mismatch returns null.
    /// </summary>
    private CilInstruction? FindGenericHashBuffer(CilMethodBody original)
    {
        // Nops are dropped first, so the fixed indices below refer to positions in this filtered
        // array, not in the original instruction list.
        var source = original.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        // The expected body: take the address of argument 0 and store it, call SizeOf, widen to
        // long and store it, take the address of argument 1 and store it, reload the three locals
        // into one call, then return.
        CilCode[] pattern =
        [
            CilCode.Ldarg, CilCode.Call, CilCode.Stloc, CilCode.Call,
            CilCode.Conv_I8, CilCode.Stloc, CilCode.Ldarg, CilCode.Call,
            CilCode.Stloc, CilCode.Ldloc, CilCode.Ldloc, CilCode.Ldloc,
            CilCode.Call, CilCode.Ret
        ];
        MethodSignature? signature = sourceMethod.Signature;
        if (sourceMethod.Name != "ComputeHash128" || !sourceMethod.IsStatic ||
            sourceMethod.GenericParameters.Count != 1 ||
            sourceMethod.DeclaringType?.FullName != "UnityEngine.HashUtilities" ||
            sourceMethod.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule" ||
            !InteropDelegateContracts.HasStandardConvention(signature) ||
            signature.GenericParameterCount != 1 ||
            signature.ReturnType.ElementType != ElementType.Void ||
            signature.ParameterTypes.Count != 2 ||
            signature.ParameterTypes[0] is not ByReferenceTypeSignature input ||
            input.BaseType is not GenericParameterSignature { ParameterType: GenericParameterType.Method, Index: 0 } ||
            signature.ParameterTypes[1] is not ByReferenceTypeSignature output ||
            output.BaseType.FullName != "UnityEngine.Hash128" ||
            InteropRestoredTypeSupport.GetAssemblyName(output.BaseType) != "UnityEngine.CoreModule" ||
            original.ExceptionHandlers.Count != 0 || original.LocalVariables.Count != 3 ||
            (sourceMethod.ImplAttributes &
                (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.Synchronized)) != 0)
        {
            return null;
        }

        // Opcodes are compared position by position, so any extra, missing or reordered
        // instruction rejects the method.
        if (source.Length != pattern.Length || source.Where((instruction, index) => instruction.OpCode.Code != pattern[index]).Any())
            return null;
        CorLibTypeFactory corLib = sourceMethod.DeclaringModule!.CorLibTypeFactory;
        // The locals must be void*, ulong and a Hash128 pointer, and each must be the operand at
        // exactly its store and reload positions: local 0 at 2 and 9, local 1 at 5 and 10, local 2
        // at 8 and 11.
        if (!Matches(0, corLib.Void.MakePointerType()) ||
            !Matches(1, corLib.UInt64) ||
            !Matches(2, output.BaseType.MakePointerType()) ||
            !Locals(0, 2, 9) || !Locals(1, 5, 10) || !Locals(2, 8, 11) ||
            source[0].Operand != sourceMethod.Parameters[0] ||
            source[6].Operand != sourceMethod.Parameters[1] ||
            source[1].Operand is not IMethodDescriptor bufferAddress ||
            !TryGetValueAddressIntrinsic(bufferAddress, out TypeSignature bufferType) ||
            !SignatureComparer.Default.Equals(bufferType, input.BaseType) ||
            source[3].Operand is not IMethodDescriptor bufferSize ||
            !IsValueSizeIntrinsic(bufferSize, input.BaseType) ||
            source[7].Operand is not IMethodDescriptor hashAddress ||
            !TryGetValueAddressIntrinsic(hashAddress, out TypeSignature hashType) ||
            !SignatureComparer.Default.Equals(hashType, output.BaseType) ||
            source[12].Operand is not IMethodDescriptor consumer ||
            !IsHashBufferConsumer(consumer, output.BaseType))
        {
            return null;
        }

        // The Hash128 type is mapped through resolver, and a null result rejects the match. The
        // target must take the resolved input by reference plus a reference to the mapped hash
        // type, and HasStackAddressLayout must accept that pair.
        TypeSignature hashBuffer = resolver.Resolve(output.BaseType);
        if (!target.IsStatic || target.GenericParameters.Count != 1 ||
            target.Signature!.GenericParameterCount != 1 ||
            !InteropDelegateContracts.HasStandardConvention(target.Signature) ||
            target.Signature.ReturnType.ElementType != ElementType.Void ||
            target.Signature.ParameterTypes.Count != 2 ||
            !SignatureComparer.Default.Equals(
                target.Signature.ParameterTypes[0], resolver.Resolve(input)) ||
            hashBuffer is null ||
            !HasStackAddressLayout(output.BaseType, hashBuffer, []) ||
            !SignatureComparer.Default.Equals(
                target.Signature.ParameterTypes[1], hashBuffer.MakeByReferenceType()))
            return null;
        // The returned instruction belongs to original, not to the target body.
        return source[12];

        // True when every listed filtered position has the given original local as its operand.
        bool Locals(int local, params int[] indices)
        {
            return indices.All(index => source[index].Operand == original.LocalVariables[local]);
        }

        // Compares the declared type of the original local at index with signature.
        bool Matches(int index, TypeSignature signature)
        {
            return SignatureComparer.Default.Equals(original.LocalVariables[index].VariableType, signature);
        }
    }

    /// <summary>
    /// Accepts only UnsafeUtility.SizeOf&lt;T&gt; from UnityEngine.CoreModule, instantiated with
    /// argument, static, parameterless and returning int, with a resolvable body free of handlers.
    /// </summary>
    private static bool IsValueSizeIntrinsic(IMethodDescriptor method, TypeSignature argument)
    {
        if (method is not MethodSpecification { Signature.TypeArguments.Count: 1 } specification ||
            method.Name != "SizeOf" ||
            method.DeclaringType.FullName != "Unity.Collections.LowLevel.Unsafe.UnsafeUtility" ||
            InteropRestoredTypeSupport.GetAssemblyName(method.DeclaringType.ToTypeSignature()) != "UnityEngine.CoreModule" ||
            !SignatureComparer.Default.Equals(specification.Signature.TypeArguments[0], argument) ||
            method.Signature is not { HasThis: false } signature ||
            signature.GenericParameterCount != 1 ||
            !InteropDelegateContracts.HasStandardConvention(signature) ||
            signature.ParameterTypes.Count != 0 ||
            signature.ReturnType.ElementType != ElementType.I4 ||
            method.Resolve() is not { } resolved || !resolved.IsStatic ||
            !resolved.HasMethodBody || resolved.GenericParameters.Count != 1 ||
            !SignatureComparer.Default.Equals(resolved.Signature, signature) ||
            resolved.CilMethodBody!.ExceptionHandlers.Count != 0 ||
            (resolved.ImplAttributes &
                (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.Synchronized)) != 0)
        {
            return false;
        }

        // Reading the resolved body ties the match to what the method computes, not only to its
        // name and signature. Ignoring nops, it must be exactly sizeof of its method type
        // parameter followed by ret.
        CilInstruction[] source = resolved.CilMethodBody.Instructions
            .Where(instruction => instruction.OpCode.Code != CilCode.Nop)
            .ToArray();
        return source.Length == 2 && source[0].OpCode.Code == CilCode.Sizeof &&
               source[0].Operand is ITypeDefOrRef typeReference &&
               typeReference.ToTypeSignature() is GenericParameterSignature
               {
                   ParameterType: GenericParameterType.Method, Index: 0
               } && source[1].OpCode.Code == CilCode.Ret;
    }

    /// <summary>
    /// Stores target argument 0 into inputPin, then asks InteropGenericValueSupport for the buffer
    /// kind of inputType; requireUnmanaged selects UnmanagedValueBufferKind over ValueBufferKind. A
    /// nonzero kind takes the address from a pinned handle kept in handle, and zero converts
    /// inputPin itself. Either way the address ends in address, and the first emitted instruction
    /// is returned so callers can start a try region there.
    /// </summary>
    private CilInstruction PinHashValue(
        CilLocalVariable inputPin, CilLocalVariable handle, CilLocalVariable address,
        TypeSignature inputType, bool requireUnmanaged)
    {
        ReferenceImporter importer = imports.Module.DefaultImporter;
        void CallBuffer(string name)
        {
            body.Add(CilOpCodes.Call, importer
                .ImportMethod(typeof(InteropGenericValueSupport).GetMethod(name)!)
                .MakeGenericInstanceMethod(inputType));
        }

        CilInstructionLabel unmanaged = new();
        CilInstructionLabel joined = new();
        CilInstruction load = body.Add(CilOpCodes.Ldarg, target.Parameters[0]);
        body.Add(CilOpCodes.Stloc, inputPin);
        CallBuffer(requireUnmanaged ? "UnmanagedValueBufferKind" : "ValueBufferKind");
        // A zero kind branches to the direct path. The handle path jumps over it to the shared
        // store.
        body.Add(CilOpCodes.Brfalse, unmanaged);
        body.Add(CilOpCodes.Ldloc, inputPin);
        CallBuffer("PinValueArgument");
        body.Add(CilOpCodes.Stloc, handle);
        body.Add(CilOpCodes.Ldloc, handle);
        body.Add(CilOpCodes.Call,
            importer.ImportMethod(typeof(InteropNativeValueStorage).GetMethod("PinnedArgumentAddress")!));
        body.Add(CilOpCodes.Br, joined);
        // Converting the pinned reference yields its address directly, so handle is not written on
        // this path.
        unmanaged.Instruction = body.Add(CilOpCodes.Ldloc, inputPin);
        body.Add(CilOpCodes.Conv_U);
        joined.Instruction = body.Add(CilOpCodes.Stloc, address);
        return load;
    }

    /// <summary>
    /// Pins both by-reference arguments, gets the input address through PinHashValue with the
    /// general kind check, and recomputes the size with ValueBufferSize&lt;T&gt;. It then passes
    /// address, size and output pointer to the translated consumer call inside a try/finally, and
    /// returns false if that call cannot be translated.
    /// </summary>
    private bool TranslateGenericHashBuffer(CilMethodBody original, CilInstruction hashCall)
    {
        TypeSignature inputType = ((ByReferenceTypeSignature)target.Signature!.ParameterTypes[0]).BaseType;
        CilLocalVariable inputPin = AddArrayLocal(target.Signature.ParameterTypes[0].MakePinnedType());
        CilLocalVariable outputPin = AddArrayLocal(target.Signature.ParameterTypes[1].MakePinnedType());
        CilLocalVariable status = AddArrayLocal(imports.Module.CorLibTypeFactory.IntPtr);
        // Original locals 0 to 2 hold the input pointer, the size and the Hash128 pointer, as
        // FindGenericHashBuffer checks, and their mapped copies get the same roles here.
        CilLocalVariable oldInput = locals[original.LocalVariables[0]];
        CilLocalVariable inputSize = locals[original.LocalVariables[1]];
        CilLocalVariable oldOutput = locals[original.LocalVariables[2]];
        ReferenceImporter importer = imports.Module.DefaultImporter;
        void CallBuffer(string name)
        {
            body.Add(CilOpCodes.Call,
                importer.ImportMethod(typeof(InteropGenericValueSupport).GetMethod(name)!)
                    .MakeGenericInstanceMethod(inputType));
        }

        // As in the Hash128 variant, status must read zero in the finally when no handle was
        // taken.
        target.CilMethodBody!.InitializeLocals = true;
        CilInstructionLabel tryStart = new(PinHashValue(inputPin, status, oldInput, inputType, false));
        CallBuffer("ValueBufferSize");
        // Widening mirrors the original conv.i8 of SizeOf's int result before it was stored into
        // the ulong local.
        body.Add(CilOpCodes.Conv_I8);
        body.Add(CilOpCodes.Stloc, inputSize);
        // The output reference is pinned and converted to a pointer, replacing the original
        // address-of call.
        body.Add(CilOpCodes.Ldarg, target.Parameters[1]);
        body.Add(CilOpCodes.Stloc, outputPin);
        body.Add(CilOpCodes.Ldloc, outputPin);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Stloc, oldOutput);
        // Arguments go on the stack in the original order: input address, size, output pointer.
        body.Add(CilOpCodes.Ldloc, oldInput);
        body.Add(CilOpCodes.Ldloc, inputSize);
        body.Add(CilOpCodes.Ldloc, oldOutput);
        currentInstruction = hashCall;
        if (TranslateValueAwareMethod(CilOpCodes.Call, (IMethodDescriptor)hashCall.Operand!) is null)
            return false;
        CilInstructionLabel end = new();
        body.Add(CilOpCodes.Leave, end);
        CilInstructionLabel handler = new(body.Add(CilOpCodes.Ldloc, status));
        body.Add(CilOpCodes.Call,
            importer.ImportMethod(typeof(InteropNativeValueStorage).GetMethod("ReleaseArgument")!));
        // Zeroing both pinned locals unpins the input and output before endfinally.
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Stloc, inputPin);
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Stloc, outputPin);
        body.Add(CilOpCodes.Endfinally);
        // The void target just returns, and this ret also serves as HandlerEnd.
        end.Instruction = body.Add(CilOpCodes.Ret);
        target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = tryStart,
            TryEnd = handler,
            HandlerStart = handler,
            HandlerEnd = end
        });
        return true;
    }
}
