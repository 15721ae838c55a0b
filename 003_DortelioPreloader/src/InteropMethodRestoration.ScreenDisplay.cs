/*
 * Restores two internal-call methods of UnityEngine.Screen as generated IL adapters on the
 * rewritten Screen type. One fills a DisplayInfo out-parameter. The other takes a DisplayInfo and
 * a by-ref Vector2Int and returns an AsyncOperation. TryRestoreScreenDisplay first checks that the
 * declaration, the owning type and each involved struct match an exact shape, using
 * TryGetScreenFields to compare struct fields by name, order and type. It then pairs every leaf
 * value of DisplayInfo, reached through nested struct fields, with a NativeScreenInfo field and
 * emits field-by-field copies around a call to InteropScreenSupport.Read or Move.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using SignatureComparer = AsmResolver.DotNet.Signatures.SignatureComparer;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Returns false only when the method is not one of the two handled Screen declarations, so
    /// other restorers can try it. Every other path returns true, and the entry's status tells
    /// whether an adapter was built.
    /// </summary>
    private static bool TryRestoreScreenDisplay(MethodDefinition source, InteropTypeContext owner,
        InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
    {
        if (source.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule"
            || source.DeclaringType!.FullName != "UnityEngine.Screen"
            || (string?)source.Name is not ("GetMainWindowDisplayInfo_Injected" or "MoveMainWindowImpl_Injected"))
        {
            return false;
        }

        // The rejected status is written before any check, so each later early return leaves it in
        // place; only the success path at the end overwrites it.
        entry.Set("signature-rejected", "screen-display-contract",
            "Display access requires the matched injected declarations, native Screen identity and exact field conversions.");
        // read picks the direction: true for the out-parameter reader, false for the mover.
        bool read = source.Name == "GetMainWindowDisplayInfo_Injected";
        // Pins the declaration to one module identity and metadata token, to the private static
        // internal-call shape with no body or generics, and to the expected parameter counts and
        // in/out flags. The owning Screen type must also exist on both the original and rewritten
        // sides as a non-generic class, and the resolver must map Screen onto the rewritten type.
        if (source.DeclaringModule.Mvid != new Guid("9B3C2D40-4437-435A-8A05-E8AE563B270C")
            || source.MetadataToken.ToInt32() != unchecked((int)(read ? 0x0600093Eu : 0x0600093Fu))
            || source.Attributes != (MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig)
            || source.ImplAttributes != MethodImplAttributes.InternalCall
            || source.HasMethodBody || source.GenericParameters.Count != 0
            || source.Signature!.HasThis || source.Signature.GenericParameterCount != 0
            || !InteropDelegateContracts.HasStandardConvention(source.Signature)
            || source.Parameters.Count != (read ? 1 : 2) || source.Signature.ParameterTypes.Count != source.Parameters.Count
            || source.Parameters[0].Definition?.Attributes != (read ? ParameterAttributes.Out : ParameterAttributes.In)
            || !read && source.Parameters[1].Definition?.Attributes != default(ParameterAttributes)
            || source.Signature.ParameterTypes[0] is not ByReferenceTypeSignature displayParameter
            || displayParameter.BaseType.Resolve() is not { FullName: "UnityEngine.DisplayInfo" } displayType
            || displayType.DeclaringModule != source.DeclaringModule
            || owner.OriginalType is null || owner.ClassPointerFieldRef is null
            || owner.OriginalType.FullName != source.DeclaringType.FullName
            || owner.OriginalType.IsValueType || owner.OriginalType.IsInterface
            || owner.OriginalType.GenericParameters.Count != 0
            || owner.OriginalType.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule"
            || owner.NewType.FullName != source.DeclaringType.FullName
            || owner.NewType.DeclaringModule != imports.Module
            || owner.NewType.IsValueType || owner.NewType.IsInterface
            || owner.NewType.GenericParameters.Count != 0
            || resolver.ResolveRaw(source.DeclaringType.ToTypeSignature(), true)?.Resolve() != owner.NewType)
        {
            return true;
        }

        InteropRewriteContext context = owner.AssemblyContext.GlobalContext;
        // nativeDisplay may be null; TryGetScreenFields then rejects.
        InteropTypeContext? nativeDisplay = context.TryGetTypeByName("UnityEngine.CoreModule", displayType.FullName);
        // DisplayInfo is checked with restored set to true, so its rewritten form must be a
        // managed auto-layout struct with no native class pointer. The order listed here fixes the
        // indexes used below: 3 is refreshRate and 4 is workArea.
        if (!TryGetScreenFields(displayType, nativeDisplay, resolver, true,
                ["handle", "width", "height", "refreshRate", "workArea", "name"],
                ["System.UInt64", "System.Int32", "System.Int32", "UnityEngine.RefreshRate", "UnityEngine.RectInt", "System.String"],
                out FieldDefinition[]? displayFields))
        {
            return true;
        }
        // Indexes 3 and 4 are valid because the call above has just confirmed six fields in this
        // order.
        TypeDefinition? refreshSource = displayType.Fields[3].Signature!.FieldType.Resolve();
        TypeDefinition? workArea = displayType.Fields[4].Signature!.FieldType.Resolve();
        // The nested RefreshRate and RectInt must come from the same module and be native-backed
        // blittable structs (restored false).
        if (refreshSource?.DeclaringModule != source.DeclaringModule || workArea?.DeclaringModule != source.DeclaringModule
            || !TryGetScreenFields(refreshSource!, context.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.RefreshRate"),
                resolver, false, ["numerator", "denominator"], ["System.UInt32", "System.UInt32"], out FieldDefinition[]? refreshFields)
            || !TryGetScreenFields(workArea!, context.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.RectInt"), resolver, false,
                ["m_XMin", "m_YMin", "m_Width", "m_Height"], ["System.Int32", "System.Int32", "System.Int32", "System.Int32"],
                out FieldDefinition[]? workFields))
        {
            return true;
        }
        // Stays null on the read path; only the mover fills it.
        FieldDefinition[]? vectorFields = null;
        if (read)
        {
            // The reader must return void, since the adapter writes its result through the out
            // parameter.
            if (source.Signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void })
                return true;
        }
        else
        {
            InteropTypeContext? asyncOperation = context.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.AsyncOperation");
            // The mover's AsyncOperation return must be a non-generic class known on both sides,
            // whose rewritten type lives in the output module and is what the resolver maps the
            // return to. Its second parameter must be a by-ref Vector2Int whose two int fields
            // pass TryGetScreenFields.
            if (!(source.Signature.ReturnType.FullName == "UnityEngine.AsyncOperation"
                && source.Signature.ReturnType.Resolve()?.DeclaringModule == source.DeclaringModule
                && asyncOperation?.OriginalType is not null && asyncOperation.ClassPointerFieldRef is not null
                && asyncOperation.OriginalType.FullName == "UnityEngine.AsyncOperation"
                && !asyncOperation.OriginalType.IsValueType && !asyncOperation.OriginalType.IsInterface
                && asyncOperation.OriginalType.GenericParameters.Count == 0
                && !asyncOperation.NewType.IsValueType && !asyncOperation.NewType.IsInterface
                && asyncOperation.NewType.GenericParameters.Count == 0
                && asyncOperation.NewType.DeclaringModule == imports.Module
                && resolver.ResolveRaw(source.Signature.ReturnType, true)?.Resolve() == asyncOperation.NewType
                && source.Signature.ParameterTypes[1] is ByReferenceTypeSignature vectorOut
                && vectorOut.BaseType.Resolve() is { FullName: "UnityEngine.Vector2Int" } vectorType
                && vectorType.DeclaringModule == source.DeclaringModule
                && TryGetScreenFields(vectorType, context.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.Vector2Int"), resolver,
                    false, ["m_X", "m_Y"], ["System.Int32", "System.Int32"], out vectorFields)))
            {
                return true;
            }
        }

        // Every signature type is mapped to its rewritten form; one unresolvable type rejects the
        // whole method.
        TypeSignature? returnSignature = resolver.Resolve(source.Signature.ReturnType);
        TypeSignature?[] parameterSignatures = [..source.Signature.ParameterTypes.Select(parameter => resolver.Resolve(parameter))];
        if (returnSignature is null || parameterSignatures.Any(parameter => parameter is null))
            return true;
        MethodSignature directSignature = MethodSignature.CreateStatic(returnSignature, parameterSignatures!);
        // If the rewritten Screen already has a method with this name and the fully mapped
        // signature, no second adapter is added.
        if (owner.NewType.Methods.Any(method => method.Name == source.Name
            && SignatureComparer.Default.Equals(method.Signature, directSignature)))
        {
            return true;
        }
        // The adapter starts with only its return type. The loop below appends the parameters with
        // their source names and flags, so the out and in markers carry over.
        MethodDefinition adapter = new(source.Name, MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig,
            MethodSignature.CreateStatic(returnSignature))
        {
            ImplAttributes = MethodImplAttributes.IL,
            CilMethodBody = new CilMethodBody { InitializeLocals = true }
        };
        for (int parameter = 0; parameter < parameterSignatures!.Length; parameter++)
            InteropMethodDeclarations.AddParameter(adapter, parameterSignatures[parameter]!, source.Parameters[parameter].Name, source.Parameters[parameter].Definition!.Attributes);

        // Each row is a path to one leaf value of DisplayInfo: every entry but the last is a
        // struct field whose address is taken, and the last is the field read or written. Rows
        // line up by index with nativeNames; row 7, [workArea, m_Width], pairs with WorkWidth.
        FieldDefinition[][] pairs =
            [[displayFields[0]], [displayFields[1]], [displayFields[2]], [displayFields[3], refreshFields[0]],
                [displayFields[3], refreshFields[1]], [displayFields[4], workFields[0]], [displayFields[4], workFields[1]],
                [displayFields[4], workFields[2]], [displayFields[4], workFields[3]], [displayFields[5]]];
        string[] nativeNames = ["Handle", "Width", "Height", "RefreshNumerator", "RefreshDenominator", "WorkX", "WorkY", "WorkWidth", "WorkHeight", "Name"];
        ReferenceImporter importer = imports.Module.DefaultImporter!;
        // Each NativeScreenInfo field is found by name through reflection and imported into the
        // output module.
        MemberReference[] nativeMembers = [.. nativeNames.Select(name => (MemberReference)importer.ImportField(typeof(Il2CppInterop.Runtime.Injection.NativeScreenInfo).GetField(name)!))];
        // Each leaf field's type must equal its native field's type exactly, so every copy below
        // is a plain load and store with no conversion.
        for (int pair = 0; pair < pairs.Length; pair++)
        {
            if (nativeMembers[pair].Signature is not FieldSignature nativeField
                || !SignatureComparer.Default.Equals(pairs[pair][^1].Signature!.FieldType, nativeField.FieldType))
                return true;
        }
        // One NativeScreenInfo local serves as the staging buffer in both directions.
        CilLocalVariable nativeLocal = new(importer.ImportTypeSignature(typeof(Il2CppInterop.Runtime.Injection.NativeScreenInfo)));
        adapter.CilMethodBody!.LocalVariables.Add(nativeLocal);
        CilInstructionCollection instructions = adapter.CilMethodBody.Instructions;
        if (read)
        {
            // A local of the rewritten DisplayInfo type is filled field by field, then copied to
            // the out parameter in one store.
            CilLocalVariable destination = new(nativeDisplay!.NewType.ToTypeSignature());
            adapter.CilMethodBody.LocalVariables.Add(destination);
            // Read's result is stored in the native local so its fields can be loaded by address
            // in the loop.
            instructions.Add(CilOpCodes.Call, importer.ImportMethod(typeof(InteropScreenSupport).GetMethod("Read")!));
            instructions.Add(CilOpCodes.Stloc, nativeLocal);
            for (int pair = 0; pair < pairs.Length; pair++)
            {
                // For the refresh numerator row this emits: ldloca destination, ldflda
                // refreshRate, ldloca native, ldfld RefreshNumerator, stfld numerator.
                instructions.Add(CilOpCodes.Ldloca, destination);
                foreach (FieldDefinition field in pairs[pair].SkipLast(1)) instructions.Add(CilOpCodes.Ldflda, field);
                instructions.Add(CilOpCodes.Ldloca, nativeLocal);
                instructions.Add(CilOpCodes.Ldfld, nativeMembers[pair]);
                instructions.Add(CilOpCodes.Stfld, pairs[pair][^1]);
            }
            // Argument 0 is the out DisplayInfo reference; stobj copies the whole filled local
            // into it.
            instructions.Add(CilOpCodes.Ldarg_0);
            instructions.Add(CilOpCodes.Ldloc, destination);
            instructions.Add(CilOpCodes.Stobj, nativeDisplay.NewType);
        }
        else
        {
            // The mover copies the other way: each leaf is read from the caller's DisplayInfo
            // through argument 0 and stored into the native local.
            for (int pair = 0; pair < pairs.Length; pair++)
            {
                instructions.Add(CilOpCodes.Ldloca, nativeLocal);
                instructions.Add(CilOpCodes.Ldarg_0);
                foreach (FieldDefinition field in pairs[pair].SkipLast(1)) instructions.Add(CilOpCodes.Ldflda, field);
                instructions.Add(CilOpCodes.Ldfld, pairs[pair][^1]);
                instructions.Add(CilOpCodes.Stfld, nativeMembers[pair]);
            }
            // Pushes the native struct value, then m_X and m_Y read through the Vector2Int
            // reference in argument 1, as Move's arguments.
            instructions.Add(CilOpCodes.Ldloc, nativeLocal);
            foreach (FieldDefinition field in vectorFields!)
            {
                instructions.Add(CilOpCodes.Ldarg_1);
                instructions.Add(CilOpCodes.Ldfld, field);
            }
            // Move is instantiated with the rewritten AsyncOperation type, so its result matches
            // the adapter's return type without conversion.
            instructions.Add(CilOpCodes.Call, ((IMethodDefOrRef)importer.ImportMethod(typeof(InteropScreenSupport).GetMethod("Move")!))
                .MakeGenericInstanceMethod(returnSignature));
        }
        instructions.Add(CilOpCodes.Ret);
        // The adapter is added to the rewritten type and recorded as the managed replacement for
        // the source method before the success status is written.
        owner.NewType.Methods.Add(adapter);
        owner.AddRestoredManagedMethod(source, adapter);
        entry.Set("native-screen-display-adapter", null, "Field-wise DisplayInfo conversion with protected native calls; no native identity or layout cast for the restored value.");
        return true;
    }

    /// <summary>
    /// Checks that a source struct and its rewritten counterpart have exactly the listed instance
    /// fields, in this order and with these types. On success it returns the rewritten type's
    /// instance fields in that order.
    /// </summary>
    private static bool TryGetScreenFields(TypeDefinition source, InteropTypeContext? target, InteropUnstripTypeResolver resolver,
        bool restored, string[] names, string[] types, out FieldDefinition[] fields)
    {
        // fields holds a usable array only when true is returned.
        fields = null!;
        // The source must be a top-level, non-generic sequential struct with no explicit packing
        // or size and as many fields as names. Static fields count here, so the loop below rules
        // them out. The resolver must map it onto the target's rewritten CoreModule type.
        if (source is null || target is null || !source.IsValueType || source.IsEnum || !source.IsSequentialLayout
            || source.GenericParameters.Count != 0 || source.DeclaringType is not null || source.ClassLayout is not null
            || source.Fields.Count != names.Length || target.NewType.FullName != source.FullName
            || !target.NewType.IsValueType || target.NewType.IsEnum
            || target.NewType.GenericParameters.Count != 0 || target.NewType.DeclaringType is not null
            || target.NewType.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule"
            || resolver.ResolveRaw(source.ToTypeSignature(), true)?.Resolve() != target.NewType)
        {
            return false;
        }
        // restored true demands a type rebuilt as managed code: no original native type, no class
        // pointer, and auto layout. restored false demands a native-backed blittable struct whose
        // original is a CoreModule value type of the same name.
        if (restored ? target.OriginalType is not null || target.ClassPointerFieldRef is not null || !target.NewType.IsAutoLayout
            : target.OriginalType is null || target.ClassPointerFieldRef is null
                || target.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.BlittableStruct
                || target.OriginalType.FullName != source.FullName || !target.OriginalType.IsValueType
                || target.OriginalType.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule")
        {
            return false;
        }
        // Instance fields of the rewritten type are taken in declaration order and compared
        // position by position with the source fields.
        fields = [.. target.NewType.Fields.Where(field => !field.IsStatic)];
        if (fields.Length != names.Length) return false;
        for (int index = 0; index < names.Length; index++)
        {
            FieldDefinition sourceField = source.Fields[index], targetField = fields[index];
            // Each position must carry the expected name on both sides and the expected source
            // type. Explicit offsets, marshalling and RVA data are rejected, and the target field
            // must be public and writable so the emitted stfld instructions can assign it.
            if (sourceField.Name != names[index] || sourceField.IsStatic || sourceField.Signature?.FieldType.FullName != types[index]
                || sourceField.FieldOffset is not null || sourceField.HasFieldMarshal || sourceField.FieldRva is not null
                || targetField.Name != names[index] || !targetField.IsPublic || targetField.IsInitOnly
                || targetField.HasFieldMarshal || targetField.FieldRva is not null
                || !SignatureComparer.Default.Equals(targetField.Signature?.FieldType, resolver.Resolve(sourceField.Signature!.FieldType)))
            {
                return false;
            }
        }
        return true;
    }
}
