/*
 * Lowers calls and instructions that touch Unity native slices and rectangular arrays into the
 * public InteropNativeSliceStorage helpers and the rectangular-array support. The two slice
 * translators return false when a call is outside their outer shape, which leaves it to other
 * translators. Once a call passes that shape check, every path returns true, carrying either the
 * emitted helper call or the instruction FailInstruction builds for a named contract.
 * FindRectangularArrayOperands scans an original body and records, in the shared
 * rectangularAddressConsumers map, which instruction takes each array Address result.
 * TryTranslateRectangularInstruction then dispatches one instruction against the shared producer,
 * conversion and consumed-address state.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System.Reflection;
using GenericParameterAttributes = AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes;
using MethodImplAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Closed-generic NativeSliceExtensions.Slice and NativeSliceUnsafeUtility calls
    /// (ConvertExistingDataToNativeSlice, GetUnsafePtr, GetUnsafeReadOnlyPtr) over stripped element types
    /// are redirected to the public storage helpers; any other shape is rejected with a failure instruction.
    /// </summary>
    private bool TryTranslateNativeSliceUtility(CilOpCode code, IMethodDescriptor method, out CilInstruction? translated)
    {
        translated = null;
        // Returns false, leaving the call untouched, unless it is a closed instantiation with one
        // type argument of one of the two CoreModule classes and that argument is a stripped
        // handle element type.
        if (method is not MethodSpecification instantiation || instantiation.Signature.TypeArguments.Count != 1 ||
            method.DeclaringType?.FullName is not ("Unity.Collections.NativeSliceExtensions" or
            "Unity.Collections.LowLevel.Unsafe.NativeSliceUnsafeUtility") ||
            InteropRestoredTypeSupport.GetAssemblyName(method.DeclaringType!.ToTypeSignature()) != "UnityEngine.CoreModule" ||
            !InteropNativeArrayLowering.IsStrippedHandle(context, instantiation.Signature.TypeArguments[0]))
            return false;
        // From here a mismatch no longer returns false: RejectNativeSliceUtility returns true with
        // a failure instruction. The resolved definition must be a public static IL method with a
        // body, a standard convention and one generic parameter, and the opcode must be a plain
        // call.
        MethodDefinition? definition = method.Resolve();
        MethodSignature signature = method.Signature!;
        if (code.Code != CilCode.Call || definition == null || !definition.IsPublic ||
            !definition.IsStatic || definition.IsAbstract || definition.IsPInvokeImpl ||
            !definition.HasMethodBody || definition.ImplAttributes != MethodImplAttributes.IL ||
            !InteropDelegateContracts.HasStandardConvention(signature) || signature.HasThis ||
            signature.GenericParameterCount != 1 || definition.GenericParameters.Count != 1)
            return RejectNativeSliceUtility(out translated);
        // Substitutes the type argument into the declared parameters and return type, so the
        // checks below compare concrete slice types over element E rather than T.
        GenericContext substitution = GenericContext.FromMethod(method);
        TypeSignature[] arguments = signature.ParameterTypes
            .Select(parameter => parameter.InstantiateGenericTypes(substitution)).ToArray();
        TypeSignature result = signature.ReturnType.InstantiateGenericTypes(substitution);
        if (method.DeclaringType!.FullName == "Unity.Collections.NativeSliceExtensions")
        {
            // Slice must take a source plus up to two Int32 values and return a slice of the type
            // argument. It must also read from native-array or native-slice storage of that same
            // element. The && binds tighter than ||, so an element mismatch rejects whichever
            // storage kind was found.
            if (method.Name != "Slice" ||
                arguments.Length is < 1 or > 3 ||
                arguments.Skip(1).Any(parameter => parameter is not CorLibTypeSignature { ElementType: ElementType.I4 }) ||
                !InteropNativeArrayLowering.TryGetSliceElement(
                    context, result, out TypeSignature? element) ||
                !SignatureComparer.Default.Equals(element, instantiation.Signature.TypeArguments[0]) ||
                !InteropNativeArrayLowering.TryGetStorage(context, arguments[0], out TypeSignature source,
                    out Type storageKind) ||
                (storageKind != typeof(InteropNativeArrayStorage<>) &&
                    storageKind != typeof(InteropNativeSliceStorage<>) ||
                    !SignatureComparer.Default.Equals(source, element)))
            {
                return RejectNativeSliceUtility(out translated);
            }
            // The constructor search compares against these resolved forms, so any unresolved part
            // rejects the call.
            GenericInstanceTypeSignature? nativeResult = resolver.Resolve(result) as GenericInstanceTypeSignature;
            TypeSignature?[] nativeArguments = arguments.Select(parameter => resolver.Resolve(parameter)).ToArray();
            if (nativeResult is null || nativeArguments.Any(argument => argument is null))
            {
                return RejectNativeSliceUtility(out translated);
            }
            // A one-argument Slice over slice storage yields the same view, so the source value
            // already on the stack stays as the result and a Nop stands in for the call.
            if (storageKind == typeof(InteropNativeSliceStorage<>) && nativeArguments.Length == 1)
            {
                translated = body.Add(CilOpCodes.Nop);
                return true;
            }
            // Looks for the one public instance constructor, bound to the resolved result type,
            // whose parameter types equal the resolved arguments in count and order. For example,
            // Slice(source, start, length) can only match a three-parameter constructor with those
            // same three resolved types. A second match rejects as ambiguous.
            IMethodDescriptor? constructor = null;
            foreach (ConstructorInfo candidate in typeof(InteropNativeSliceStorage<>).GetConstructors(
                BindingFlags.Public | BindingFlags.Instance))
            {
                IMethodDescriptor constructorAbi = imports.Module.DefaultImporter.ImportMethod(candidate);
                IMethodDescriptor candidateDescriptor = new MemberReference(
                    nativeResult.ToTypeDefOrRef(), constructorAbi.Name, constructorAbi.Signature);
                // The member reference hangs off the closed result type, so its generic context
                // supplies the type arguments used to substitute the constructor's parameters.
                GenericContext targetContext = GenericContext.FromMethod(candidateDescriptor);
                if (candidateDescriptor.Signature!.ParameterTypes.Count != nativeArguments.Length)
                    continue;
                bool sameShape = nativeArguments.Select((argument, index) =>
                    SignatureComparer.Default.Equals(argument, candidateDescriptor.Signature.ParameterTypes[index]
                        .InstantiateGenericTypes(targetContext))).All(matches => matches);
                if (sameShape)
                {
                    if (constructor != null)
                        return RejectNativeSliceUtility(out translated);
                    constructor = candidateDescriptor;
                }
            }
            if (constructor == null)
                return RejectNativeSliceUtility(out translated);
            // newobj takes the call's arguments from the stack in the same order and leaves the
            // resolved slice in place of the call's result.
            translated = body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(constructor));
            return true;
        }
        // ConvertExistingDataToNativeSlice produces the slice, so its return type carries the
        // element. The pointer getters take the slice as their first argument instead.
        bool convertExisting = method.Name == "ConvertExistingDataToNativeSlice";
        TypeSignature? nativeArgument = convertExisting ? result
            : arguments.FirstOrDefault();
        // That slice must have the type argument as its element and must resolve to a closed
        // generic type, which becomes the owner of the helper being called.
        if (!InteropNativeArrayLowering.TryGetSliceElement(context, nativeArgument,
                out TypeSignature? typeArgumentElement) ||
            !SignatureComparer.Default.Equals(typeArgumentElement, instantiation.Signature.TypeArguments[0]) ||
            resolver.Resolve(nativeArgument) is not GenericInstanceTypeSignature nativeTypeArgument)
        {
            return RejectNativeSliceUtility(out translated);
        }
        if (convertExisting)
        {
            // Expects (pointer, Int32, Int32). The three stacked values pass straight to the
            // static FromExistingData, re-bound from the open helper to the closed resolved slice
            // type.
            if (arguments.Length != 3 || !IsStorageVoidPointer(arguments[0]) ||
                arguments.Skip(1).Any(parameter => parameter is not CorLibTypeSignature { ElementType: ElementType.I4 }))
            {
                return RejectNativeSliceUtility(out translated);
            }
            IMethodDescriptor constructor = imports.Module.DefaultImporter
                .ImportMethod(typeof(InteropNativeSliceStorage<>).GetMethod(nameof(InteropNativeSliceStorage<>.FromExistingData))!);
            translated = body.Add(CilOpCodes.Call, new MemberReference(
                nativeTypeArgument.ToTypeDefOrRef(), constructor.Name, constructor.Signature));
            return true;
        }
        // Both pointer getters map to the same GetUnsafePtr helper and must take only the slice
        // and return a storage void pointer.
        if ((((string?)method.Name) is not ("GetUnsafePtr" or
            "GetUnsafeReadOnlyPtr")) ||
            arguments.Length != 1 || !IsStorageVoidPointer(result))
        {
            return RejectNativeSliceUtility(out translated);
        }
        // The slice value on the stack is spilled to a fresh local so that its address can serve
        // as the helper's this argument. The stloc is reported as the start of the translation, so
        // anything targeting the original call reaches the whole sequence.
        CilLocalVariable arrayLocal = AddArrayLocal(nativeTypeArgument);
        translated = body.Add(CilOpCodes.Stloc, arrayLocal);
        body.Add(CilOpCodes.Ldloca, arrayLocal);
        IMethodDescriptor helper = imports.Module.DefaultImporter
            .ImportMethod(typeof(InteropNativeSliceStorage<>).GetMethod("GetUnsafePtr")!);
        body.Add(CilOpCodes.Call, new MemberReference(
            nativeTypeArgument.ToTypeDefOrRef(), helper.Name, helper.Signature));
        // Conv_U leaves the result as an unsigned native integer, the stack form of the void
        // pointer the original call returned.
        body.Add(CilOpCodes.Conv_U);
        return true;
    }
    /// <summary>
    /// Returns true with a native-slice-utility-contract failure, so a call that matched the outer
    /// shape is replaced instead of being passed to another translator.
    /// </summary>
    private bool RejectNativeSliceUtility(out CilInstruction? translated)
    {
        translated = FailInstruction("native-slice-utility-contract",
            "This closed slice operation has no exact public borrowed-storage contract.");
        return true;
    }

    /// <summary>
    /// SliceConvert and SliceWithStride calls that cross between a native slice and a managed slice wrapper
    /// are redirected to the single public storage helper whose substituted signature matches exactly.
    /// </summary>
    private bool TryTranslateNativeSliceView(CilOpCode code, IMethodDescriptor method, out CilInstruction? translated)
    {
        translated = null;
        // Only closed SliceConvert or SliceWithStride calls with one type argument and a signature
        // are considered. Anything else returns false.
        if (((string?)method.Name) is not ("SliceConvert" or
            "SliceWithStride") ||
            method is not MethodSpecification instantiation ||
            instantiation.Signature.TypeArguments.Count != 1 ||
            method.Signature is not { } declaredSignature)
        {
            return false;
        }
        TypeSignature? declaringType = method.DeclaringType?.ToTypeSignature();
        // The receiver must be a closed value-type NativeSlice`1 with one type argument, from
        // CoreModule.
        if (declaringType is not GenericInstanceTypeSignature genericReceiver ||
            !genericReceiver.IsValueType || genericReceiver.TypeArguments.Count != 1 ||
            genericReceiver.GenericType.FullName != "Unity.Collections.NativeSlice`1" ||
            InteropRestoredTypeSupport.GetAssemblyName(declaringType) != "UnityEngine.CoreModule")
        {
            return false;
        }
        GenericContext context = GenericContext.FromMethod(method);
        TypeSignature returnType = declaredSignature.ReturnType.InstantiateGenericTypes(context);
        // fromNative and toNative record which side, receiver or return, passes
        // TryGetSliceElement. Equal values mean the call does not cross between the two
        // representations, so it returns false. After this check, every path returns true.
        bool fromNative = InteropNativeArrayLowering.TryGetSliceElement(this.context,
            declaringType, out _);
        bool toNative = InteropNativeArrayLowering.TryGetSliceElement(this.context,
            returnType, out _);
        if (fromNative == toNative)
            return false;
        MethodDefinition? definition = method.Resolve();
        MethodSignature signature = method.Signature!;
        // The call must be a plain call to a public instance IL method with a body and a standard
        // convention, declared on the open NativeSlice`1. It must have one generic parameter and
        // the same name and signature as the definition.
        if (code.Code != CilCode.Call || definition == null || !definition.IsPublic ||
            definition.IsStatic || definition.IsAbstract || definition.IsPInvokeImpl ||
            !definition.HasMethodBody || definition.ImplAttributes != MethodImplAttributes.IL ||
            !signature.HasThis || !InteropDelegateContracts.HasStandardConvention(signature) ||
            signature.GenericParameterCount != 1 || definition.GenericParameters.Count != 1 ||
            definition.Name != method.Name ||
            !SignatureComparer.Default.Equals(definition.DeclaringType, genericReceiver.GenericType) ||
            !SignatureComparer.Default.Equals(definition.Signature, signature))
        {
            return RejectNativeSliceView(
                "The mixed slice view requires an exact public instance IL method with one generic argument and a direct call.",
                out translated);
        }
        // SliceConvert allows no parameters and SliceWithStride at most one, all Int32. The
        // substituted return must be the CoreModule NativeSlice of the method's own type argument.
        if (signature.ParameterTypes.Count >
                (method.Name == "SliceConvert" ? 0 : 1) ||
            signature.ParameterTypes.Any(parameter =>
                parameter is not CorLibTypeSignature { ElementType: ElementType.I4 }) ||
            returnType is not GenericInstanceTypeSignature { IsValueType: true } wrapper ||
            wrapper.GenericType.FullName != "Unity.Collections.NativeSlice`1" ||
            wrapper.TypeArguments.Count != 1 ||
            InteropRestoredTypeSupport.GetAssemblyName(returnType) != "UnityEngine.CoreModule" ||
            !SignatureComparer.Default.Equals(wrapper.TypeArguments[0], instantiation.Signature.TypeArguments[0]))
        {
            return RejectNativeSliceView(
                "SliceConvert requires no arguments; SliceWithStride accepts only an optional Int32 offset, and both must return the exact NativeSlice<U>.",
                out translated);
        }
        // native is the side that failed TryGetSliceElement: the return type when the receiver
        // passed, otherwise the receiver. Its wrapper, element and proxy flag choose and
        // instantiate the helper.
        TypeSignature native = fromNative ? returnType : declaringType;
        if (!TryResolveNativeSliceView(native, out TypeSignature? nativeWrapper, out TypeSignature? nativeElement,
            out bool valueProxy))
        {
            return RejectNativeSliceView(
                "The native slice view requires an exact slice layout, native identity, wrapper and native element representation.",
                out translated);
        }
        // The other side, once resolved, is the type the helper is declared on. The resolved
        // return type is what the helper must produce.
        if (resolver.Resolve(fromNative ? declaringType : returnType) is not GenericInstanceTypeSignature storageOwner ||
            resolver.Resolve(returnType) is not { } nativeReturn)
        {
            return RejectNativeSliceView("The mixed slice view has no resolved CLR storage owner or return type.", out translated);
        }
        // When fromNative is false the helper must be static, and the receiver travels as an
        // explicit first argument typed as the native wrapper. Otherwise the receiver is the
        // instance helper's this.
        List<TypeSignature> arguments = signature.ParameterTypes.Select(resolver.Resolve).ToList();
        if (!fromNative) arguments.Insert(0, nativeWrapper);
        if (arguments.Any(parameter => parameter == null))
            return RejectNativeSliceView("The mixed slice view has an unresolved helper parameter.", out translated);
        // For example, SliceWithStride with a proxy element and fromNative true looks for
        // SliceWithStrideProxyToNative. SliceConvert without a proxy and fromNative false looks
        // for SliceConvertFromNative.
        string helperName = (string)method.Name + (valueProxy ? "Proxy" : "")
            + (fromNative ? "ToNative"
            : "FromNative");
        IMethodDescriptor? abi = null;
        // Candidates are declared public helpers with two generic parameters. Each is instantiated
        // on the storage owner with the native element and wrapper, and exactly one must match the
        // resolved return and argument types.
        foreach (MethodInfo candidate in typeof(InteropNativeSliceStorage<>).GetMethods(
            BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(candidate => candidate.Name == helperName &&
                candidate.GetGenericArguments().Length == 2))
        {
            // Skips helpers whose static or instance kind does not fit the direction.
            if (candidate.IsStatic == fromNative)
                continue;
            IMethodDescriptor imported = imports.Module.DefaultImporter.ImportMethod(candidate);
            IMethodDescriptor instance = new MemberReference(storageOwner.ToTypeDefOrRef(), imported.Name,
                imported.Signature).MakeGenericInstanceMethod(nativeElement!, nativeWrapper!);
            if (!MatchesSubstitutedCallSignature(instance, nativeReturn, arguments)) continue;
            if (abi != null)
                return RejectNativeSliceView("The mixed slice view matches more than one exact public declared helper.",
                    out translated);
            abi = instance;
        }
        if (abi == null)
            return RejectNativeSliceView(
                "The mixed slice view has no public declared helper with the exact substituted return and parameter types.",
                out translated);
        // The call consumes the receiver and any Int32 argument already on the stack.
        translated = body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(abi));
        return true;
    }
    /// <summary>
    /// Resolves the native slice wrapper and element of a NativeSlice; elements that have a native value
    /// wrapper use the proxy helpers.
    /// </summary>
    private bool TryResolveNativeSliceView(TypeSignature source, out TypeSignature? slice, out TypeSignature? element,
        out bool valueProxy)
    {
        slice = null;
        element = null;
        valueProxy = false;
        // The source must be a closed CoreModule NativeSlice`1 value type with the expected slice
        // layout, no native-identity rejection and a native value wrapper, which is returned
        // through slice.
        if (source is not GenericInstanceTypeSignature { IsValueType: true } wrapper ||
            wrapper.GenericType.FullName != "Unity.Collections.NativeSlice`1" ||
            wrapper.TypeArguments.Count != 1 ||
            InteropRestoredTypeSupport.GetAssemblyName(source) != "UnityEngine.CoreModule" ||
            !InteropNativeArrayLowering.HasSliceLayout(wrapper.GenericType.Resolve()) ||
            InteropRestorationPlan.For(context).GetNativeIdentityRejection(source) != null ||
            !TryGetNativeValueWrapper(source, out slice))
        {
            return false;
        }
        // The wrapper's single type argument must equal the resolved element, so the wrapper and
        // element describe one instantiation.
        element = resolver.Resolve(wrapper.TypeArguments[0]);
        if (element is null || slice is not GenericInstanceTypeSignature { TypeArguments.Count: 1 } sliceWrapper ||
            !SignatureComparer.Default.Equals(sliceWrapper.TypeArguments[0], element))
        {
            return false;
        }
        // An element type that has its own native value wrapper is accepted only when that wrapper
        // is the resolved element, and it then selects the Proxy helpers. A mismatch returns
        // false.
        if (TryGetNativeValueWrapper(wrapper.TypeArguments[0], out TypeSignature? nativeWrapper))
        {
            valueProxy = SignatureComparer.Default.Equals(element, nativeWrapper);
            return valueProxy;
        }
        // Other elements must satisfy the struct and new() constraints: non-nullable value types
        // with a default constructor.
        return SatisfiesSpecialConstraints(element, GenericParameterAttributes.NotNullableValueTypeConstraint |
            GenericParameterAttributes.DefaultConstructorConstraint);
    }
    private bool RejectNativeSliceView(string message, out CilInstruction? translated)
    {
        // Like RejectNativeSliceUtility, but under the native-slice-view-contract code with a
        // message for each case.
        translated = FailInstruction("native-slice-view-contract", message);
        return true;
    }
    private void FindRectangularArrayOperands(CilMethodBody original)
    {
        // Reference equality keeps apart distinct instructions that have equal opcodes and
        // operands.
        HashSet<CilInstruction> boundaries = new(ReferenceEqualityComparer.Instance);
        void AddBoundary(ICilLabel label)
        {
            if (label is CilInstructionLabel { Instruction: not null } instruction)
                boundaries.Add(instruction.Instruction!);
        }

        // Branch operands and switch target lists mark instructions that can be reached other than
        // by falling through.
        foreach (CilInstruction instruction in original.Instructions)
        {
            if (instruction.Operand is ICilLabel label)
            {
                AddBoundary(label);
                continue;
            }
            if (instruction.Operand is IReadOnlyList<ICilLabel> switchLabels)
            {
                foreach (ICilLabel switchLabel in switchLabels)
                    AddBoundary(switchLabel);
            }
        }
        // Handler edges are boundaries too. A null label such as an absent FilterStart fails the
        // pattern match in AddBoundary and is ignored.
        foreach (CilExceptionHandler handler in original.ExceptionHandlers)
        {
            AddBoundary(handler.TryStart);
            AddBoundary(handler.TryEnd);
            AddBoundary(handler.HandlerStart);
            AddBoundary(handler.HandlerEnd);
            AddBoundary(handler.FilterStart);
        }
        // Pairs each array Address call with the next instruction when that instruction is not a
        // boundary, so it is entered only by falling through with the address on the stack. The
        // bound stops before the last instruction, which has no follower; an empty body records
        // nothing.
        for (int i = 0; i + 1 < original.Instructions.Count; i++)
        {
            CilInstruction address = original.Instructions[i];
            CilInstruction next = original.Instructions[i + 1];
            if (address.OpCode.Code is not (CilCode.Call or CilCode.Callvirt) ||
                address.Operand is not IMethodDescriptor method || method.Name != "Address" ||
                method.DeclaringType?.ToTypeSignature() is not ArrayTypeSignature ||
                boundaries.Contains(next))
            {
                continue;
            }
            rectangularAddressConsumers.Add(address, next);
        }
    }
    private bool TryTranslateRectangularInstruction(
        CilInstruction instruction, out CilInstruction? translated)
    {
        translated = null;
        // Address producers on rectangular arrays (nonzero rank) go to the scoped-reference
        // translation. Rank 0 falls through to the cases below.
        if (referenceProducers.TryGetValue(instruction, out AddressOperation proposed) &&
            proposed.RectangularRank != 0)
        {
            return TryTranslateScopedReference(instruction, out translated);
        }
        // Removing the entry makes the conversions one-shot before TranslateInstruction handles
        // the instruction itself. The first conversion becomes the start only if both parts
        // succeed; otherwise translated stays null while true is still returned.
        if (rectangularConversions.Remove(instruction, out Dictionary<int, TypeSignature>? conversions))
        {
            CilInstruction? first = EmitRectangularConversions(instruction, conversions);
            if (first is not null && TranslateInstruction(instruction) is not null)
                translated = first;
            return true;
        }
        // An address recorded as consumed gets a Nop placeholder, which gives the instruction a
        // translation of its own.
        if (consumedRectangularAddresses.Contains(instruction))
        {
            translated = body.Add(CilOpCodes.Nop);
            return true;
        }
        switch (instruction.OpCode.Code)
        {
            case CilCode.Isinst:
            case CilCode.Castclass:
            case CilCode.Unbox_Any:
                // isinst, castclass and unbox.any are rewritten only when their type operand is an
                // array type signature.
                if (instruction.Operand is ITypeDefOrRef type && type.ToTypeSignature() is ArrayTypeSignature exact)
                {
                    translated = TranslateRectangularCast(instruction, exact);
                    return true;
                }
                break;
        }

        // Any instruction whose method operand is declared on an array type, such as Get, Set,
        // Address or a constructor, goes to TranslateRectangularMethod.
        if (instruction.Operand is IMethodDescriptor method &&
            method.DeclaringType?.ToTypeSignature() is ArrayTypeSignature arrayType)
        {
            translated = TranslateRectangularMethod(
                instruction.OpCode, method, arrayType);
            return true;
        }

        if (instruction.OpCode.Code == CilCode.Ldlen &&
            TryGetStackValue(instruction, 0, out StackValue operand) &&
            operand.Type is ArrayTypeSignature rectangular)
        {
            // An array type that cannot be resolved becomes a failure instruction carrying the
            // rejection text.
            if (!InteropRectangularArraySupport.TryResolve(
                context, imports, rectangular, out _, out string? rejection))
            {
                translated = FailInstruction("unsupported-rectangular-array", rejection!);
                return true;
            }
            translated = body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(
                InteropRectangularArraySupport.NativeMethod(context, "get_Length", false)));
            // Conv_U restores the native unsigned integer that ldlen pushes, so later instructions
            // see the same stack type.
            body.Add(CilOpCodes.Conv_U);
            return true;
        }
        // Instructions matching none of the cases return false for ordinary translation.
        return false;
    }
}
