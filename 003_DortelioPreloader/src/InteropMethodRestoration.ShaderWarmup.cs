/*
 * Decides whether a Unity shader warmup method from the source CoreModule can be rebuilt on the
 * matching generated type, and builds the rebuilt method when every check passes.
 * TryRestoreShaderWarmup first matches the owner, the setup struct, its vertex descriptor element
 * type and the two reference types against their generated counterparts. It then requires all four
 * warmup declarations, with the public pair forwarding to the injected pair. On success it adds
 * one managed wrapper to the generated owner and records it on the owner context and on the entry.
 * The Has… predicates hold the per-type, per-declaration and per-body checks.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader
{
    /// <summary>Restores accepted Unity signatures and conservative managed bodies.</summary>
    internal sealed partial class InteropMethodRestoration
    {
        /// <summary>
        /// Returns false only when the source is not one of the four warmup methods on the warmup
        /// owner. Any other path returns true, and the entry records whether the method was
        /// restored or rejected.
        /// </summary>
        [SuppressMessage("Performance", "CA1502:Avoid excessive complexity", Justification = "The one-use contract, setup layout and four wrapper comparisons must form a single atomic decision")]
        private static bool TryRestoreShaderWarmup(MethodDefinition source, InteropTypeContext owner, InteropRuntimeReferences imports,
            InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
        {
            if (source.DeclaringModule.Assembly.Name != "UnityEngine.CoreModule" ||
                source.DeclaringType.FullName != ShaderWarmupOwner ||
                (string?)source.Name is not "WarmupShader" and not "WarmupShaderFromCollection" and not "WarmupShader_Injected" and not "WarmupShaderFromCollection_Injected")
                return false;
            // The rejection is recorded before any check runs, so each later `return true` leaves
            // it in place; only the success path overwrites it.
            entry.Set("signature-rejected", "shader-warmup-contract",
                "Shader warmup requires matched declarations and forwarding bodies, native shader and descriptor identities, and an exact CLR setup array field.");
            ModuleDefinition sourceModule = source.DeclaringModule;
            TypeDefinition? sourceOwner = source.DeclaringType;
            // The source module id and owner token must equal fixed values, so only one exact
            // source module is accepted.
            if (sourceModule.Mvid != new Guid("9b3c2d40-4437-435a-8a05-e8ae563b270c") ||
                sourceOwner.MetadataToken.ToInt32() != 33555672 || !HasShaderWarmupOwner(sourceOwner, owner, imports.Module, resolver)) return true;
            TypeDefinition? sourceSetup = sourceModule.TopLevelTypes.FirstOrDefault(static type => HasShaderWarmupSetup(type, true));
            InteropTypeContext? targetSetup = owner.AssemblyContext.TryGetTypeByName(ShaderWarmupSetup);
            // The target setup must be a type created by the rewrite, with no original type and no
            // class pointer. It must live in the import module, use auto layout, and be what the
            // resolver maps the source setup to.
            if (sourceSetup is null || !HasShaderWarmupSetup(sourceSetup, true) || sourceSetup.MetadataToken.ToInt32() != 33555671 ||
                targetSetup is null || targetSetup.OriginalType is not null ||
                targetSetup.ClassPointerFieldRef is not null || targetSetup.NewType.DeclaringModule != imports.Module || !HasShaderWarmupSetup(targetSetup.NewType, false) ||
                resolver.ResolveRaw(sourceSetup.ToTypeSignature(), true)?.Resolve() != targetSetup.NewType) return true;
            // The setup's single field must be a one-dimensional array of a value type; that
            // element type is taken as the vertex descriptor.
            if (sourceSetup.Fields[0].Signature.FieldType is not SzArrayTypeSignature { BaseType: TypeDefOrRefSignature { IsValueType: true } sourceBaseSignature })
                return true;
            TypeDefinition? sourceVertex = sourceBaseSignature.Resolve();
            if (sourceVertex?.DeclaringModule != sourceModule) return true;
            InteropRewriteContext graph = owner.AssemblyContext.GlobalContext;
            InteropTypeContext? targetVertex = graph.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.Rendering.VertexAttributeDescriptor");
            if (!HasShaderWarmupVertex(sourceVertex, targetVertex, imports.Module, resolver)) return true;
            TypeSignature vertexSignature = targetVertex!.NewType.ToTypeSignature();
            // The expected field type is Il2CppStructArray instantiated over the generated
            // VertexAttributeDescriptor.
            GenericInstanceTypeSignature expectedArray = new(imports.Il2CppStructArray.ToTypeDefOrRef(), false, [vertexSignature]);
            FieldDefinition setupField = targetSetup.NewType.Fields[0];
            // Both the resolved source field type and the generated field type must equal that
            // array, so the wrapper can load the field directly as the helper's argument.
            if (!SignatureComparer.Default.Equals(resolver.Resolve(sourceSetup.Fields[0].Signature!.FieldType), expectedArray) ||
                !SignatureComparer.Default.Equals(setupField.Signature!.FieldType, expectedArray)) return true;

            // Index 0 is Shader and index 1 is ShaderVariantCollection; the signature building
            // below and HasShaderWarmupDeclaration rely on this order.
            string[] referenceNames = ["UnityEngine.Shader", "UnityEngine.ShaderVariantCollection"];
            TypeDefinition[] references = new TypeDefinition[referenceNames.Length];
            TypeSignature[] referenceSignatures = new TypeSignature[referenceNames.Length];
            for (int index = 0; index < referenceNames.Length; index++)
            {
                TypeDefinition? reference = sourceModule.TopLevelTypes.FirstOrDefault(type => type.FullName == referenceNames[index]);
                InteropTypeContext? target = graph.TryGetTypeByName("UnityEngine.CoreModule", referenceNames[index]);
                // Each reference must be a non-generic class in the source, pass
                // HasParticleTriggerNativeReference, live in the import module, and resolve to
                // exactly that generated type.
                if (reference is null || reference.IsValueType || reference.IsInterface || reference.GenericParameters.Count != 0 ||
                    !HasParticleTriggerNativeReference(target, "UnityEngine.CoreModule", referenceNames[index], referenceNames[index], 0) ||
                    target!.NewType.DeclaringModule != imports.Module || resolver.ResolveRaw(reference.ToTypeSignature(), true)?.Resolve() != target.NewType)
                    return true;
                references[index] = reference;
                referenceSignatures[index] = target.NewType.ToTypeSignature();
            }

            // Odd indexes take a collection and indexes 2 and 3 are injected, so entry i + 2 is
            // the injected counterpart of entry i. Tokens are a fixed base plus the index, so the
            // declarations must also be consecutive in this order.
            string[] names = ["WarmupShader", "WarmupShaderFromCollection", "WarmupShader_Injected", "WarmupShaderFromCollection_Injected"];
            MethodDefinition[] sources = new MethodDefinition[names.Length];
            MethodSignature[] signatures = new MethodSignature[names.Length];
            TypeSignature setupSignature = targetSetup.NewType.ToTypeSignature();
            for (int index = 0; index < names.Length; index++)
            {
                MethodDefinition[] candidates = sourceOwner.Methods.Where(method => method.Name == names[index]).ToArray();
                // A missing or overloaded name rejects the whole group.
                if (candidates.Length != 1) return true;
                MethodDefinition method = candidates[0];
                bool collection = index % 2 == 1, injected = index >= 2;
                if (!HasShaderWarmupDeclaration(method, sourceOwner, sourceSetup, references, 100674284 + index, collection, injected)) return true;
                TypeSignature expectedSetup = injected ? setupSignature.MakeByReferenceType() : setupSignature;
                // For index 3 (WarmupShaderFromCollection_Injected) the expected parameters are
                // ShaderVariantCollection, Shader, then the setup by reference. For index 0 they
                // are just Shader and the setup by value.
                TypeSignature[] expected = collection ? [referenceSignatures[1], referenceSignatures[0], expectedSetup] : [referenceSignatures[0], expectedSetup];
                for (int parameter = 0; parameter < expected.Length; parameter++)
                    if (!SignatureComparer.Default.Equals(resolver.Resolve(method.Signature!.ParameterTypes[parameter]), expected[parameter])) return true;
                MethodSignature signature = MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void, expected);
                MethodDefinition? restored = owner.TryGetRestoredManagedMethod(method);
                // Rejects if the generated owner already holds the source method, its recorded
                // restoration, or a method with the same name, signature and attributes.
                if (owner.NewType.Methods.Any(candidate => candidate == method || restored is not null && candidate == restored || candidate.Name == names[index] && SignatureComparer.Default.Equals(candidate.Signature, signature) && candidate.Attributes == method.Attributes && candidate.ImplAttributes == method.ImplAttributes))
                    return true;
                sources[index] = method;
                signatures[index] = signature;
            }
            // Both public methods must forward to their injected counterparts. No method may
            // already use the entry's effective name.
            if (!HasShaderWarmupBody(sources[0], sources[2], false) || !HasShaderWarmupBody(sources[1], sources[3], true) ||
                owner.NewType.Methods.Any(method => method.Name == entry.EffectiveName)) return true;
            // Maps the method being restored to its slot, which selects the wrapper's parameter
            // types and which code path builds its body.
            int sourceIndex = Array.IndexOf(sources, source);
            if (sourceIndex < 0) return true;
            // The wrapper keeps the source's attributes, so an injected source yields a private
            // wrapper. Implementation attributes of zero make it a managed IL method, and the
            // parameters are added afterwards.
            MethodDefinition wrapper = new(source.Name, source.Attributes, MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void)) { ImplAttributes = 0, CilMethodBody = new CilMethodBody() };
            // Parameter types come from the checked generated signature, while names and parameter
            // attributes are copied from the source.
            for (int index = 0; index < source.Parameters.Count; index++) InteropMethodDeclarations.AddParameter(
                wrapper, signatures[sourceIndex].ParameterTypes[index], source.Parameters[index].Name, source.Parameters[index].Definition!.Attributes);
            CilInstructionCollection instructions = wrapper.CilMethodBody!.Instructions;
            // The last parameter is always the setup. Every earlier parameter is a Shader or
            // collection reference and is passed through unchanged.
            int arguments = wrapper.Parameters.Count - 1;
            for (int argument = 0; argument < arguments; argument++) instructions.Add(CilOpCodes.Ldarg, wrapper.Parameters[argument]);
            // Injected slots read the vdecl array through the by-reference setup argument and pass
            // it to the generic support helper instantiated over the vertex type. For slot 3 the
            // stack holds collection, shader, then the array.
            if (sourceIndex >= 2)
            {
                instructions.Add(CilOpCodes.Ldarg, wrapper.Parameters[arguments]);
                instructions.Add(CilOpCodes.Ldfld, setupField);
                // Slot 2 uses Warmup and slot 3 uses WarmupFromCollection, matching whether a
                // collection argument precedes the array.
                string helper = sourceIndex == 2 ? "Warmup" : "WarmupFromCollection";
                instructions.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropShaderWarmupSupport).GetMethod(helper)!)).MakeGenericInstanceMethod(vertexSignature));
            }
            else
            {
                // Public slots pass the setup's address, matching the by-reference parameter of
                // the injected counterpart two slots later. That counterpart is referenced by name
                // and generated signature on the generated owner.
                instructions.Add(CilOpCodes.Ldarga, wrapper.Parameters[arguments]);
                instructions.Add(CilOpCodes.Call, new MemberReference(owner.NewType, sources[sourceIndex + 2].Name, signatures[sourceIndex + 2]));
            }
            instructions.Add(CilOpCodes.Ret);
            // Recording the restoration lets the duplicate check above recognise this wrapper on
            // later calls.
            owner.NewType.Methods.Add(wrapper);
            owner.AddRestoredManagedMethod(source, wrapper);
            // Overwrites the preset rejection only once the wrapper has been added.
            entry.Set("native-shader-warmup-adapter", null,
                "Typed native descriptor array extracted from CLR setup, with read-only setup semantics and preserved public forwarding.");
            return true;
        }

        /// <summary>
        /// Both sides must be non-generic, non-nested, fieldless public static classes deriving
        /// from object. The target must be a created type in the import module, and the resolver
        /// must map the source onto it.
        /// </summary>
        private static bool HasShaderWarmupOwner(TypeDefinition source, InteropTypeContext target, ModuleDefinition module, InteropUnstripTypeResolver resolver) =>
            source.IsPublic && source.IsAbstract && source.IsSealed && !source.IsValueType && !source.IsInterface && source.DeclaringType is null &&
            source.GenericParameters.Count == 0 && source.Fields.Count == 0 && HasScreenLayoutFrameworkType(source.BaseType, "System.Object") &&
            target.OriginalType is null && target.ClassPointerFieldRef is null && target.NewType.FullName == ShaderWarmupOwner && target.NewType.IsPublic &&
            target.NewType.IsAbstract && target.NewType.IsSealed && !target.NewType.IsValueType && !target.NewType.IsInterface && target.NewType.DeclaringType is null &&
            target.NewType.GenericParameters.Count == 0 && target.NewType.Fields.Count == 0 && target.NewType.DeclaringModule == module && module.Assembly.Name == "UnityEngine.CoreModule" &&
            SignatureComparer.Default.Equals(target.NewType.BaseType?.ToTypeSignature(), module.CorLibTypeFactory.Object) &&
            resolver.ResolveRaw(source.ToTypeSignature(), true)?.Resolve() == target.NewType;

        /// <summary>
        /// Source and target copies share every rule except layout and the field token: the source
        /// needs sequential layout and a fixed field token, the target auto layout. The single
        /// field must carry exactly the Public flag, so it cannot be static or read-only, and must
        /// be named vdecl.
        /// </summary>
        private static bool HasShaderWarmupSetup(TypeDefinition type, bool source) =>
            type.FullName == ShaderWarmupSetup && type.IsPublic && type.IsSealed && type.IsValueType && !type.IsEnum && type.DeclaringType is null && type.GenericParameters.Count == 0 &&
            type.BaseType?.FullName == "System.ValueType" && (source ? type.IsSequentialLayout : type.IsAutoLayout) && type.ClassLayout is null && type.Fields.Count == 1 &&
            type.Fields[0] is { Attributes: FieldAttributes.Public, Signature: not null, FieldOffset: null, HasFieldMarshal: false, MarshalDescriptor: null, FieldRva: null, Constant: null } setupField &&
            setupField.Name == "vdecl" &&
            (!source || setupField.MetadataToken.ToInt32() == 67113188);

        /// <summary>
        /// The source must be a sequential struct with exactly four fields. The target must be an
        /// existing blittable struct, rebuilt with explicit layout in the import module, onto which
        /// the resolver maps the source.
        /// </summary>
        private static bool HasShaderWarmupVertex(TypeDefinition source, InteropTypeContext? target, ModuleDefinition module, InteropUnstripTypeResolver resolver)
        {
            if (source.FullName != "UnityEngine.Rendering.VertexAttributeDescriptor" || !source.IsValueType || source.IsEnum || !source.IsSequentialLayout || !source.IsPublic ||
                source.GenericParameters.Count != 0 || source.DeclaringType is not null || source.Fields.Count != 4 ||
                target is not { OriginalType: { } originalType, ClassPointerFieldRef: { }, ComputedTypeSpecifics: InteropTypeContext.TypeSpecifics.BlittableStruct, NewType: { } newType } ||
                originalType.FullName != "UnityEngine.Rendering.VertexAttributeDescriptor" || originalType.DeclaringModule!.Assembly.Name != "UnityEngine.CoreModule" || !originalType.IsValueType || originalType.IsEnum ||
                originalType.GenericParameters.Count != 0 || originalType.DeclaringType is not null || newType.FullName != "UnityEngine.Rendering.VertexAttributeDescriptor" ||
                !newType.IsValueType || newType.IsEnum || !newType.IsExplicitLayout || !newType.IsPublic || newType.GenericParameters.Count != 0 || newType.DeclaringType is not null ||
                newType.DeclaringModule != module || resolver.ResolveRaw(source.ToTypeSignature(), true)?.Resolve() != newType)
                return false;
            // Static fields are skipped on the generated side only; the source field count above
            // already includes any statics.
            FieldDefinition[] fields = [.. newType.Fields.Where(field => !field.IsStatic)];
            if (fields.Length != 4) return false;
            // Source fields are auto-property backing fields. Index 2 must be a private Int32
            // `<dimension>k__BackingField` in the source and a public `_dimension_k__BackingField`
            // at offset 8 in the generated struct.
            string[] old = ["attribute", "format", "dimension", "stream"], oldTypes = ["UnityEngine.Rendering.VertexAttribute", "UnityEngine.Rendering.VertexAttributeFormat", "System.Int32", "System.Int32"];
            for (int index = 0; index < fields.Length; index++)
            {
                FieldDefinition oldField = source.Fields[index], newField = fields[index];
                // Offsets are index * 4, giving 0, 4, 8 and 12. Each generated field type must
                // equal the resolved source field type.
                if (oldField.Name != "<" + old[index] + ">k__BackingField" || oldField.Attributes != FieldAttributes.Private || oldField.Signature?.FieldType.FullName != oldTypes[index] ||
                    oldField.FieldOffset is not null || oldField.HasFieldMarshal || oldField.MarshalDescriptor is not null || oldField.FieldRva is not null ||
                    newField.Name != "_" + old[index] + "_k__BackingField" || newField.Attributes != FieldAttributes.Public || newField.FieldOffset != index * 4 ||
                    newField.HasFieldMarshal || newField.MarshalDescriptor is not null || newField.FieldRva is not null || !SignatureComparer.Default.Equals(newField.Signature?.FieldType, resolver.Resolve(oldField.Signature!.FieldType)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Injected declarations must be private InternalCall methods without a body. Public ones
        /// must be IL methods with a body. All must be static, HideBySig, non-generic, void and
        /// standard-convention.
        /// </summary>
        private static bool HasShaderWarmupDeclaration(MethodDefinition method, TypeDefinition owner, TypeDefinition setup, TypeDefinition[] references, int token, bool collection, bool injected)
        {
            int parameters = collection ? 3 : 2;
            // Comparing HasMethodBody with injected rejects both an injected method that has a
            // body and a public one that lacks it.
            if (method.DeclaringType != owner || method.MetadataToken.ToInt32() != token ||
                method.Attributes != ((injected ? MethodAttributes.Private : MethodAttributes.Public) | MethodAttributes.Static | MethodAttributes.HideBySig) ||
                method.ImplAttributes != (injected ? MethodImplAttributes.InternalCall : MethodImplAttributes.IL) || method.HasMethodBody == injected ||
                method.GenericParameters.Count != 0 || !InteropDelegateContracts.HasStandardConvention(method.Signature) || method.Signature is not { HasThis: false, GenericParameterCount: 0, ReturnType: CorLibTypeSignature { ElementType: ElementType.Void } } ||
                method.Parameters.Count != parameters || method.Signature.ParameterTypes.Count != parameters || method.ParameterDefinitions.Count != parameters ||
                method.Parameters.Any(parameter => parameter.Definition is not { Attributes: default(ParameterAttributes), MarshalDescriptor: null, Constant: null } || parameter.Definition.CustomAttributes.Count != 0))
                return false;
            // Leading parameters are classes. In a collection overload the first resolves to
            // ShaderVariantCollection and the second to Shader; otherwise the single one resolves
            // to Shader.
            for (int index = 0; index < parameters - 1; index++)
                if (method.Signature.ParameterTypes[index] is not TypeDefOrRefSignature { IsValueType: false } reference ||
                    reference.Resolve() != references[collection && index == 0 ? 1 : 0]) return false;
            TypeSignature setupSignature = method.Signature.ParameterTypes[parameters - 1];
            // The injected setup parameter must be by-reference, and its element type is checked
            // like the by-value form.
            if (injected)
            {
                if (setupSignature is not ByReferenceTypeSignature setupReference) return false;
                setupSignature = setupReference.BaseType;
            }
            return setupSignature is TypeDefOrRefSignature { IsValueType: true } setupDef && setupDef.Resolve() == setup &&
                (injected ? method.CilMethodBody is null : method.CilMethodBody is not null);
        }

        /// <summary>
        /// Accepts only the exact forwarding body: load each reference argument, take the setup
        /// argument's address, call the callee, return. Without a collection that is ldarg.0,
        /// ldarga.s setup, call, ret.
        /// </summary>
        private static bool HasShaderWarmupBody(MethodDefinition method, MethodDefinition callee, bool collection)
        {
            CilMethodBody? body = method.CilMethodBody;
            CilInstructionCollection? instructions = body?.Instructions;
            CilCode[] expected = collection
                ? [CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Ldarga_S, CilCode.Call, CilCode.Ret]
                : [CilCode.Ldarg_0, CilCode.Ldarga_S, CilCode.Call, CilCode.Ret];
            int setupIndex = collection ? 2 : 1;
            // The body must have no locals, no local initialisation and no exception handlers. The
            // call operand must be a non-generic method that resolves to the callee and carries an
            // equal signature.
            return body is { InitializeLocals: false, LocalVariables.Count: 0, ExceptionHandlers.Count: 0 } && instructions?.Count == expected.Length &&
                !instructions.Where((instruction, index) => instruction.OpCode.Code != expected[index]).Any() && instructions[setupIndex].Operand == method.Parameters[setupIndex] &&
                instructions[setupIndex + 1].Operand is IMethodDescriptor descriptor && descriptor is not MethodSpecification && descriptor.Resolve() == callee &&
                SignatureComparer.Default.Equals(descriptor.Signature, callee.Signature);
        }
    }
}
