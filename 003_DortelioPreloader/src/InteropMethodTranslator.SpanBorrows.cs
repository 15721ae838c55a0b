/*
 * Recognizes span-related calls while a method body is rewritten, and lowers them. For a planned
 * native span borrow, the GetPinnableReference call is bound to the getter on the mapped wrapper,
 * and the receiver is wrapped into a Root local. After translation, the whole body is enclosed in
 * a try/finally that keeps the address of every Root alive. Predicates check exact metadata shapes
 * for the span Length getter, the IntPtr-from-void* conversion, guard exception constructors, and
 * the internal-call consumer that takes pointer/length pairs. Other span members are matched to
 * the single public reflection member of the runtime type whose substituted signature fits.
 * CompleteNativeSpanBorrows must run last, because it rewrites every ret already in the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Succeeds only when source is an unresolvable, non-instantiated GetPinnableReference on the
    /// borrow's exact source type, and the mapped owner has exactly one public getter with the same
    /// shape on both sides. The matching getter is assigned to borrow.Getter as it is found.
    /// </summary>
    private bool BindNativeSpanGetter(IMethodDescriptor source, NativeSpanBorrow borrow)
    {
        if (source is MethodSpecification || source.Name != "GetPinnableReference" ||
            source.Resolve() is not null ||
            !SignatureComparer.Default.Equals(source.DeclaringType?.ToTypeSignature(), borrow.SourceType) ||
            !IsSpanInstanceSignature(source.Signature))
        {
            return false;
        }

        var returnType = source.Signature!.ReturnType;
        // A read-only getter returns ref readonly, which metadata encodes as a required
        // InAttribute modifier around the by-ref. The modifier is peeled off so that the same ref
        // !0 check applies to both span kinds.
        if (borrow.ReadOnly)
        {
            if (returnType is not CustomModifierTypeSignature modifier || !modifier.IsRequired ||
                modifier.ModifierType.FullName != typeof(InAttribute).FullName ||
                !InteropArraySegmentLowering.HasSourceContract(modifier.ModifierType))
            {
                return false;
            }

            returnType = modifier.BaseType;
        }

        if (!IsSpanElementReference(returnType))
        {
            return false;
        }

        var owner = FindMappedSourceOwner(borrow.SourceType);
        // The owner must be the mapping of the corlib Span`1 or ReadOnlySpan`1 that matches
        // borrow.ReadOnly. Its new type must be the very wrapper the borrow was planned with.
        if (owner?.OriginalType is null ||
            owner != context.CorLib.TryGetTypeByName(borrow.ReadOnly ? "System.ReadOnlySpan`1" : "System.Span`1") ||
            owner.NewType != borrow.Wrapper.Resolve())
        {
            return false;
        }
        // The original and the rewritten method must both be public, parameterless instance
        // methods returning ref !0. A second such match makes the binding ambiguous and fails.
        foreach (var method in owner.Methods)
        {
            var originalMethod = method.OriginalMethod;
            if (originalMethod.Name != source.Name || !originalMethod.IsPublic ||
                !method.NewMethod.IsPublic || !IsSpanInstanceSignature(originalMethod.Signature) ||
                !IsSpanElementReference(originalMethod.Signature!.ReturnType) ||
                !IsSpanInstanceSignature(method.NewMethod.Signature) ||
                !IsSpanElementReference(method.NewMethod.Signature!.ReturnType))
            {
                continue;
            }

            if (borrow.Getter is not null)
            {
                return false;
            }

            borrow.Getter = method;
        }

        return borrow.Getter is not null;
    }

    /// <summary>
    /// Shared shape of GetPinnableReference and get_Length: an instance method with no parameters,
    /// no generic parameters and the standard calling convention.
    /// </summary>
    private static bool IsSpanInstanceSignature(MethodSignature? signature) =>
        signature is not null && signature.HasThis && signature.GenericParameterCount == 0 &&
        signature.ParameterTypes.Count == 0 && InteropDelegateContracts.HasStandardConvention(signature);

    /// <summary>
    /// Only a reference to the type's first generic parameter (ref !0) is accepted, not a
    /// method-level parameter.
    /// </summary>
    private static bool IsSpanElementReference(TypeSignature type) =>
        type is ByReferenceTypeSignature reference &&
        reference.BaseType is GenericParameterSignature element &&
        element.ParameterType == GenericParameterType.Type && element.Index == 0;

    /// <summary>
    /// Recognizes the int32 Length getter on the borrow's exact source type. A MethodSpecification
    /// is never accepted.
    /// </summary>
    private static bool IsNativeSpanLength(
        IMethodDescriptor method,
        NativeSpanBorrow borrow) =>
        method is not MethodSpecification && method.Name == "get_Length" &&
        SignatureComparer.Default.Equals(method.DeclaringType?.ToTypeSignature(), borrow.SourceType) &&
        IsSpanInstanceSignature(method.Signature) &&
        method.Signature!.ReturnType.ElementType == ElementType.I4;

    /// <summary>
    /// Matches only the static IntPtr explicit conversion op_Explicit(void*) returning native int,
    /// and only when IntPtr passes the source contract check.
    /// </summary>
    private static bool IsSpanPointerConversion(IMethodDescriptor method) =>
        method is not MethodSpecification && method.Name == "op_Explicit" &&
        method.DeclaringType?.FullName == typeof(IntPtr).FullName &&
        InteropArraySegmentLowering.HasSourceContract(
            method.DeclaringType!.ToTypeSignature().ToTypeDefOrRef()) &&
        method.Signature is { HasThis: false, GenericParameterCount: 0 } signature &&
        InteropDelegateContracts.HasStandardConvention(signature) &&
        signature.ReturnType.ElementType == ElementType.I &&
        signature.ParameterTypes.Count == 1 &&
        signature.ParameterTypes[0] is PointerTypeSignature { BaseType: not null } pointer &&
        pointer.BaseType.ElementType == ElementType.Void;

    /// <summary>
    /// Accepts a one-string constructor of System.ArgumentException that passes the source contract
    /// check, or of UnityEngine.UnityException declared in the UnityEngine.CoreModule assembly. Any
    /// other exception type is rejected.
    /// </summary>
    private static bool IsSpanGuardException(IMethodDescriptor method) =>
        method is not MethodSpecification && method.Name == ".ctor" &&
        method.Signature is { HasThis: true, GenericParameterCount: 0 } signature &&
        InteropDelegateContracts.HasStandardConvention(signature) &&
        signature.ReturnType.ElementType == ElementType.Void &&
        signature.ParameterTypes.Count == 1 &&
        signature.ParameterTypes[0].ElementType == ElementType.String &&
        ((method.DeclaringType?.FullName == "System.ArgumentException" &&
          InteropArraySegmentLowering.HasSourceContract(method.DeclaringType.ToTypeSignature().ToTypeDefOrRef())) ||
         (method.DeclaringType?.FullName == "UnityEngine.UnityException" &&
          InteropRestoredTypeSupport.GetAssemblyName(method.DeclaringType.ToTypeSignature()) == "UnityEngine.CoreModule"));

    /// <summary>
    /// Checks that method is a static internal-call method declared on sourceMethod's type and
    /// returning void. It must be named InstanceIDsToValidArray_Internal when resources is set, or
    /// else share sourceMethod's name. Parameter counts are fixed: 4 for resources, 3 for strip,
    /// otherwise 2.
    /// </summary>
    private bool IsNativeSpanConsumer(
        IMethodDescriptor method,
        NativeSpanBorrow[] borrows,
        bool resources,
        bool strip)
    {
        if (method is not MethodSpecification &&
            method.Signature is { HasThis: false, GenericParameterCount: 0 } signature &&
            InteropDelegateContracts.HasStandardConvention(signature) &&
            signature.ReturnType.ElementType == ElementType.Void &&
            method.Name == (resources
                ? "InstanceIDsToValidArray_Internal"
                : sourceMethod.Name.Value) &&
            method.Resolve() is { IsStatic: true } wrapper &&
            ReferenceEquals(wrapper.DeclaringType, sourceMethod.DeclaringType) &&
            (wrapper.ImplAttributes & AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes.InternalCall) != 0 &&
            SignatureComparer.Default.Equals(method.Signature, wrapper.Signature) &&
            signature.ParameterTypes.Count == (resources ? 4 : strip ? 3 : 2))
        {
            // Each borrow occupies one pointer/length pair. Example: for a borrow of int, a plain
            // consumer needs (int*, int) and strip needs (int*, int, bool). Resource mode with two
            // borrows needs (native int, int32, native int, int32).
            for (var i = 0; i < borrows.Length; i++)
            {
                var pointer = signature.ParameterTypes[i * 2];
                var length = signature.ParameterTypes[(i * 2) + 1];

                if ((resources ? pointer.ElementType != ElementType.I :
                    !SignatureComparer.Default.Equals(
                        pointer,
                        borrows[i].SourceElement.MakePointerType())) ||
                    length.ElementType != ElementType.I4)
                {
                    return false;
                }
            }

            // In strip mode the third parameter must be a bool.
            return !strip || signature.ParameterTypes[2].ElementType == ElementType.Boolean;
        }

        return false;
    }

    /// <summary>
    /// A borrow applies only to the instruction now being translated, and only when its call
    /// operand is this exact descriptor object. The result is null when no borrows were planned.
    /// </summary>
    private NativeSpanBorrow? FindNativeSpanBorrow(IMethodDescriptor source) =>
        nativeSpanBorrows?.FirstOrDefault(borrow =>
            ReferenceEquals(borrow.Instruction, currentInstruction) &&
            ReferenceEquals(borrow.Instruction.Operand, source));

    /// <summary>
    /// True when the rewritten call is the planned getter of a read-only borrow that has a Root
    /// local, with the same wrapper owner, name and signature as borrow.Getter.NewMethod. Getter
    /// must already be bound, or the null-forgiving access throws.
    /// </summary>
    private bool IsPlannedNativeSpanResult(
        IMethodDescriptor source,
        IMethodDescriptor rewritten)
    {
        var borrow = FindNativeSpanBorrow(source);
        return borrow is { ReadOnly: true, Root: not null } &&
            SignatureComparer.Default.Equals(
                rewritten.DeclaringType?.ToTypeSignature(),
                borrow.Wrapper) &&
            rewritten.Name == borrow.Getter!.NewMethod.Name &&
            SignatureComparer.Default.Equals(
                rewritten.Signature,
                borrow.Getter.NewMethod.Signature);
    }

    /// <summary>
    /// Returns false only when no borrow is planned for this call. A planned call is always
    /// reported as handled, even when the result is a failure instruction or translated stays null.
    /// </summary>
    private bool TryTranslateNativeSpanBorrow(
        CilInstruction instruction,
        out CilInstruction? translated)
    {
        translated = null;
        var source = instruction.Operand as IMethodDescriptor;
        var borrow = source is null ? null : FindNativeSpanBorrow(source);
        if (borrow is null)
        {
            return false;
        }

        // The receiver on top of the stack must be a by-ref to exactly the borrow's source type,
        // that is, the address of that span location. Any other receiver type is rejected.
        if (!TryGetStackValue(instruction, 0, out var receiver) ||
            receiver.Type is not ByReferenceTypeSignature reference ||
            !SignatureComparer.Default.Equals(reference.BaseType, borrow.SourceType))
        {
            translated = FailInstruction(
                "native-span-receiver-contract",
                "The borrowed span requires its exact parameter location.");
            return true;
        }

        // The receiver is converted into the wrapper value and stored into the Root local so the
        // cleanup handler can reach it. It is then reloaded as the receiver of the translated
        // getter call.
        var wrap = EmitValueStorageCall("Receiver", borrow.Wrapper);
        body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, borrow.Root);
        body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, borrow.Root);
        if (TranslateMethod(instruction.OpCode, source!) is null)
        {
            return true;
        }

        // The wrapping call, not the getter call, is reported as this instruction's translation.
        translated = wrap;
        return true;
    }

    /// <summary>
    /// Runs once after the body is translated. When borrows exist, the entire body becomes a try
    /// block whose finally keeps the address of every borrow's Root alive. Every borrow must have a
    /// Root, and the body must be non-empty for body[0].
    /// </summary>
    private void CompleteNativeSpanBorrows()
    {
        if (nativeSpanBorrows is null)
        {
            return;
        }

        var start = new CilInstructionLabel(body[0]);
        var leave = new CilInstructionLabel();
        // Each ret becomes a leave, because ret may not exit a protected region. The list is
        // snapshotted with ToArray before the new ret is appended, so that final ret stays a real
        // return.
        foreach (var result in body
                     .Where(item => item.OpCode.Code == CilCode.Ret)
                     .ToArray())
        {
            result.OpCode = AsmResolver.PE.DotNet.Cil.CilOpCodes.Leave;
            result.Operand = leave;
        }

        // This nop marks both the end of the try block and the start of the finally handler.
        var cleanup = new CilInstructionLabel(
            body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Nop));
        foreach (var borrow in nativeSpanBorrows)
        {
            EmitAddressKeepAlive(borrow.Root!);
        }
        body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Endfinally);
        // The single ret after endfinally is the target of every leave and also closes the handler
        // range.
        leave.Instruction = body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ret);
        target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = start,
            TryEnd = cleanup,
            HandlerStart = cleanup,
            HandlerEnd = leave
        });
    }

    /// <summary>
    /// Any call whose declaring type maps to a span counts as handled. IsStandardSpanMember decides
    /// whether the member is allowed; an unsupported one yields the managed-span-method-unavailable
    /// failure instruction.
    /// </summary>
    private bool TryTranslateSpanMethod(
        CilOpCode code,
        IMethodDescriptor method,
        out CilInstruction? translated)
    {
        translated = null;
        var source = method.DeclaringType?.ToTypeSignature();
        if (!InteropSpanLowering.TryGetSpan(context, source, out _, out var runtimeType))
        {
            return false;
        }

        translated = TranslatePublicClrContractMethod(
            code,
            method,
            runtimeType,
            IsStandardSpanMember(runtimeType, method),
            "managed-span-method-unavailable");
        return true;
    }

    /// <summary>
    /// Retargets a call onto targetOwner, or onto the resolved wrapper of the declaring type. It
    /// uses the single public reflection member of runtimeType whose imported signature matches the
    /// resolved, generic-substituted call signature. Every rejection returns one failure
    /// instruction carrying failureCode.
    /// </summary>
    private CilInstruction? TranslatePublicClrContractMethod(
        CilOpCode code,
        IMethodDescriptor method,
        Type runtimeType,
        bool supportedMember,
        string failureCode,
        TypeSignature? targetOwner = null)
    {
        CilInstruction? Fail() => FailInstruction(
            failureCode,
            "The managed CLR type has no compatible public members.");

        var source = method.DeclaringType!.ToTypeSignature();
        var sourceSignature = method.Signature!;
        var isConstructorRecord = method.Name == ".ctor";
        // Accepted call forms: for interfaces, only callvirt on an instance member. Otherwise
        // call, newobj, or callvirt on an instance non-constructor of a reference type. Example:
        // callvirt on a struct method is rejected.
        var isPhysicalRecord = runtimeType.IsInterface
            ? code.Code == CilCode.Callvirt && sourceSignature?.HasThis == true
            : code.Code == CilCode.Call || code.Code == CilCode.Newobj ||
                (code.Code == CilCode.Callvirt && !runtimeType.IsValueType &&
                 sourceSignature?.HasThis == true && !isConstructorRecord);
        if (!isPhysicalRecord ||
            method is MethodSpecification ||
            !InteropDelegateContracts.HasStandardConvention(sourceSignature) ||
            sourceSignature.GenericParameterCount != 0 ||
            code.Code == CilCode.Newobj && !isConstructorRecord ||
            isConstructorRecord && !sourceSignature.HasThis || !supportedMember)
        {
            return Fail();
        }

        var targetWrapper = targetOwner ?? resolver.Resolve(source);
        if (targetWrapper is null)
        {
            return Fail();
        }

        // Generic arguments from the call site are substituted before resolving, so return and
        // parameter types are compared in their concrete target form.
        var substitution = GenericContext.FromMethod(method);
        var targetReturn = resolver.Resolve(
            sourceSignature.ReturnType.InstantiateGenericTypes(substitution))!;
        var targetParameters = sourceSignature.ParameterTypes
            .Select(parameter => resolver.Resolve(
                parameter.InstantiateGenericTypes(substitution)))
            .ToArray();
        if (targetReturn is null || targetParameters.Any(parameter => parameter is null))
        {
            return Fail();
        }

        // Constructors are looked up among public instance constructors. Other members are looked
        // up by name among public static and instance methods declared on runtimeType itself.
        var candidates = isConstructorRecord
            ? runtimeType.GetConstructors(
                BindingFlags.Instance | BindingFlags.Public).Cast<MethodBase>()
            : runtimeType.GetMethods(
                    BindingFlags.Static | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.DeclaredOnly)
                .Where(candidate => candidate.Name == method.Name)
                .Cast<MethodBase>();
        IMethodDescriptor? accessor = null;
        foreach (var candidate in candidates)
        {
            // Static candidates are skipped for instance calls, and instance candidates for static
            // calls. Generic methods are never chosen.
            if (candidate.IsStatic == sourceSignature.HasThis ||
                candidate is MethodInfo { IsGenericMethod: true })
            {
                continue;
            }

            var imported = imports.Module.DefaultImporter.ImportMethod(candidate);
            // The imported name and signature are re-hosted on the target wrapper, so the emitted
            // call refers to the wrapper type rather than the reflected CLR type.
            IMethodDescriptor emitted = new MemberReference(
                targetWrapper.ToTypeDefOrRef(), imported.Name, imported.Signature);
            if (!MatchesSubstitutedCallSignature(emitted, targetReturn, targetParameters))
            {
                continue;
            }

            // Two matching candidates make the choice ambiguous, and the whole call fails.
            if (accessor is not null)
            {
                return Fail();
            }

            accessor = emitted;
        }

        if (accessor is null)
        {
            return Fail();
        }

        return body.Add(code, imports.Module.DefaultImporter.ImportMethod(accessor));
    }

    /// <summary>
    /// Compares the candidate's return type and each parameter type, after substituting its own
    /// generic context, against already-resolved target types. A differing parameter count fails at
    /// once.
    /// </summary>
    private static bool MatchesSubstitutedCallSignature(
        IMethodDescriptor method,
        TypeSignature returnType,
        IReadOnlyList<TypeSignature> parameters)
    {
        var signature = method.Signature!;
        var substitution = GenericContext.FromMethod(method);
        if (!SignatureComparer.Default.Equals(
                returnType,
                signature.ReturnType.InstantiateGenericTypes(substitution)) ||
            signature.ParameterTypes.Count != parameters.Count)
        {
            return false;
        }

        for (var i = 0; i < parameters.Count; i++)
        {
            if (!SignatureComparer.Default.Equals(
                    parameters[i],
                    signature.ParameterTypes[i].InstantiateGenericTypes(substitution)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whitelist of span members that may be forwarded. Enumerators allow only parameterless
    /// instance MoveNext and get_Current. For Span and ReadOnlySpan the check is by name and arity:
    /// for example, Slice(int) and Slice(int, int) pass, while Clear and Fill pass only for Span.
    /// </summary>
    private static bool IsStandardSpanMember(Type runtimeType, IMethodDescriptor method)
    {
        var signature = method.Signature;
        if (signature is null)
        {
            return false;
        }

        var parameters = signature.ParameterTypes.Count;
        var name = method.Name;
        if (runtimeType == typeof(Span<>.Enumerator) ||
            runtimeType == typeof(ReadOnlySpan<>.Enumerator))
        {
            return signature.HasThis && parameters == 0 &&
                name is "MoveNext" or "get_Current";
        }

        // A constructor must take an array, either alone or with a start/length pair (1 or 3
        // parameters). The only other accepted form has two parameters, the first satisfying
        // IsStorageVoidPointer.
        return name switch
        {
            ".ctor" => signature.HasThis && (
                ((parameters == 1 || parameters == 3) &&
                 signature.ParameterTypes[0] is SzArrayTypeSignature) ||
                (parameters == 2 && IsStorageVoidPointer(signature.ParameterTypes[0]))),
            "get_Empty" =>
                !signature.HasThis && parameters == 0,
            "get_Length" or "get_IsEmpty" or "GetHashCode" or
                "GetPinnableReference" or "GetEnumerator" or "ToArray" or "ToString" =>
                signature.HasThis && parameters == 0,
            "TryCopyTo" or "get_Item" or "CopyTo" or "Equals" =>
                signature.HasThis && parameters == 1,
            "Slice" => signature.HasThis && (parameters == 1 || parameters == 2),
            "Clear" =>
                runtimeType == typeof(Span<>) && signature.HasThis && parameters == 0,
            "Fill" =>
                runtimeType == typeof(Span<>) && signature.HasThis && parameters == 1,
            "op_Implicit" => !signature.HasThis && parameters == 1,
            "op_Equality" or "op_Inequality" => !signature.HasThis && parameters == 2,
            _ => false,
        };
    }

    /// <summary>
    /// True when the instruction was registered in delegateConstructors.
    /// </summary>
    private bool IsBridgedDelegateConstructor(CilInstruction instruction) =>
        delegateConstructors.ContainsKey(instruction);
}
