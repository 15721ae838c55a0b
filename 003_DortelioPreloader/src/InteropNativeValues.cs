using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Emits the conversions between managed wrapper values and the native pointers that
/// il2cpp_runtime_invoke takes and returns: arguments become pointers to their value or to their
/// native object, results and by-reference arguments become wrappers again.
/// </summary>
internal static class InteropNativeValues
{
    /// <summary>
    /// Pushes the native argument slot for IL argument argumentIndex. Value types pass the address
    /// of their value (argument 0 is already that address when valueTypeArgument0IsAPointer),
    /// strings a native string, wrappers their object pointer (null only when allowNullable), and a
    /// struct kept as a wrapper its unboxed value when unboxNonBlittableType is set. A by-reference
    /// argument that holds an object passes the address of a pointer local, returned in
    /// refVariable for EmitUpdateRef.
    /// </summary>
    internal static void EmitObjectToPointer(
        CilInstructionCollection body,
        TypeSignature originalType,
        TypeSignature newType,
        InteropTypeContext enclosingType,
        int argumentIndex,
        bool valueTypeArgument0IsAPointer,
        bool allowNullable,
        bool unboxNonBlittableType,
        bool unboxNonBlittableGeneric,
        out CilLocalVariable? refVariable)
    {
        refVariable = null;
        var imports = enclosingType.AssemblyContext.Imports;
        var importer = imports.Module.DefaultImporter;
        if (newType is ByReferenceTypeSignature reference)
        {
            var element = reference.BaseType;
            if (InteropTypeReferences.IsValueType(element) && !IsKeptAsWrapper(originalType, element))
            {
                body.Add(CilOpCodes.Ldarg, ArgumentOf(body, argumentIndex));
                body.Add(CilOpCodes.Conv_U);
                return;
            }
            refVariable = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr);
            body.Owner.LocalVariables.Add(refVariable);
            body.Add(CilOpCodes.Ldarg, ArgumentOf(body, argumentIndex));
            body.Add(CilOpCodes.Ldind_Ref);
            EmitValueToPointer(body, element, importer, allowNullable: true);
            body.Add(CilOpCodes.Stloc, refVariable);
            body.Add(CilOpCodes.Ldloca, refVariable);
            body.Add(CilOpCodes.Conv_U);
            return;
        }

