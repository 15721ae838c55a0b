/*
 * Recognizes calls whose arguments are tracked reference locations, plans a replacement for each,
 * and later emits IL that routes the call through runtime helpers. TryPlanReferenceCall tries a
 * fixed sequence of specialized planners, with the Interlocked Exchange and CompareExchange case
 * first. If none matches, it falls back to a general plan that records the owner, the method-info
 * pointer field name, the parameter and result element types, and the receiver kind in a
 * ReferenceCall. EmitReferenceCall later reads whichever ReferenceCall member was set and emits
 * the matching sequence. The general path pops the already-pushed arguments into locals, packs
 * them into an object array and calls InteropNativeReferenceCall. The emitters shown here each
 * return the first instruction they add.
 */
using System;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.IO;
using AsmResolver.PE;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Plans Interlocked.Exchange or CompareExchange when the first argument is a tracked reference
    /// location. It accepts the generic overload, where the reference, the return and every value
    /// parameter must be the method's own type parameter !!0, or the object overload. Any other
    /// shape returns false and leaves use null.
    /// </summary>
    private bool TryPlanAtomicReferenceCall(
        CilInstruction instruction,
        ReferenceOrigins[] consumed,
        out ReferenceUse use)
    {
        use = null;
        if (instruction.OpCode.Code != CilCode.Call
            || instruction.Operand is not IMethodDescriptor method
            || method.Name is not ("CompareExchange" or "Exchange")
            || !InteropRestoredUnmanagedDelegateSupport.IsSystemType(method.DeclaringType,
                "System.Threading.Interlocked")
            || !InteropDelegateContracts.HasStandardConvention(method.Signature)
            || method.Signature.HasThis)
            return false;
        // CompareExchange takes (ref location, value, comparand) and Exchange takes (ref location,
        // value), so count is 3 or 2. It must equal both the signature's parameter count and the
        // number of consumed entries.
        bool compare = method.Name == "CompareExchange";
        int count = compare ? 3 : 2;
        MethodSignature signature = method.Signature;
        if (signature.ParameterTypes.Count != count || consumed.Length != count
            || signature.ParameterTypes[0] is not ByReferenceTypeSignature reference)
            return false;
        TypeSignature argument;
        if (method is MethodSpecification specification)
        {
            if (signature.GenericParameterCount != 1 || specification.Signature.TypeArguments.Count != 1
                || !IsMethodTypeParameter(reference.BaseType)
                || !IsMethodTypeParameter(signature.ReturnType)
                || signature.ParameterTypes.Skip(1).Any(parameter => !IsMethodTypeParameter(parameter)))
                return false;
            // The element type comes from the instantiation, so CompareExchange<Foo> yields Foo;
            // in the object overload it is the by-ref base type, object.
            argument = specification.Signature.TypeArguments[0];
        }
        else if (signature.GenericParameterCount != 0
            || reference.BaseType is not CorLibTypeSignature { ElementType: ElementType.Object }
            || signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Object }
            || signature.ParameterTypes.Skip(1).Any(parameter => parameter is not CorLibTypeSignature
                { ElementType: ElementType.Object }))
            return false;
        else
            argument = reference.BaseType;
        // The element must be a reference type whose raw address element is a native array
        // reference. The location must be unscoped and non-rectangular, and must be either an
        // array element or a native field with a pointer name. It also needs an instance or static
        // owner, and its managed and raw element types must equal argument and rawArgument
        // exactly.
        if (InteropTypeReferences.IsValueType(argument)
            || !TryGetAddressElement(argument, out TypeSignature rawArgument)
            || !IsNativeArrayReference(rawArgument)
            || !TryGetReferenceLocation(consumed[0], out AddressOperation location, out bool scoped)
            || scoped || (location.OwnerType == null && location.StaticOwnerType == null)
            || !location.IsArray && location.NativeFieldPointerName == null
            || location.RectangularRank != 0
            || !SignatureComparer.Default.Equals(location.SourceElement, argument)
            || !SignatureComparer.Default.Equals(location.Element, rawArgument))
            return false;
        // The remaining operands must be plain stack values, not tracked references. Depth counts
        // from the top of the stack: with count 3, index 1 (the value) is at depth 1 and index 2
        // (the comparand) is on top at depth 0.
        for (int index = 1; index < count; index++)
        {
            if (consumed[index] != null || !TryGetStackValue(instruction, count - index - 1, out StackValue value))
                return false;
            // A null literal is always accepted. Otherwise the value must be a reference type
            // whose raw address element ProvesManagedBase accepts against rawArgument.
            if (!value.IsNull
                && (!TryGetAddressElement(value.Type, out TypeSignature target)
                    || InteropTypeReferences.IsValueType(value.Type)
                    || !ProvesManagedBase(target, rawArgument, new(StringComparer.Ordinal), 0, true)))
                return false;
        }
        InteropTypeContext atomicType = context.CorLib.TryGetTypeByName("System.Threading.Interlocked");
        // Take(2) is enough to tell exactly one match from several. The plan needs a single public
        // static object overload in the translated Interlocked type, with a method-info pointer
        // field and a nonzero RVA. It gives up on zero or several matches, and also when the type
        // is missing, because overloads is then null.
        InteropMethodContext[] overloads = atomicType?.Methods.Where(candidate =>
            candidate.OriginalMethod.Name == method.Name
            && candidate.OriginalMethod.IsStatic && candidate.OriginalMethod.IsPublic
            && candidate.NonGenericMethodInfoPointerField != null
            && candidate.Rva != 0
            && IsNativeObjectAtomic(candidate.OriginalMethod.Signature, count)).Take(2).ToArray();
        if (overloads is not { Length: 1 })
            return false;
        use = new ReferenceUse
        {
            Call = new ReferenceCall
            {
                Atomic = new ReferenceAtomicCall(atomicType.NewType.ToTypeSignature(),
                    (string)overloads[0].NonGenericMethodInfoPointerField.Name, rawArgument, compare)
            }
        };
        return true;
    }

    /// <summary>
    /// True only for !!0, the first generic parameter of the method itself, not a parameter of the
    /// declaring type.
    /// </summary>
    private static bool IsMethodTypeParameter(TypeSignature type)
    {
        return type is GenericParameterSignature
            { ParameterType: GenericParameterType.Method, Index: 0 };
    }
    /// <summary>
    /// Matches (ref object, object) for count 2 or (ref object, object, object) for count 3,
    /// returning object. Types are compared by full name rather than by signature identity.
    /// </summary>
    private static bool IsNativeObjectAtomic(MethodSignature signature, int count)
    {
        if (InteropDelegateContracts.HasStandardConvention(signature) && !signature.HasThis
            && signature.GenericParameterCount == 0
            && signature.ReturnType.FullName == "System.Object"
            && signature.ParameterTypes.Count == count
            && signature.ParameterTypes[0] is ByReferenceTypeSignature { BaseType.FullName: "System.Object" })
            return signature.ParameterTypes.Skip(1).All(parameter => parameter.FullName == "System.Object");
        return false;
    }

    /// <summary>
    /// Pushes the owner's System.Type and the pointer field name, then calls the
    /// InteropNativeReferenceAtomic helper instantiated on the raw element. Nothing here pushes the
    /// location or the values, so they must already be on the stack beneath. The leading nop gives
    /// the sequence a first instruction to return.
    /// </summary>
    private CilInstruction EmitAtomicReferenceCall(ReferenceAtomicCall call)
    {
        CilInstruction first = body.Add(CilOpCodes.Nop);
        EmitReferenceRuntimeType(call.Owner);
        body.Add(CilOpCodes.Ldstr, call.MethodPointerName);
        IMethodDefOrRef method = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropNativeReferenceAtomic).GetMethod(call.CompareExchange
                ? "CompareExchange" : "Exchange"));
        body.Add(CilOpCodes.Call, method.MakeGenericInstanceMethod(call.Element));
        return first;
    }

    /// <summary>
    /// Planners are tried in order and the first success wins, so the atomic, field-return and
    /// scoped-interface shapes are checked before the general fallback at the end. Generic
    /// instantiations reach only the native mapped planner, and other generic methods are rejected
    /// before the non-generic planners run.
    /// </summary>
    private bool TryPlanReferenceCall(
        CilInstruction instruction,
        ReferenceOrigins[] consumed,
        out ReferenceUse use)
    {
        use = null;
        if (TryPlanAtomicReferenceCall(instruction, consumed, out use))
            return true;
        if (instruction.Operand is not IMethodDescriptor outerMethod || outerMethod.Signature == null)
            return false;
        // Instructions recorded in referenceProducers with a ReturnedOwnerField go only to
        // TryPlanFieldReturn, whose answer is final even when it is false.
        if (referenceProducers.TryGetValue(instruction, out AddressOperation fieldAccess)
            && fieldAccess.ReturnedOwnerField != null)
            return TryPlanFieldReturn(outerMethod, consumed, fieldAccess, out use);
        if (TryPlanScopedInterfaceCall(instruction, outerMethod, consumed, out use))
            return true;
        if (outerMethod is MethodSpecification)
            return TryPlanNativeMappedReferenceCall(instruction, outerMethod, consumed, out use);
        if (outerMethod.Signature.GenericParameterCount != 0)
            return false;
        if (TryPlanInt32ReferenceToString(instruction, outerMethod, consumed, out use))
            return true;
        if (TryPlanIntPtrReferenceToInt32(instruction, outerMethod, consumed, out use))
            return true;
        if (TryPlanInternalReferenceCall(instruction, outerMethod, consumed, out use))
            return true;
        // Constructors go only to the constructor planner; a false result there ends planning.
        if (outerMethod.Name == ".ctor")
            return TryPlanNativeConstructorReferenceCall(instruction, outerMethod, consumed, out use);
        if (TryPlanNativeFieldGetter(instruction, outerMethod, consumed, out use))
            return true;
        if (TryPlanNativeValueReferenceCall(instruction, outerMethod, consumed, out use))
            return true;
        if (TryPlanNativeMappedReferenceCall(instruction, outerMethod, consumed, out use))
            return true;
        if (TryPlanForwardedInternalReferenceCall(instruction, outerMethod, consumed, out use))
            return true;
        if (TryPlanManagedReferenceCall(instruction, outerMethod, consumed, out use))
            return true;
        // This is the general fallback. The call must resolve to a non-constructor on a
        // non-generic raw owner. The interop context must map that owner to a method that has a
        // method-info pointer field, a nonzero RVA and no generic parameters.
        MethodDefinition method = outerMethod.Resolve();
        TypeSignature rawOwner = resolver.ResolveRaw(outerMethod.DeclaringType?.ToTypeSignature(), true);
        TypeDefinition resolvedOwner = rawOwner?.Resolve();
        if (method == null || method.IsConstructor || resolvedOwner == null
            || resolvedOwner.GenericParameters.Count != 0)
            return false;
        var owner = context.TryGetAssemblyByName(method.DeclaringModule.Assembly.Name)
            ?.TryGetTypeByName(method.DeclaringType.FullName);
        InteropMethodContext target =
            owner?.NewType == resolvedOwner && owner.OriginalType != null
                ? owner.TryGetMethodByUnityAssemblyMethod(method) : null;
        if (target?.NonGenericMethodInfoPointerField == null || target.Rva == 0
            || target.OriginalMethod.Signature.GenericParameterCount != 0)
            return false;
        // consumed holds the receiver first, when there is one, then one entry per parameter; an
        // instance method with two parameters needs three entries. The resolved method's IsStatic
        // must also agree with HasThis.
        int receiverCount = outerMethod.Signature.HasThis ? 1 : 0;
        int count = outerMethod.Signature.ParameterTypes.Count;
        if (consumed.Length != count + receiverCount || method.IsStatic != (receiverCount == 0))
            return false;
        var call = new ReferenceCall
        {
            Owner = rawOwner,
            MethodPointerName = (string)target.NonGenericMethodInfoPointerField.Name,
            Parameters = new TypeSignature[count],
            References = new bool[count]
        };
        // A non-void return type must have an address element, which becomes the type that
        // UnboxAny converts the helper's result to at emit time.
        if (outerMethod.Signature.ReturnType.ElementType != ElementType.Void
            && !TryGetAddressElement(outerMethod.Signature.ReturnType, out call.Result))
            return false;
        if (receiverCount != 0)
        {
            // A receiver that is itself a tracked reference is accepted only for a non-virtual
            // call, and it must be a writable location of the declaring type.
            if (consumed[0] != null)
            {
                if (instruction.OpCode.Code != CilCode.Call || method.IsVirtual
                    || !TryGetWritableCallLocation(consumed[0], outerMethod.DeclaringType.ToTypeSignature(),
                        out _))
                    return false;
                call.ReferenceReceiver = true;
            }
            else
            {
                // Otherwise the receiver is an ordinary object at depth consumed.Length - 1, below
                // all parameters. The owner must be a reference type with a native-array-reference
                // raw form. The receiver must not be by-ref, and unless it is null its stack type
                // must resolve to that raw owner.
                if (InteropTypeReferences.IsValueType(outerMethod.DeclaringType)
                    || !IsNativeArrayReference(rawOwner)
                    || !TryGetStackValue(instruction, consumed.Length - 1, out StackValue receiver)
                    || receiver.Type is ByReferenceTypeSignature
                    || !receiver.IsNull && !SignatureComparer.Default.Equals(
                        resolver.Resolve(receiver.Type), rawOwner))
                    return false;
                call.Receiver = rawOwner;
                // The virtual-dispatch flag is set only for callvirt on a virtual target. For
                // callvirt on a non-virtual method the flag passed to the helper is false.
                call.VirtualDispatch = instruction.OpCode.Code == CilCode.Callvirt && method.IsVirtual;
            }
        }
        for (int index = 0; index < count; index++)
        {
            TypeSignature parameter = outerMethod.Signature.ParameterTypes[index];
            ReferenceOrigins origin = consumed[index + receiverCount];
            // A by-ref parameter must come from a writable tracked location of its base type. It
            // is passed as the location itself, so Parameters stays null for that slot.
            if (parameter is ByReferenceTypeSignature referenceType)
            {
                if (!TryGetWritableCallLocation(origin, referenceType.BaseType, out _))
                    return false;
                call.References[index] = true;
                continue;
            }
            // A plain parameter must not be a tracked reference. The value at depth count - index
            // - 1 is accepted if it is null for a reference-type parameter or has exactly the
            // parameter's type. For a parameter with an array storage type, it is also accepted
            // when NumericStackValue gives the same kind for both types.
            if (origin != null || !TryGetAddressElement(parameter, out TypeSignature raw)
                || !TryGetStackValue(instruction, count - index - 1, out StackValue value)
                || (value.IsNull && InteropTypeReferences.IsValueType(parameter))
                || !value.IsNull
                    && !SignatureComparer.Default.Equals(value.Type, parameter)
                    && (ArrayStorageType(parameter) == null
                        || !SameStackValue(NumericStackValue(value.Type), NumericStackValue(parameter))))
                return false;
            call.Parameters[index] = raw;
        }
        use = new ReferenceUse { Call = call };
        return true;
    }

    /// <summary>
    /// Matches int.ToString() called on the address of a tracked Int32 location, where both the
    /// managed and raw elements are Int32. The location must be readable through native value
    /// access, as an array element, or through a getter.
    /// </summary>
    private bool TryPlanInt32ReferenceToString(
        CilInstruction instruction,
        IMethodDescriptor method,
        ReferenceOrigins[] consumed,
        out ReferenceUse use)
    {
        use = null;
        MethodSignature signature = method.Signature;
        CorLibTypeSignature int32 = sourceMethod.DeclaringModule.CorLibTypeFactory.Int32;
        if (instruction.OpCode.Code != CilCode.Call || method.Name != "ToString"
            || method.DeclaringType?.ToTypeSignature() is not CorLibTypeSignature { ElementType: ElementType.I4 }
            || !SignatureComparer.Default.Equals(method.DeclaringType, int32.Type)
            || !InteropDelegateContracts.HasStandardConvention(signature)
            || !signature.HasThis || signature.GenericParameterCount != 0
            || signature.ParameterTypes.Count != 0
            || signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.String }
            || !SignatureComparer.Default.Equals(signature.ReturnType.ToTypeDefOrRef(),
                sourceMethod.DeclaringModule.CorLibTypeFactory.String.Type)
            || consumed.Length != 1
            || !TryGetReferenceLocation(consumed[0], out AddressOperation location, out _)
            || location.SourceElement is not CorLibTypeSignature { ElementType: ElementType.I4 }
            || !SignatureComparer.Default.Equals(location.SourceElement.ToTypeDefOrRef(), int32.Type)
            || location.Element is not CorLibTypeSignature { ElementType: ElementType.I4 }
            || !SignatureComparer.Default.Equals(location.Element,
                imports.Module.CorLibTypeFactory.Int32)
            || !(location.UsesNativeValueAccess || location.IsArray || location.Getter != null))
            return false;
        use = new ReferenceUse { Call = new ReferenceCall { Int32ToStringLocation = location } };
        return true;
    }

    /// <summary>
    /// The location must be unscoped and match element. The value check uses IsNativeStorageValue
    /// when allowAggregate is set and IsBlittableAddressValue otherwise. When allowReferenceSlots
    /// is set, IsNativeReferenceValue locations are also admitted.
    /// </summary>
    private bool TryGetWritableCallLocation(ReferenceOrigins origins, TypeSignature element,
        out AddressOperation location, bool allowAggregate = false, bool allowReferenceSlots = false,
        bool allowStatic = false)
    {
        if (!TryGetReferenceLocation(origins, out location, out bool scoped) || scoped
            || !SignatureComparer.Default.Equals(location.SourceElement, element)
            || !(allowAggregate ? IsNativeStorageValue(location) : IsBlittableAddressValue(location))
                && !(allowReferenceSlots && IsNativeReferenceValue(location)))
            return false;
        // It must also be a scoped parameter, an array element, or a native field with a pointer
        // name on an instance owner; static owners count only when allowStatic is set.
        return location.IsScopedParameter || location.IsArray
            || (location.OwnerType != null || allowStatic && location.StaticOwnerType != null)
                && location.NativeFieldPointerName != null;
    }

    /// <summary>
    /// Emits the form chosen at planning time. The first non-null member among ManagedAdapter,
    /// ConstrainedReceiver, Atomic, Int32ToStringLocation, IntPtrToInt32Location, InternalCall and
    /// ValueMethod/MappedMethod decides the sequence. Only a plain ReferenceCall reaches the
    /// Invoke/Construct path below.
    /// </summary>
    private CilInstruction EmitReferenceCall(ReferenceCall call)
    {
        if (call.ManagedAdapter != null)
            return body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(call.ManagedAdapter));
        if (call.ConstrainedReceiver != null)
        {
            // ConstrainedInterfaceReference is instantiated on the constrained receiver, the owner
            // and the first parameter's raw type; only the pointer name is pushed here.
            CilInstruction instruction = body.Add(CilOpCodes.Ldstr, call.MethodPointerName);
            IMethodDefOrRef method = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                typeof(InteropGenericValueSupport).GetMethod(
                    "ConstrainedInterfaceReference"));
            body.Add(CilOpCodes.Call, method.MakeGenericInstanceMethod(
                call.ConstrainedReceiver, call.Owner,
                call.Parameters[0]));
            return instruction;
        }
        if (call.Atomic != null)
            return EmitAtomicReferenceCall(call.Atomic);
        if (call.Int32ToStringLocation != null)
            return EmitInt32ReferenceToString(call.Int32ToStringLocation);
        if (call.IntPtrToInt32Location != null)
            return EmitIntPtrReferenceToInt32(call);
        if (call.InternalCall != null)
            return EmitScopedInternalCall(call);
        if (call.ValueMethod != null || call.MappedMethod != null)
            return EmitScopedNativeCall(call);
        ReferenceImporter importer = imports.Module.DefaultImporter;
        TypeSignature referenceType = importer.ImportTypeSignature(typeof(InteropReferenceLocation));
        var parameterLocals = new CilLocalVariable[call.Parameters.Length];
        // Parameters are popped last-first because the last argument is on top of the stack.
        // Reference parameters are stored as InteropReferenceLocation values, and others pass
        // through EmitArrayStoreConversion first.
        CilInstruction first = body.Add(CilOpCodes.Nop);
        for (int index = parameterLocals.Length - 1; index >= 0; index--)
        {
            parameterLocals[index] = AddArrayLocal(call.References[index] ? referenceType : call.Parameters[index]);
            if (!call.References[index])
                EmitArrayStoreConversion(ArrayStorageType(call.Parameters[index]));
            body.Add(CilOpCodes.Stloc, parameterLocals[index]);
        }
        CilLocalVariable receiverLocal = null;
        // The receiver lies below all parameters, so it can be stored only after they have been
        // popped.
        if (call.ReferenceReceiver || call.Receiver != null)
        {
            receiverLocal = AddArrayLocal(call.ReferenceReceiver ? referenceType : call.Receiver);
            body.Add(CilOpCodes.Stloc, receiverLocal);
        }
        // Arguments are packed into an object array in declaration order. References and native
        // array references are stored unchanged, and other values are boxed by Box on the raw type
        // and the translated System.Object type.
        CilLocalVariable arguments = AddArrayLocal(importer.ImportTypeSignature(typeof(object[])));
        body.Add(CilOpCodes.Ldc_I4, parameterLocals.Length);
        body.Add(CilOpCodes.Newarr, imports.Module.CorLibTypeFactory.Object.ToTypeDefOrRef());
        body.Add(CilOpCodes.Stloc, arguments);
        IMethodDefOrRef box = (IMethodDefOrRef)importer.ImportMethod(
            typeof(InteropGenericValueSupport).GetMethod("Box"));
        TypeSignature objectType = context.CorLib.GetTypeByName("System.Object").NewType.ToTypeSignature();
        for (int index = 0; index < parameterLocals.Length; index++)
        {
            body.Add(CilOpCodes.Ldloc, arguments);
            body.Add(CilOpCodes.Ldc_I4, index);
            body.Add(CilOpCodes.Ldloc, parameterLocals[index]);
            if (!call.References[index] && !IsNativeArrayReference(call.Parameters[index]))
                body.Add(CilOpCodes.Call, box.MakeGenericInstanceMethod(call.Parameters[index], objectType));
            body.Add(CilOpCodes.Stelem_Ref);
        }
        // The helper receives, in order: the owner's System.Type, the pointer field name, the
        // receiver or null, a virtual-dispatch flag (passed to Invoke only), and the argument
        // array.
        EmitReferenceRuntimeType(call.Owner);
        body.Add(CilOpCodes.Ldstr, call.MethodPointerName);
        if (receiverLocal == null)
            body.Add(CilOpCodes.Ldnull);
        else
            body.Add(CilOpCodes.Ldloc, receiverLocal);
        if (!call.Constructor)
            body.Add(CilOpCodes.Ldc_I4, call.VirtualDispatch ? 1 : 0);
        body.Add(CilOpCodes.Ldloc, arguments);
        body.Add(CilOpCodes.Call, importer.ImportMethod(
            typeof(InteropNativeReferenceCall).GetMethod(call.Constructor ? "Construct" : "Invoke")));
        // For constructors nothing follows the helper call. Invoke's result is popped for void
        // methods, or otherwise converted to the planned result type by UnboxAny.
        if (call.Constructor)
            return first;
        if (call.Result == null)
            body.Add(CilOpCodes.Pop);
        else
        {
            IMethodDefOrRef unbox = (IMethodDefOrRef)importer.ImportMethod(
                typeof(InteropGenericValueSupport).GetMethod("UnboxAny"));
            body.Add(CilOpCodes.Call, unbox.MakeGenericInstanceMethod(call.Result));
        }
        return first;
    }

    /// <summary>
    /// Expects the reference location on top of the stack. It stores the location, reads the Int32
    /// through EmitReferenceAccess, and calls int.ToString() on the address of a local copy, since
    /// the instance method needs a managed address of the value.
    /// </summary>
    private CilInstruction EmitInt32ReferenceToString(AddressOperation location)
    {
        ReferenceImporter importer = imports.Module.DefaultImporter;
        CilLocalVariable referenceLocal = AddArrayLocal(importer.ImportTypeSignature(typeof(InteropReferenceLocation)));
        CilLocalVariable valueLocal = AddArrayLocal(imports.Module.CorLibTypeFactory.Int32);
        CilInstruction first = body.Add(CilOpCodes.Stloc, referenceLocal);
        EmitReferenceAccess(location, referenceLocal, null);
        body.Add(CilOpCodes.Stloc, valueLocal);
        body.Add(CilOpCodes.Ldloca, valueLocal);
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(int).GetMethod("ToString", Type.EmptyTypes)));
        return first;
    }

    /// <summary>
    /// Pushes the System.Type for the given signature by way of ldtoken and Type.GetTypeFromHandle.
    /// </summary>
    private void EmitReferenceRuntimeType(TypeSignature type)
    {
        body.Add(CilOpCodes.Ldtoken, type.ToTypeDefOrRef());
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(System.Type).GetMethod("GetTypeFromHandle")));
    }
}
