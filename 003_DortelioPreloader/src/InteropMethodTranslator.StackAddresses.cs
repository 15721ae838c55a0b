/*
 * Translates a few source call and field instructions into rewritten CIL, checking each time that
 * the surrounding code still has one exact expected shape. An AddressOf call on the address of a
 * local or parameter becomes a plain conv.u when the source storage type and its restored type are
 * checked, field by field and recursively, to store the same bytes. Some base constructor calls
 * inside restored initializers are dropped with a pop or redirected to a runtime InitializeBase
 * method, and instance field loads and stores on the web form owner become accessor calls. Each
 * Try method returns false when it does not translate the instruction; the constructor and
 * form-field ones return true with a FailInstruction result when their case matches but the
 * expected shape does not. They all work on shared translator state: sourceMethod,
 * currentInstruction, body, target, ownerType, imports, resolver and context.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Maps the element type reported by ArrayStorageType to the type it has on the evaluation
    /// stack: integers up to 32 bits, Boolean and Char widen to Int32, 64-bit integers to Int64,
    /// native integers to IntPtr, and R4 and R8 keep their float type. For example a U2 value is
    /// tracked as Int32. Any other element type yields a default StackValue.
    /// </summary>
    private StackValue NumericStackValue(TypeSignature type)
    {
        CorLibTypeFactory factory = imports.Module.CorLibTypeFactory;
        return ArrayStorageType(type) switch
        {
            ElementType.I1 or ElementType.U1 or ElementType.I2
                or ElementType.U2 or ElementType.I4 or ElementType.U4 or ElementType.Boolean
                or ElementType.Char => new StackValue(factory.Int32),
            ElementType.I8 or ElementType.U8 =>
                new StackValue(factory.Int64),
            ElementType.I or ElementType.U =>
                new StackValue(factory.IntPtr),
            ElementType.R4 => new StackValue(factory.Single),
            ElementType.R8 => new StackValue(factory.Double),
            _ => default,
        };
    }

    /// <summary>
    /// Matches the pair ldarga or ldloca followed by call AddressOf&lt;T&gt;, where T is exactly
    /// the type of the addressed local or parameter. When the restored type has the same layout,
    /// the call is replaced by conv.u, which turns the managed address already on the stack into a
    /// native unsigned integer.
    /// </summary>
    private bool TryTranslateStackValueAddress(
        CilOpCode code,
        IMethodDescriptor method,
        out CilInstruction? translated)
    {
        translated = null;
        if (code.Code != CilCode.Call ||
            !TryGetValueAddressIntrinsic(method, out TypeSignature? argument))
        {
            return false;
        }

        CilMethodBody sourceBody = sourceMethod.CilMethodBody!;
        // IndexOf gives -1 when the instruction is absent and 0 when it is first, and neither case
        // has an earlier instruction that could have loaded the address.
        int index = sourceBody.Instructions.IndexOf(currentInstruction);
        if (index < 1)
        {
            return false;
        }
        // The pattern is only read as a plain two-instruction pair: the call must not be a
        // boundary from GetAddressBoundaries, and the instruction two back must not be a prefix
        // that IsAddressPrefix reports for the address load.
        var boundaries = GetAddressBoundaries(sourceBody);
        if (boundaries.Contains(currentInstruction) ||
            (index > 1 &&
                IsAddressPrefix(sourceBody.Instructions[index - 2].OpCode.Code)))
        {
            return false;
        }

        CilInstruction address = sourceBody.Instructions[index - 1];
        // Only a direct address load gives a source storage type; a parameter with a negative
        // index and any other opcode give null and reject the match.
        TypeSignature? sourceStorage = address.OpCode.Code switch
        {
            CilCode.Ldarga
                when address.Operand is Parameter parameter && parameter.Index >= 0 =>
                SourceParameterType(parameter),
            CilCode.Ldloca
                when address.Operand is CilLocalVariable local => local.VariableType,
            _ => null,
        };
        // Stack slot 0 before the call is its single argument, and it must be tracked as a
        // by-reference to the same storage type, so the address on the stack really is the one the
        // pattern describes.
        if (sourceStorage is null ||
            !SignatureComparer.Default.Equals(sourceStorage, argument) ||
            !TryGetStackValue(currentInstruction, 0, out StackValue pointer) ||
            pointer.Type is not ByReferenceTypeSignature pointerType ||
            !SignatureComparer.Default.Equals(pointerType.BaseType, sourceStorage))
        {
            return false;
        }
        // The rewritten code must emit an address of the restored type itself, so the raw pointer
        // made by conv.u points at storage laid out like the source type.
        TypeSignature? restored = resolver.Resolve(sourceStorage);
        if (restored is null ||
            !HasStackAddressLayout(sourceStorage, restored, []) ||
            !SignatureComparer.Default.Equals(
                GetEmittedAddressReceiverType(address),
                restored.MakeByReferenceType()))
        {
            return false;
        }

        // The AddressOf call itself is not emitted; conv.u stands in for it.
        translated = body.Add(CilOpCodes.Conv_U);
        return true;
    }

    /// <summary>
    /// Recognises only an instantiated generic AddressOf on UnsafeUtility from
    /// UnityEngine.CoreModule whose resolved definition is static, has one generic parameter,
    /// standard convention, signature void* (ref T), no exception handlers, and a body that just
    /// forwards argument 0 and returns. On success the output is the single type argument T.
    /// </summary>
    private static bool TryGetValueAddressIntrinsic(
        IMethodDescriptor method,
        out TypeSignature? argument)
    {
        argument = null;
        if (method is not MethodSpecification {
            Name: "AddressOf",
            DeclaringType: { FullName: "Unity.Collections.LowLevel.Unsafe.UnsafeUtility" }
                declaringType,
            Signature.TypeArguments.Count: 1
        } intrinsic ||
            InteropRestoredTypeSupport.GetAssemblyName(declaringType.ToTypeSignature()) !=
                "UnityEngine.CoreModule")
        {
            return false;
        }
        if (method.Signature is not { HasThis: false } signature ||
            signature.GenericParameterCount != 1 ||
            !InteropDelegateContracts.HasStandardConvention(signature) ||
            signature.ParameterTypes.Count != 1 ||
            signature.ReturnType is not PointerTypeSignature {
                BaseType.ElementType: ElementType.Void
            } ||
            signature.ParameterTypes[0] is not ByReferenceTypeSignature {
                BaseType: GenericParameterSignature {
                    ParameterType: GenericParameterType.Method,
                    Index: 0
                }
            } ||
            method.Resolve() is not { IsStatic: true, HasMethodBody: true } shape ||
            shape.GenericParameters.Count != 1 ||
            !SignatureComparer.Default.Equals(shape.Signature, signature) ||
            shape.CilMethodBody!.ExceptionHandlers.Count != 0 ||
            (shape.ImplAttributes &
                (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.Synchronized))
                != MethodImplAttributes.IL)
        {
            return false;
        }
        // Nops are dropped so a padded body still counts as exactly two instructions.
        CilInstruction[] instructions = [
            .. shape.CilMethodBody.Instructions
                .Where(instruction => instruction.OpCode.Code != CilCode.Nop)];
        if (instructions.Length != 2 ||
            ForwardedArgumentIndex(instructions[0], shape) != 0 ||
            instructions[1].OpCode.Code != CilCode.Ret)
        {
            return false;
        }

        argument = intrinsic.Signature!.TypeArguments[0];
        return true;
    }

    /// <summary>
    /// Decides whether a source value type and its rewritten type store identical bytes at
    /// identical offsets. Blittable pairs pass at once; otherwise the source must be a non-generic
    /// value type mapped to this restored type, with the same enum kind, layout kind, packing and
    /// class size, where a missing ClassLayout counts as zero. Structs then compare instance fields
    /// pairwise and recurse into each field type.
    /// </summary>
    private bool HasStackAddressLayout(
        TypeSignature? source,
        TypeSignature rewritten,
        HashSet<TypeDefinition> visiting)
    {
        if (!rewritten.IsValueType ||
            source is ByReferenceTypeSignature or GenericInstanceTypeSignature or
                GenericParameterSignature or CustomModifierTypeSignature or
                PinnedTypeSignature)
        {
            return false;
        }
        if (IsBlittableAddressValue(source, rewritten))
        {
            return true;
        }

        TypeDefinition? original = source.Resolve();
        InteropTypeContext? mapped = FindMappedSourceOwner(source);
        TypeDefinition? restored = mapped?.NewType;
        InteropRestorationPlan plan =
            InteropRestorationPlan.For(context);
        // Every clause must hold; any mismatch, including an unmapped source or a type whose plan
        // forbids restoration, rejects the layout.
        if (!(source is TypeDefOrRefSignature && original is {
            IsValueType: true,
            GenericParameters.Count: 0
        } && mapped?.OriginalType is null && restored is {
            GenericParameters.Count: 0
        } && original.IsEnum == restored.IsEnum &&
            SignatureComparer.Default.Equals(
                rewritten,
                restored.ToTypeSignature()) &&
            plan.CanRestore(original) &&
            !plan.ContainsManagedOnlyStorage(source) &&
            original.IsSequentialLayout == restored.IsSequentialLayout &&
            original.IsExplicitLayout == restored.IsExplicitLayout &&
            (original.ClassLayout?.PackingSize ?? 0) ==
                (restored.ClassLayout?.PackingSize ?? 0) &&
            (original.ClassLayout?.ClassSize ?? 0u) ==
                (restored.ClassLayout?.ClassSize ?? 0u)))
        {
            return false;
        }
        if (original.IsEnum)
        {
            return HasRestoredEnumStorage(original, restored);
        }
        // And binds tighter than or, so this rejects auto-layout structs, and also any type
        // already on the current recursion path, which breaks cycles between types that contain
        // each other.
        if (!original.IsSequentialLayout && !original.IsExplicitLayout ||
            !visiting.Add(original))
        {
            return false;
        }
        try
        {
            FieldDefinition[] originalFields = [.. original.Fields
                .Where(field => !field.IsStatic)];
            FieldDefinition[] restoredFields = [.. restored.Fields
                .Where(field => !field.IsStatic)];
            // Instance fields are matched by position in declaration order, so a reordered or
            // extra field fails even when names exist on both sides.
            if (originalFields.Length != restoredFields.Length)
            {
                return false;
            }
            for (int fieldIndex = 0; fieldIndex < originalFields.Length;
                fieldIndex++)
            {
                FieldDefinition oldField = originalFields[fieldIndex];
                FieldDefinition newField = restoredFields[fieldIndex];
                TypeSignature? oldStorage = InteropRestoredTypeSupport.StorageType(
                    oldField.Signature!.FieldType);
                TypeSignature? newStorage = InteropRestoredTypeSupport.StorageType(
                    newField.Signature!.FieldType);
                if (oldField.Name != newField.Name ||
                    oldField.FieldOffset != newField.FieldOffset ||
                    !SignatureComparer.Default.Equals(
                        resolver.ResolveFieldStorage(oldField.Signature.FieldType),
                        newField.Signature.FieldType))
                {
                    return false;
                }
                // A pointer field matches only when its restored storage is a native integer; any
                // other restored storage rejects it.
                if (oldStorage is PointerTypeSignature)
                {
                    if (newStorage is CorLibTypeSignature { ElementType: ElementType.I })
                    {
                        continue;
                    }
                    return false;
                }
                if (!HasStackAddressLayout(oldStorage, newStorage!, visiting))
                {
                    return false;
                }
            }
            return true;
        }
        finally
        {
            // Removing the type when leaving lets sibling fields of the same type be checked
            // again: for a struct with two fields of type V, V is added and removed for the first
            // field, so the second check is not taken as a cycle.
            visiting.Remove(original);
        }
    }

    /// <summary>
    /// An enum matches only when both sides have exactly one instance field named value__, with no
    /// marshalling and no RVA data, the same offset and the same integer primitive type; Char and
    /// Boolean backing types are rejected.
    /// </summary>
    private static bool HasRestoredEnumStorage(
        TypeDefinition original,
        TypeDefinition restored)
    {
        FieldDefinition[] originalFields = [.. original.Fields
            .Where(field => !field.IsStatic)];
        FieldDefinition[] restoredFields = [.. restored.Fields
            .Where(field => !field.IsStatic)];
        if (originalFields.Length != 1 || restoredFields.Length != 1)
        {
            return false;
        }
        FieldDefinition oldValue = originalFields[0];
        FieldDefinition newValue = restoredFields[0];
        return oldValue.Name == "value__" && newValue.Name == "value__" &&
            !oldValue.HasFieldMarshal && !newValue.HasFieldMarshal &&
            oldValue.FieldRva is null && newValue.FieldRva is null &&
            oldValue.FieldOffset == newValue.FieldOffset &&
            oldValue.Signature?.FieldType is CorLibTypeSignature oldPrimitive &&
            newValue.Signature?.FieldType is CorLibTypeSignature newPrimitive &&
            oldPrimitive.ElementType == newPrimitive.ElementType &&
            oldPrimitive.ElementType is ElementType.I1 or ElementType.U1 or
                ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 or
                ElementType.I8 or ElementType.U8;
    }

    /// <summary>
    /// Claims only a call to .ctor made from the restored reference initializer of a tilemap owner.
    /// If a native default exists and the call is a parameterless, non-generic instance constructor
    /// of System.Object at offset 1, it becomes a pop, discarding the receiver that was pushed for
    /// the base call.
    /// </summary>
    private bool TryTranslateTilemapBaseConstructor(
        CilOpCode code,
        IMethodDescriptor method,
        out CilInstruction? translated)
    {
        translated = null;
        if (code.Code != CilCode.Call || method is not {
            Name: ".ctor"
        } || !InteropTilemapConstruction.IsOwner(sourceMethod.DeclaringType) ||
            ownerType.TryGetRestoredReferenceInitializer(sourceMethod) != target)
        {
            return false;
        }
        if (!InteropTilemapConstruction.TryGetNativeDefault(
                sourceMethod,
                ownerType,
                imports,
                resolver,
                out _) ||
            currentInstruction.Offset != 1 ||
            method is MethodSpecification ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature is not { HasThis: true } signature ||
            signature.GenericParameterCount != 0 ||
            signature.ReturnType.ElementType != ElementType.Void ||
            signature.ParameterTypes.Count != 0 ||
            method.DeclaringType is not ITypeDefOrRef { FullName: "System.Object" } objectType ||
            !InteropArraySegmentLowering.HasSourceContract(objectType))
        {
            // Once the instruction is claimed, any contract mismatch is reported through
            // FailInstruction rather than by returning false.
            translated = FailInstruction(
                "tilemap-base-constructor-contract",
                "The tilemap initializer requires its original parameterless Object base call.");
            return true;
        }

        translated = body.Add(CilOpCodes.Pop);
        return true;
    }

    /// <summary>
    /// Rewrites instance field access on the web form owner into accessor calls. Static fields are
    /// left untouched by returning false; an instance field that fails the owner, field or
    /// signature checks is reported as a contract failure.
    /// </summary>
    private bool TryTranslateWebFormField(
        CilOpCode code,
        IFieldDescriptor reference,
        out CilInstruction? translated)
    {
        translated = null;
        if (reference.DeclaringType?.FullName != "UnityEngine.WWWForm")
        {
            return false;
        }
        TypeDefinition? importedOwner = reference.DeclaringType.Resolve();
        if (!InteropWebFormFields.IsOwner(importedOwner))
        {
            return false;
        }
        FieldDefinition? depotField = reference.Resolve();
        if (depotField?.IsStatic == true)
        {
            return false;
        }
        if (importedOwner != sourceMethod.DeclaringType ||
            depotField?.DeclaringType != importedOwner ||
            !InteropWebFormFields.HasOwner(importedOwner, ownerType, imports, resolver) ||
            !InteropWebFormFields.TryDescribe(
                depotField,
                out (string GetMethod, string PutMethod, int VariantIndex) descriptor) ||
            !SignatureComparer.Default.Equals(
                reference.Signature,
                depotField.Signature))
        {
            translated = FailInstruction(
                "web-form-field-contract",
                "Form state requires the original private field and unchanged native owner.");
            return true;
        }
        switch (code.Code)
        {
            // TryDescribe supplies the get and put accessor names and a variant index for the
            // field; loads use the get accessor and stores the put accessor.
            case CilCode.Ldfld or CilCode.Stfld:
                TypeSignature restored = resolver.Resolve(depotField.Signature!.FieldType)!;
                // Fields whose type fails the native identity check or is managed collection
                // storage are rejected, so a form field never refers to a fresh managed copy.
                if (restored is null ||
                    InteropRestorationPlan.For(context)
                        .GetNativeIdentityRejection(depotField.Signature.FieldType) is not null ||
                    InteropManagedCollectionLowering.IsStorage(
                        context,
                        depotField.Signature.FieldType))
                {
                    translated = FailInstruction(
                        "web-form-native-field-identity",
                        "Form fields must preserve native collection and array identities.");
                    return true;
                }
                bool store = code.Code == CilCode.Stfld;
                IMethodDescriptor accessor = InteropWebFormFields.ImportAccessor(
                    imports,
                    store ? descriptor.PutMethod : descriptor.GetMethod);
                // A non-negative variant index is pushed after the operands already on the stack,
                // so it becomes the accessor's last argument; a negative index pushes nothing.
                if (descriptor.VariantIndex >= 0)
                {
                    translated = body.Add(
                        CilOpCodes.Ldc_I4,
                        descriptor.VariantIndex);
                }
                CilInstruction call = body.Add(CilOpCodes.Call, accessor);
                // The first emitted instruction is reported as the translation, which is the
                // ldc.i4 when a variant index was pushed.
                translated ??= call;
                // Loads of reference types get a cast from the accessor's return type to the
                // restored field type; value types and stores need none.
                if (!store && !restored.IsValueType)
                {
                    InteropEventDebuggerFields.EmitOwnedCast(
                        target.CilMethodBody!,
                        imports,
                        accessor.Signature!.ReturnType,
                        restored);
                }
                return true;
            // Any other field opcode, such as taking the field address, fails, because the state
            // does not live in a CLR field.
            default:
                translated = FailInstruction(
                    "web-form-field-address",
                    "Native form state cannot expose a CLR field address or token.");
                return true;
        }
    }

    /// <summary>
    /// Same pattern as the tilemap case for the web form owner's initializer: the Object base
    /// constructor call is replaced by a pop. The source method must also carry one fixed metadata
    /// token, so only that single initializer passes.
    /// </summary>
    private bool TryTranslateWebFormBaseConstructor(
        CilOpCode code,
        IMethodDescriptor method,
        out CilInstruction? translated)
    {
        translated = null;
        if (code.Code != CilCode.Call || method is not {
            Name: ".ctor"
        } || !InteropWebFormFields.IsOwner(sourceMethod.DeclaringType) ||
            ownerType.TryGetRestoredReferenceInitializer(sourceMethod) != target)
        {
            return false;
        }
        if (!InteropWebFormFields.HasOwner(
                sourceMethod.DeclaringType,
                ownerType,
                imports,
                resolver) ||
            sourceMethod.MetadataToken.ToInt32() != 0x06000007 ||
            method is MethodSpecification ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature is not { HasThis: true } signature ||
            signature.GenericParameterCount != 0 ||
            signature.ReturnType.ElementType != ElementType.Void ||
            signature.ParameterTypes.Count != 0 ||
            method.DeclaringType is not ITypeDefOrRef { FullName: "System.Object" } objectType ||
            !InteropArraySegmentLowering.HasSourceContract(objectType))
        {
            translated = FailInstruction(
                "web-form-base-constructor-contract",
                "The form initializer requires its original parameterless Object base call.");
            return true;
        }

        translated = body.Add(CilOpCodes.Pop);
        return true;
    }

    /// <summary>
    /// Handles the base constructor call in the restored initializer of a prepared WWW owner type.
    /// The call must be the second instruction of the recognised source constructor and the source
    /// base type must resolve to the new type's base type; it is then replaced by a call to the
    /// runtime InitializeBase method, imported into the target module.
    /// </summary>
    private bool TryTranslateWwwBaseConstructor(
        CilOpCode code,
        IMethodDescriptor method,
        out CilInstruction? translated)
    {
        translated = null;
        if (code.Code != CilCode.Call || method is not {
            Name: ".ctor"
        } || !InteropNativeWwwType.IsPrepared(ownerType.OriginalType) ||
            ownerType.TryGetRestoredReferenceInitializer(sourceMethod) != target)
        {
            return false;
        }
        if (!InteropNativeWwwType.IsSourceConstructor(sourceMethod) ||
            !ReferenceEquals(
                currentInstruction,
                sourceMethod.CilMethodBody!.Instructions[1]) ||
            !InteropNativeWwwType.IsBaseConstructor(method, sourceMethod) ||
            !SignatureComparer.Default.Equals(
                resolver.Resolve(sourceMethod.DeclaringType!.BaseType!.ToTypeSignature())!,
                ownerType.NewType!.BaseType?.ToTypeSignature()!))
        {
            translated = FailInstruction(
                "native-www-base-constructor-contract",
                "Only the original CustomYieldInstruction constructor can initialize the prepared WWW receiver.");
            return true;
        }

        IMethodDescriptor initializer = imports.Module.DefaultImporter
            .ImportMethod(InteropNativeWwwType.RequireRuntimeMethod("InitializeBase"));
        translated = body.Add(CilOpCodes.Call, initializer);
        return true;
    }

    /// <summary>
    /// True for Create, CreateHandle, GetJobData and SetJobData declared on a type that
    /// IsAnimationJobType accepts for AnimationPlayableName; any other method name gives false.
    /// </summary>
    internal static bool IsAnimationScriptPlayableMethod(MethodDefinition method) =>
        IsAnimationJobType(method.DeclaringType, AnimationPlayableName) &&
            (string?)method.Name is "Create" or
                "CreateHandle" or
                "GetJobData" or
                "SetJobData";
}
