/*
 * Rewrites CIL that touches lowered managed collections (dictionaries, key/value pairs and the
 * storage kinds TryGetStorage maps) into instructions over their native storage types, emitting
 * into the shared body. Operand types come from TryGetStackValue, so a check can be tied to the
 * exact value an instruction consumes. The Try methods return false when an instruction is not
 * theirs. Otherwise they return true with either a rewritten instruction or a FailInstruction
 * marker when the use cannot be matched to a proven CLR contract. The constructor translators
 * return the first instruction they emitted, so the result marks the start of the emitted
 * sequence.
 */
namespace Dortelio.Preloader;

using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using ElementType = AsmResolver.PE.DotNet.Metadata.Tables.ElementType;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Covers box, castclass/isinst and reference comparisons or branches whose operands are
    /// managed collection values; every other opcode falls through to the default false.
    /// </summary>
    private bool TryTranslateManagedCollectionInstruction(CilInstruction instruction, out CilInstruction? translated)
    {
        translated = null;
        switch (instruction.OpCode.Code)
        {
            // The box contract only gates this case; the signature it reports is discarded.
            case CilCode.Box when instruction.Operand is ITypeDefOrRef reference &&
                InteropManagedCollectionLowering.TryGetBoxContract(context, reference.ToTypeSignature(), out TypeSignature _):
                TypeSignature? boxedValue = resolver.Resolve(reference.ToTypeSignature())!;
                // Boxing is rewritten only when the resolved type is a value type and the stack
                // top has exactly the boxed token's type, so a box of a different value cannot
                // slip through under a native token.
                if (boxedValue?.IsValueType != true || !TryGetStackValue(instruction, 0, out StackValue boxedOperand) ||
                    !SignatureComparer.Default.Equals(boxedOperand.Type, reference.ToTypeSignature()))
                    return Fail(out translated);
                translated = body.Add(CilOpCodes.Box, boxedValue.ToTypeDefOrRef());
                return true;
            // The cast target is a managed collection reference type, and the operand being cast
            // must itself be null or a managed collection reference.
            case CilCode.Castclass or CilCode.Isinst when instruction.Operand is ITypeDefOrRef typeReference &&
                InteropManagedCollectionLowering.IsReference(context, typeReference.ToTypeSignature()):
                TypeSignature? reachableType = resolver.Resolve(typeReference.ToTypeSignature());
                if (reachableType is null || !TryGetStackValue(instruction, 0, out StackValue value) ||
                    !IsManagedCollectionReference(value))
                    return Fail(out translated);
                translated = body.Add(instruction.OpCode, reachableType.ToTypeDefOrRef());
                return true;
            // Depth 1 is the operand pushed first and depth 0 the one on top, so first and second
            // follow source order.
            case CilCode.Beq or CilCode.Bne_Un or CilCode.Ceq or CilCode.Cgt_Un:
                // When neither operand is a managed collection value the instruction is left to
                // other translators by returning false, not by failing.
                if (!TryGetStackValue(instruction, 1, out StackValue first) ||
                    !TryGetStackValue(instruction, 0, out StackValue second) ||
                    (!IsManagedCollectionStackValue(first) && !IsManagedCollectionStackValue(second)))
                    return false;
                // Both sides must be references or the null constant; cgt.un is accepted only when
                // the top operand is null, the pattern used for a not-null test.
                if (!IsManagedCollectionReference(first) || !IsManagedCollectionReference(second) ||
                    instruction.OpCode.Code == CilCode.Cgt_Un && !second.IsNull)
                    return Fail(out translated);
                // Branch forms keep their opcode but need a label operand, copied through
                // CopyBranchLabel; ceq and cgt.un carry no operand.
                if (instruction.OpCode.Code == CilCode.Beq || instruction.OpCode.Code == CilCode.Bne_Un)
                {
                    CilInstructionLabel? target = instruction.Operand as CilInstructionLabel;
                    if (target is null) return Fail(out translated);
                    translated = body.Add(instruction.OpCode, CopyBranchLabel(target));
                }
                else translated = body.Add(instruction.OpCode);
                return true;
            default: return false;
        }

        // An unproven use becomes a failure instruction; the path still owns the instruction.
        bool Fail(out CilInstruction? translated)
        {
            translated = FailInstruction("managed-collection-instruction", "A managed collection value is used outside its proven CLR reference contract.");
            return true;
        }
    }

    /// <summary>
    /// A null constant counts as compatible, so comparing a collection with null passes the
    /// reference checks.
    /// </summary>
    private bool IsManagedCollectionReference(StackValue value) =>
        value.IsNull || InteropManagedCollectionLowering.IsReference(context, value.Type);

    /// <summary>
    /// Returns false only when the declaring type has no storage mapping; from then on every path
    /// returns true with a translation or a failure marker. Constructors for the dictionary and
    /// pair kinds go to dedicated translators, while other members pass a receiver check and a
    /// name/arity table first.
    /// </summary>
    private bool TryTranslateManagedDictionaryMethod(CilOpCode code, IMethodDescriptor method, out CilInstruction? translated)
    {
        translated = null;
        TypeSignature? declaringType = method.DeclaringType?.ToTypeSignature();
        if (!InteropManagedDictionaryLowering.TryGetStorage(context, declaringType!, out TypeSignature? key,
                out TypeSignature? value, out System.Type? nativeType))
            return false;
        if (method.Name == ".ctor" && nativeType == typeof(InteropNativeKeyDictionary<,>))
        { translated = TranslateManagedDictionaryConstructor(code, method, key!); return true; }
        if (method.Name == ".ctor" && nativeType == typeof(KeyValuePair<,>))
        { translated = TranslateManagedPairConstructor(code, method, key!, value); return true; }
        // The receiver lies beneath the arguments, so its depth equals the parameter count; for
        // TryGetValue(key, out value) that is depth 2. Value-type storage needs a managed pointer
        // to exactly the declaring type, and reference storage needs that exact type or null.
        if (method.Signature is not { HasThis: true } nativeSignature ||
            !TryGetStackValue(currentInstruction, nativeSignature.ParameterTypes.Count, out StackValue receiver) ||
            (nativeType.IsValueType
                ? receiver.Type is not ByReferenceTypeSignature { BaseType: var address } ||
                    !SignatureComparer.Default.Equals(address, declaringType)
                : (!receiver.IsNull && !SignatureComparer.Default.Equals(receiver.Type, declaringType))))
        { translated = FailInstruction("managed-dictionary-receiver",
            "Dictionary dispatch requires its exact CLR storage contract."); return true; }
        int arity = method.Signature?.ParameterTypes.Count ?? -1;
        // Reads as ContainsValue, or Contains on the value collection; these compare stored
        // values, so they fail when the value type needs native equality or is a managed-only
        // value-type definition.
        if ((method.Name == "ContainsValue" || nativeType == typeof(InteropNativeKeyDictionary<,>.ValueCollection) &&
                method.Name == "Contains") && (InteropManagedDictionaryLowering.NeedsNativeEquality(context, value) ||
                value is TypeDefOrRefSignature { IsValueType: true } &&
                    InteropRestorationPlan.For(context).IsManagedOnlyDefinition(value)))
        { translated = FailInstruction("managed-dictionary-native-value-equality",
            "The stored value needs a proven equality contract; CLR default equality is not a substitute."); return true; }
        string? name = (string?)method.Name;
        // Allowed name and arity per storage kind. Remove accepts one or two arguments for the
        // key-only and key-plus-out-value overloads, and TrimExcess accepts none or a capacity.
        // Pairs allow only the two getters or a two-argument Deconstruct, and enumerators only
        // their three parameterless members.
        bool expected = nativeType == typeof(InteropNativeKeyDictionary<,>)
            ? name switch
            {
                "get_Count" or "GetEnumerator" or "Clear" or "get_Keys" or "get_Values" => arity == 0,
                "EnsureCapacity" or "ContainsKey" or "ContainsValue" or "get_Item" => arity == 1,
                "Add" or "TryAdd" or "TryGetValue" or "set_Item" => arity == 2,
                "Remove" => arity is 1 or 2,
                "TrimExcess" => arity is 0 or 1,
                _ => false,
            }
            : nativeType == typeof(KeyValuePair<,>) ? arity == 0 && name is "get_Key" or "get_Value" ||
                    name == "Deconstruct" && arity == 2
                : InteropManagedDictionaryLowering.IsEnumerator(nativeType) ? arity == 0 &&
                        name is "get_Current" or "MoveNext" or "Dispose"
                    : arity == 0 && name is "get_Count" or "GetEnumerator" ||
                        name == "Contains" && arity == 1;
        // An unlisted member is not failed here; it is passed on with expected false together with
        // the failure code.
        translated = TranslatePublicClrContractMethod(code, method, nativeType, expected,
            "managed-dictionary-method-unavailable"); return true;
    }

    /// <summary>
    /// Accepts newobj and also call, the form that initializes a pair already in storage through
    /// its address. The key and value parameters, after generic instantiation against the declaring
    /// type, must equal the mapped key and value exactly.
    /// </summary>
    private CilInstruction? TranslateManagedPairConstructor(CilOpCode code, IMethodDescriptor method,
        TypeSignature key, TypeSignature? value)
    {
        MethodSignature? nativeSignature = method.Signature;
        if (!InteropDelegateContracts.HasStandardConvention(nativeSignature))
            return FailInstruction("managed-dictionary-pair-constructor", "The pair constructor signature is unavailable.");
        GenericContext declaringContext = GenericContext.FromMethod(method);
        if (!(code.Code is CilCode.Newobj or CilCode.Call && method is not MethodSpecification &&
                nativeSignature is { HasThis: true } && nativeSignature.GenericParameterCount == 0 &&
                nativeSignature.ReturnType.ElementType == ElementType.Void &&
                nativeSignature.ParameterTypes.Count == 2 &&
                SignatureComparer.Default.Equals(nativeSignature.ParameterTypes[0]
                    .InstantiateGenericTypes(declaringContext), key) &&
                SignatureComparer.Default.Equals(nativeSignature.ParameterTypes[1]
                    .InstantiateGenericTypes(declaringContext), value)) ||
            code.Code == CilCode.Call && (!TryGetStackValue(currentInstruction, 2, out StackValue pairAddress) ||
                pairAddress.Type is not ByReferenceTypeSignature pairReference ||
                !SignatureComparer.Default.Equals(pairReference.BaseType, method.DeclaringType!.ToTypeSignature())))
            return FailInstruction("managed-dictionary-pair-constructor", "A pair requires its exact key/value construction contract.");
        TypeSignature? nativeKey = resolver.Resolve(key);
        TypeSignature? nativeValue = resolver.Resolve(value);
        if (nativeKey is null || nativeValue is null)
            return FailInstruction("managed-dictionary-pair-storage", "The pair storage is unavailable.");
        // String keys need no ownership copy and go straight to the CLR constructor.
        if (InteropManagedDictionaryLowering.IsStringKey(key))
            return TranslatePublicClrContractMethod(code, method, typeof(KeyValuePair<,>), true,
                "managed-dictionary-pair-constructor");
        // Stack trace: [address] key value, then the value is parked in a local,
        // CopyOwned<nativeKey> replaces the key on top, and the value is reloaded, giving
        // [address] key' value for the constructor.
        var valueLocal = AddArrayLocal(nativeValue);
        CilInstruction loads = body.Add(CilOpCodes.Stloc, valueLocal);
        var copy = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropNativeReferenceIdentity).GetMethod(nameof(InteropNativeReferenceIdentity.CopyOwned))!);
        body.Add(CilOpCodes.Call, copy.MakeGenericInstanceMethod(nativeKey));
        body.Add(CilOpCodes.Ldloc, valueLocal);
        // A null from the constructor translation propagates even though the store and copy were
        // already emitted.
        if (TranslatePublicClrContractMethod(code, method, typeof(KeyValuePair<,>), true,
                "managed-dictionary-pair-constructor") is null)
            return null;
        // Returns the stloc, which is the first instruction emitted for this constructor.
        return loads;
    }

    /// <summary>
    /// Only newobj with no arguments or a single int32 capacity is supported. String keys use the
    /// native (int) constructor, and other keys get a default-comparer constructor with four
    /// arguments.
    /// </summary>
    private CilInstruction? TranslateManagedDictionaryConstructor(CilOpCode code, IMethodDescriptor method, TypeSignature key)
    {
        if (code.Code != CilCode.Newobj || method is MethodSpecification ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature is not { HasThis: true } || method.Signature.GenericParameterCount != 0 ||
            method.Signature.ReturnType.ElementType != ElementType.Void || method.Signature.ParameterTypes.Count > 1 ||
            method.Signature.ParameterTypes.Count == 1 && method.Signature.ParameterTypes[0].ElementType != ElementType.I4)
            return FailInstruction("managed-dictionary-constructor", "Only default-comparer empty and capacity constructors are supported.");
        TypeSignature? nativeType = resolver.Resolve(method.DeclaringType!.ToTypeSignature());
        TypeSignature? nativeKey = resolver.Resolve(key);
        if (InteropManagedDictionaryLowering.IsStringKey(key))
        {
            if (nativeType is null || nativeKey?.ElementType != ElementType.String)
                return FailInstruction("managed-dictionary-string-storage", "The dictionary requires CLR string storage.");
            IMethodDescriptor stringConstructor = imports.Module.DefaultImporter.ImportMethod(
                typeof(InteropNativeKeyDictionary<,>).GetConstructor(new[] { typeof(int) })!);
            var member = new MemberReference(nativeType.ToTypeDefOrRef(), stringConstructor.Name!, stringConstructor.Signature!);
            // With no capacity argument a 0 is pushed so the (int) constructor always receives
            // one.
            CilInstruction? pushed = method.Signature.ParameterTypes.Count == 0
                ? body.Add(CilOpCodes.Ldc_I4_0) : null;
            CilInstruction first = body.Add(CilOpCodes.Newobj,
                imports.Module.DefaultImporter.ImportMethod(member));
            return pushed ?? first;
        }
        // The comparer is looked up through the mapped mscorlib entry: the original must be a
        // reference type with one generic parameter, and its new type is what gets instantiated.
        var nativeComparer = context.TryGetAssemblyByName("mscorlib")?.TryGetTypeByName("System.Collections.Generic.EqualityComparer`1");
        // Keys other than strings must be native array references.
        if (nativeType is null || nativeKey is null || !IsNativeArrayReference(nativeKey) ||
            nativeComparer?.OriginalType is not { IsValueType: false, GenericParameters.Count: 1 })
            return FailManaged();
        var comparerType = new GenericInstanceTypeSignature(nativeComparer.NewType, false, new[] { nativeKey });
        CorLibTypeFactory? corlib = imports.Module.CorLibTypeFactory;
        IMethodDescriptor? defaultHook = ResolveManagedMethod("get_Default", false, comparerType);
        IMethodDescriptor? equals = ResolveManagedMethod("Equals", true, corlib.Boolean, nativeKey, nativeKey);
        IMethodDescriptor? hash = ResolveManagedMethod("GetHashCode", true, corlib.Int32, nativeKey);
        if (defaultHook is null || equals is null || hash is null)
            return FailManaged();
        var func = imports.Module.DefaultImporter.ImportType(typeof(System.Func<,,>));
        var predicate = new GenericInstanceTypeSignature(func, false, new[] { nativeKey, nativeKey, corlib.Boolean });
        var comparison = new GenericInstanceTypeSignature(imports.Module.DefaultImporter.ImportType(typeof(System.Func<,>)),
            false, new[] { nativeKey, corlib.Int32 });
        // Single throws unless exactly one four-parameter constructor exists.
        IMethodDescriptor nativeConstructor = imports.Module.DefaultImporter.ImportMethod(typeof(InteropNativeKeyDictionary<,>)
            .GetConstructors().Single(candidate => candidate.GetParameters().Length == 4));
        var constructor = new MemberReference(nativeType.ToTypeDefOrRef(), nativeConstructor.Name!, nativeConstructor.Signature!);
        CilLocalVariable comparer = AddArrayLocal(comparerType);
        // zero stays the first emitted instruction either way: ldc.i4.0 with no argument,
        // otherwise the dup that starts the capacity check.
        CilInstruction zero = method.Signature.ParameterTypes.Count == 0 ? body.Add(CilOpCodes.Ldc_I4_0) : null!;
        if (zero is null)
        { var invalidCapacity = new CilInstructionLabel(); zero = body.Add(CilOpCodes.Dup); body.Add(CilOpCodes.Ldc_I4_0);
            body.Add(CilOpCodes.Bge, invalidCapacity); body.Add(CilOpCodes.Pop); body.Add(CilOpCodes.Ldstr, "capacity");
            body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(
                typeof(System.ArgumentOutOfRangeException).GetConstructor(new[] { typeof(string) })!)); body.Add(CilOpCodes.Throw);
            invalidCapacity.Instruction = body.Add(CilOpCodes.Nop); }
        // Arguments then follow the capacity: the default comparer, an Equals delegate and a
        // GetHashCode delegate, four in all for the constructor.
        body.Add(CilOpCodes.Call, defaultHook);
        // The comparer goes into a local so the delegate factories can reach it through the call
        // context.
        body.Add(CilOpCodes.Stloc, comparer);
        body.Add(CilOpCodes.Ldloc, comparer);
        LoadDelegate(predicate, equals);
        LoadDelegate(comparison, hash);
        body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(constructor));
        return zero;

        // The comparer lookups and delegates work on the generated EqualityComparer<nativeKey>.
        CilInstruction? FailManaged()
        {
            // Failures here happen before a comparer type exists, so an empty context is passed.
            ComparerCallContext e = default;
            return UnsupportedNativeComparer(ref e);
        }

        IMethodDescriptor? ResolveManagedMethod(string name, bool instance, TypeSignature result, params TypeSignature[] parameters)
        {
            // The local function captures corlib, comparerType and nativeComparer, so the lookups
            // above search only the generated EqualityComparer<nativeKey>.
            ComparerCallContext e = new() { corlib = corlib!, comparerType = comparerType, nativeComparer = nativeComparer! };
            return SingleGeneratedMethod(name, instance, result, parameters, ref e);
        }

        void LoadDelegate(TypeSignature delegateType, IMethodDescriptor target)
        {
            // Unlike the lookups, delegate creation also needs the comparer local as its target.
            ComparerCallContext e = new() { corlib = corlib!, comparer = comparer, comparerType = comparerType, nativeComparer = nativeComparer! };
            EmitDelegateFactory(delegateType, target, ref e);
        }
    }

    /// <summary>
    /// Handles a constrained. prefix whose receiver is a managed pointer to a generic parameter and
    /// whose callee is a method of a managed-only interface. Every mismatch returns false and emits
    /// nothing.
    /// </summary>
    private bool TryTranslateManagedInterface(CilInstruction prefix, TypeSignature receiverType, IMethodDescriptor method,
        out CilInstruction? translated)
    {
        translated = null;
        if (receiverType is not GenericParameterSignature || method is MethodSpecification ||
                !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
                method.Signature is not { HasThis: true } || method.Signature.GenericParameterCount != 0 ||
                !TryGetStackValue(prefix, method.Signature.ParameterTypes.Count, out StackValue value) ||
                value.Type is not ByReferenceTypeSignature reference ||
                !SignatureComparer.Default.Equals(reference.BaseType, receiverType))
            return false;
        TypeSignature interfaceReceiver = method.DeclaringType?.ToTypeSignature()!;
        // The interface must map to an entry that has no original type and whose new type is an
        // interface.
        if (!InteropRestorationPlan.For(context).IsManagedOnlyDefinition(interfaceReceiver) ||
            FindMappedSourceOwner(interfaceReceiver) is not { OriginalType: null, NewType: { IsInterface: true } interfaceDefinition })
            return false;

        TypeSignature? nativeToken = resolver.Resolve(receiverType);
        TypeSignature? nativeInterface = resolver.Resolve(interfaceReceiver);
        // The resolved receiver type must be shown by ProvesManagedBase to reach the resolved
        // interface.
        if (nativeToken is null || nativeInterface is null ||
                !ProvesManagedBase(nativeToken, nativeInterface, new HashSet<string>(), 0, true))
            return false;

        TypeSignature? nativeReturn = resolver.Resolve(method.Signature.ReturnType);
        if (nativeReturn is null)
            return false;
        // Rebuilds the instance signature from resolved return and parameter types; any type that
        // fails to resolve stops the translation.
        var signature = MethodSignature.CreateInstance(nativeReturn);
        foreach (TypeSignature parameterType in method.Signature.ParameterTypes)
        {
            TypeSignature? nativeParameterType = resolver.Resolve(parameterType);
            if (nativeParameterType is null)
                return false;
            signature.ParameterTypes.Add(nativeParameterType);
        }
        // Exactly one same-named method must match the rebuilt signature, so a missing or
        // ambiguous overload returns false.
        if (interfaceDefinition.Methods.Count(candidate => candidate.Name == method.Name &&
                SignatureComparer.Default.Equals(candidate.Signature, signature)) != 1)
            return false;

        // Only the constrained prefix is emitted here, with the native receiver type as its token.
        translated = body.Add(CilOpCodes.Constrained, nativeToken.ToTypeDefOrRef());
        return true;
    }
}