        if (newType is GenericParameterSignature)
        {
            // The kind of T is known only at run time: value types pass their address, anything
            // else its object pointer.
            var reference_ = new CilInstructionLabel();
            var done = new CilInstructionLabel();
            EmitIsValueType(body, newType, importer);
            body.Add(CilOpCodes.Brfalse, reference_);
            body.Add(CilOpCodes.Ldarga, ArgumentOf(body, argumentIndex));
            body.Add(CilOpCodes.Conv_U);
            body.Add(CilOpCodes.Br, done);
            reference_.Instruction = body.Add(CilOpCodes.Ldarg, ArgumentOf(body, argumentIndex));
            body.Add(CilOpCodes.Box, newType.ToTypeDefOrRef());
            body.Add(CilOpCodes.Isinst, importer.ImportType(typeof(Il2CppObjectBase)));
            body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.Il2CppObjectBaseToPtr))!));
            if (unboxNonBlittableGeneric)
                EmitUnboxIfValueClass(body, importer);
            done.Instruction = body.Add(CilOpCodes.Nop);
            return;
        }

        if (InteropTypeReferences.IsValueType(newType))
        {
            if (argumentIndex == 0 && valueTypeArgument0IsAPointer)
                body.Add(CilOpCodes.Ldarg_0);
            else
                body.Add(CilOpCodes.Ldarga, ArgumentOf(body, argumentIndex));
            body.Add(CilOpCodes.Conv_U);
            return;
        }

        body.Add(CilOpCodes.Ldarg, ArgumentOf(body, argumentIndex));
        EmitValueToPointer(body, newType, importer, allowNullable);
        if (unboxNonBlittableType && IsKeptAsWrapper(originalType, newType))
            body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.il2cpp_object_unbox))!));
    }

    /// <summary>
    /// Turns the native object pointer in pointerVariable (a runtime_invoke result) into the
    /// converted return type and leaves it on the stack; void leaves nothing.
    /// </summary>
    internal static void EmitPointerToObject(
        CilInstructionCollection body,
        TypeSignature originalReturnType,
        TypeSignature convertedReturnType,
        InteropTypeContext enclosingType,
        CilLocalVariable pointerVariable)
    {
        if (convertedReturnType is CorLibTypeSignature { ElementType: ElementType.Void })
            return;
        var importer = enclosingType.AssemblyContext.Imports.Module.DefaultImporter;
        body.Add(CilOpCodes.Ldloc, pointerVariable);
        if (convertedReturnType is not GenericParameterSignature
            && InteropTypeReferences.IsValueType(convertedReturnType)
            && !IsKeptAsWrapper(originalReturnType, convertedReturnType))
        {
            // A value-type result comes back boxed.
            body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.il2cpp_object_unbox))!));
            body.Add(CilOpCodes.Ldobj, convertedReturnType.ToTypeDefOrRef());
            return;
        }
        EmitPointerToValue(body, convertedReturnType, importer, valueTypeWouldBeBoxed: true);
    }

    /// <summary>
    /// After the call, stores the object whose pointer the callee left in variable back through the
    /// by-reference argument argIndex.
    /// </summary>
    internal static void EmitUpdateRef(
        CilInstructionCollection body,
        Parameter parameter,
        int argIndex,
        CilLocalVariable variable,
        InteropRuntimeReferences imports)
    {
        var element = ((ByReferenceTypeSignature)parameter.ParameterType).BaseType;
        body.Add(CilOpCodes.Ldarg, ArgumentOf(body, argIndex));
        body.Add(CilOpCodes.Ldloc, variable);
        EmitPointerToValue(body, element, imports.Module.DefaultImporter, valueTypeWouldBeBoxed: false);
        body.Add(CilOpCodes.Stobj, element.ToTypeDefOrRef());
    }

    /// <summary>A struct of the game that the interop assembly keeps as a wrapper class.</summary>
    private static bool IsKeptAsWrapper(TypeSignature originalType, TypeSignature newType) =>
        originalType is not GenericParameterSignature
        && originalType.IsValueType && !InteropTypeReferences.IsValueType(newType);

    private static void EmitValueToPointer(CilInstructionCollection body, TypeSignature type, ReferenceImporter importer, bool allowNullable)
    {
        if (type is CorLibTypeSignature { ElementType: ElementType.String })
        {
            body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.ManagedStringToIl2Cpp))!));
            return;
        }
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(allowNullable
            ? nameof(IL2CPP.Il2CppObjectBaseToPtr)
            : nameof(IL2CPP.Il2CppObjectBaseToPtrNotNull))!));
    }

    /// <summary>Converts the native pointer on the stack into a value of the type.</summary>
    private static void EmitPointerToValue(CilInstructionCollection body, TypeSignature type, ReferenceImporter importer, bool valueTypeWouldBeBoxed)
    {
        if (type is CorLibTypeSignature { ElementType: ElementType.String })
        {
            body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.Il2CppStringToManaged))!));
            return;
        }
        if (type is GenericParameterSignature)
        {
            body.Add(CilOpCodes.Ldc_I4_0);
            body.Add(valueTypeWouldBeBoxed ? CilOpCodes.Ldc_I4_1 : CilOpCodes.Ldc_I4_0);
            body.Add(CilOpCodes.Call, ((IMethodDefOrRef)importer.ImportMethod(
                typeof(IL2CPP).GetMethod(nameof(IL2CPP.PointerToValueGeneric))!)).MakeGenericInstanceMethod(type));
            return;
        }
        // The pool hands out null for a null pointer and a wrapper otherwise.
        body.Add(CilOpCodes.Call, ((IMethodDefOrRef)importer.ImportMethod(
            typeof(Il2CppObjectPool).GetMethod(nameof(Il2CppObjectPool.Get))!)).MakeGenericInstanceMethod(type));
    }

    private static void EmitIsValueType(CilInstructionCollection body, TypeSignature type, ReferenceImporter importer)
    {
        body.Add(CilOpCodes.Ldtoken, type.ToTypeDefOrRef());
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(Type).GetMethod(nameof(Type.GetTypeFromHandle))!));
        body.Add(CilOpCodes.Callvirt, importer.ImportMethod(typeof(Type).GetProperty(nameof(Type.IsValueType))!.GetMethod!));
    }

    /// <summary>A wrapped struct value passes its unboxed data rather than its box.</summary>
    private static void EmitUnboxIfValueClass(CilInstructionCollection body, ReferenceImporter importer)
    {
        var done = new CilInstructionLabel();
        body.Add(CilOpCodes.Dup);
        body.Add(CilOpCodes.Brfalse, done);
        body.Add(CilOpCodes.Dup);
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.il2cpp_object_get_class))!));
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.il2cpp_class_is_valuetype))!));
        body.Add(CilOpCodes.Brfalse, done);
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(IL2CPP).GetMethod(nameof(IL2CPP.il2cpp_object_unbox))!));
        done.Instruction = body.Add(CilOpCodes.Nop);
    }

    /// <summary>The parameter (or this) that IL argument index names in the body's method.</summary>
    private static Parameter ArgumentOf(CilInstructionCollection body, int index)
    {
        var method = body.Owner.Owner;
        return index == 0 && !method.IsStatic ? method.Parameters.ThisParameter! : method.Parameters[index - (method.IsStatic ? 0 : 1)];
    }
}
