/*
 * Recognizes one fixed copy constructor and rebuilds it as a constructor on the generated wrapper
 * type. The constructor's body is an Object base call followed by three fields each set to a new
 * list copied from the argument's same field. TryRestorePropagationPathsCopy first matches that
 * body shape with TryGetPropagationPathsCopy, then uses HasPropagationPathField to require that
 * the wrapper keeps each field with a pointer field and a getter/setter property. It briefly swaps
 * in a body without the base call, translates it into the target constructor and puts the original
 * body back. It then wraps the translated code in a try/finally that keeps both arguments alive,
 * prepends native allocation and the pointer-constructor call, and registers the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    private bool TryRestorePropagationPathsCopy(
        MethodDefinition source,
        MethodDefinition constructor,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        // The entry is set to a rejection reason before each stage, so an early false return
        // leaves the reason of the stage that failed; the success text near the end overwrites it.
        entry.Set("signature-rejected", "propagation-copy-source-contract",
            "The copy requires the original Object base call and three ordered, independently allocated native lists.");
        if (!TryGetPropagationPathsCopy(source, out var code))
            return false;

        entry.Set("signature-rejected", "propagation-copy-native-storage",
            "The native class must retain all three list fields and its pointer-wrapping constructor.");
        var type = owner.OriginalType;
        // Exactly one public, non-generic instance void(IntPtr) constructor with a body must exist
        // on the new type, because it is called later to wrap the freshly allocated native object.
        var pointerSignature = MethodSignature.CreateInstance(
            imports.Module.CorLibTypeFactory.Void,
            imports.Module.CorLibTypeFactory.IntPtr);
        var pointerConstructors = owner.NewType.Methods
            .Where(method => method.Name == ".ctor" &&
                SignatureComparer.Default.Equals(method.Signature, pointerSignature))
            .ToArray();
        // The original type must derive directly from Object, be concrete, implement no
        // interfaces, have exactly three instance fields and declare no instance Finalize.
        if (type.BaseType?.FullName != "System.Object" ||
            type.IsAbstract || type.Interfaces.Count != 0 ||
            type.Fields.Count(field => !field.IsStatic) != 3 ||
            type.Methods.Any(method => !method.IsStatic && method.Name == "Finalize") ||
            pointerConstructors.Length != 1 ||
            pointerConstructors[0].CilMethodBody is null ||
            !pointerConstructors[0].IsPublic ||
            pointerConstructors[0].GenericParameters.Count != 0)
            return false;
        // code[4 + index * 5] is the stfld of each assignment group, which starts at offset 2 and
        // has stfld fifth, so index 0, 1, 2 give 4, 9, 14; the cast holds because the matcher
        // already required a field operand there.
        for (var index = 0; index < 3; index++)
        {
            if (!HasPropagationPathField(
                    ((IFieldDescriptor)code[4 + index * 5].Operand!).Resolve(),
                    owner,
                    imports,
                    resolver))
            {
                return false;
            }
        }

        var originalBody = source.CilMethodBody;
        var supportedBody = new CilMethodBody();
        // Skip(2) drops ldarg.0 and the Object base call, so the translator sees only the three
        // assignments and ret; new instruction objects leave the original body's instructions
        // untouched.
        foreach (var instruction in code.Skip(2))
            supportedBody.Instructions.Add(new CilInstruction(instruction.OpCode, instruction.Operand));
        // The finally puts the original body back whether translation succeeds, fails or throws,
        // so the source method is left as it was.
        try
        {
            source.CilMethodBody = supportedBody;
            if (!InteropMethodTranslator.TranslateMethod(
                    source, constructor, owner, imports, out var failure))
            {
                // On failure the translator's reason replaces the staged one and the constructor
                // is never added to the type.
                entry.Set("body-rejected", failure?.Reason, failure?.Detail);
                entry.Failure = failure;
                return false;
            }
        }
        finally { source.CilMethodBody = originalBody; }

        // Every translated return becomes a leave to one final return; a finally block
        // keeps both arguments alive past the translated native stores.
        var instructions = constructor.CilMethodBody!.Instructions;
        // Captured before the allocation instructions are inserted at the front, so the protected
        // region begins with the translated code, not the allocation.
        var success = instructions[0];
        var cleanup = new CilInstruction(CilOpCodes.Ret);
        // ret is not allowed to exit a protected region, so each translated ret becomes a leave to
        // the single final ret placed after the handler.
        foreach (var ret in instructions.Where(instruction => instruction.OpCode.Code == CilCode.Ret))
        {
            ret.OpCode = CilOpCodes.Leave;
            ret.Operand = cleanup.CreateLabel();
        }
        var keepAlive = imports.Module.DefaultImporter.ImportMethod(
            typeof(GC).GetMethod("KeepAlive", new[] { typeof(object) })!);
        // The handler calls GC.KeepAlive on argument 1 (the copied object) and then on argument 0
        // (this), then ends with endfinally.
        var cleanupStart = instructions.Add(CilOpCodes.Ldarg_1);
        instructions.Add(CilOpCodes.Call, keepAlive);
        instructions.Add(CilOpCodes.Ldarg_0);
        instructions.Add(CilOpCodes.Call, keepAlive);
        instructions.Add(CilOpCodes.Endfinally);
        instructions.Add(cleanup);
        // The try ends where the handler starts, and the handler ends at the final ret, which
        // therefore lies outside both regions.
        constructor.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = success.CreateLabel(),
            TryEnd = cleanupStart.CreateLabel(),
            HandlerStart = cleanupStart.CreateLabel(),
            HandlerEnd = cleanup.CreateLabel()
        });
        // Allocate fresh native storage and wrap it before the translated body runs.
        var preconditions = new[]
        {
            new CilInstruction(CilOpCodes.Ldarg_0),
            new CilInstruction(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef),
            new CilInstruction(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value),
            new CilInstruction(CilOpCodes.Call,
                imports.Module.DefaultImporter.ImportMethod(pointerConstructors[0]))
        };
        // Inserting at increasing indices keeps the order: this, the class pointer, the native
        // allocation call returning a pointer, then the pointer constructor called with this and
        // that pointer.
        for (var index = 0; index < preconditions.Length; index++)
            instructions.Insert(index, preconditions[index]);

        // The constructor is added to the type, recorded as the restored counterpart of the
        // source, and queued in completedBodies only after all checks and the translation have
        // succeeded.
        owner.NewType.Methods.Add(constructor);
        owner.AddRestoredReferenceConstructor(source, constructor);
        completedBodies.Add((constructor, entry));
        entry.Set("native-reference-copy-constructor-adapter", null,
            "Fresh native storage and three ordered list copies; no default-list allocation, pool borrowing or source-list aliasing.");
        return true;
    }

    /// <summary>
    /// On success code holds the Nop-free instruction array; on false it may be null or an
    /// unmatched array, so callers read it only after a true result.
    /// </summary>
    private static bool TryGetPropagationPathsCopy(
        MethodDefinition source,
        out CilInstruction[] code)
    {
        // Accepts only the known copy constructor: the Object base call followed by three
        // field = new List<VisualElement>(other.field) assignments, in order.
        code = null;
        var type = source.DeclaringType;
        var module = source.DeclaringModule;
        // Pins the method to one module identity and fixed metadata tokens. It also requires a
        // public instance void constructor taking one argument of its own declaring type, with no
        // locals, exception handlers or implementation attributes.
        if (module.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb") ||
            source.MetadataToken.ToInt32() != 0x06000F9B ||
            type.MetadataToken.ToInt32() != 0x02000224 ||
            type.BaseType?.FullName != "System.Object" ||
            type.IsValueType || type.IsInterface || type.IsAbstract ||
            type.GenericParameters.Count != 0 || type.Interfaces.Count != 0 ||
            type.Fields.Count(field => !field.IsStatic) != 3 ||
            !source.IsConstructor || source.IsStatic || !source.IsPublic ||
            source.GenericParameters.Count != 0 ||
            source.ImplAttributes != 0 ||
            !InteropDelegateContracts.HasStandardConvention(source.Signature) ||
            source.Signature!.GenericParameterCount != 0 ||
            !source.Signature.HasThis ||
            source.Signature.ReturnType.ElementType != ElementType.Void ||
            source.Signature.ParameterTypes.Count != 1 ||
            !SignatureComparer.Default.Equals(
                source.Signature.ParameterTypes[0], type.ToTypeSignature()) ||
            source.CilMethodBody is not { } body ||
            body.LocalVariables.Count != 0 ||
            body.ExceptionHandlers.Count != 0)
        {
            return false;
        }
        // Nop instructions are removed first, so bodies with and without padding Nops match the
        // same fixed indices.
        code = body.Instructions
            .Where(instruction => instruction.OpCode.Code != CilCode.Nop)
            .ToArray();
        // The expected length is 18: two instructions for the base call, five for each of the
        // three fields, and the final ret.
        if (code.Length != 2 + 3 * 5 + 1 ||
            code[0].OpCode.Code != CilCode.Ldarg_0 ||
            code[1].OpCode.Code != CilCode.Call ||
            code[^1].OpCode.Code != CilCode.Ret ||
            code[1].Operand is not IMethodDescriptor baseConstructor ||
            baseConstructor is MethodSpecification ||
            baseConstructor.Name != ".ctor" ||
            baseConstructor.DeclaringType is not ITypeDefOrRef baseType ||
            baseType.FullName != "System.Object" ||
            !InteropArraySegmentLowering.HasSourceContract(baseType) ||
            !SignatureComparer.Default.Equals(baseConstructor.Signature,
                MethodSignature.CreateInstance(module.CorLibTypeFactory.Void)))
        {
            return false;
        }
        // The field order is fixed, and the field tokens must be consecutive from the base value,
        // so the third field must be that value plus 2.
        var fieldNames = new[] { "trickleDownPath", "targetElements", "bubbleUpPath" };
        for (var index = 0; index < fieldNames.Length; index++)
        {
            // Groups start at offsets 2, 7 and 12.
            var offset = 2 + index * 5;
            // Each group must be ldarg.0, ldarg.1, ldfld F, newobj, stfld F on the same resolved
            // public readonly field of this type. The field's type must be List of the element
            // type defined in this module. The constructor's parameter, instantiated against the
            // list's type arguments, must be IEnumerable of that same element type.
            if (code[offset].OpCode.Code != CilCode.Ldarg_0 ||
                code[offset + 1].OpCode.Code != CilCode.Ldarg_1 ||
                code[offset + 2].OpCode.Code != CilCode.Ldfld ||
                code[offset + 3].OpCode.Code != CilCode.Newobj ||
                code[offset + 4].OpCode.Code != CilCode.Stfld ||
                code[offset + 2].Operand is not IFieldDescriptor sourceToken ||
                sourceToken.Resolve() is not { } sourceField ||
                code[offset + 4].Operand is not IFieldDescriptor outputToken ||
                !ReferenceEquals(outputToken.Resolve(), sourceField) ||
                sourceField.DeclaringType != type ||
                sourceField.Name != fieldNames[index] ||
                sourceField.MetadataToken.ToInt32() != unchecked(0x040006F3 + index) ||
                sourceField.Attributes != (FieldAttributes.Public | FieldAttributes.InitOnly) ||
                sourceField.FieldRva is not null ||
                sourceField.HasFieldMarshal ||
                sourceField.Constant is not null ||
                !SignatureComparer.Default.Equals(sourceToken.Signature, sourceField.Signature) ||
                !SignatureComparer.Default.Equals(outputToken.Signature, sourceField.Signature) ||
                sourceField.Signature.FieldType is not GenericInstanceTypeSignature sourceList ||
                sourceList.IsValueType ||
                sourceList.GenericType.FullName != "System.Collections.Generic.List`1" ||
                !InteropArraySegmentLowering.HasSourceContract(sourceList.GenericType) ||
                sourceList.TypeArguments.Count != 1 ||
                sourceList.TypeArguments[0].FullName != TransitionElement ||
                sourceList.TypeArguments[0].Resolve()?.DeclaringModule != module ||
                code[offset + 3].Operand is not IMethodDescriptor listConstructor ||
                listConstructor is MethodSpecification ||
                listConstructor.Name != ".ctor" ||
                !SignatureComparer.Default.Equals(
                    listConstructor.DeclaringType?.ToTypeSignature(), sourceList) ||
                !InteropDelegateContracts.HasStandardConvention(listConstructor.Signature) ||
                listConstructor.Signature is not { HasThis: true, GenericParameterCount: 0 } ||
                listConstructor.Signature.ReturnType.ElementType != ElementType.Void ||
                listConstructor.Signature.ParameterTypes.Count != 1 ||
                listConstructor.Signature.ParameterTypes[0]
                    .InstantiateGenericTypes(GenericContext.FromMethod(listConstructor))
                    is not GenericInstanceTypeSignature enumerable ||
                enumerable.IsValueType ||
                enumerable.GenericType.FullName != "System.Collections.Generic.IEnumerable`1" ||
                !InteropArraySegmentLowering.HasSourceContract(enumerable.GenericType) ||
                enumerable.TypeArguments.Count != 1 ||
                !SignatureComparer.Default.Equals(
                    enumerable.TypeArguments[0], sourceList.TypeArguments[0]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts a field only if the wrapper maps it with a pointer field and the original is an
    /// instance, readonly, non-literal field. The new type may hold no plain field of that name and
    /// must hold exactly one property of that name with a T get() and void set(T) pair.
    /// </summary>
    private static bool HasPropagationPathField(
        FieldDefinition source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver)
    {
        var field = owner.TryGetFieldByUnityAssemblyField(source);
        if (field?.DeclaringType != owner ||
            field.PointerField is null ||
            field.OriginalField.DeclaringType != owner.OriginalType ||
            field.OriginalField.IsStatic ||
            !field.OriginalField.IsInitOnly ||
            field.OriginalField.IsLiteral ||
            owner.NewType.Fields.Any(candidate => candidate.Name == field.OriginalField.Name))
        {
            return false;
        }
        // The resolver gives the wrapper-side type of the field; a null result means no wrapper
        // type exists, and the field is rejected.
        var wrappedType = resolver.Resolve(source.Signature!.FieldType);
        var accessors = owner.NewType.Properties
            .Where(property => ReferenceEquals(property.DeclaringType, owner.NewType) &&
                property.Name == field.OriginalField.Name)
            .ToArray();
        if (wrappedType is null || accessors.Length != 1)
            return false;
        var getter = accessors[0].GetMethod;
        var setter = accessors[0].SetMethod;
        // An accessor qualifies only when it is a non-generic instance method from the method
        // table, declared on the new type, and mapped back to an original method.
        bool Accessor(MethodDefinition? method) => method is
        {
            IsStatic: false,
            GenericParameters.Count: 0,
            DeclaringType: var declaring,
            MetadataToken.Table: TableIndex.Method
        } && ReferenceEquals(declaring, owner.NewType) && owner.TryGetMethodByUnityAssemblyMethod(method) != null;
        return Accessor(getter) && Accessor(setter) &&
            SignatureComparer.Default.Equals(getter!.Signature,
                MethodSignature.CreateInstance(wrappedType)) &&
            SignatureComparer.Default.Equals(setter!.Signature,
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, wrappedType));
    }
}
