/*
 * Rewrites CIL array element loads and stores (ldelem/stelem forms) into calls on interop array
 * wrappers. TranslateArrayAccess first proves the array, index and stored value types from the
 * tracked evaluation stack and rejects the instruction when any proof fails. It then spills the
 * operands into fresh locals and emits an unsigned bounds check. Finally it emits either a typed
 * accessor call with width conversions or, for reference-typed stores, a native
 * System.Array.SetValue call guarded by an IL2CPP class assignability check. The helpers share the
 * `body` being emitted and the `target` method whose locals they extend.
 */
namespace Dortelio.Preloader;

using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

internal sealed partial class InteropMethodTranslator
{
    #region Arrays

    /// <summary>
    /// Returns the first emitted instruction, or a FailInstruction result when proof fails; the
    /// operand depths read from the stack depend on the instruction form. For a store the stack is
    /// array, index, value, so the array sits at depth 2 and the index at depth 1; for a load it is
    /// array, index, so they sit at depths 1 and 0.
    /// </summary>
    private CilInstruction TranslateArrayAccess(bool setter, TypeSignature? explicitElement = null)
    {
        if (!TryGetArrayOperand(currentInstruction!, setter ? 2 : 1,
            out var translatedVector, out var mappedElement, out var actualElement) ||
            !TryGetStackValue(currentInstruction!, setter ? 1 : 0, out var indexValue))
            return FailInstruction("unsupported-array-element-signature", "The actual vector and index types are not proven on every incoming stack path.");

        // Reduces the index to its evaluation-stack form, so only an int32 or native int index
        // passes; an int64 index is rejected.
        var indexType = NumericStackValue(indexValue.Type!).Type;
        if (indexType?.ElementType is not (ElementType.I4 or ElementType.I))
            return FailInstruction("unsupported-array-index-signature", "Array index is not a proven Int32 or native integer.");
        // The element type written in the instruction's token must match the vector's real element
        // type exactly.
        if (explicitElement != null && !SignatureComparer.Default.Equals(explicitElement, actualElement))
            return FailInstruction("unsupported-array-element-signature", "The typed element operand differs from the actual vector element type.");

        var accessCode = currentInstruction!.OpCode.Code;
        // Storage is the primitive width behind the element (an enum's underlying type); it is
        // null for other elements, which then match only the typed and ref opcode forms.
        var storage = ArrayStorageType(translatedVector.BaseType);
        if (!ArrayOpcodeMatches(accessCode, translatedVector.BaseType, storage))
            return FailInstruction("unsupported-array-element-signature",
                $"The array element storage is incompatible with this opcode: {FormatDiagnostic(translatedVector.BaseType)}");

        StackValue value = default;
        TypeSignature? mappedValue = null;
        MethodDefinition? nativeSetValue = null, stringConversion = null;
        TypeSignature? nativeObject = null;
        // Reference-typed elements are stored through the native SetValue path instead of the
        // typed accessor.
        var nativeElement = setter && !actualElement.IsValueType;
        // A generic-parameter or value-type base element with a reference-typed actual element
        // must be boxed before the native store.
        var boxedNativeValue = nativeElement && (translatedVector.BaseType is GenericParameterSignature || translatedVector.BaseType.IsValueType);
        if (setter)
        {
            if (!TryGetStackValue(currentInstruction!, 0, out value))
                return FailInstruction("unsupported-array-store-value", "The stored value type is not proven.");

            // A null literal has no type of its own, so it takes the array's element type.
            mappedValue = value.IsNull ? actualElement : resolver.Resolve(value.Type!);
            if (mappedValue == null)
                return FailInstruction("unsupported-array-store-value", "The stored value type cannot be resolved.");

            if (nativeElement)
            {
                // A boxed store needs a non-null value of exactly the base element type; any other
                // native store rejects generic-parameter values and, unless the value is null,
                // needs a string or a proven native reference.
                if (boxedNativeValue ? value.IsNull || !SignatureComparer.Default.Equals(value.Type, translatedVector.BaseType) :
                    value.Type is GenericParameterSignature ||
                    (!value.IsNull && mappedValue.FullName != "System.String" && !IsNativeArrayReference(mappedValue)))
                    return FailInstruction("unsupported-array-reference-store", "The store requires an exact generic/value element or a proven native reference or string.");

                // A non-null rejection text from the restoration plan for the base element type
                // stops the translation.
                var rejection = InteropRestorationPlan.For(context).GetNativeIdentityRejection(translatedVector.BaseType);
                if (rejection != null)
                    return FailInstruction("native-array-element-unavailable", rejection);
                if (!TryGetNativeArrayStore(out nativeSetValue, out nativeObject))
                    return FailInstruction("unsupported-array-native-store", "No existing native System.Array.SetValue(Object, Int32) wrapper is available.");

                if (!boxedNativeValue && mappedValue.FullName == "System.String")
                {
                    // Looks for a single static op_Implicit(string) on the native Object type that
                    // returns that type; strings are converted through it before SetValue.
                    stringConversion = nativeObject.Resolve()?.Methods.SingleOrDefault(method => method.Name == "op_Implicit" && method.IsStatic &&
                        method.Signature!.ParameterTypes.Count == 1 && method.Signature.ParameterTypes[0].FullName == "System.String" &&
                        SignatureComparer.Default.Equals(method.Signature.ReturnType, nativeObject));
                    if (stringConversion == null)
                        return FailInstruction("unsupported-array-reference-store", "Native string conversion is unavailable.");
                }
            }
            else if (!ArrayValueMatches(value, translatedVector.BaseType, accessCode))
                return FailInstruction("unsupported-array-store-value", "The stored value has an incompatible evaluation-stack type.");
        }

        // Locals are added only after every check has passed.
        var array = AddArrayLocal(translatedVector);
        var index = AddArrayLocal(indexType);
        var nativeValue = setter ? AddArrayLocal(mappedValue!) : null;
        // Operands are popped in reverse push order: the value first for a store, then the index,
        // then the array, so each local receives the right operand.
        var anchor = setter ? body.Add(CilOpCodes.Stloc, nativeValue!) : body.Add(CilOpCodes.Stloc, index);
        if (setter)
            body.Add(CilOpCodes.Stloc, index);
        body.Add(CilOpCodes.Stloc, array);
        // The bounds check runs before either store path and before any load.
        EmitArrayBoundsCheck(array, index);
        if (nativeElement)
        {
            EmitNativeReferenceStore(array, index, nativeValue!, nativeSetValue!, nativeObject!, stringConversion, boxedNativeValue);
            return anchor;
        }

        // The typed accessor takes an int32 index, so a native int index is narrowed with conv.i4
        // after the check has passed.
        body.Add(CilOpCodes.Ldloc, array);
        body.Add(CilOpCodes.Ldloc, index);
        body.Add(CilOpCodes.Conv_I4);
        if (setter)
        {
            body.Add(CilOpCodes.Ldloc, nativeValue!);
            // The value is narrowed to the element's storage width; for example, an int32 300
            // stored into an I1 element becomes 44.
            EmitArrayStoreConversion(storage);
        }
        EmitArrayAccessor(setter, actualElement);
        if (!setter)
            EmitArrayLoadConversion(accessCode);
        return anchor;
    }

