/*
 * Decides whether one specific UnityWebRequest constructor from the Unity module can be paired
 * with the generated interop type's pointer constructor, and returns that constructor only when
 * every check passes. TryGetPointerConstructor drives the work: it pins the source type by module
 * MVID, metadata tokens and attributes, then checks the original and generated types held by
 * InteropTypeContext, the native-backed setters and cleanup methods, and finally the exact IL of
 * both constructors. HasFields and HasCleanup check the field table and the finalize/dispose
 * chain. HasNativeMethod confirms that a source method maps to a generated method with a matching
 * resolved signature. Any mismatch yields false with no output.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// Holds no state; each helper returns false at the first mismatch, so callers get either a fully
/// verified constructor or nothing.
/// </summary>
internal static class InteropWebRequestConstruction
{
    /// <summary>
    /// The assembly name and the type full name must both match before any token-based check is
    /// applied.
    /// </summary>
    private const string ModuleName = "UnityEngine.UnityWebRequestModule";
    private const string OwnerName = "UnityEngine.Networking.UnityWebRequest";

    /// <summary>
    /// Requires both the full name and the declaring assembly name. A null type fails the first
    /// comparison, so the module is never touched.
    /// </summary>
    internal static bool IsOwner(TypeDefinition? type)
        => type?.FullName == OwnerName && type.DeclaringModule!.Assembly!.Name == ModuleName;

    /// <summary>
    /// Returns true and sets pointerConstructor only when the source constructor, its declaring
    /// type, the helpers it calls and the generated type all match the expected shape. On any
    /// failure the out value stays null.
    /// </summary>
    internal static bool TryGetPointerConstructor(
        MethodDefinition source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        out MethodDefinition? pointerConstructor)
    {
        // Cleared first, so every early return leaves null.
        pointerConstructor = null;
        var type = source?.DeclaringType!;
        // Maps the three accepted constructor tokens to a kind that is also the expected parameter
        // count: 0 takes nothing, 1 takes a Uri, and 2 takes a Uri and a string, as checked below.
        // Any other method, or a null source (token 0), gives -1 and is rejected.
        int kind = (source?.MetadataToken.ToInt32() ?? 0) switch
        {
            0x06000091 => 0,
            0x06000093 => 1,
            0x06000095 => 2,
            _ => -1,
        };
        // The source type must come from the module with this MVID and sit at a fixed type token.
        // It must be a public, non-nested, non-generic class deriving from System.Object whose
        // only interface is IDisposable. The constructor must be a public void instance
        // constructor without locals-init, locals or handlers. Every parameter needs a definition
        // row with no flags, default value or marshalling.
        if (kind < 0 || !IsOwner(type) || type.DeclaringModule!.Mvid != Guid.Parse("e3e15492-8f90-4bae-ba37-bfac955d6ba2") ||
            type.MetadataToken.ToInt32() != 0x0200000E ||
            type.Attributes != (TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.BeforeFieldInit) ||
            type.DeclaringType is not null || type.GenericParameters.Count != 0 || type.ClassLayout is not null ||
            !IsSystemType(type.BaseType, "System.Object") || type.Interfaces.Count != 1 ||
            !IsSystemType(type.Interfaces[0].Interface, "System.IDisposable") ||
            !HasSourceMethod(source!, ".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName,
                kind, compilerGenerated: false) || source!.Signature!.ReturnType.ElementType != ElementType.Void ||
            !HasSimpleBody(source) || source.CilMethodBody!.InitializeLocals ||
            (kind > 0 && !IsSystemType(source.Signature.ParameterTypes[0].ToTypeDefOrRef(), "System.Uri")) ||
            (kind == 2 && source.Signature.ParameterTypes[1] is not CorLibTypeSignature { ElementType: ElementType.String }) ||
            source.Parameters.Any(parameter =>
            {
                // A parameter with no definition row is rejected along with any flagged one.
                var definition = parameter.Definition;
                return definition is null ||
                       definition.Attributes != 0 ||
                       definition.Constant is not null ||
                       definition.MarshalDescriptor is not null;
            }))
            return false;

        var sourceOwner = owner.OriginalType;
        // OriginalType must agree with the source type in name, attributes, base and interface.
        // NewType must be a non-sealed, non-abstract, non-generic reference type in the imports
        // module deriving from Il2CppSystem.Object. The resolver must map the source type back to
        // NewType, and the source constructor must not already be mapped to a method.
        if (sourceOwner is null || sourceOwner.IsValueType || sourceOwner.IsInterface ||
            sourceOwner.IsAbstract || sourceOwner.IsSealed || !IsOwner(sourceOwner) ||
            sourceOwner.Attributes != type.Attributes || sourceOwner.DeclaringType is not null ||
            sourceOwner.GenericParameters.Count != 0 || sourceOwner.BaseType?.FullName != "System.Object" ||
            sourceOwner.Interfaces.Count != 1 || sourceOwner.Interfaces[0].Interface?.FullName != "System.IDisposable" ||
            owner.ClassPointerFieldRef is null || owner.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.ReferenceType ||
            owner.NewType.FullName != OwnerName || owner.NewType.DeclaringType is not null ||
            owner.NewType.IsSealed || owner.NewType.IsValueType || owner.NewType.IsInterface ||
            owner.NewType.IsAbstract || owner.NewType.GenericParameters.Count != 0 ||
            !ReferenceEquals(owner.NewType.DeclaringModule, imports.Module) ||
            owner.NewType.BaseType?.FullName != "Il2CppSystem.Object" ||
            resolver.ResolveRaw(type.ToTypeSignature(), true)?.Resolve() != owner.NewType ||
            owner.TryGetMethodByUnityAssemblyMethod(source) is not null) return false;

        // The helper methods are found by fixed method tokens. HasSourceMethod returns false for
        // null, and the `||` chain stops there, so each lookup marked with ! is tested before its
        // signature is read.
        var factory = type.DeclaringModule!.CorLibTypeFactory;
        var create = FindMethod(type, 0x0600008D);
        var defaults = FindMethod(type, 0x06000090)!;
        var uri = FindMethod(type, 0x060000B0)!;
        var method = FindMethod(type, 0x060000A6)!;
        // Create must be a parameterless static internal call returning IntPtr with no body.
        // InternalSetDefaults, set_uri and set_method must be plain IL instance methods with the
        // stated parameter types and void returns, each with a native-backed generated
        // counterpart.
        if (create is null || create.Name != "Create" ||
            create.Attributes != (MethodAttributes.Assembly | MethodAttributes.Static | MethodAttributes.HideBySig) ||
            create.ImplAttributes != MethodImplAttributes.InternalCall || create.CilMethodBody is not null ||
            create.GenericParameters.Count != 0 || create.CustomAttributes.Count != 0 ||
            !SignatureComparer.Default.Equals(create.Signature, MethodSignature.CreateStatic(factory.IntPtr)) ||
            !HasSourceMethod(defaults, "InternalSetDefaults", MethodAttributes.Private, 0) || !HasSimpleBody(defaults) ||
            !HasSourceMethod(uri, "set_uri", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, 1) ||
            !IsSystemType(uri.Signature!.ParameterTypes[0].ToTypeDefOrRef(), "System.Uri") ||
            !HasSourceMethod(method, "set_method", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, 1) ||
            method.Signature!.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.String } ||
            defaults.Signature!.ReturnType.ElementType != ElementType.Void ||
            uri.Signature.ReturnType.ElementType != ElementType.Void ||
            method.Signature.ReturnType.ElementType != ElementType.Void ||
            !HasNativeMethod(defaults, owner, resolver) || !HasNativeMethod(uri, owner, resolver) ||
            !HasNativeMethod(method, owner, resolver) || !HasFields(type, owner, resolver) ||
            !HasCleanup(type, owner, resolver))
            return false;

        // For constructors that take a Uri, that parameter must resolve to the reference type
        // Il2CppSystem.Uri, and the reference must itself resolve to a definition.
        if (kind > 0 && (resolver.Resolve(source.Signature.ParameterTypes[0]) is not TypeDefOrRefSignature
            {
                IsValueType: false,
                FullName: "Il2CppSystem.Uri",
            } newUriType ||
            newUriType.Resolve() is null))
            return false;

        // Nops are dropped, so InternalSetDefaults must be exactly three setter calls, each
        // passing true, followed by ret.
        var flags = WithoutNops(defaults);
        if (!HasOpcodes(flags, CilCode.Ldarg_0, CilCode.Ldc_I4_1, CilCode.Call,
                CilCode.Ldarg_0, CilCode.Ldc_I4_1, CilCode.Call,
                CilCode.Ldarg_0, CilCode.Ldc_I4_1, CilCode.Call, CilCode.Ret))
            return false;
        // Tokens and names are paired by index, and the setter at index i must be the call at
        // flags[i * 3 + 2]. For example, the third setter (index 2) is the call at position 8 of
        // the nop-free body.
        var fields = new[] { 0x06000087, 0x06000089, 0x06000085 };
        var properties = new[] { "set_disposeDownloadHandlerOnDispose", "set_disposeUploadHandlerOnDispose", "set_disposeCertificateHandlerOnDispose" };
        for (int index = 0; index < fields.Length; index++)
        {
            var setter = FindMethod(type, fields[index]);
            // Each setter must be a compiler-generated setter taking one bool and returning void,
            // with a native-backed generated method.
            if (!HasSourceMethod(setter, properties[index], MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, 1,
                    compilerGenerated: true) ||
                !SignatureComparer.Default.Equals(setter!.Signature, MethodSignature.CreateInstance(factory.Void, factory.Boolean)) ||
                !Calls(flags[index * 3 + 2], setter) || !HasNativeMethod(setter, owner, resolver))
                return false;
        }

        // Here the body is compared with its nops kept, because the byte offsets checked below
        // depend on them.
        var constructor = source.CilMethodBody!.Instructions;
        // tail is shared by every kind: it stores the result of Create into a field and then calls
        // InternalSetDefaults. specific adds a set_uri call for kind 1, plus a set_method call for
        // kind 2.
        var tail = new[] { CilCode.Nop, CilCode.Nop, CilCode.Ldarg_0, CilCode.Call, CilCode.Stfld, CilCode.Ldarg_0, CilCode.Call, CilCode.Nop };
        var specific = kind switch
        {
            0 => new[] { CilCode.Ret },
            1 => new[] { CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Call, CilCode.Nop, CilCode.Ret },
            _ => new[] { CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Call, CilCode.Nop, CilCode.Ldarg_0, CilCode.Ldarg_2, CilCode.Call, CilCode.Nop, CilCode.Ret },
        };
        // Indexes refer to the full sequence. For kind 2, the base call is at 1, Create at 5, the
        // field store at 6, InternalSetDefaults at 8, set_uri at 12 and set_method at 16. The
        // stored field must resolve to the first declared field and share its signature. Fixed
        // byte offsets pin the exact encoding of these instructions.
        if (!constructor.Select(instruction => instruction.OpCode.Code).SequenceEqual([CilCode.Ldarg_0, CilCode.Call, .. tail, .. specific]) ||
            !CallsSystem(constructor[1], "System.Object", ".ctor", hasThis: true, factory.Void) ||
            !Calls(constructor[5], create) || constructor[6].Operand is not IFieldDescriptor createdField ||
            ReferenceEquals(createdField.Resolve(), type.Fields[0]) == false ||
            !SignatureComparer.Default.Equals(createdField.Signature, type.Fields[0].Signature) ||
            constructor[6].Offset != 14 || constructor[7].Offset != 19 ||
            !Calls(constructor[8], defaults) ||
            (kind > 0 && (!Calls(constructor[12], uri) || constructor[12].Offset != 28)) ||
            (kind == 2 && (!Calls(constructor[16], method) || constructor[16].Offset != 36)))
            return false;

        // The expected .ctor(IntPtr) signature is built from the imports module's corlib types,
        // and exactly one constructor of NewType must match it.
        var signature = MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr);
        var candidates = owner.NewType.Methods.Where(candidate => candidate.Name == ".ctor" &&
            SignatureComparer.Default.Equals(candidate.Signature, signature)).ToArray();
        // The single candidate must be a public, non-virtual, non-abstract IL instance constructor
        // with no generics, locals or handlers.
        if (candidates.Length != 1 || candidates[0] is not
            {
                IsPublic: true,
                IsStatic: false,
                IsVirtual: false,
                IsAbstract: false,
                IsConstructor: true,
                IsPInvokeImpl: false,
                ImplAttributes: MethodImplAttributes.IL,
                GenericParameters.Count: 0,
            } pointerConstructorCandidate || !HasSimpleBody(pointerConstructorCandidate))
            return false;

        // Its nop-free body must only forward the pointer argument to the base type's
        // .ctor(IntPtr) and return. A generic method instantiation as the target is rejected.
        var exposed = WithoutNops(candidates[0]);
        if (!HasOpcodes(exposed, CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Call, CilCode.Ret) ||
            exposed[2].Operand is not IMethodDescriptor baseConstructor || baseConstructor is MethodSpecification ||
            baseConstructor.Name != ".ctor" ||
            !SignatureComparer.Default.Equals(baseConstructor.DeclaringType, owner.NewType.BaseType) ||
            !SignatureComparer.Default.Equals(baseConstructor.Signature, signature))
            return false;

        // Reached only after every check above, so a non-null result implies the full match.
        pointerConstructor = pointerConstructorCandidate;
        return true;
    }

    /// <summary>
    /// Checks all fourteen fields of the source type, in order, against fixed tokens, names,
    /// attributes and types. Each must have exactly one same-named counterpart in the original
    /// type. Non-literal fields must also be mapped to a pointer field in the context and must not
    /// already appear by name in the generated type.
    /// </summary>
    private static bool HasFields(TypeDefinition source, InteropTypeContext owner, InteropUnstripTypeResolver resolver)
    {
        // Index groups: 0 to 4 are instance fields with interop types, 5 to 10 are public string
        // constants, and 11 to 13 are private bool backing fields.
        var fields = new[]
        {
            "m_Ptr", "m_DownloadHandler", "m_UploadHandler", "m_CertificateHandler", "m_Uri",
            "kHttpVerbGET", "kHttpVerbHEAD", "kHttpVerbPOST", "kHttpVerbPUT", "kHttpVerbCREATE", "kHttpVerbDELETE",
            "<disposeCertificateHandlerOnDispose>k__BackingField",
            "<disposeDownloadHandlerOnDispose>k__BackingField", "<disposeUploadHandlerOnDispose>k__BackingField",
        };
        var interopTypes = new[]
        {
            "System.IntPtr", "UnityEngine.Networking.DownloadHandler",
            "UnityEngine.Networking.UploadHandler", "UnityEngine.Networking.CertificateHandler", "System.Uri",
        };
        // Both types must have exactly fourteen fields, so the loop covers the whole source table.
        if (source.Fields.Count != 14 || owner.OriginalType!.Fields.Count != 14)
            return false;
        for (int index = 0; index < fields.Length; index++)
        {
            var field = source.Fields[index];
            // The expected attributes follow the index groups. For example, index 7 must be Public
            // | Static | Literal | HasDefault, index 2 must be Assembly | NotSerialized, and index
            // 12 must be Private.
            bool literal = index >= 5 && index <= 10;
            var attributes = literal ? FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault :
                index < 5 ? FieldAttributes.Assembly | FieldAttributes.NotSerialized : FieldAttributes.Private;
            // Tokens must run consecutively from the first field token, which fixes the metadata
            // order. Only constants may carry a default value. The type name comes from
            // interopTypes for indexes 0 to 4 and is otherwise string or bool.
            if (field.MetadataToken.ToInt32() != 0x04000024 + index || field.Name != fields[index] ||
                field.Attributes != attributes || field.Signature is null || field.Signature.HasThis || field.FieldRva is not null ||
                field.FieldOffset is not null || field.HasFieldMarshal || field.MarshalDescriptor is not null ||
                (literal ? field.Constant is null : field.Constant is not null) ||
                field.Signature.FieldType.FullName != (index < 5 ? interopTypes[index] : literal ? "System.String" : "System.Boolean"))
                return false;
            bool generated = field.CustomAttributes.Any(static attribute =>
                attribute.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.CompilerGeneratedAttribute");
            bool browsable = field.CustomAttributes.Any(static attribute =>
                attribute.Constructor?.DeclaringType?.FullName == "System.Diagnostics.DebuggerBrowsableAttribute");
            // Backing fields need exactly the CompilerGenerated and DebuggerBrowsable attributes,
            // and all other fields need none.
            if ((index >= 11 && (field.CustomAttributes.Count != 2 || !generated || !browsable)) ||
                (index < 11 && field.CustomAttributes.Count != 0))
                return false;
            // The original field is matched by name, not by position; zero or several matches
            // fail.
            var original = owner.OriginalType.Fields.Where(candidate => candidate.Name == field.Name).ToArray();
            if (original.Length != 1 || original[0].Attributes != attributes ||
                original[0].Signature?.FieldType.FullName != field.Signature.FieldType.FullName)
                return false;
            // Literal fields have no per-instance storage to map, so only the non-literal ones are
            // checked against the context.
            if (!literal)
            {
                var mapped = owner.TryGetFieldByUnityAssemblyField(field);
                // The mapping must belong to this context, point to the same original field and
                // have a pointer field. Neither the source name nor the unmangled name may already
                // be a field of the generated type, and the field type must resolve.
                if (mapped?.PointerField is null || !ReferenceEquals(mapped.DeclaringType, owner) ||
                    !ReferenceEquals(mapped.OriginalField, original[0]) || owner.NewType.Fields.Any(candidate => candidate.Name == field.Name || candidate.Name == mapped.UnmangledName) ||
                    resolver.Resolve(field.Signature.FieldType) is null)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Finalize and Dispose must each call DisposeHandlers and then InternalDestroy. Finalize does
    /// so inside a try/finally that ends with the base Finalize, and Dispose ends with
    /// GC.SuppressFinalize. InternalDestroy must release the handle only when it is non-zero, and
    /// DisposeHandlers must make its calls in a fixed order. Each source method involved needs a
    /// native-backed generated method.
    /// </summary>
    private static bool HasCleanup(TypeDefinition type, InteropTypeContext owner, InteropUnstripTypeResolver resolver)
    {
        var destroy = FindMethod(type, 0x0600008F)!;
        var finalize = FindMethod(type, 0x06000098)!;
        var dispose = FindMethod(type, 0x06000099)!;
        var disposeHandlers = FindMethod(type, 0x0600009A)!;
        var methods = new[] { destroy, finalize, dispose, disposeHandlers };
        // The mapped Finalize must also be virtual in the original type and be its only instance
        // Finalize.
        if (!HasSourceMethod(destroy, "InternalDestroy", MethodAttributes.Assembly, 0) ||
            !HasSourceMethod(finalize, "Finalize", MethodAttributes.Family | MethodAttributes.Virtual, 0) ||
            !HasSourceMethod(dispose, "Dispose", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot, 0) ||
            !HasSourceMethod(disposeHandlers, "DisposeHandlers", MethodAttributes.Private, 0) ||
            methods.Any(method => method.Signature!.ReturnType.ElementType != ElementType.Void || !HasNativeMethod(method, owner, resolver)) ||
            !owner.TryGetMethodByUnityAssemblyMethod(finalize)!.OriginalMethod!.IsVirtual ||
            owner.OriginalType!.Methods.Count(method => method.Name == "Finalize" && !method.IsStatic) != 1)
            return false;

        var factory = type.DeclaringModule!.CorLibTypeFactory;
        var finalizeBody = WithoutNops(finalize);
        // The nop-free shape is try { DisposeHandlers(); InternalDestroy(); leave } finally {
        // base.Finalize(); } ret, and the leave must target the ret at index 8.
        if (finalize.CilMethodBody!.LocalVariables.Count != 0 || finalize.CilMethodBody.ExceptionHandlers.Count != 1 ||
            !HasOpcodes(finalizeBody, CilCode.Ldarg_0, CilCode.Call, CilCode.Ldarg_0, CilCode.Call,
                CilCode.Leave_S, CilCode.Ldarg_0, CilCode.Call, CilCode.Endfinally, CilCode.Ret) ||
            !Calls(finalizeBody[1], disposeHandlers) || !Calls(finalizeBody[3], destroy) ||
            !Targets(finalizeBody[4], finalizeBody[8]) || !CallsSystem(finalizeBody[6], "System.Object", "Finalize", hasThis: true, factory.Void))
            return false;
        // The single handler must be a finally with no type or filter. Its byte offsets, which
        // include nops, must match exactly: the try spans 1 to 18 and the finally spans 18 to 26.
        var handler = finalize.CilMethodBody.ExceptionHandlers[0];
        if (handler.HandlerType != CilExceptionHandlerType.Finally || handler.ExceptionType is not null || handler.FilterStart is not null ||
            handler.TryStart?.Offset != 1 || handler.TryEnd?.Offset != 18 || handler.HandlerStart?.Offset != 18 || handler.HandlerEnd?.Offset != 26)
            return false;

        // Dispose has no handler. The same two calls are followed by GC.SuppressFinalize(this),
        // which takes an object.
        var disposeBody = WithoutNops(dispose);
        if (!HasSimpleBody(dispose) || !HasOpcodes(disposeBody, CilCode.Ldarg_0, CilCode.Call, CilCode.Ldarg_0, CilCode.Call,
                CilCode.Ldarg_0, CilCode.Call, CilCode.Ret) ||
            !Calls(disposeBody[1], disposeHandlers) || !Calls(disposeBody[3], destroy) ||
            !CallsSystem(disposeBody[5], "System.GC", "SuppressFinalize", hasThis: false, factory.Void, factory.Object))
            return false;

        // Expected shape: if (handle != IntPtr.Zero) { Abort(); Release(); handle = IntPtr.Zero;
        // }. The comparison is stored in, then read back from, a single bool local. The branch
        // skips to the ret at index 14, and both the load and the store use the first declared
        // field.
        var destroyBody = WithoutNops(destroy);
        if (destroy.CilMethodBody!.LocalVariables.Count == 1 && destroy.CilMethodBody.ExceptionHandlers.Count == 0 &&
            destroy.CilMethodBody.LocalVariables[0].VariableType is CorLibTypeSignature { ElementType: ElementType.Boolean } &&
            HasOpcodes(destroyBody, CilCode.Ldarg_0, CilCode.Ldfld, CilCode.Ldsfld, CilCode.Call, CilCode.Stloc_0,
                CilCode.Ldloc_0, CilCode.Brfalse_S, CilCode.Ldarg_0, CilCode.Call, CilCode.Ldarg_0,
                CilCode.Call, CilCode.Ldarg_0, CilCode.Ldsfld, CilCode.Stfld, CilCode.Ret) &&
            Targets(destroyBody[6], destroyBody[14]) &&
            destroyBody[1].Operand is IFieldDescriptor { } firstHandle && ReferenceEquals(firstHandle.Resolve(), type.Fields[0]) &&
            destroyBody[13].Operand is IFieldDescriptor { } clearedHandle && ReferenceEquals(clearedHandle.Resolve(), type.Fields[0]) &&
            IsZero(destroyBody[2]) && IsZero(destroyBody[12]) &&
            CallsSystem(destroyBody[3], "System.IntPtr", "op_Inequality", hasThis: false, factory.Boolean, factory.IntPtr, factory.IntPtr))
        {}
        else return false;
        // The calls at indexes 8 and 10 must be non-generic Abort and Release declared on the
        // source type, taking no arguments, each with a native-backed generated method.
        foreach (int index in new[] { 8, 10 }) if (destroyBody[index].Operand is not IMethodDescriptor
            {
                Name: { } destructorName
            } cleanupMethod || cleanupMethod is MethodSpecification ||
            destructorName != (index == 8 ? "Abort" : "Release") ||
            cleanupMethod.Resolve() is not
            {
                DeclaringType: { } cleanupDeclaringType
            } cleanupDeclaration || !ReferenceEquals(cleanupDeclaringType, type) ||
            !SignatureComparer.Default.Equals(cleanupMethod.Signature, MethodSignature.CreateInstance(factory.Void)) ||
            !HasNativeMethod(cleanupDeclaration, owner, resolver)) return false;

        // Nine calls in a fixed order, three per handler: the dispose-flag getter, the handler
        // getter, then that handler's Dispose.
        string[] getters = ["get_disposeDownloadHandlerOnDispose", "get_downloadHandler", "Dispose", "get_disposeUploadHandlerOnDispose", "get_uploadHandler", "Dispose", "get_disposeCertificateHandlerOnDispose", "get_certificateHandler", "Dispose"];
        // Only call and callvirt instructions are collected, so branches and loads between them
        // are not compared; only the local count of nine is checked.
        var disposeCalls = disposeHandlers.CilMethodBody!.Instructions.Where(instruction => instruction.OpCode.Code is CilCode.Call or CilCode.Callvirt).ToArray();
        if (disposeHandlers.CilMethodBody.ExceptionHandlers.Count != 0 || disposeHandlers.CilMethodBody.LocalVariables.Count != 9 || disposeCalls.Length != getters.Length)
            return false;
        // Each call's name must match, and the reference's signature must equal that of its
        // resolved definition. Positions 0 and 1 of each triple must be native-backed methods of
        // the source type. Position 2 must be a void, parameterless Dispose on the matching
        // handler type; for example, index 5 gives 5 / 3 = 1, which selects UploadHandler.
        for (int index = 0; index < getters.Length; index++) if (disposeCalls[index].Operand is not IMethodDescriptor
            {
                Name: { } methodName
            } method || method is MethodSpecification || methodName != getters[index] ||
            method.Resolve() is not { } resolved || !SignatureComparer.Default.Equals(method.Signature, resolved.Signature))
                return false;
            else if (index % 3 != 2)
            {
                if (!ReferenceEquals(resolved.DeclaringType, type) || !HasNativeMethod(resolved, owner, resolver)) return false;
            }
            else if (method.DeclaringType?.FullName != new[] { "UnityEngine.Networking.DownloadHandler", "UnityEngine.Networking.UploadHandler", "UnityEngine.Networking.CertificateHandler" }[index / 3] ||
                     !SignatureComparer.Default.Equals(method.Signature, MethodSignature.CreateInstance(factory.Void))) return false;
        return true;
    }

    /// <summary>
    /// Accepts a source method only if the context maps it to a generated method that has a
    /// method-info pointer field and belongs to NewType. That method must be a non-generic,
    /// non-abstract instance method with an IL body, and the only one there with its name and
    /// signature. The original method must share the source's attributes.
    /// </summary>
    private static bool HasNativeMethod(MethodDefinition source, InteropTypeContext owner, InteropUnstripTypeResolver resolver)
    {
        var mapped = owner.TryGetMethodByUnityAssemblyMethod(source);
        if (mapped is not
            {
                NonGenericMethodInfoPointerField: { } methodInfoPointer,
            } || mapped.OriginalMethod!.DeclaringType != owner.OriginalType ||
            mapped.OriginalMethod.Attributes != source.Attributes || mapped.OriginalMethod.GenericParameters.Count != 0 ||
            mapped.NewMethod.DeclaringType != owner.NewType || mapped.NewMethod.IsStatic || mapped.NewMethod.IsAbstract ||
            mapped.NewMethod.IsPInvokeImpl || mapped.NewMethod.CilMethodBody is null || mapped.NewMethod.GenericParameters.Count != 0 ||
            owner.NewType.Methods.Count(method => method.Name == mapped.NewMethod.Name &&
                SignatureComparer.Default.Equals(method.Signature, mapped.NewMethod.Signature)) != 1) return false;
        // Each source parameter and the return type are resolved to their interop forms. The
        // generated signature must equal an instance signature built from them, and any unresolved
        // type fails.
        var parameters = source.Signature!.ParameterTypes.Select(resolver.Resolve).ToArray();
        var returnType = resolver.Resolve(source.Signature.ReturnType);
        return returnType is not null && parameters.All(parameter => parameter is not null) &&
            SignatureComparer.Default.Equals(mapped.NewMethod.Signature,
                MethodSignature.CreateInstance(returnType, parameters!));
    }

    /// <summary>
    /// HideBySig is always added to the expected attributes, so callers may omit it. A null method
    /// returns false. The method must be a non-generic IL instance method with a body, no P/Invoke
    /// mapping, the standard calling convention and the given parameter count. It must carry no
    /// custom attributes, or only CompilerGeneratedAttribute when compilerGenerated is set.
    /// </summary>
    private static bool HasSourceMethod(MethodDefinition? method, string name, MethodAttributes attributes, int parameters,
        bool compilerGenerated = false)
        => method is { } && method.Name == name &&
           method.Attributes == (attributes | MethodAttributes.HideBySig) &&
           method.ImplAttributes == MethodImplAttributes.IL && method.CilMethodBody is not null &&
           method.ImplementationMap is null && method.GenericParameters.Count == 0 &&
           (compilerGenerated ? method.CustomAttributes.Count == 1 &&
            method.CustomAttributes[0].Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.CompilerGeneratedAttribute"
            : method.CustomAttributes.Count == 0) && InteropDelegateContracts.HasStandardConvention(method.Signature) &&
           method.Signature!.HasThis && method.Signature.GenericParameterCount == 0 &&
           method.Signature.ParameterTypes.Count == parameters;

    /// <summary>
    /// A simple body has no locals and no exception handlers; a method without a CIL body fails.
    /// </summary>
    private static bool HasSimpleBody(MethodDefinition method)
    {
        var body = method.CilMethodBody;
        return body is not null && body.LocalVariables.Count == 0 && body.ExceptionHandlers.Count == 0;
    }

    /// <summary>
    /// Returns the method with the given metadata token, or null when the type has none.
    /// </summary>
    private static MethodDefinition? FindMethod(TypeDefinition type, int token)
        => type.Methods.FirstOrDefault(method => method.MetadataToken.ToInt32() == token);

    /// <summary>
    /// The indexes callers use on this array skip nops, unlike the source constructor check, which
    /// keeps them.
    /// </summary>
    private static CilInstruction[] WithoutNops(MethodDefinition method)
        => method.CilMethodBody!.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();

    private static bool HasOpcodes(CilInstruction[] code, params CilCode[] expected)
        => code.Select(instruction => instruction.OpCode.Code).SequenceEqual(expected);

    /// <summary>
    /// Matches only a direct, non-generic reference that resolves to the same definition object and
    /// carries an identical signature.
    /// </summary>
    private static bool Calls(CilInstruction instruction, MethodDefinition method)
        => instruction.Operand is IMethodDescriptor descriptor && descriptor is not MethodSpecification &&
           ReferenceEquals(descriptor.Resolve(), method) && SignatureComparer.Default.Equals(descriptor.Signature, method.Signature);

    /// <summary>
    /// Branch operands are labels, and the label's instruction must be the very object given.
    /// </summary>
    private static bool Targets(CilInstruction instruction, CilInstruction target)
        => instruction.Operand is CilInstructionLabel { Instruction: { } label } && ReferenceEquals(label, target);

    /// <summary>
    /// Besides the full name, the reference must satisfy
    /// InteropArraySegmentLowering.HasSourceContract.
    /// </summary>
    private static bool IsSystemType(ITypeDescriptor? type, string name)
        => type is ITypeDefOrRef { } reference && reference.FullName == name && InteropArraySegmentLowering.HasSourceContract(reference);

    /// <summary>
    /// Recognizes a load of IntPtr.Zero by field name, native-int field type and declaring type.
    /// </summary>
    private static bool IsZero(CilInstruction instruction)
        => instruction.Operand is IFieldDescriptor
        {
            Name: "Zero",
            Signature.FieldType: CorLibTypeSignature { ElementType: ElementType.I },
        } field && IsSystemType(field.DeclaringType, "System.IntPtr");

    /// <summary>
    /// Matches a non-generic call to the named method of the given system type. Its signature must
    /// equal the instance or static signature built from result and parameters.
    /// </summary>
    private static bool CallsSystem(CilInstruction instruction, string type, string name, bool hasThis, TypeSignature result,
        params TypeSignature[] parameters)
        => instruction.Operand is IMethodDescriptor method && method is not MethodSpecification &&
           method.Name == name && IsSystemType(method.DeclaringType, type) &&
           SignatureComparer.Default.Equals(method.Signature,
               hasThis ? MethodSignature.CreateInstance(result, parameters) : MethodSignature.CreateStatic(result, parameters));
}
