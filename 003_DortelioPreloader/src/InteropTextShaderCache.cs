/*
 * Decides whether one static shader-reference field on a text-shader utility type, together with
 * its lazy getter and its property, can be restored into the interop output. CanRestoreField runs
 * a long chain of checks in a fixed order: the declaring type and field metadata, the interop
 * owner and Shader contexts, the getter and static constructor, the getter's exact IL (through
 * HasGetterBody), the single property, and finally every field reference in the module. Any
 * mismatch returns false. HasNativeOwner, HasMethod, IsUnityType and Targets are stateless
 * predicates shared by these steps.
 */
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader
{
    internal static class InteropTextShaderCache
    {
        /// <summary>
        /// Beyond identifying the target, FieldName and PropertyName also block restoration when
        /// either name already appears among the fields or properties of the original or new type,
        /// so a repeated run returns false.
        /// </summary>
        private const string ModuleName = "UnityEngine.TextCoreTextEngineModule";
        private const string OwnerName = "UnityEngine.TextCore.Text.TextShaderUtilities";
        private const string FieldName = "k_ShaderRef_Sprite";
        private const string PropertyName = "ShaderRef_Sprite";

        /// <summary>
        /// Takes the field from the Unity assembly, the interop context of its declaring type, and
        /// the resolver that maps Unity signatures to interop types.
        /// </summary>
        internal static bool CanRestoreField(
            FieldDefinition field,
            InteropTypeContext owner,
            InteropUnstripTypeResolver resolver)
        {
            // Pins the declaring type by full name, a fixed TypeDef token, a single-module
            // assembly with a fixed Mvid, public sealed abstract top-level non-generic shape, a
            // System.Object base and exactly one ExcludeFromDocs attribute. The field is pinned by
            // a fixed token and must be private static, typed as Shader, and carry no constant,
            // RVA, offset, marshalling or attributes. The resolver must map the type to
            // owner.NewType, and no field, property or getter with the target names may exist yet.
            if (field?.DeclaringType is not { } declaring
                || declaring.FullName != OwnerName
                || declaring.MetadataToken.ToInt32() is not ((int)TableIndex.TypeDef << 24 | 77)
                || declaring.DeclaringModule.Assembly.Name != ModuleName
                || declaring.DeclaringModule.Assembly.Modules.Count != 1
                || declaring.DeclaringModule.Mvid != new System.Guid("f7d4b6ec-b22d-4f6f-94d8-914fe3ebc785")
                || declaring.Attributes != (TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Abstract)
                || declaring.DeclaringType is not null
                || declaring.GenericParameters.Count != 0
                || declaring.Interfaces.Count != 0
                || declaring.BaseType?.FullName != "System.Object"
                || declaring.CustomAttributes.Count != 1
                || declaring.CustomAttributes[0].Constructor?.DeclaringType?.FullName is not "UnityEngine.Internal.ExcludeFromDocsAttribute"
                || field.MetadataToken.ToInt32() is not ((int)TableIndex.Field << 24 | 1027)
                || field.Name != FieldName
                || field.Attributes != (FieldAttributes.Private | FieldAttributes.Static)
                || field.Signature is not { HasThis: false }
                || !IsUnityType(field.Signature.FieldType, "UnityEngine.Shader")
                || field.Constant is not null
                || field.FieldRva is not null
                || field.FieldOffset.HasValue
                || field.HasFieldMarshal
                || field.MarshalDescriptor is not null
                || field.CustomAttributes.Count != 0
                || !HasNativeOwner(owner, OwnerName, ModuleName)
                || resolver.ResolveRaw(declaring.ToTypeSignature(), true)?.Resolve() != owner.NewType
                || owner.TryGetFieldByUnityAssemblyField(field) is not null
                || owner.OriginalType.Fields.Any(candidate => candidate.Name?.Value is FieldName or PropertyName)
                || owner.NewType.Fields.Any(candidate => candidate.Name?.Value is FieldName or PropertyName)
                || owner.OriginalType.Properties.Any(candidate => candidate.Name?.Value is FieldName or PropertyName)
                || owner.NewType.Properties.Any(candidate => candidate.Name?.Value is FieldName or PropertyName)
                || owner.OriginalType.Methods.Any(candidate => candidate.Name?.Value is "get_ShaderRef_Sprite")
                || owner.NewType.Methods.Any(candidate => candidate.Name?.Value is "get_ShaderRef_Sprite"))
                return false;

            // The Shader context must also be a native reference-type owner, and the field type
            // must resolve to its NewType.
            InteropTypeContext unityShader = owner.AssemblyContext.GlobalContext
                .TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.Shader");
            if (!HasNativeOwner(unityShader, "UnityEngine.Shader", "UnityEngine.CoreModule")
                || resolver.Resolve(field.Signature.FieldType)?.Resolve() != unityShader.NewType)
                return false;

            // Getter and static constructor are found by fixed method tokens rather than by name;
            // FirstOrDefault gives null when a token is absent.
            MethodDefinition getter = declaring.Methods.FirstOrDefault(method => method.MetadataToken.ToInt32() is ((int)TableIndex.Method << 24 | 575));
            MethodDefinition constructor = declaring.Methods.FirstOrDefault(method => method.MetadataToken.ToInt32() is ((int)TableIndex.Method << 24 | 576));
            // HasMethod comes first in each pair, so a null getter or constructor is rejected
            // before its Signature is read. HasGetterBody runs last, when the getter is known to
            // have a body.
            if (!HasMethod(getter, "get_ShaderRef_Sprite", MethodAttributes.Assembly | MethodAttributes.SpecialName)
                || !SignatureComparer.Default.Equals(getter.Signature.ReturnType, field.Signature.FieldType)
                || owner.TryGetMethodByUnityAssemblyMethod(getter) is not null
                || !HasMethod(constructor, ".cctor", MethodAttributes.Private | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName)
                || constructor.Signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void }
                || !HasGetterBody(getter, owner, resolver))
                return false;

            // Exactly one property with this name must exist: no attributes, getter-only through
            // this getter, static, parameterless and typed like the field.
            PropertyDefinition[] properties = declaring.Properties.Where(property => property.Name == PropertyName).ToArray();
            if (properties.Length != 1
                || properties[0].Attributes != 0
                || properties[0].CustomAttributes.Count != 0
                || properties[0].Constant is not null
                || properties[0].GetMethod != getter
                || properties[0].SetMethod is not null
                || properties[0].Semantics.Count != 1
                || properties[0].Signature is not { HasThis: false }
                || properties[0].Signature.ParameterTypes.Count != 0
                || !SignatureComparer.Default.Equals(properties[0].Signature.ReturnType, field.Signature.FieldType))
                return false;

            // Counts field references that land on one of the getter's permitted slots.
            int canonicalUses = 0;
            // Scans every method body in the module. Any string literal containing the field name
            // rejects outright, so a by-name reference also blocks restoration.
            foreach (MethodDefinition method in declaring.DeclaringModule.GetAllTypes().SelectMany(type => type.Methods))
            {
                if (method.CilMethodBody is null)
                    continue;
                foreach (CilInstruction instruction in method.CilMethodBody.Instructions)
                {
                    if (instruction.OpCode.Code == CilCode.Ldstr && instruction.Operand is string literal && literal.Contains(FieldName, System.StringComparison.Ordinal))
                        return false;
                    // A reference is matched by name and declaring type name. It must then sit in
                    // the getter and resolve to exactly this field with the same signature; a
                    // reference from any other method, the static constructor included, returns
                    // false.
                    if (instruction.Operand is IFieldDescriptor descriptor && descriptor.Name == FieldName
                        && descriptor.DeclaringType?.FullName == OwnerName)
                    {
                        if (method != getter
                            || descriptor.Resolve() != field
                            || !SignatureComparer.Default.Equals(descriptor.Signature, field.Signature)
                            || !SignatureComparer.Default.Equals(descriptor.DeclaringType.ToTypeSignature(), declaring.ToTypeSignature()))
                            return false;

                        // These offsets are where the getter shape puts its seven field
                        // instructions. For example: Nop (1 byte) at 0, Ldsfld (5) at 1, Ldnull
                        // (1), Call (5), Stloc_0, Ldloc_0, Brfalse_S (2), Nop, Ldstr (5), Call
                        // (5), which places the first Stsfld at 27.
                        bool allowed = (instruction.Offset, instruction.OpCode.Code) switch
                        {
                            (1, CilCode.Ldsfld) => true,
                            (27, CilCode.Stsfld) => true,
                            (32, CilCode.Ldsfld) => true,
                            (57, CilCode.Stsfld) => true,
                            (62, CilCode.Ldsfld) => true,
                            (87, CilCode.Stsfld) => true,
                            (93, CilCode.Ldsfld) => true,
                            _ => false,
                        };
                        if (!allowed) return false;
                        canonicalUses++;
                    }
                }
            }
            // The shape holds exactly seven Ldsfld/Stsfld instructions. If any of them names a
            // different field it is not counted, so the total drops below seven and the result is
            // false.
            return canonicalUses is 7;
        }

        /// <summary>
        /// The body is non-null because HasMethod already required it. The locals must be three
        /// booleans (the null-test results) followed by one Shader (the return value).
        /// </summary>
        private static bool HasGetterBody(MethodDefinition getter, InteropTypeContext owner, InteropUnstripTypeResolver resolver)
        {
            CilMethodBody body = getter.CilMethodBody!;
            if (!body.InitializeLocals
                || body.ExceptionHandlers.Count != 0
                || body.LocalVariables.Count != 4
                || body.LocalVariables.Take(3).Any(local => local.VariableType is not CorLibTypeSignature { ElementType: ElementType.Boolean })
                || !IsUnityType(body.LocalVariables[3].VariableType, "UnityEngine.Shader"))
                return false;

            // Three lazy rounds. If the field equals null, call Find with a name and store the
            // result. The second and third rounds repeat only while the field is still null.
            // Finally the field is copied to local 3 and returned through a Br_S to the very next
            // instruction.
            CilCode[] shape = {
                CilCode.Nop, CilCode.Ldsfld, CilCode.Ldnull, CilCode.Call, CilCode.Stloc_0,
                CilCode.Ldloc_0, CilCode.Brfalse_S, CilCode.Nop, CilCode.Ldstr, CilCode.Call,
                CilCode.Stsfld, CilCode.Ldsfld, CilCode.Ldnull, CilCode.Call, CilCode.Stloc_1,
                CilCode.Ldloc_1, CilCode.Brfalse_S, CilCode.Ldstr, CilCode.Call, CilCode.Stsfld,
                CilCode.Ldsfld, CilCode.Ldnull, CilCode.Call, CilCode.Stloc_2, CilCode.Ldloc_2,
                CilCode.Brfalse_S, CilCode.Ldstr, CilCode.Call, CilCode.Stsfld, CilCode.Nop,
                CilCode.Ldsfld, CilCode.Stloc_3, CilCode.Br_S, CilCode.Ldloc_3, CilCode.Ret
            };
            CilInstructionCollection instructions = body.Instructions;
            // Beyond the opcode sequence, the three Find literals are checked in order. Each
            // branch target is also checked: [6] skips to the final load at [30] when the first
            // null test is false, and [16] and [25] skip only their own round.
            if (!instructions.Select(instruction => instruction.OpCode.Code).SequenceEqual(shape)
                || instructions[8].Operand is not "TextMeshPro/Sprite"
                || instructions[17].Operand is not "Text/Sprite"
                || instructions[26].Operand is not "Hidden/TextCore/Sprite"
                || !Targets(instructions[6], instructions[30])
                || !Targets(instructions[16], instructions[20])
                || !Targets(instructions[25], instructions[29])
                || !Targets(instructions[32], instructions[33]))
                return false;

            // Indices 3, 13 and 22 are the op_Equality null tests on UnityEngine.Object, and 9, 18
            // and 27 are the Shader.Find(string) calls. Each must be a non-generic, static,
            // standard-convention call with exactly that parameter and return shape.
            foreach (int index in new[] { 3, 9, 13, 18, 22, 27 })
            {
                bool find = index is 9 or 18 or 27;
                if (instructions[index].Operand is not IMethodDescriptor call
                    || call is MethodSpecification
                    || call.Name != (find ? "Find" : "op_Equality")
                    || !IsUnityType(call.DeclaringType?.ToTypeSignature(), find ? "UnityEngine.Shader" : "UnityEngine.Object")
                    || !InteropDelegateContracts.HasStandardConvention(call.Signature)
                    || call.Signature.HasThis
                    || call.Signature.GenericParameterCount != 0
                    || call.Signature.ParameterTypes.Count != (find ? 1 : 2)
                    || (find
                        ? !IsUnityType(call.Signature.ReturnType, "UnityEngine.Shader")
                            || call.Signature.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.String }
                        : call.Signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Boolean }
                            || call.Signature.ParameterTypes.Any(parameter => !IsUnityType(parameter, "UnityEngine.Object"))))
                    return false;

                // Each called method must belong to a native CoreModule owner and resolve to a
                // definition with the same signature. It must also have a static, non-generic
                // interop counterpart that has a method-info pointer field. The counterpart's
                // return and parameter types must equal the resolved call types position by
                // position; the counts are compared first, so the indexed lookup stays in range.
                InteropTypeContext unityContainer = owner.AssemblyContext.GlobalContext.TryGetTypeByName("UnityEngine.CoreModule", call.DeclaringType!.FullName);
                if (!HasNativeOwner(unityContainer, call.DeclaringType.FullName, "UnityEngine.CoreModule")
                    || call.Resolve() is not { } original
                    || original.DeclaringType.FullName != call.DeclaringType.FullName
                    || !SignatureComparer.Default.Equals(original.Signature, call.Signature)
                    || unityContainer!.TryGetMethodByUnityAssemblyMethod(original) is not InteropMethodContext container
                    || container.NonGenericMethodInfoPointerField is null
                    || container.OriginalMethod.DeclaringType != unityContainer.OriginalType
                    || !container.OriginalMethod.IsStatic
                    || container.NewMethod.DeclaringType != unityContainer.NewType
                    || !container.NewMethod.IsStatic
                    || container.NewMethod.GenericParameters.Count != 0
                    || container.NewMethod.Signature.ParameterTypes.Count != call.Signature.ParameterTypes.Count
                    || !SignatureComparer.Default.Equals(container.NewMethod.Signature.ReturnType, resolver.Resolve(call.Signature.ReturnType))
                    || !container.NewMethod.Signature.ParameterTypes
                        .Select((parameter, position) => SignatureComparer.Default.Equals(parameter, resolver.Resolve(call.Signature.ParameterTypes[position])))
                        .All(matches => matches))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A null context or a null original type gives false. Both the original and the new type
        /// must be top-level, non-generic reference classes with the given name, and the new type
        /// must live in the imports module. A class pointer field and reference-type specifics are
        /// also required.
        /// </summary>
        private static bool HasNativeOwner(InteropTypeContext? owner, string name, string module)
        {
            TypeDefinition? original = owner?.OriginalType;
            return original is not null
                && !original.IsValueType
                && !original.IsInterface
                && original.DeclaringType is null
                && original.FullName == name
                && original.DeclaringModule.Assembly.Name == module
                && original.GenericParameters.Count == 0
                && owner!.ClassPointerFieldRef is not null
                && owner.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.ReferenceType
                && owner.NewType.FullName == name
                && owner.NewType.DeclaringType is null
                && !owner.NewType.IsValueType
                && !owner.NewType.IsInterface
                && owner.NewType.GenericParameters.Count == 0
                && owner.NewType.DeclaringModule == owner.AssemblyContext.Imports.Module;
        }

        /// <summary>
        /// Static and HideBySig are added to the requested flags and the total must match exactly.
        /// For example, Assembly|SpecialName accepts only Assembly|SpecialName|Static|HideBySig,
        /// and any extra flag fails. The method also needs no impl flags, an IL body, no P/Invoke
        /// map, no attributes and no parameters.
        /// </summary>
        private static bool HasMethod(MethodDefinition? method, string name, MethodAttributes attributes)
            => method is not null
               && method.Name == name
               && (int)method.Attributes == ((int)attributes | (int)MethodAttributes.Static | (int)MethodAttributes.HideBySig)
               && method.ImplAttributes == 0
               && method.CilMethodBody is not null
               && method.ImplementationMap is null
               && method.GenericParameters.Count == 0
               && method.CustomAttributes.Count == 0
               && InteropDelegateContracts.HasStandardConvention(method.Signature)
               && method.Signature is { HasThis: false }
               && method.Signature.GenericParameterCount == 0
               && method.Signature.ParameterTypes.Count == 0
               && method.ParameterDefinitions.Count == 0;

        /// <summary>
        /// This matches by full name and CoreModule assembly name, not by definition identity. A
        /// null signature or a value type fails the pattern.
        /// </summary>
        private static bool IsUnityType(TypeSignature? type, string name)
            => type is TypeDefOrRefSignature { IsValueType: false }
               && type.FullName == name
               && InteropRestoredTypeSupport.GetAssemblyName(type) == "UnityEngine.CoreModule";

        /// <summary>
        /// Compares the label's instruction by reference, so only the exact instruction object
        /// counts as the target.
        /// </summary>
        private static bool Targets(CilInstruction branch, CilInstruction target)
            => branch.Operand is CilInstructionLabel label && ReferenceEquals(label.Instruction, target);
    }
}