    /// <summary>
    /// Imports the type into the target module and adds a new local to the target method body, so
    /// every call yields a distinct slot.
    /// </summary>
    private CilLocalVariable AddArrayLocal(TypeSignature type)
    {
        var local = new CilLocalVariable(imports.Module.DefaultImporter.ImportTypeSignature(type));
        target.CilMethodBody!.LocalVariables.Add(local);
        return local;
    }

    /// <summary>
    /// Reads the wrapper's Length into its own local and branches past a throw of
    /// IndexOutOfRangeException when index &lt; length.
    /// </summary>
    private void EmitArrayBoundsCheck(CilLocalVariable array, CilLocalVariable index)
    {
        var length = AddArrayLocal(imports.Module.CorLibTypeFactory.Int32);
        body.Add(CilOpCodes.Ldloc, array);
        body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(imports.Il2CppArrayBase_get_Length.Value));
        body.Add(CilOpCodes.Stloc, length);
        body.Add(CilOpCodes.Ldloc, index);
        // Both values are widened to unsigned 64-bit, so a negative index becomes a huge value;
        // for example, index -1 with length 10 fails blt.un and throws, while index 3 passes.
        body.Add(CilOpCodes.Conv_U8);
        body.Add(CilOpCodes.Ldloc, length);
        body.Add(CilOpCodes.Conv_U8);
        var success = new CilInstructionLabel();
        body.Add(CilOpCodes.Blt_Un, success);
        EmitArrayException(typeof(IndexOutOfRangeException));
        success.Instruction = body.Add(CilOpCodes.Nop);
    }

    /// <summary>
    /// Emits newobj of the parameterless constructor and a throw; the type must have a public
    /// parameterless constructor or GetConstructor returns null.
    /// </summary>
    private void EmitArrayException(Type exception)
    {
        body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(exception.GetConstructor(Type.EmptyTypes)!));
        body.Add(CilOpCodes.Throw);
    }

    /// <summary>
    /// Looks up the generated wrapper for the instance method System.Array.SetValue(Object, Int32)
    /// in the native mscorlib, together with the new type of its System.Object.
    /// </summary>
    private bool TryGetNativeArrayStore(out MethodDefinition store, out TypeSignature nativeObject)
    {
        var mscorlib = context.TryGetAssemblyByName("mscorlib");
        var nativeArray = mscorlib?.TryGetTypeByName("System.Array");
        nativeObject = mscorlib?.TryGetTypeByName("System.Object")?.NewType.ToTypeSignature()!;
        // The candidate must have a method-info pointer field and an emitted body; SingleOrDefault
        // throws if more than one method matches.
        store = nativeArray?.Methods.SingleOrDefault(method =>
                method.OriginalMethod.Name == "SetValue" && !method.OriginalMethod.IsStatic &&
                method.OriginalMethod.Signature!.ParameterTypes.Count == 2 &&
                method.OriginalMethod.Signature.ParameterTypes[0].FullName == "System.Object" &&
                method.OriginalMethod.Signature.ParameterTypes[1].FullName == "System.Int32" &&
                method.NonGenericMethodInfoPointerField != null && method.NewMethod.CilMethodBody?.Instructions.Count > 0)?.NewMethod!;
        // Both the store method and the Object type must be found, or the caller rejects the
        // store.
        return store != null && nativeObject != null;
    }

    /// <summary>
    /// Treats interop array wrappers, the string array wrapper and any type whose base chain
    /// reaches Il2CppObjectBase as native references.
    /// </summary>
    private bool IsNativeArrayReference(TypeSignature type)
    {
        if (type is GenericInstanceTypeSignature generic && (
            SignatureComparer.Default.Equals(generic.GenericType, imports.Il2CppArrayBase.ToTypeDefOrRef()) ||
            SignatureComparer.Default.Equals(generic.GenericType, imports.Il2CppReferenceArray.ToTypeDefOrRef()) ||
            SignatureComparer.Default.Equals(generic.GenericType, imports.Il2CppStructArray.ToTypeDefOrRef())))
            return true;
        if (SignatureComparer.Default.Equals(type, imports.Il2CppStringArray))
            return true;

        // The seen set ends the base-type walk on a repeated definition, and an unresolvable type
        // also returns false.
        var seen = new HashSet<TypeDefinition>();
        while (type != null)
        {
            if (SignatureComparer.Default.Equals(type, imports.Il2CppObjectBase))
                return true;
            var definition = type.Resolve();
            if (definition == null || !seen.Add(definition))
                return false;
            type = definition.BaseType?.ToTypeSignature()!;
        }

        return false;
    }

    /// <summary>
    /// Converts the stored value into a native Object, checks it against the array's element class
    /// and then calls SetValue(value, index).
    /// </summary>
    private void EmitNativeReferenceStore(CilLocalVariable array, CilLocalVariable index, CilLocalVariable value,
        MethodDefinition store, TypeSignature nativeObject, MethodDefinition? stringConversion, bool boxedStore)
    {
        var native = AddArrayLocal(nativeObject);
        body.Add(CilOpCodes.Ldloc, value);
        // A boxed store calls InteropGenericValueSupport.Box instantiated with the value's type
        // and the native Object type.
        if (boxedStore)
        {
            body.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.Box))!))
                .MakeGenericInstanceMethod(value.VariableType, nativeObject));
        }
        else if (stringConversion != null)
            body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(stringConversion));
        else
        {
            // For other references, null stays null; a non-null value is cast to the native Object
            // type through Il2CppObjectBase.Cast.
            var returnNull = new CilInstructionLabel();
            var convert = new CilInstructionLabel();
            body.Add(CilOpCodes.Brtrue, returnNull);
            body.Add(CilOpCodes.Ldnull);
            body.Add(CilOpCodes.Br, convert);
            returnNull.Instruction = body.Add(CilOpCodes.Ldloc, value);
            body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(imports.Il2CppObjectBase_Cast.Value.MakeGenericInstanceMethod(nativeObject)));
            convert.Instruction = body.Add(CilOpCodes.Nop);
        }
        body.Add(CilOpCodes.Stloc, native);

        // A null native value skips the type check, since null can be stored into any
        // reference-element array.
        var compatible = new CilInstructionLabel();
        body.Add(CilOpCodes.Ldloc, native);
        body.Add(CilOpCodes.Brfalse, compatible);
        body.Add(CilOpCodes.Ldloc, array);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value));
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(imports.IL2CPP_il2cpp_object_get_class.Value));
        // Takes the element class of the array's class, then asks whether it is assignable from
        // the value's class; false throws ArrayTypeMismatchException.
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(Il2CppInterop.Runtime.IL2CPP).GetMethod("il2cpp_class_get_element_class")!));
        body.Add(CilOpCodes.Ldloc, native);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value));
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(imports.IL2CPP_il2cpp_object_get_class.Value));
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(Il2CppInterop.Runtime.IL2CPP).GetMethod("il2cpp_class_is_assignable_from")!));
        body.Add(CilOpCodes.Brtrue, compatible);
        EmitArrayException(typeof(ArrayTypeMismatchException));
        compatible.Instruction = body.Add(CilOpCodes.Ldloc, array);
        // The array wrapper is cast to the declaring type of SetValue before the instance call.
        body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(imports.Il2CppObjectBase_Cast.Value.MakeGenericInstanceMethod(store.DeclaringType!.ToTypeSignature())));
        body.Add(CilOpCodes.Ldloc, native);
        body.Add(CilOpCodes.Ldloc, index);
        body.Add(CilOpCodes.Conv_I4);
        body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(store));
    }

    /// <summary>
    /// Returns the primitive element type for corlib primitives and the type of an enum's value__
    /// field for enums; for example, an enum over int yields I4. Anything else, including
    /// unresolved types, yields null.
    /// </summary>
    private static ElementType? ArrayStorageType(TypeSignature? type)
    {
        if (type is null) return null;
        if (type is CorLibTypeSignature) return type.ElementType;
        if (type is GenericParameterSignature or PointerTypeSignature or ByReferenceTypeSignature) return null;
        var definition = type.Resolve();
        return definition?.IsEnum == true ? definition.Fields.SingleOrDefault(field => field.Name == "value__")?.Signature!.FieldType.ElementType : null;
    }

    /// <summary>
    /// Maps each opcode to the storage widths it can address; for example, ldelem.u1 accepts
    /// Boolean, I1 and U1 storage, and the token forms ldelem and stelem accept any element.
    /// </summary>
    private static bool ArrayOpcodeMatches(CilCode code, TypeSignature element, ElementType? storage) => code switch
    {
        CilCode.Ldelem or CilCode.Stelem => true,
        CilCode.Ldelem_Ref or CilCode.Stelem_Ref => IsStackReference(element),
        CilCode.Ldelem_I1 or CilCode.Ldelem_U1 or CilCode.Stelem_I1 => storage is ElementType.Boolean or ElementType.I1 or ElementType.U1,
        CilCode.Ldelem_I2 or CilCode.Ldelem_U2 or CilCode.Stelem_I2 => storage is ElementType.Char or ElementType.I2 or ElementType.U2,
        CilCode.Ldelem_I4 or CilCode.Ldelem_U4 or CilCode.Stelem_I4 => storage is ElementType.I4 or ElementType.U4,
        CilCode.Ldelem_I8 or CilCode.Stelem_I8 => storage is ElementType.I8 or ElementType.U8,
        CilCode.Ldelem_I or CilCode.Stelem_I => storage is ElementType.I or ElementType.U,
        CilCode.Ldelem_R4 or CilCode.Stelem_R4 => storage == ElementType.R4,
        CilCode.Ldelem_R8 or CilCode.Stelem_R8 => storage == ElementType.R8,
        _ => false
    };

    /// <summary>
    /// Checks that the stored value's stack type fits the element for the given opcode.
    /// </summary>
    private bool ArrayValueMatches(StackValue value, TypeSignature element, CilCode code)
    {
        if (value.Type is null) return false;
        // Any float value may go into any float element, since both widths share the stack's float
        // type.
        var valueManaged = ArrayStorageType(value.Type) is ElementType.R4 or ElementType.R8;
        var elementManaged = ArrayStorageType(element) is ElementType.R4 or ElementType.R8;
        if (valueManaged && elementManaged) return true;
        // For stelem with a token, the types must be identical, or the element must have a
        // primitive storage and both must share the same stack form.
        if (code == CilCode.Stelem)
            return SignatureComparer.Default.Equals(value.Type, element) ||
                (ArrayStorageType(element) is not null && SameStackValue(NumericStackValue(value.Type), NumericStackValue(element)));

        // For the width-specific opcodes, the value's stack form must equal the element's; for
        // example, an int16 element expects an int32 stack value.
        var expected = NumericStackValue(element);
        return expected.Type is not null && SameStackValue(NumericStackValue(value.Type), expected);
    }

    /// <summary>
    /// Emits no conversion when storage is null, which leaves reference and other non-primitive
    /// values unchanged.
    /// </summary>
    private void EmitArrayStoreConversion(ElementType? storage)
    {
        switch (storage)
        {
            case ElementType.I1: body.Add(CilOpCodes.Conv_I1); break;
            // Boolean and Char share the unsigned conversions of their width.
            case ElementType.U1 or ElementType.Boolean: body.Add(CilOpCodes.Conv_U1); break;
            case ElementType.I2: body.Add(CilOpCodes.Conv_I2); break;
            case ElementType.U2 or ElementType.Char: body.Add(CilOpCodes.Conv_U2); break;
            case ElementType.I4: body.Add(CilOpCodes.Conv_I4); break;
            case ElementType.U4: body.Add(CilOpCodes.Conv_U4); break;
            case ElementType.I8: body.Add(CilOpCodes.Conv_I8); break;
            case ElementType.U8: body.Add(CilOpCodes.Conv_U8); break;
            case ElementType.I: body.Add(CilOpCodes.Conv_I); break;
            case ElementType.U: body.Add(CilOpCodes.Conv_U); break;
            case ElementType.R4: body.Add(CilOpCodes.Conv_R4); break;
            case ElementType.R8: body.Add(CilOpCodes.Conv_R8); break;
        }
    }
    #endregion
}
