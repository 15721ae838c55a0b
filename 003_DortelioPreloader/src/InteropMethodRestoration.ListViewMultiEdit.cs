/*
 * Builds managed replacements in the generated interop types for two specific Unity methods. Each
 * one is built only after the source method and its generated counterpart match an exact expected
 * shape. For BaseListView.SetOverMaxMultiEditLimit, the source body is fingerprinted and a
 * rewritten body that never touches the count field is installed on the source for a moment. It is
 * passed to InteropMethodTranslator, and the result is added to the new type and queued in
 * completedBodies. For the MovieTexture constructor, a constructor is emitted that allocates a
 * native object, forwards it to the existing IntPtr constructor, then calls a private initializer
 * whose body is queued in pendingBodies. Each step records its status on the restoration entry, so
 * the last Set call shows where processing stopped.
 */
using System;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Common;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Returns false only when source is not the targeted method, so other handlers can try it.
    /// Once the method is matched, it returns true even on rejection, and entry carries the reason.
    /// </summary>
    private bool TryRestoreListViewMultiEdit(
        MethodDefinition source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        if (source.DeclaringModule!.Assembly!.Name != "UnityEngine.UIElementsModule" ||
            source.DeclaringType!.FullName != "UnityEngine.UIElements.BaseListView" ||
            source.Name != "SetOverMaxMultiEditLimit")
        {
            return false;
        }
        // Each entry.Set overwrites the previous status, so the status set just before an early
        // return is the one reported.
        entry.Set(
            "signature-rejected",
            "list-view-multi-edit-source-contract",
            "Multi-edit restoration requires the exact source body and assembly-wide exclusive count store/read.");
        // code holds the source instructions with nops removed. The indices used below refer to
        // that filtered array: code[2] is the Boolean stfld, code[7] the format string, code[10]
        // the box, code[11] the Format call and code[12] the string stfld.
        if (!TryGetListViewMultiEditSource(source, out var code))
        {
            return true;
        }
        entry.Set(
            "signature-rejected",
            "list-view-multi-edit-native-contract",
            "Multi-edit restoration requires native BaseListView identity, Boolean/string setters and no count storage.");
        // The generated type must be the same non-generic reference class that the resolver maps
        // the source type to. The count field must be absent from both the original and the
        // generated type, as a field or a property. Both remaining fields must have a matching
        // generated setter.
        if (owner.OriginalType == null ||
            owner.ClassPointerFieldRef == null ||
            owner.OriginalType.FullName != source.DeclaringType.FullName ||
            owner.OriginalType.IsValueType ||
            owner.OriginalType.IsInterface ||
            owner.OriginalType.GenericParameters.Count != 0 ||
            owner.OriginalType.DeclaringModule!.Assembly!.Name != "UnityEngine.UIElementsModule" ||
            owner.NewType.FullName != source.DeclaringType.FullName ||
            owner.NewType.DeclaringModule != imports.Module ||
            owner.NewType.IsValueType ||
            owner.NewType.IsInterface ||
            owner.NewType.GenericParameters.Count != 0 ||
            resolver.ResolveRaw(
                source.DeclaringType.ToTypeSignature(),
                true)?.Resolve() != owner.NewType ||
            owner.OriginalType.Fields.Any(
                field => field.Name == "m_MaxMultiEditCount") ||
            owner.NewType.Fields.Any(
                field => field.Name == "m_MaxMultiEditCount") ||
            owner.NewType.Properties.Any(
                property => property.Name == "m_MaxMultiEditCount") ||
            !HasListViewMultiEditSetter(
                (IFieldDescriptor)code[2].Operand!,
                owner,
                imports,
                resolver) ||
            !HasListViewMultiEditSetter(
                (IFieldDescriptor)code[12].Operand!,
                owner,
                imports,
                resolver))
        {
            return true;
        }
        // The target is a public instance method returning void; the loop below appends the
        // source's two parameters, resolved into interop types.
        var target = new MethodDefinition(
            source.Name,
            MethodAttributes.Public |
            MethodAttributes.HideBySig,
            MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void))
        {
            CilMethodBody = new CilMethodBody()
        };
        foreach (var parameter in source.Parameters)
        {
            InteropMethodDeclarations.AddParameter(
                target,
                resolver.Resolve(parameter.ParameterType),
                parameter.Name,
                default(ParameterAttributes));
        }
        // The comparison uses name and full signature after the parameters are added, so an
        // existing wrapper of the same shape blocks the adapter rather than being replaced.
        if (owner.NewType.Methods.Any(
            method => method.Name == target.Name && SignatureComparer.Default.Equals(method.Signature, target.Signature)))
        {
            entry.Set(
                "signature-rejected",
                "list-view-multi-edit-target-conflict",
                "A matching declaration already exists; the adapter does not replace native wrappers.");
            return true;
        }
        var originalBody = source.CilMethodBody;
        var adapterBody = new CilMethodBody();
        var instructions = adapterBody.Instructions;
        // The adapter body matches the source except that the count store (code[3..5]) is dropped
        // and the count read (code[8..9]) becomes ldarg_2. For a call with (true, 5), the Boolean
        // field becomes true and the string field receives the message formatted with a boxed 5.
        instructions.Add(CilOpCodes.Ldarg_0);
        instructions.Add(CilOpCodes.Ldarg_1);
        instructions.Add(CilOpCodes.Stfld, (IFieldDescriptor)code[2].Operand!);
        // Pushes this first, so it sits beneath the formatted string for the final stfld.
        instructions.Add(CilOpCodes.Ldarg_0);
        instructions.Add(CilOpCodes.Ldstr, (string)code[7].Operand!);
        instructions.Add(CilOpCodes.Ldarg_2);
        instructions.Add(CilOpCodes.Box, (ITypeDefOrRef)code[10].Operand!);
        instructions.Add(CilOpCodes.Call, (IMethodDescriptor)code[11].Operand!);
        instructions.Add(CilOpCodes.Stfld, (IFieldDescriptor)code[12].Operand!);
        instructions.Add(CilOpCodes.Ret);
        // The translator reads the body from source, so the adapter is swapped in; finally
        // restores the original body even if translation throws.
        try
        {
            source.CilMethodBody = adapterBody;
            if (!InteropMethodTranslator.TranslateMethod(
                source,
                target,
                owner,
                imports,
                out var failure))
            {
                // failure may be null, and then the null-conditional reads pass a null reason and
                // detail.
                entry.Set(
                    "body-rejected",
                    failure?.Reason,
                    failure?.Detail);
                entry.Failure = failure;
                return true;
            }
        }
        finally
        {
            source.CilMethodBody = originalBody;
        }
        // Reached only after successful translation; the target joins the type and is queued in
        // completedBodies with its entry.
        owner.NewType.Methods.Add(target);
        owner.AddRestoredManagedMethod(source, target);
        completedBodies.Add((target, entry));
        entry.Set(
            "native-list-view-multi-edit-adapter",
            null,
            "Exact-source count store/read eliminated; native Boolean update, original formatting and native string update retained in order.");
        return true;
    }

    /// <summary>
    /// Fingerprints the source method in three stages. First, module identity, metadata tokens,
    /// attribute values and a void(bool, int) signature are compared against fixed values. Then the
    /// body shape is checked, then every use of the count field across the module. code is
    /// meaningful only when true is returned.
    /// </summary>
    private static bool TryGetListViewMultiEditSource(
        MethodDefinition source,
        out CilInstruction[] code)
    {
        code = null!;
        var type = source.DeclaringType!;
        var module = source.DeclaringModule!;
        // A single-module assembly is required because the later scan covers module.GetAllTypes()
        // only, which then spans the whole assembly.
        if (module.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb") ||
            module.Assembly!.Modules.Count != 1 ||
            source.MetadataToken.ToInt32() != 0x060003C0 ||
            type.MetadataToken.ToInt32() != 0x0200005B ||
            (int)type.Attributes != 0x00100081 ||
            type.DeclaringType != null ||
            type.GenericParameters.Count != 0 ||
            type.CustomAttributes.Count != 0 ||
            type.BaseType?.FullName != "UnityEngine.UIElements.BaseVerticalCollectionView" ||
            type.BaseType.Resolve()?.DeclaringModule != module ||
            (int)source.Attributes != 0x00000083 ||
            source.ImplAttributes != MethodImplAttributes.IL ||
            source.GenericParameters.Count != 0 ||
            source.CustomAttributes.Count != 0 ||
            source.Signature!.GenericParameterCount != 0 ||
            !source.Signature.HasThis ||
            !InteropDelegateContracts.HasStandardConvention(source.Signature) ||
            source.Signature.ReturnType is not CorLibTypeSignature returnType ||
            returnType.ElementType != ElementType.Void ||
            source.Signature.ParameterTypes.Count != 2 ||
            source.Parameters.Count != 2 ||
            source.Signature.ParameterTypes[0] is not CorLibTypeSignature boolSignature ||
            boolSignature.ElementType != ElementType.Boolean ||
            source.Signature.ParameterTypes[1] is not CorLibTypeSignature countSignature ||
            countSignature.ElementType != ElementType.I4 ||
            source.Parameters.Any(
                parameter => parameter.Definition?.Attributes is
                    not default(ParameterAttributes) ||
                    parameter.Definition.MarshalDescriptor != null ||
                    parameter.Definition.Constant != null) ||
            source.CilMethodBody is not { } body ||
            body.InitializeLocals ||
            body.LocalVariables.Count != 0 ||
            body.ExceptionHandlers.Count != 0)
        {
            return false;
        }
        // Nops are removed so padding does not affect the shape comparison or the fixed indices
        // used afterwards.
        code = body.Instructions.Where(
            instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        // The expected sequence stores arg1 into the Boolean field and arg2 into the count field.
        // It then stores String.Format(message, (object)count) into the string field.
        var expected = new[]
        {
            CilCode.Ldarg_0,
            CilCode.Ldarg_1,
            CilCode.Stfld,
            CilCode.Ldarg_0,
            CilCode.Ldarg_2,
            CilCode.Stfld,
            CilCode.Ldarg_0,
            CilCode.Ldstr,
            CilCode.Ldarg_0,
            CilCode.Ldfld,
            CilCode.Box,
            CilCode.Call,
            CilCode.Stfld,
            CilCode.Ret
        };
        // Indices 5 and 9 must both name the count field, one as a store and one as a read. The
        // Format call must be the netstandard String.Format(string, object), and the boxed type
        // must be Int32. These checks let the adapter reuse the operands unchanged.
        if (!(code.Select(instruction => instruction.OpCode.Code).SequenceEqual(expected) &&
            IsListViewMultiEditField(
                code[2],
                type,
                0x04000136,
                "m_IsOverMultiEditLimit",
                ElementType.Boolean) &&
            IsListViewMultiEditField(
                code[5],
                type,
                0x04000137,
                "m_MaxMultiEditCount",
                ElementType.I4) &&
            IsListViewMultiEditField(
                code[9],
                type,
                0x04000137,
                "m_MaxMultiEditCount",
                ElementType.I4) &&
            IsListViewMultiEditField(
                code[12],
                type,
                0x04000151,
                "m_MaxMultiEditStr",
                ElementType.String) &&
            code[7].Operand is string message &&
            message == "This field cannot display arrays with more than {0} elements when multiple objects are selected." &&
            code[10].Operand is ITypeDefOrRef intType &&
            SignatureComparer.Default.Equals(
                intType.ToTypeSignature(),
                module.CorLibTypeFactory.Int32) &&
            code[11].Operand is IMethodDescriptor formatMethod &&
            formatMethod.Name == "Format" &&
            formatMethod.DeclaringType?.FullName == "System.String" &&
            InteropRestoredTypeSupport.GetAssemblyName(
                formatMethod.DeclaringType.ToTypeSignature()) == "netstandard" &&
            InteropDelegateContracts.HasStandardConvention(formatMethod.Signature) &&
            SignatureComparer.Default.Equals(
                formatMethod.Signature,
                MethodSignature.CreateStatic(
                    module.CorLibTypeFactory.String,
                    module.CorLibTypeFactory.String,
                    module.CorLibTypeFactory.Object))))
        {
            return false;
        }
        // The resolved count field definition serves as the identity compared during the scan.
        var countField = ((IFieldDescriptor)code[5].Operand!).Resolve()!;
        var accesses = 0;
        // Scans every method body in the module; the count field may be touched only by the two
        // instructions already matched in source.
        foreach (var method in module.GetAllTypes().SelectMany(
            candidate => candidate.Methods))
        {
            if (method.CilMethodBody == null)
            {
                continue;
            }
            foreach (var instruction in method.CilMethodBody.Instructions)
            {
                // A string literal containing the field name rejects outright, since code could
                // reach the field by name rather than through a field operand.
                if (instruction.OpCode.Code == CilCode.Ldstr &&
                    instruction.Operand is string text &&
                    text.Contains("m_MaxMultiEditCount", StringComparison.Ordinal))
                {
                    return false;
                }
                // Filters cheaply by name and declaring type's full name first; only references
                // that pass are resolved and checked below.
                if (instruction.Operand is not IFieldDescriptor descriptor ||
                    descriptor.Name != countField.Name ||
                    descriptor.DeclaringType?.FullName != type.FullName)
                {
                    continue;
                }
                // A matching reference fails if it resolves to another field, lies in another
                // method, or is a third instruction in source. Instructions are compared by
                // reference; code holds the same instances as the body.
                if (descriptor.Resolve() != countField ||
                    method != source ||
                    (instruction != code[5] && instruction != code[9]))
                {
                    return false;
                }
                accesses++;
            }
        }
        // Exactly two accesses confirms that the scan found both expected instructions and nothing
        // else.
        return accesses == 2;
    }

    /// <summary>
    /// Checks that the operand resolves to a specific field on owner, with the given token, name
    /// and CorLib element type. Attributes must be exactly Private, so Static, InitOnly and every
    /// other flag are excluded. The field must have no layout, RVA, constant, marshal info or
    /// custom attributes, and the reference signature must equal the definition's.
    /// </summary>
    private static bool IsListViewMultiEditField(
        CilInstruction instruction,
        TypeDefinition owner,
        int token,
        string name,
        ElementType element)
    {
        return instruction.Operand is IFieldDescriptor descriptor &&
            descriptor.Resolve() is { } field &&
            field.DeclaringType == owner &&
            field.MetadataToken.ToInt32() == token &&
            field.Name == name &&
            field.Attributes == FieldAttributes.Private &&
            field.CustomAttributes.Count == 0 &&
            field.FieldOffset == null &&
            field.FieldRva == null &&
            field.Constant == null &&
            !field.HasFieldMarshal &&
            field.Signature!.FieldType is CorLibTypeSignature fieldType &&
            fieldType.ElementType == element &&
            SignatureComparer.Default.Equals(
                descriptor.Signature,
                field.Signature);
    }

    /// <summary>
    /// Checks that the generated type exposes the native field only through one public instance
    /// property setter taking the resolved field type. The restore method requires this for both
    /// fields the adapter stores into.
    /// </summary>
    private static bool HasListViewMultiEditSetter(
        IFieldDescriptor source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver)
    {
        // The field mapping must belong to this type and have a pointer field, and the original
        // must be a writable instance field. The generated type must have no field under either
        // the original or the unmangled name.
        if (owner.TryGetFieldByUnityAssemblyField(source.Resolve()) is not { } field ||
            field.DeclaringType != owner ||
            field.PointerField == null ||
            field.OriginalField.DeclaringType != owner.OriginalType ||
            field.OriginalField.IsStatic ||
            field.OriginalField.IsInitOnly ||
            field.OriginalField.IsLiteral ||
            owner.NewType.Fields.Any(
                candidate => candidate.Name == source.Name ||
                    candidate.Name == field.UnmangledName))
        {
            return false;
        }
        // Properties are matched by unmangled name; a property without a setter yields null, which
        // fails the next check.
        var setMethods = owner.NewType.Properties
            .Where(property => property.Name == field.UnmangledName)
            .Select(property => property.SetMethod)
            .ToArray();
        // Exactly one candidate is allowed: declared on the new type, public, non-static,
        // non-virtual, non-abstract, non-generic and with a body.
        if (setMethods.Length != 1 ||
            setMethods[0] is not { } candidate ||
            candidate.DeclaringType != owner.NewType ||
            !candidate.IsPublic ||
            candidate.IsStatic ||
            candidate.IsVirtual ||
            candidate.IsAbstract ||
            candidate.CilMethodBody == null ||
            candidate.GenericParameters.Count != 0 ||
            !InteropDelegateContracts.HasStandardConvention(candidate.Signature))
        {
            return false;
        }
        // The expected setter shape is instance void taking the field type as resolved into the
        // interop module.
        return SignatureComparer.Default.Equals(
            candidate.Signature,
            MethodSignature.CreateInstance(
                imports.Module.CorLibTypeFactory.Void,
                resolver.Resolve(source.Signature!.FieldType)));
    }

    /// <summary>
    /// Returns false on any mismatch, leaving constructor unadded while entry keeps the contract
    /// rejection. On success, the constructor and a private initializer join the type, and the
    /// initializer's body is queued for translation.
    /// </summary>
    private bool TryRestoreMovieTextureConstructor(
        MethodDefinition source,
        MethodDefinition constructor,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        entry.Set(
            "signature-rejected",
            "native-movie-texture-constructor-contract",
            "MovieTexture requires its original private constructor and same-object native Texture initialization.");
        // constructor must be an empty, private, parameterless shell with the source's attributes.
        // The new type must be sealed with no instance fields, and its base must equal the
        // source's base after resolution.
        if (!InteropNativeMovieTextureType.IsPrepared(owner.OriginalType) ||
            !InteropNativeMovieTextureType.IsSourceConstructor(source) ||
            !IsReferenceConstructorDeclaration(constructor) ||
            constructor.Attributes != source.Attributes ||
            !constructor.IsPrivate ||
            constructor.Signature!.ParameterTypes.Count != 0 ||
            constructor.Parameters.Count != 0 ||
            constructor.CilMethodBody is not { } constructorBody ||
            constructorBody.Instructions.Count != 0 ||
            constructorBody.LocalVariables.Count != 0 ||
            constructorBody.ExceptionHandlers.Count != 0 ||
            !owner.NewType.IsSealed ||
            owner.NewType.Fields.Any(field => !field.IsStatic) ||
            !SignatureComparer.Default.Equals(
                resolver.Resolve(source.DeclaringType!.BaseType!.ToTypeSignature()),
                owner.NewType.BaseType?.ToTypeSignature()))
        {
            return false;
        }
        // The base constructor called by the source is read from the second instruction of the
        // source body and resolved to its definition.
        var textureCtor = ((IMethodDescriptor)
            source.CilMethodBody!.Instructions[1].Operand!).Resolve()!;
        // Looks up the interop context for UnityEngine.Texture in the core module; either lookup
        // may yield null, which the next check rejects.
        var textureType = owner.AssemblyContext.GlobalContext
            .TryGetAssemblyByName("UnityEngine.CoreModule")
            ?.TryGetTypeByName("UnityEngine.Texture");
        var baseMethod = textureType?.TryGetMethodByUnityAssemblyMethod(textureCtor);
        // The Texture context must have a class pointer and be the new type's base. It must map
        // the called constructor to a protected parameterless reference constructor with a method
        // info pointer and a generated void() body.
        if (textureType?.OriginalType == null ||
            textureType.ClassPointerFieldRef == null ||
            textureType.NewType != owner.NewType.BaseType?.Resolve() ||
            baseMethod?.NonGenericMethodInfoPointerField == null ||
            baseMethod.OriginalMethod.DeclaringType != textureType.OriginalType ||
            !IsReferenceConstructorDeclaration(baseMethod.OriginalMethod) ||
            !baseMethod.OriginalMethod.IsFamily ||
            baseMethod.NewMethod.DeclaringType != textureType.NewType ||
            baseMethod.NewMethod.CilMethodBody == null ||
            !SignatureComparer.Default.Equals(
                baseMethod.NewMethod.Signature,
                MethodSignature.CreateInstance(
                    imports.Module.CorLibTypeFactory.Void)))
        {
            return false;
        }
        // This is the signature of the pointer constructor: instance void(IntPtr).
        var pointerSignature = MethodSignature.CreateInstance(
            imports.Module.CorLibTypeFactory.Void,
            imports.Module.CorLibTypeFactory.IntPtr);
        // The existing IntPtr constructor must only forward its pointer to the base type's IntPtr
        // constructor (ldarg_0, ldarg_1, call, ret). The new constructor reuses it to bind the
        // allocated native object.
        var constructors = owner.NewType.Methods
            .Where(method => method.Name == ".ctor" &&
                SignatureComparer.Default.Equals(
                    method.Signature,
                    pointerSignature))
            .ToArray();
        if (constructors.Length != 1 ||
            !constructors[0].IsPublic ||
            !IsReferenceConstructorDeclaration(constructors[0]) ||
            constructors[0].CilMethodBody is not { } body ||
            body.LocalVariables.Count != 0 ||
            body.ExceptionHandlers.Count != 0 ||
            body.Instructions.Select(
                instruction => instruction.OpCode.Code).SequenceEqual([
                    CilCode.Ldarg_0,
                    CilCode.Ldarg_1,
                    CilCode.Call,
                    CilCode.Ret
                ]) == false ||
            body.Instructions[2].Operand is not IMethodDescriptor baseDescriptor ||
            baseDescriptor is MethodSpecification ||
            baseDescriptor.Name != ".ctor" ||
            !SignatureComparer.Default.Equals(
                baseDescriptor.DeclaringType,
                owner.NewType.BaseType) ||
            !SignatureComparer.Default.Equals(
                baseDescriptor.Signature,
                pointerSignature))
        {
            return false;
        }
        // Rejects a second run: an existing initializer, or any body or reference constructor
        // already recorded for source, stops here.
        if (owner.NewType.Methods.Any(
            method => method.Name == "__InitializeMovieTexture_06000147") ||
            owner.TryGetRestoredBody(source) != null ||
            owner.TryGetRestoredReferenceConstructor(source) != null)
        {
            return false;
        }
        // A private void() helper that will receive the translated source constructor body; it
        // stays empty until the pending entry is processed.
        var initializer = new MethodDefinition(
            "__InitializeMovieTexture_06000147",
            MethodAttributes.Private |
            MethodAttributes.HideBySig,
            MethodSignature.CreateInstance(
                imports.Module.CorLibTypeFactory.Void))
        {
            CilMethodBody = new CilMethodBody()
        };
        // Registration precedes filling the body; constructorBody is constructor's own body
        // object, so the instructions added below still land in the registered method.
        owner.NewType.Methods.Add(constructor);
        owner.NewType.Methods.Add(initializer);
        owner.AddRestoredReferenceConstructor(source, constructor, initializer);
        owner.AddRestoredBody(source, constructor);
        referenceConstructorBodies.Add(constructor, initializer);
        // Unlike the multi-edit adapter, this body is translated later from source, and entry
        // remains body-pending until then.
        pendingBodies.Add((source, initializer, owner, imports, entry));
        entry.Set("body-pending", null, null);
        var constructorInstructions = constructorBody.Instructions;
        // Allocates a native object from the class pointer via il2cpp_object_new and passes the
        // returned pointer to this type's IntPtr constructor on this. It then calls the
        // initializer on the same object, so the source constructor's logic runs against the new
        // native instance.
        constructorInstructions.Add(CilOpCodes.Ldarg_0);
        constructorInstructions.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef);
        constructorInstructions.Add(
            CilOpCodes.Call,
            (IMethodDescriptor)imports.IL2CPP_il2cpp_object_new.Value);
        constructorInstructions.Add(
            CilOpCodes.Call,
            imports.Module.DefaultImporter.ImportMethod(constructors[0]));
        constructorInstructions.Add(CilOpCodes.Ldarg_0);
        constructorInstructions.Add(CilOpCodes.Call, initializer);
        constructorInstructions.Add(CilOpCodes.Ret);
        return true;
    }
}
