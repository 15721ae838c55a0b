/*
 * Decides whether one CIL instruction that consumes a tracked reference can be rewritten against
 * native storage, and recognizes struct methods that return a ref into a cached object's native
 * field. TryPlanReferenceUse is the entry point: calls and newobj go to TryPlanReferenceCall, and
 * every other opcode is matched by family (ldflda, ldfld, stfld, cpobj, whole-aggregate
 * ldobj/stobj/initobj, then typed indirect loads and stores) against the ReferenceOrigins of its
 * consumed stack slots. A match yields a ReferenceUse naming the location plus any nested field
 * read, nested field write or copy source. TryGetFieldReturn checks an accessor body of an exact
 * instruction shape and builds an AddressOperation that reads through the cache's mapped getter
 * and native field pointer.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Consumed origins follow stack order from the bottom, so consumed[0] is the address operand
    /// and consumed[1], when present, is the second operand; a false result with a null use means
    /// the instruction cannot be planned.
    /// </summary>
    private bool TryPlanReferenceUse(CilInstruction instruction, ReferenceOrigins[] consumed, out ReferenceUse? use)
    {
        use = null;
        var code = instruction.OpCode.Code;
        if (code == CilCode.Call || code == CilCode.Callvirt || code == CilCode.Newobj)
            return TryPlanReferenceCall(instruction, consumed, out use);

        // Every non-call form needs its first consumed slot to resolve to a tracked location; an
        // instruction that consumes nothing is rejected here.
        if (consumed.Length == 0 || !TryGetReferenceLocation(consumed[0], out var location, out var sourceProducesAddress))
            return false;
        // Covers the typed indirect stores, stobj and initobj; it later decides how many slots are
        // consumed and forbids writing through a source that itself produces an address.
        var scopedWrite = IsScopedReferenceWrite(code);

        if (code == CilCode.Ldflda)
        {
            // Precedence makes the owner test read as (instance or static owner) and a native
            // field pointer name, so a location qualifies as a scoped parameter, an array, or an
            // owned native field.
            if (consumed.Length == 1 && IsNativeStorageValue(location) &&
                (location.IsScopedParameter || location.IsArray ||
                 (location.OwnerType != null || location.StaticOwnerType != null) && location.NativeFieldPointerName != null))
            {
                // The address produced by ldflda is accepted only when the producer recorded for
                // this instruction is a nested field whose declaring type is exactly the
                // location's source element.
                if (referenceProducers.TryGetValue(instruction, out var producer) && producer.IsNestedField &&
                    instruction.Operand is IFieldDescriptor field && SignatureComparer.Default.Equals(field.DeclaringType!.ToTypeSignature(), location.SourceElement))
                {
                    use = new ReferenceUse { Location = location };
                    return true;
                }
            }
            return false;
        }

        // A field read through the location is planned as a nested read only for field kinds that
        // have a native form: blittable address values, native references or native aggregates.
        if (code == CilCode.Ldfld && consumed.Length == 1 && IsNativeStorageValue(location) &&
            (location.IsScopedParameter || location.IsArray ||
             (location.OwnerType != null || location.StaticOwnerType != null) && location.NativeFieldPointerName != null) &&
            TryGetNestedReferenceField(instruction, out var nestedField, 0) &&
            (IsBlittableAddressValue(nestedField) || IsNativeReferenceValue(nestedField) || IsNativeAggregateLocation(nestedField)))
        {
            use = new ReferenceUse { Location = location, NestedFieldRead = nestedField };
            return true;
        }

        // For stfld, consumed[1] must carry no tracked reference, the target field must be
        // writable, and stack index 0 (the top) is the value being stored.
        if (code == CilCode.Stfld && consumed.Length == 2 && consumed[1] == null && !sourceProducesAddress && IsNativeStorageValue(location) &&
            (location.IsScopedParameter || location.IsArray ||
             (location.OwnerType != null || location.StaticOwnerType != null) && location.NativeFieldPointerName != null) &&
            TryGetNestedReferenceField(instruction, out var storedNestedField, 1) &&
            !storedNestedField.ReadOnly &&
            TryGetStackValue(instruction, 0, out var storedValue))
        {
            // Reference fields use the reference store rule; blittable fields need a non-null
            // value whose type equals the field's source element or, when the element has an array
            // storage type, whose numeric stack class is known and matches the field's.
            var validPayload = IsNativeReferenceValue(storedNestedField)
                ? IsReferenceStoreValue(storedValue, storedNestedField)
                : IsBlittableAddressValue(storedNestedField) && !storedValue.IsNull &&
                    (SignatureComparer.Default.Equals(storedValue.Type, storedNestedField.SourceElement) ||
                     ArrayStorageType(storedNestedField.SourceElement) is { } storedArrayType &&
                         NumericStackValue(storedValue.Type) is var storedValueType && storedValueType.Type != null &&
                         SameStackValue(NumericStackValue(storedValue.Type), NumericStackValue(storedNestedField.SourceElement)));
            if (!validPayload)
                return false;
            use = new ReferenceUse { Location = location, NestedFieldWrite = storedNestedField };
            return true;
        }

        if (code == CilCode.Cpobj)
        {
            // Cpobj needs two slots, a source at consumed[0] that does not produce an address, an
            // operand type equal to the location's source element, and a consumed[1] location with
            // identical source and native element types.
            if (!(consumed.Length == 2 && !sourceProducesAddress) || !TryGetReferenceLocation(consumed[1], out var destination, out var destinationProducesAddress) ||
                instruction.Operand is not ITypeDefOrRef copiedType || !SignatureComparer.Default.Equals(copiedType.ToTypeSignature(), location.SourceElement) ||
                !SignatureComparer.Default.Equals(destination.SourceElement, location.SourceElement) ||
                !SignatureComparer.Default.Equals(destination.Element, location.Element))
                return false;

            // Data flows from the consumed[1] location into the consumed[0] location: aggregates
            // need the target writable or consumed[1] to be a direct native field, while other
            // types need a setter or native access on consumed[0] and a getter or native access on
            // consumed[1].
            if (IsNativeAggregateLocation(location) && IsNativeAggregateLocation(destination))
            {
                if (!CanWriteNativeAggregate(location) && !IsDirectNativeField(destination))
                    return false;
            }
            else if ((!IsBlittableAddressValue(location) && (InteropTypeReferences.IsValueType(location.SourceElement) || !IsNativeArrayReference(location.Element))) ||
                !(location.UsesNativeValueAccess || location.IsArray || location.Setter != null) ||
                !(destination.UsesNativeValueAccess || destination.IsArray || destination.Getter != null))
                return false;
            use = new ReferenceUse { Location = location, CopySource = destination };
            return true;
        }

        // The pattern binds as code is (Ldobj or Stobj or Initobj), so only whole-value operations
        // on native aggregates enter this branch.
        if (IsNativeAggregateLocation(location) && code is CilCode.Ldobj or CilCode.Stobj or CilCode.Initobj)
        {
            // Stobj consumes address and value (with no tracked value), the others only the
            // address; the pointer sits at stack index 1 for stobj and 0 otherwise and must be a
            // by-ref to the source element, and a stobj value must be non-null and of that exact
            // type.
            if (consumed.Length != (code == CilCode.Stobj ? 2 : 1) || !(consumed.Length != 2 || consumed[1] == null) ||
                instruction.Operand is not ITypeDefOrRef expectedType ||
                !SignatureComparer.Default.Equals(expectedType.ToTypeSignature(), location.SourceElement) ||
                !TryGetStackValue(instruction, code == CilCode.Stobj ? 1 : 0, out var pointer) ||
                pointer.Type is not ByReferenceTypeSignature pointerType ||
                !SignatureComparer.Default.Equals(pointerType.BaseType, location.SourceElement) ||
                (scopedWrite && (sourceProducesAddress || !CanWriteNativeAggregate(location))) ||
                (code == CilCode.Stobj &&
                 (!TryGetStackValue(instruction, 0, out var destinationPointer) || destinationPointer.IsNull ||
                  !SignatureComparer.Default.Equals(destinationPointer.Type, location.SourceElement))))
                return false;
            use = new ReferenceUse { Location = location };
            return true;
        }

        // Stores consume address and value, initobj only its address, loads only their address.
        var expectedConsumers = scopedWrite && code != CilCode.Initobj ? 2 : 1;
        // Reads need a getter and writes a setter unless the location uses native value access or
        // is an array.
        if (consumed.Length != expectedConsumers || consumed.Length == 2 && consumed[1] != null || (scopedWrite && sourceProducesAddress) ||
            (!location.UsesNativeValueAccess && !location.IsArray && (scopedWrite ? location.Setter : location.Getter) == null))
            return false;

        // Whole-value forms, including an ldfld that did not qualify as a nested read above, are
        // checked as consumers of a copied operation instead of by opcode width.
        var loadsValue = code is CilCode.Ldobj or CilCode.Ldfld or CilCode.Stobj or CilCode.Initobj;
        if (loadsValue)
        {
            // The copy carries this instruction as its consumer, so validation can inspect it
            // without changing the location the origins share.
            var copy = CopyReferenceOperation(location, instruction);
            if (location.UsesNativeValueAccess ? !ValidateNativeValueReferenceConsumer(copy) : !ValidateAddressConsumer(copy))
                return false;
        }
        else
        {
            // Remaining ldind and stind forms must agree in width with the element's storage type.
            if (!ReferenceIndirectOpcodeMatches(code, location.SourceElement))
                return false;
            if (scopedWrite)
            {
                // The written value is the top of stack; value-type elements must be blittable to
                // be written through an indirect store.
                if ((InteropTypeReferences.IsValueType(location.SourceElement) && !IsBlittableAddressValue(location)) || !TryGetStackValue(instruction, 0, out var writtenValue))
                    return false;
                // Stind.ref follows the reference store rule; numeric stores reject null and need
                // a known numeric stack class equal to the element's.
                if (code == CilCode.Stind_Ref
                    ? !IsReferenceStoreValue(writtenValue, location)
                    : writtenValue.IsNull || !SameStackValue(NumericStackValue(writtenValue.Type), NumericStackValue(location.SourceElement)) || NumericStackValue(writtenValue.Type).Type == null)
                    return false;
            }
        }
        use = new ReferenceUse { Location = location };
        return true;
    }

    /// <summary>
    /// Null is always storable and an exact type match is accepted; otherwise both types must be
    /// reference types, the target element a native array reference, and the value's element proven
    /// to derive from the target element, starting with an empty visited set at depth 0.
    /// </summary>
    private bool IsReferenceStoreValue(StackValue value, AddressOperation location)
    {
        return value.IsNull || SignatureComparer.Default.Equals(value.Type, location.SourceElement) ||
            value.Type != null && !InteropTypeReferences.IsValueType(value.Type) && !InteropTypeReferences.IsValueType(location.SourceElement) &&
            IsNativeArrayReference(location.Element) && TryGetAddressElement(value.Type, out var valueElement) &&
            ProvesManagedBase(valueElement, location.Element, new HashSet<string>(), 0, true);
    }

    /// <summary>
    /// Builds a fresh operation from the listed members of source with the given consumer, leaving
    /// source untouched; members not listed here keep their defaults in the copy.
    /// </summary>
    private static AddressOperation CopyReferenceOperation(AddressOperation source, CilInstruction consumer) => new()
    {
        SourceElement = source.SourceElement,
        Element = source.Element,
        OwnerType = source.OwnerType,
        StaticOwnerType = source.StaticOwnerType,
        IndexType = source.IndexType,
        Getter = source.Getter,
        Setter = source.Setter,
        NativeFieldPointerName = source.NativeFieldPointerName,
        RectangularRank = source.RectangularRank,
        IsNestedField = source.IsNestedField,
        ScopedParameterIndex = source.ScopedParameterIndex,
        ScopedAggregateRoot = source.ScopedAggregateRoot,
        ScopedAggregateField = source.ScopedAggregateField,
        ReadOnly = source.ReadOnly,
        Consumer = consumer
    };

    private static bool IsScopedReferenceWrite(CilCode code)
    {
        return code is CilCode.Stind_I1 or CilCode.Stind_I2 or CilCode.Stind_I4 or
            CilCode.Stind_I8 or CilCode.Stind_R4 or CilCode.Stind_R8 or CilCode.Stind_I or
            CilCode.Stobj or CilCode.Initobj or CilCode.Stind_Ref;
    }

    /// <summary>
    /// Matches a typed indirect opcode against the element's storage type; for example ldind.i2,
    /// ldind.u2 and stind.i2 accept Int16, UInt16 and Char, while ldind.ref and stind.ref need a
    /// non-value-type element that is a stack reference.
    /// </summary>
    private static bool ReferenceIndirectOpcodeMatches(CilCode code, TypeSignature element)
    {
        var storageType = ArrayStorageType(element);
        if (code == CilCode.Ldind_Ref || code == CilCode.Stind_Ref)
            return !InteropTypeReferences.IsValueType(element) && IsStackReference(element);
        if (code is CilCode.Ldind_I1 or CilCode.Ldind_U1 or CilCode.Stind_I1)
            return storageType is ElementType.Boolean or ElementType.I1 or ElementType.U1;
        if (code is CilCode.Ldind_I2 or CilCode.Ldind_U2 or CilCode.Stind_I2)
            return storageType is ElementType.I2 or ElementType.U2 or ElementType.Char;
        if (code is CilCode.Ldind_I4 or CilCode.Ldind_U4 or CilCode.Stind_I4)
            return storageType is ElementType.I4 or ElementType.U4;
        if (code is CilCode.Ldind_I8 or CilCode.Stind_I8)
            return storageType is ElementType.I8 or ElementType.U8;
        if (code is CilCode.Ldind_I or CilCode.Stind_I)
            return storageType is ElementType.I or ElementType.U;
        if (code is CilCode.Ldind_R4 or CilCode.Stind_R4)
            return storageType == ElementType.R4;
        if (code is CilCode.Ldind_R8 or CilCode.Stind_R8)
            return storageType == ElementType.R8;
        // Any other opcode never matches.
        return false;
    }

    /// <summary>
    /// Appends into body the conversion matching a typed indirect load so the value gets that
    /// load's width and sign; ldind.ref and other codes append nothing.
    /// </summary>
    private void EmitReferenceLoadConversion(CilCode code)
    {
        if (code == CilCode.Ldind_I1) body.Add(CilOpCodes.Conv_I1);
        else if (code == CilCode.Ldind_U1) body.Add(CilOpCodes.Conv_U1);
        else if (code == CilCode.Ldind_I2) body.Add(CilOpCodes.Conv_I2);
        else if (code == CilCode.Ldind_U2) body.Add(CilOpCodes.Conv_U2);
        else if (code == CilCode.Ldind_I4) body.Add(CilOpCodes.Conv_I4);
        else if (code == CilCode.Ldind_U4) body.Add(CilOpCodes.Conv_U4);
        else if (code == CilCode.Ldind_I8) body.Add(CilOpCodes.Conv_I8);
        else if (code == CilCode.Ldind_I) body.Add(CilOpCodes.Conv_I);
        else if (code == CilCode.Ldind_R4) body.Add(CilOpCodes.Conv_R4);
        else if (code == CilCode.Ldind_R8) body.Add(CilOpCodes.Conv_R8);
    }

    private static bool TryGetReadonlyReference(TypeSignature type, out ByReferenceTypeSignature? reference)
    {
        // A ref readonly return is encoded as a required InAttribute modifier wrapping a by-ref
        // type, so the inner by-ref is returned and any other shape yields null.
        reference = type is CustomModifierTypeSignature { IsRequired: true, ModifierType.FullName: "System.Runtime.InteropServices.InAttribute", BaseType: ByReferenceTypeSignature result } ? result : null;
        return reference != null;
    }

    /// <summary>
    /// Recognizes a direct call to a struct accessor returning ref or ref readonly into a field of
    /// a cached object, and describes that reference as an owned native field read through the
    /// cache's getter.
    /// </summary>
    private bool TryGetFieldReturn(CilInstruction instruction, out AddressOperation? operation)
    {
        operation = null;
        // Accepts only a non-generic, parameterless, non-virtual instance method on a value type
        // with an IL body, no synchronization, no exception handlers and a signature equal to the
        // call site's.
        if (instruction.OpCode.Code != CilCode.Call ||
            instruction.Operand is not IMethodDescriptor invocation ||
            invocation is MethodSpecification || !InteropDelegateContracts.HasStandardConvention(invocation.Signature) ||
            !invocation.Signature!.HasThis || invocation.Signature.GenericParameterCount != 0 || invocation.Signature.ParameterTypes.Count != 0 ||
            !(invocation.Signature.ReturnType is ByReferenceTypeSignature || TryGetReadonlyReference(invocation.Signature.ReturnType, out _)) || invocation.Resolve() is not { } accessor ||
            accessor.IsStatic || accessor.IsConstructor || accessor.IsVirtual || accessor.IsAbstract || !accessor.HasMethodBody ||
            !accessor.DeclaringType!.IsValueType || accessor.GenericParameters.Count != 0 ||
            (accessor.ImplAttributes & (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.Synchronized)) != 0 ||
            accessor.CilMethodBody!.ExceptionHandlers.Count != 0 ||
            !SignatureComparer.Default.Equals(invocation.Signature, accessor.Signature))
            return false;

        var valueType = invocation.DeclaringType!.ToTypeSignature();
        var readonlyNative = TryGetReadonlyReference(invocation.Signature.ReturnType, out _);
        // The return type is instantiated in the call's generic context, and for the readonly form
        // the modifier is unwrapped again so referenceSignature is the instantiated by-ref.
        var instantiatedReturn = invocation.Signature.ReturnType.InstantiateGenericTypes(GenericContext.FromMethod(invocation));
        var referenceSignature = instantiatedReturn as ByReferenceTypeSignature;
        if (readonlyNative)
            TryGetReadonlyReference(instantiatedReturn, out referenceSignature);
        // The declaring type's generic parameter count must match the call's type argument count,
        // and the referenced type must map to a native element.
        if ((accessor.DeclaringType.GenericParameters.Count != ((valueType as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0)) || referenceSignature == null || !TryGetAddressElement(referenceSignature.BaseType, out var nativeElement))
            return false;

        var sourceOwner = FindMappedSourceOwner(valueType);
        var sourceAccessor = sourceOwner?.TryGetMethodByUnityAssemblyMethod(accessor);
        var converted = resolver.ResolveRaw(valueType, true);
        // The value type must be mapped with an original type, the accessor must map to a method
        // with a method info pointer field, and that method's instantiated return must be a by-ref
        // to the same native element.
        if (sourceOwner?.OriginalType == null || sourceAccessor?.NonGenericMethodInfoPointerField == null || converted?.Resolve() != sourceOwner.NewType ||
            sourceAccessor.NewMethod.Signature!.ReturnType.InstantiateGenericTypes(GenericContext.FromType(converted)) is not ByReferenceTypeSignature convertedResult || !SignatureComparer.Default.Equals(convertedResult.BaseType, nativeElement))
            return false;

        // Nops are dropped so only the significant instruction shape is compared.
        var forwarding = accessor.CilMethodBody.Instructions.Where(item => item.OpCode.Code != CilCode.Nop).ToArray();
        IFieldDescriptor cacheField;
        IFieldDescriptor pointerField;
        if (readonlyNative)
        {
            // The readonly form must be exactly ldarg.0, ldfld cache, ldflda field, ret, with the
            // cache field declared on the accessor's own type.
            if (forwarding.Length != 4 ||
                ForwardedArgumentIndex(forwarding[0], accessor) != 0 || forwarding[1].OpCode.Code != CilCode.Ldfld || forwarding[1].Operand is not IFieldDescriptor descriptorField ||
                descriptorField.DeclaringType!.Resolve() != accessor.DeclaringType || forwarding[2].OpCode.Code != CilCode.Ldflda || forwarding[2].Operand is not IFieldDescriptor refField ||
                forwarding[3].OpCode.Code != CilCode.Ret)
                return false;
            cacheField = descriptorField;
            pointerField = refField;
        }
        else
        {
            // The writable form must also be a native value wrapper whose element equals the
            // converted value type.
            if (!TryGetCopyOnWriteFields(accessor, forwarding, out cacheField, out pointerField) ||
                !TryGetNativeValueWrapper(valueType, out var wrapperElement) || !SignatureComparer.Default.Equals(wrapperElement, converted))
                return false;
        }
        // The cache field is re-referenced on the instantiated value type so its owner resolves
        // with the call's type arguments; it must be a native reference to a non-value type whose
        // source type declares the pointed-to field.
        var loadedCacheField = new MemberReference(valueType.ToTypeDefOrRef(), cacheField.Name, cacheField.Signature);
        if (!TryGetNestedReferenceField(loadedCacheField, valueType.MakeByReferenceType(), out var cacheOwner) ||
            !IsNativeReferenceValue(cacheOwner) || cacheOwner.Element.IsValueType ||
            !SignatureComparer.Default.Equals(pointerField.DeclaringType!.ToTypeSignature().InstantiateGenericTypes(GenericContext.FromMethod(invocation)), cacheOwner.SourceElement))
            return false;
        IFieldDescriptor loadedPointerField = new MemberReference(cacheOwner.SourceElement.ToTypeDefOrRef(), pointerField.Name, pointerField.Signature);
        // The field reached by ldflda, re-referenced on the cache's source type, must have exactly
        // the returned ref's base type.
        if (!SignatureComparer.Default.Equals(loadedPointerField.Signature!.FieldType.InstantiateGenericTypes(GenericContext.FromField(loadedPointerField)), referenceSignature.BaseType))
            return false;

        var cacheSource = FindMappedSourceOwner(cacheOwner.SourceElement);
        // The field is matched on name and field type full name; SingleOrDefault throws if several
        // candidates match.
        InteropFieldContext? valueField = cacheSource?.Fields.SingleOrDefault(candidate => candidate.OriginalField.Name == loadedPointerField.Name && candidate.OriginalField.Signature!.FieldType.FullName == loadedPointerField.Signature!.FieldType.FullName);
        // The field needs a native pointer, must be an instance non-literal field (and not
        // init-only for the writable form), and the converted type must have no field under either
        // name, leaving the property as the only access path.
        if (cacheSource?.OriginalType == null || cacheSource.NewType != cacheOwner.Element.Resolve() || valueField?.PointerField == null ||
            valueField.OriginalField.IsStatic || valueField.OriginalField.IsLiteral || (!readonlyNative && valueField.OriginalField.IsInitOnly) ||
            cacheSource.NewType.Fields.Any(candidate => candidate.Name == loadedPointerField.Name || candidate.Name == valueField.UnmangledName))
            return false;
        var valueProperty = cacheSource.NewType!.Properties.SingleOrDefault(candidate => candidate.Name == valueField.UnmangledName);
        var getter = AddressAccessor(cacheOwner.Element, valueProperty?.GetMethod);
        // The property getter must be an instance parameterless method whose instantiated return
        // is the native element.
        if (getter == null || !getter.Signature!.HasThis || getter.Signature.ParameterTypes.Count != 0 ||
            !SignatureComparer.Default.Equals(getter.Signature.ReturnType.InstantiateGenericTypes(GenericContext.FromMethod(getter)), nativeElement))
            return false;
        // The cache field itself is only ever read to reach the value.
        cacheOwner.ReadOnly = true;
        var returned = new AddressOperation
        {
            SourceElement = referenceSignature.BaseType,
            Element = nativeElement,
            OwnerType = cacheOwner.Element,
            Getter = getter,
            NativeFieldPointerName = valueField.PointerField.Name!,
            ReturnedOwnerField = cacheOwner,
            ReturnedMethodPointerName = readonlyNative ? null : sourceAccessor.NonGenericMethodInfoPointerField.Name!,
            ReadOnly = readonlyNative
        };
        // The finished operation must still qualify as native storage before it is handed out.
        if (!IsNativeStorageValue(returned))
            return false;
        operation = returned;
        return true;
    }

    /// <summary>
    /// The writable ref form makes its cache unique before handing out the reference: ldarg.0,
    /// call a parameterless void instance method of the same type, then the read-only shape
    /// ldarg.0, ldfld cache, ldflda field, ret.
    /// </summary>
    private static bool TryGetCopyOnWriteFields(MethodDefinition accessor, CilInstruction[] forwarding,
        out IFieldDescriptor cacheField, out IFieldDescriptor pointerField)
    {
        // Both outputs are null whenever false is returned, so callers read them only after
        // success.
        cacheField = null!;
        pointerField = null!;
        // Exactly six instructions are accepted, both argument loads must forward argument 0, and
        // the called method is compared by resolved declaring type, so it may be any such method
        // on the accessor's type.
        if (forwarding.Length != 6 || ForwardedArgumentIndex(forwarding[0], accessor) != 0 ||
            forwarding[1].OpCode.Code != CilCode.Call || forwarding[1].Operand is not IMethodDescriptor copy ||
            copy.DeclaringType?.Resolve() != accessor.DeclaringType || copy.Signature is not { HasThis: true } copySignature ||
            copySignature.ParameterTypes.Count != 0 || copySignature.ReturnType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void ||
            ForwardedArgumentIndex(forwarding[2], accessor) != 0 ||
            forwarding[3].OpCode.Code != CilCode.Ldfld || forwarding[3].Operand is not IFieldDescriptor cache ||
            cache.DeclaringType!.Resolve() != accessor.DeclaringType ||
            forwarding[4].OpCode.Code != CilCode.Ldflda || forwarding[4].Operand is not IFieldDescriptor field ||
            forwarding[5].OpCode.Code != CilCode.Ret)
            return false;
        cacheField = cache;
        pointerField = field;
        return true;
    }
}
