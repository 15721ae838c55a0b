/*
 * Decides whether a Unity ITilemap constructor that takes a Tilemap matches one exact known shape,
 * and if so returns the parameterless constructor generated on the interop type.
 * TryGetNativeDefault runs a chain of checks in order. It checks the Unity type's module identity,
 * tokens, attributes and members, then the interop context that owns it and the interop Tilemap
 * type. It then checks the five fields and the setter generated for m_Tilemap, and last the IL of
 * both source constructors, instruction by instruction. Any mismatch returns false with
 * nativeDefault null. The private helpers compare constructor headers, the System.Object base
 * call, corlib types and Tilemap signatures.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>Exact construction shape owned by the Tilemap interop type.</summary>
internal static class InteropTilemapConstruction
{
    /// <summary>
    /// Names compared with FullName and assembly Name, so they must match exactly, including the
    /// namespace.
    /// </summary>
    private const string ModuleName = "UnityEngine.TilemapModule";
    private const string OwnerName = "UnityEngine.Tilemaps.ITilemap";
    private const string TilemapName = "UnityEngine.Tilemaps.Tilemap";

    /// <summary>
    /// Matches on type full name and assembly name only; a null type gives false through the
    /// null-conditional, while the declaring module and assembly are assumed present.
    /// </summary>
    internal static bool IsOwner(TypeDefinition? source) =>
        source?.FullName == OwnerName
        && source.DeclaringModule.Assembly!.Name == ModuleName;

    internal static bool TryGetNativeDefault(
        MethodDefinition source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        out MethodDefinition? nativeDefault)
    {
        // Assigned first so that every false return leaves the out value null.
        nativeDefault = null;
        var unityType = source?.DeclaringType;
        // Pins the Unity class to one module build by Mvid and token. It must be a public,
        // non-nested, non-generic class with no interfaces and no explicit layout, and it must
        // derive from System.Object. It needs exactly five fields and two instance constructors,
        // no Finalize or Dispose, and no constructor with a native-int parameter.
        if (!IsOwner(unityType)
            || unityType!.DeclaringModule!.Mvid != Guid.Parse("dd6f32f2-53d2-4004-9e03-88abd97a76b9")
            || unityType.MetadataToken.ToInt32() != 0x02000007
            || unityType.Attributes != (TypeAttributes.Public | TypeAttributes.BeforeFieldInit)
            || unityType.DeclaringType is not null
            || unityType.GenericParameters.Count != 0
            || unityType.Interfaces.Count != 0
            || unityType.ClassLayout is not null
            || !IsSystemType(unityType.BaseType, "System.Object")
            || unityType.Fields.Count != 5
            || unityType.Methods.Count(method => method.IsConstructor && !method.IsStatic) != 2
            || unityType.Methods.Any(method =>
                method.Name == "Finalize"
                || method.Name == "Dispose"
                || (method.IsConstructor && method.Signature!.ParameterTypes.Any(parameter => parameter.ElementType == ElementType.I))))
        {
            return false;
        }

        // The source must be the public one-parameter constructor with this token, and its
        // parameter must be Tilemap from the same module as the Unity class.
        if (source!.MetadataToken.ToInt32() != 0x06000017
            || !IsSourceConstructor(source, MethodAttributes.Public, 1)
            || !IsTilemapType(source.Signature!.ParameterTypes[0], unityType.DeclaringModule))
        {
            return false;
        }

        // The parameter row must exist and be plain: no flags, no default constant, no marshalling
        // descriptor.
        var parameter = source.Parameters[0].Definition;
        if (parameter is null
            || parameter.Attributes != 0
            || parameter.Constant is not null
            || parameter.MarshalDescriptor is not null)
        {
            return false;
        }

        // The owner context must describe the same ITilemap class, with exactly four instance
        // fields to match the four non-static Unity fields. Its generated type must live in the
        // import module and derive from Il2CppSystem.Object, and the resolver must map the Unity
        // type back to it. The last condition requires that no method is mapped yet for the source
        // constructor.
        var owningType = owner.OriginalType;
        if (owningType is null
            || owningType.IsValueType
            || owningType.IsInterface
            || owningType.IsAbstract
            || !IsOwner(owningType)
            || owningType.BaseType?.FullName != "System.Object"
            || owningType.DeclaringType is not null
            || owningType.GenericParameters.Count != 0
            || owningType.Interfaces.Count != 0
            || owningType.Fields.Count(field => !field.IsStatic) != 4
            || owningType.Methods.Any(method => !method.IsStatic && (method.Name == "Finalize" || method.Name == "Dispose"))
            || owner.ClassPointerFieldRef is null
            || owner.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.ReferenceType
            || owner.NewType.FullName != OwnerName
            || owner.NewType.DeclaringModule != imports.Module
            || owner.NewType.DeclaringType is not null
            || owner.NewType.GenericParameters.Count != 0
            || owner.NewType.IsValueType
            || owner.NewType.IsInterface
            || owner.NewType.BaseType?.FullName != "Il2CppSystem.Object"
            || resolver.ResolveRaw(unityType.ToTypeSignature(), true)?.Resolve() != owner.NewType
            || owner.TryGetMethodByUnityAssemblyMethod(source) is not null)
        {
            return false;
        }

        // Tilemap is found two ways, by its interop context and by resolving the source parameter,
        // and both must lead to the same generated type; sourceTilemap is reused below to build
        // the expected setter signature.
        var tilemapType = owner.AssemblyContext.GlobalContext.TryGetTypeByName(ModuleName, TilemapName);
        var sourceTilemap = resolver.Resolve(source.Signature!.ParameterTypes[0]);
        var originalTilemap = tilemapType?.OriginalType;
        if (originalTilemap is null
            || originalTilemap.IsValueType
            || originalTilemap.IsInterface
            || originalTilemap.DeclaringType is not null
            || originalTilemap.FullName != TilemapName
            || originalTilemap.DeclaringModule!.Assembly!.Name != ModuleName
            || originalTilemap.GenericParameters.Count != 0
            || tilemapType!.ClassPointerFieldRef is null
            || tilemapType.NewType.FullName != TilemapName
            || tilemapType.NewType.DeclaringModule != imports.Module
            || tilemapType.NewType.IsValueType
            || tilemapType.NewType.IsInterface
            || tilemapType.NewType.GenericParameters.Count != 0
            || sourceTilemap?.Resolve() != tilemapType.NewType)
        {
            return false;
        }

        // Order matters: entry i is compared with the Unity field at position i.
        var expectedFields = new[]
        {
            "s_Instance", "m_Tilemap", "m_AddToList", "m_RefreshCount", "m_RefreshPos"
        };
        FieldDefinition? tilemapSourceField = null;
        for (var index = 0; index < expectedFields.Length; index++)
        {
            var field = unityType.Fields[index];
            // Tokens must be consecutive from 0x04000014, so index 3 (m_RefreshCount) must carry
            // 0x04000017; only index 0 may be static, and every field is assembly-visible with no
            // constant, offset, RVA, marshalling or attributes.
            if (field.MetadataToken.ToInt32() != 0x04000014 + index
                || field.Name != expectedFields[index]
                || field.Attributes != (FieldAttributes.Assembly | (index == 0 ? FieldAttributes.Static : 0))
                || field.Signature is null
                || field.Signature.HasThis
                || field.Constant is not null
                || field.FieldOffset is not null
                || field.FieldRva is not null
                || field.HasFieldMarshal
                || field.MarshalDescriptor is not null
                || field.CustomAttributes.Count != 0)
            {
                return false;
            }
            // Expected types by position: 0 is the class itself, 1 is Tilemap, 2 is bool, 3 is
            // int, and 4 is a NativeArray of Vector3Int with both types from
            // UnityEngine.CoreModule.
            var signature = field.Signature.FieldType;
            var isExpectedType = index switch
            {
                0 => SignatureComparer.Default.Equals(signature, unityType.ToTypeSignature()),
                1 => IsTilemapType(signature, unityType.DeclaringModule),
                2 => signature is CorLibTypeSignature { ElementType: ElementType.Boolean },
                3 => signature is CorLibTypeSignature { ElementType: ElementType.I4 },
                _ => signature is GenericInstanceTypeSignature
                    {
                        IsValueType: true,
                        TypeArguments: { Count: 1 } arguments,
                        GenericType.FullName: "Unity.Collections.NativeArray`1",
                    } genericType
                    && InteropRestoredTypeSupport.GetAssemblyName(genericType.GenericType.ToTypeSignature()) == "UnityEngine.CoreModule"
                    && arguments.First() is TypeDefOrRefSignature
                    {
                        IsValueType: true,
                        FullName: "UnityEngine.Vector3Int",
                    } intVectorType
                    && InteropRestoredTypeSupport.GetAssemblyName(intVectorType) == "UnityEngine.CoreModule",
            };
            if (!isExpectedType)
            {
                return false;
            }
            // The static s_Instance is not mapped; each instance field must map to a pointer field
            // of this owner whose original is a writable instance field.
            if (index != 0)
            {
                // The generated type must not contain a field named after either the Unity name or
                // the unmangled name.
                if (owner.TryGetFieldByUnityAssemblyField(field) is not { PointerField: not null } mapped
                    || mapped.DeclaringType != owner
                    || mapped.OriginalField!.DeclaringType != owningType
                    || mapped.OriginalField.IsStatic
                    || mapped.OriginalField.IsLiteral
                    || mapped.OriginalField.IsInitOnly
                    || owner.NewType.Fields.Any(candidate => candidate.Name == field.Name || candidate.Name == mapped.UnmangledName))
                {
                    return false;
                }
                // m_Tilemap is kept for the stfld check on the public constructor.
                if (index == 1)
                {
                    tilemapSourceField = field;
                    // Exactly one property on the generated type must carry the unmangled name,
                    // with a public, non-virtual instance setter that has a body and takes the
                    // resolved Tilemap.
                    var properties = owner.NewType.Properties
                        .Where(property => property.Name == mapped.UnmangledName)
                        .ToArray();
                    if (properties.Length != 1
                        || properties[0].SetMethod is not { } setter
                        || setter.DeclaringType != owner.NewType
                        || setter.IsStatic
                        || setter.IsVirtual
                        || setter.IsAbstract
                        || setter.IsPInvokeImpl
                        || setter.CilMethodBody is null
                        || setter.GenericParameters.Count != 0
                        || !setter.IsPublic
                        || !SignatureComparer.Default.Equals(
                            setter.Signature,
                            MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, sourceTilemap)))
                    {
                        return false;
                    }
                }
            }
        }

        // FirstOrDefault may yield null; IsSourceConstructor rejects that before the
        // null-forgiving accesses that follow.
        var internalConstructor = unityType.Methods.FirstOrDefault(method => method.MetadataToken.ToInt32() == 0x06000016);
        // The internal parameterless constructor must have no locals, no handlers and no
        // InitializeLocals.
        if (!IsSourceConstructor(internalConstructor, MethodAttributes.Assembly, 0)
            || internalConstructor!.CilMethodBody!.LocalVariables.Count != 0
            || internalConstructor.CilMethodBody.ExceptionHandlers.Count != 0
            || internalConstructor.CilMethodBody.InitializeLocals)
        {
            return false;
        }
        var initialize = internalConstructor.CilMethodBody.Instructions;
        // Its whole body must be the System.Object base call followed by two nops and ret.
        if (!initialize.Select(instruction => instruction.OpCode.Code).SequenceEqual(new[]
            {
                CilCode.Ldarg_0, CilCode.Call, CilCode.Nop, CilCode.Nop, CilCode.Ret,
            })
            || !IsObjectConstructor(initialize[1]))
        {
            return false;
        }

        // The expected sequence calls the object constructor and compares the argument with null
        // via op_Equality, keeping the result in the bool local. If the result is true it throws
        // ArgumentNullException with a fixed message; otherwise it branches past the throw and
        // stores the argument into m_Tilemap.
        var method = source.CilMethodBody!;
        var expectedCode = new[]
        {
            CilCode.Ldarg_0, CilCode.Call, CilCode.Nop, CilCode.Nop, CilCode.Ldarg_1,
            CilCode.Ldnull, CilCode.Call, CilCode.Stloc_0, CilCode.Ldloc_0, CilCode.Brfalse_S,
            CilCode.Ldstr, CilCode.Newobj, CilCode.Throw, CilCode.Ldarg_0, CilCode.Ldarg_1,
            CilCode.Stfld, CilCode.Ret,
        };
        var instructions = method.Instructions;
        // The brfalse.s must land on instruction 13 at byte offset 30. tilemapSourceField is
        // non-null here because the field loop only finishes after index 1 has passed.
        if (!method.InitializeLocals
            || method.LocalVariables.Count != 1
            || method.LocalVariables[0].VariableType is not CorLibTypeSignature { ElementType: ElementType.Boolean }
            || method.ExceptionHandlers.Count != 0
            || !instructions.Select(instruction => instruction.OpCode.Code).SequenceEqual(expectedCode)
            || !IsObjectConstructor(instructions[1])
            || instructions[9].Operand is not CilInstructionLabel target
            || target.Instruction != instructions[13]
            || instructions[13].Offset != 30
            || instructions[10].Operand as string != "Argument tilemap cannot be null"
            || instructions[11].Operand is not IMethodDescriptor
            {
                // The exception constructor must be a non-generic instance .ctor on
                // System.ArgumentNullException that takes one string.
                Name: ".ctor",
            } exceptionConstructor
            || exceptionConstructor is MethodSpecification
            || !IsSystemType(exceptionConstructor.DeclaringType, "System.ArgumentNullException")
            || !SignatureComparer.Default.Equals(
                exceptionConstructor.Signature,
                MethodSignature.CreateInstance(unityType.DeclaringModule!.CorLibTypeFactory.Void, unityType.DeclaringModule.CorLibTypeFactory.String))
            || instructions[15].Operand is not IFieldDescriptor setField
            || setField.Resolve() != tilemapSourceField
            || !SignatureComparer.Default.Equals(setField.Signature, tilemapSourceField!.Signature)
            || !SignatureComparer.Default.Equals(setField.DeclaringType!.ToTypeSignature(), unityType.ToTypeSignature())
            || instructions[6].Operand is not IMethodDescriptor
            {
                // op_Equality must be the non-generic static bool overload taking two
                // UnityEngine.Object values from UnityEngine.CoreModule.
                DeclaringType.FullName: "UnityEngine.Object",
                Name: "op_Equality",
            } equality
            || equality is MethodSpecification
            || InteropRestoredTypeSupport.GetAssemblyName(equality.DeclaringType!.ToTypeSignature()) != "UnityEngine.CoreModule"
            || !SignatureComparer.Default.Equals(
                equality.Signature,
                MethodSignature.CreateStatic(unityType.DeclaringModule.CorLibTypeFactory.Boolean, equality.DeclaringType.ToTypeSignature(), equality.DeclaringType.ToTypeSignature()))
            || owner.TryGetMethodByUnityAssemblyMethod(internalConstructor) is not { OriginalMethod: { IsConstructor: true, IsStatic: false } originalConstructor } constructorMap
            || constructorMap.NonGenericMethodInfoPointerField is null
            || originalConstructor.DeclaringType != owningType
            || constructorMap.NewMethod is not { } newDefault
            || newDefault.DeclaringType != owner.NewType
            || !newDefault.IsConstructor
            || newDefault.Name != ".ctor"
            || newDefault.IsStatic
            || newDefault.IsVirtual
            || newDefault.IsAbstract
            || newDefault.IsPInvokeImpl
            || newDefault.CilMethodBody is null
            || newDefault.GenericParameters.Count != 0
            || !InteropDelegateContracts.HasStandardConvention(newDefault.Signature)
            || !SignatureComparer.Default.Equals(newDefault.Signature,
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void))
            || owner.NewType.Methods.Count(candidate =>
                candidate.Name == ".ctor" && SignatureComparer.Default.Equals(candidate.Signature, newDefault.Signature)) != 1)
        {
            // Beyond the IL, the internal constructor must map to a generated non-virtual instance
            // .ctor() on the new type with a method-info pointer field, and it must be the only
            // constructor there with that signature.
            return false;
        }
        // The result is the generated default constructor found through the internal constructor,
        // not through the public source constructor.
        nativeDefault = constructorMap.NewMethod;
        return true;
    }

    /// <summary>
    /// Requires a body, the name .ctor, exactly the given access plus HideBySig, SpecialName and
    /// RTSpecialName, and no impl flags or P/Invoke mapping. It must be non-generic, have no
    /// attributes, and return void as an instance method. The parameter count must match in both
    /// the signature and the parameter list; a null method gives false.
    /// </summary>
    private static bool IsSourceConstructor(
        MethodDefinition? method,
        MethodAttributes access,
        int parameters) =>
        method is { CilMethodBody: not null } source
        && source.Name == ".ctor"
        && source.Attributes == (access | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName)
        && source.ImplAttributes == 0
        && source.ImplementationMap is null
        && source.GenericParameters.Count == 0
        && source.CustomAttributes.Count == 0
        && InteropDelegateContracts.HasStandardConvention(source.Signature)
        && source.Signature!.HasThis
        && source.Signature.GenericParameterCount == 0
        && source.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void }
        && source.Signature.ParameterTypes.Count == parameters
        && source.Parameters.Count == parameters;

    /// <summary>
    /// Accepts only a non-generic, parameterless, void instance .ctor declared on System.Object.
    /// </summary>
    private static bool IsObjectConstructor(CilInstruction instruction) =>
        instruction.Operand is IMethodDescriptor
        {
            DeclaringType: { } type,
            Name: ".ctor",
        } method
        && method is not MethodSpecification
        && IsSystemType(type, "System.Object")
        && InteropDelegateContracts.HasStandardConvention(method.Signature)
        && method.Signature!.HasThis
        && method.Signature.GenericParameterCount == 0
        && method.Signature.ParameterTypes.Count == 0
        && method.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void };

    /// <summary>
    /// Requires a type definition or reference, not a bare signature, with the given full name, and
    /// it must also pass HasSourceContract.
    /// </summary>
    private static bool IsSystemType(ITypeDescriptor? type, string name) =>
        type is ITypeDefOrRef concrete
        && concrete.FullName == name
        && InteropArraySegmentLowering.HasSourceContract(concrete);

    /// <summary>
    /// Requires a reference-type signature named Tilemap that resolves into the given module; an
    /// unresolvable type gives false.
    /// </summary>
    private static bool IsTilemapType(TypeSignature? type, ModuleDefinition module) =>
        type is TypeDefOrRefSignature { IsValueType: false } && type.FullName == TilemapName
        && type.Resolve()?.DeclaringModule == module;
}
