/*
 * Rewrites CIL operations on multidimensional (rectangular) arrays into instructions that work on
 * native IL2CPP arrays through generated wrapper types, appending them to the shared `body`. It
 * handles type checks and casts, constructor calls, the Get/Set/Address accessors and the length,
 * rank and bound queries. Each translator first resolves the CLR array to a wrapper through
 * InteropRectangularArraySupport and returns FailInstruction with a reason code for any shape it
 * cannot lower. Address lowering reads `rectangularAddressConsumers`, which must already hold the
 * instruction that uses the address, and records that instruction in
 * `consumedRectangularAddresses`.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cil = AsmResolver.PE.DotNet.Cil;

namespace Dortelio.Preloader
{
    internal sealed partial class InteropMethodTranslator
    {
        /// <summary>
        /// Emits an inline runtime check of the native object's class in place of isinst or a cast,
        /// and returns the first emitted instruction (the dup).
        /// </summary>
        private Cil.CilInstruction TranslateRectangularCast(Cil.CilInstruction instruction, ArrayTypeSignature array)
        {
            // `element` is the resolved type that the later Find lookup and the generic
            // Cast/TryCast calls take as their argument.
            if (!InteropRectangularArraySupport.TryResolve(
                context, imports, array, out TypeSignature element, out string reason))
            {
                return FailInstruction("unsupported-rectangular-array", reason);
            }

            // The operand on top of the stack must be a known null or a native array reference,
            // because the check below reads the IL2CPP class from the object pointer.
            if (!TryGetStackValue(instruction, 0, out StackValue operand) ||
                (!operand.IsNull && !IsNativeArrayReference(resolver.Resolve(operand.Type))))
            {
                return FailInstruction(
                    "unsupported-rectangular-cast",
                    "Rectangular casts require a native object, not CLR-only storage.");
            }

            var factory = imports.Module.CorLibTypeFactory;
            // Null input: dup and brtrue leave the value on the stack, and the null path pops it
            // and pushes null, so a null reference passes any cast unchanged, as it does in CLR
            // casts.
            Cil.CilInstruction result = body.Add(Cil.CilOpCodes.Dup);
            Cil.CilInstructionLabel notNull = new();
            Cil.CilInstructionLabel done = new();
            _ = body.Add(Cil.CilOpCodes.Brtrue, notNull);
            _ = body.Add(Cil.CilOpCodes.Pop);
            _ = body.Add(Cil.CilOpCodes.Ldnull);
            _ = body.Add(Cil.CilOpCodes.Br, done);

            // The locals keep the non-null reference for the final cast and the native class
            // pointer for the rank, kind and element checks.
            CilLocalVariable reference = AddArrayLocal(imports.Il2CppObjectBase);
            CilLocalVariable nativeClass = AddArrayLocal(factory.IntPtr);
            Cil.CilInstructionLabel mismatch = new();
            notNull.Instruction = body.Add(Cil.CilOpCodes.Stloc, reference);
            _ = body.Add(Cil.CilOpCodes.Ldloc, reference);
            _ = body.Add(Cil.CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
            _ = body.Add(Cil.CilOpCodes.Call, imports.IL2CPP_il2cpp_object_get_class.Value);
            _ = body.Add(Cil.CilOpCodes.Stloc, nativeClass);
            _ = body.Add(Cil.CilOpCodes.Ldloc, nativeClass);
            _ = body.Add(Cil.CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
                typeof(Il2CppInterop.Runtime.IL2CPP).GetMethod("il2cpp_class_get_rank")!));
            // A rank mismatch, for example a rank-3 object tested against `int[,]` (rank 2), jumps
            // to the failure path.
            _ = body.Add(Cil.CilOpCodes.Ldc_I4, array.Rank);
            _ = body.Add(Cil.CilOpCodes.Bne_Un, mismatch);
            _ = body.Add(Cil.CilOpCodes.Ldloc, nativeClass);
            _ = body.Add(Cil.CilOpCodes.Call, imports.IL2CPP_il2cpp_class_get_type.Value);
            _ = body.Add(Cil.CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
                typeof(Il2CppInterop.Runtime.IL2CPP).GetMethod("il2cpp_type_get_type")!));
            // The native type kind is compared with the ECMA element type for general arrays, so a
            // native single-dimension vector is rejected even when its rank matches.
            _ = body.Add(Cil.CilOpCodes.Ldc_I4, (int)ElementType.Array);
            _ = body.Add(Cil.CilOpCodes.Bne_Un, mismatch);
            // Value-type elements need an exact class match against the native class pointer
            // stored for the resolved type.
            if (!InteropRectangularArraySupport.Find(context, element)!.IsReferenceElement)
            {
                _ = body.Add(Cil.CilOpCodes.Ldloc, nativeClass);
                _ = body.Add(Cil.CilOpCodes.Ldsfld, imports.Module.DefaultImporter.ImportField(new MemberReference(
                    new GenericInstanceTypeSignature(imports.Il2CppClassPointerStore.ToTypeDefOrRef(), false, element).ToTypeDefOrRef(),
                    "NativeClassPtr",
                    new FieldSignature(factory.IntPtr))));
                _ = body.Add(Cil.CilOpCodes.Bne_Un, mismatch);
            }
            else
            {
                // Reference elements only reject arrays whose element class is a value type, so
                // arrays of other reference element types still pass this check.
                _ = body.Add(Cil.CilOpCodes.Ldloc, nativeClass);
                _ = body.Add(Cil.CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
                    typeof(Il2CppInterop.Runtime.IL2CPP).GetMethod("il2cpp_class_get_element_class")!));
                _ = body.Add(Cil.CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
                    typeof(Il2CppInterop.Runtime.IL2CPP).GetMethod("il2cpp_class_is_valuetype")!));
                _ = body.Add(Cil.CilOpCodes.Brtrue, mismatch);
            }

            // Isinst maps to TryCast, and any other opcode reaching here maps to Cast.
            IMethodDefOrRef castMethod = instruction.OpCode.Code == Cil.CilCode.Isinst
                ? imports.Il2CppObjectBase_TryCast.Value : imports.Il2CppObjectBase_Cast.Value;
            _ = body.Add(Cil.CilOpCodes.Ldloc, reference);
            _ = body.Add(Cil.CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
                castMethod.MakeGenericInstanceMethod(element)));
            _ = body.Add(Cil.CilOpCodes.Br, done);
            // All three failed checks branch here; isinst yields null, and the other opcodes throw
            // InvalidCastException through EmitArrayException.
            mismatch.Instruction = body.Add(Cil.CilOpCodes.Nop);
            if (instruction.OpCode.Code == Cil.CilCode.Isinst)
            {
                _ = body.Add(Cil.CilOpCodes.Ldnull);
            }
            else
            {
                EmitArrayException(typeof(System.InvalidCastException));
            }

            done.Instruction = body.Add(Cil.CilOpCodes.Nop);
            return result;
        }

        /// <summary>
        /// Lowers newobj, call and callvirt on a rectangular array method to wrapper constructors,
        /// accessors or native shape methods, or fails with a reason code.
        /// </summary>
        private Cil.CilInstruction TranslateRectangularMethod(
            Cil.CilOpCode code,
            IMethodDescriptor method,
            ArrayTypeSignature array)
        {
            if (!InteropRectangularArraySupport.TryResolve(
                context, imports, array, out TypeSignature element, out string reason))
            {
                return FailInstruction("unsupported-rectangular-array", reason);
            }

            InteropRectangularArraySupport.Wrapper? wrapper = InteropRectangularArraySupport.Find(context, element);
            MethodSignature? signature = method.Signature;
            // Static, generic or other-opcode calls are refused before any signature inspection
            // below relies on `HasThis`.
            if (wrapper == null || signature == null || !signature.HasThis ||
                signature.GenericParameterCount != 0 ||
                code.Code is not (Cil.CilCode.Call or Cil.CilCode.Callvirt or Cil.CilCode.Newobj))
            {
                return FailInstruction(
                    "unsupported-rectangular-method",
                    "Only concrete rectangular array construction and calls are supported.");
            }

            int argumentCount = signature.ParameterTypes.Count;
            string? name = method.Name?.ToString();
            // Constructors must take only int32 parameters; the count picks the overload.
            if (name == ".ctor" && code.Code == Cil.CilCode.Newobj &&
                signature.ReturnType.ElementType == ElementType.Void &&
                signature.ParameterTypes.All(parameter => parameter.ElementType == ElementType.I4))
            {
                // For rank 2, two arguments are lengths and go to LengthConstructor; four
                // arguments are interleaved lower-bound/length pairs for BoundsConstructor; three
                // arguments fail.
                MethodDefinition? constructor = argumentCount == wrapper.Rank ? wrapper.LengthConstructor
                    : argumentCount == wrapper.Rank * 2 ? wrapper.BoundsConstructor : null;
                if (constructor != null)
                {
                    return body.Add(Cil.CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(constructor));
                }

                return FailInstruction(
                    "unsupported-rectangular-constructor",
                    "Expected lengths or interleaved lower-bound/length pairs.");
            }

            if (code.Code == Cil.CilCode.Newobj)
            {
                return FailInstruction(
                    "unsupported-rectangular-constructor", "The rectangular constructor signature is not supported.");
            }

            // The receiver lies beneath the arguments, so it is read at stack depth
            // `argumentCount`.
            if (!TryGetStackValue(currentInstruction!, argumentCount, out StackValue receiver) ||
                (!receiver.IsNull && !CanConvertRectangularShape(receiver.Type, array)))
            {
                return FailInstruction(
                    "unsupported-rectangular-receiver", "The receiver must retain the same element type and rank.");
            }

            // Set carries the value as its last parameter, so it has one index fewer than its
            // argument count; for `int[,]`, Set(int, int, int) has two indices.
            bool setter = name == "Set";
            int indexCount = setter ? argumentCount - 1 : argumentCount;
            if (name is "Get" or "Set" or "Address")
            {
                // Accepts only exact accessor signatures: `Rank` int32 indices, Set taking the
                // element type and returning void, Get returning the element type, and Address
                // returning a by-ref to it.
                if (indexCount == wrapper.Rank &&
                    !signature.ParameterTypes.Take(indexCount).Any(parameter => parameter.ElementType != ElementType.I4) &&
                    (!setter || (SignatureComparer.Default.Equals(signature.ParameterTypes[argumentCount - 1], array.BaseType) &&
                     signature.ReturnType.ElementType == ElementType.Void)) &&
                    (name != "Get" || SignatureComparer.Default.Equals(signature.ReturnType, array.BaseType)) &&
                    (name != "Address" || (signature.ReturnType is ByReferenceTypeSignature address &&
                     SignatureComparer.Default.Equals(address.BaseType, array.BaseType))))
                {
                    // Address is handed to TranslateRectangularAddress, while Get and Set become a
                    // virtual call on the wrapper's accessor.
                    return name == "Address"
                        ? TranslateRectangularAddress(wrapper, array)
                        : body.Add(Cil.CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(
                            setter ? wrapper.Set : wrapper.Get));
                }

                return FailInstruction(
                    "unsupported-rectangular-accessor",
                    "The accessor signature does not match its rectangular element and rank.");
            }

            // Length and Rank take no arguments; GetLength, GetLowerBound and GetUpperBound take
            // one int32 dimension; all must return int32.
            if (((argumentCount == 0 && name is "get_Length" or "get_Rank") ||
                 (argumentCount == 1 && signature.ParameterTypes[0].ElementType == ElementType.I4 &&
                  name is "GetLength" or "GetLowerBound" or "GetUpperBound")) &&
                signature.ReturnType.ElementType == ElementType.I4)
            {
                // The native method is looked up by the same name with an Int32 parameter list
                // matching the argument count.
                IMethodDefOrRef nativeMethod = InteropRectangularArraySupport.NativeMethod(
                    context, name!, false, argumentCount == 0 ? Array.Empty<string>() : new[] { "System.Int32" });
                return body.Add(Cil.CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(nativeMethod));
            }

            return FailInstruction("unsupported-rectangular-method", "The rectangular method has no verified native lowering: " + name);
        }

        /// <summary>
        /// A receiver of another array type is accepted only when both types are representable
        /// reference-element arrays of the same rank, for example two reference element types of
        /// rank 2.
        /// </summary>
        private bool CanConvertRectangularShape(TypeSignature source, TypeSignature destination)
        {
            if (SameRectangularShape(source, destination))
            {
                return true;
            }

            return source is ArrayTypeSignature sourceArray &&
                destination is ArrayTypeSignature destinationArray &&
                sourceArray.Rank == destinationArray.Rank &&
                InteropRectangularArraySupport.IsReferenceElement(context, sourceArray.BaseType) &&
                InteropRectangularArraySupport.IsReferenceElement(context, destinationArray.BaseType) &&
                InteropRectangularArraySupport.CanRepresent(context, sourceArray, out _) &&
                InteropRectangularArraySupport.CanRepresent(context, destinationArray, out _);
        }

        /// <summary>
        /// Lowers an Address call by fusing it with the single instruction that consumes the
        /// address, since a native element alias is never left on the stack.
        /// </summary>
        private Cil.CilInstruction TranslateRectangularAddress(
            InteropRectangularArraySupport.Wrapper wrapper,
            ArrayTypeSignature array)
        {
            // Without a recorded consumer, the by-ref could outlive the native array access, so
            // the translation fails.
            if (!rectangularAddressConsumers.TryGetValue(currentInstruction!, out Cil.CilInstruction consumer))
            {
                return FailInstruction(
                    "unsupported-rectangular-address-escape",
                    "A native element alias requires a proven owner lifetime; it cannot escape.");
            }

            Cil.CilOpCode consumerCode = consumer.OpCode;
            Cil.CilCode code = consumerCode.Code;
            // The consumer's type operand must equal the array element type for initobj or ldobj
            // to be fused.
            bool storageMatches = consumer.Operand is ITypeDefOrRef consumerType &&
                SignatureComparer.Default.Equals(consumerType.ToTypeSignature(), array.BaseType);
            // Initobj on an element becomes a store of the element's default value.
            if (code == Cil.CilCode.Initobj && storageMatches)
            {
                Cil.CilInstruction result = EmitRectangularReferenceCoordinates(
                    wrapper.Type.ToTypeSignature(), wrapper.Rank,
                    out CilLocalVariable reference, out CilLocalVariable[] indices,
                    out CilLocalVariable newArray);
                _ = body.Add(Cil.CilOpCodes.Ldloc, reference);
                _ = body.Add(Cil.CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
                _ = body.Add(Cil.CilOpCodes.Call, imports.IL2CPP_il2cpp_object_get_class.Value);
                // Before writing, the native class of the reference is compared with the class
                // pointer stored for the local's type, and ArrayTypeMismatchException is thrown on
                // any difference.
                GenericInstanceTypeSignature nativeClassPointerStore =
                    imports.Il2CppClassPointerStore.MakeGenericInstanceType(reference.VariableType);
                _ = body.Add(Cil.CilOpCodes.Ldsfld, imports.Module.DefaultImporter.ImportField(new MemberReference(
                    nativeClassPointerStore.ToTypeDefOrRef(), "NativeClassPtr",
                    new FieldSignature(imports.Module.CorLibTypeFactory.IntPtr))));
                Cil.CilInstructionLabel storageMatched = new();
                _ = body.Add(Cil.CilOpCodes.Beq, storageMatched);
                _ = body.Add(Cil.CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(
                    typeof(ArrayTypeMismatchException).GetConstructor(Type.EmptyTypes)!));
                _ = body.Add(Cil.CilOpCodes.Throw);
                // The default value is built in a fresh local by InitializeDefault, then passed
                // with the receiver and every index local to AddressSet.
                CilLocalVariable zero = AddArrayLocal(wrapper.Element);
                storageMatched.Instruction = body.Add(Cil.CilOpCodes.Ldloca, zero);
                IMethodDefOrRef initializeDefault = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                    typeof(InteropGenericValueSupport).GetMethod("InitializeDefault")!);
                _ = body.Add(Cil.CilOpCodes.Call, initializeDefault.MakeGenericInstanceMethod(wrapper.Element));
                _ = body.Add(Cil.CilOpCodes.Ldloc, reference);
                foreach (CilLocalVariable index in indices)
                {
                    _ = body.Add(Cil.CilOpCodes.Ldloc, index);
                }

                _ = body.Add(Cil.CilOpCodes.Ldloc, zero);
                _ = body.Add(Cil.CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(wrapper.AddressSet));
                // Marking the consumer consumed records it in the shared set that the translation
                // of that consumer reads.
                _ = consumedRectangularAddresses.Add(consumer);
                return result;
            }

            // Integer and native-int indirect loads map to the ldelem opcode of the same width;
            // all other opcodes map to Nop, meaning there is no such opcode.
            Cil.CilCode abi = code switch
            {
                Cil.CilCode.Ldind_I1 => Cil.CilCode.Ldelem_I1,
                Cil.CilCode.Ldind_U1 => Cil.CilCode.Ldelem_U1,
                Cil.CilCode.Ldind_I2 => Cil.CilCode.Ldelem_I2,
                Cil.CilCode.Ldind_U2 => Cil.CilCode.Ldelem_U2,
                Cil.CilCode.Ldind_I4 => Cil.CilCode.Ldelem_I4,
                Cil.CilCode.Ldind_U4 => Cil.CilCode.Ldelem_U4,
                Cil.CilCode.Ldind_I8 => Cil.CilCode.Ldelem_I8,
                Cil.CilCode.Ldind_I => Cil.CilCode.Ldelem_I,
                _ => Cil.CilCode.Nop
            };
            ElementType? loadType = ArrayStorageType(array.BaseType);
            // A load is fused when ldobj names the element type, a mapped integer load fits the
            // element storage, a float load matches R4 or R8 storage, or ldind.ref reads a
            // reference element.
            bool load = (code == Cil.CilCode.Ldobj && storageMatches) ||
                (abi != Cil.CilCode.Nop && ArrayOpcodeMatches(abi, array.BaseType, loadType)) ||
                (code == Cil.CilCode.Ldind_R4 && loadType == ElementType.R4) ||
                (code == Cil.CilCode.Ldind_R8 && loadType == ElementType.R8) ||
                (code == Cil.CilCode.Ldind_Ref && wrapper.IsReferenceElement);
            if (!load)
            {
                return FailInstruction(
                    "unsupported-rectangular-address-escape",
                    "Only an immediate, same-region typed load or representable initobj can consume a rectangular element address.");
            }

            // AddressGet returns the element value itself, and EmitArrayLoadConversion then
            // applies any conversion implied by the integer opcode.
            Cil.CilInstruction loaded = body.Add(Cil.CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(wrapper.AddressGet));
            EmitArrayLoadConversion(abi);
            _ = consumedRectangularAddresses.Add(consumer);
            return loaded;
        }

        /// <summary>
        /// Two array signatures have the same shape only when their ranks are equal and their
        /// element types are equal signatures.
        /// </summary>
        private static bool SameRectangularShape(TypeSignature left, TypeSignature right) =>
            left is ArrayTypeSignature leftArray && right is ArrayTypeSignature rightArray &&
            leftArray.Rank == rightArray.Rank &&
            SignatureComparer.Default.Equals(leftArray.BaseType, rightArray.BaseType);
    }
}
