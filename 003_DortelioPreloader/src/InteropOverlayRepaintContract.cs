/*
 * Decides whether one static delegate field of a specific Unity UIElements type can be restored in
 * the generated interop assembly, by matching the Unity assembly's metadata and IL against one
 * exact expected shape. CanRestoreField checks the pairing of original and generated owner types
 * and the System.Action mapping first. It then uses TryGetAccessor for the add and remove
 * accessors, HasRepaintBody for the repaint method and HasNativeLoopMethod for the player-loop
 * methods. Finally it scans every method body in the module for references to the field. Any
 * mismatch at any step makes the whole check return false.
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

/// <summary>
/// Holds no state: every member is static and reads only its arguments and the constants below, so
/// the methods can be called in any order.
/// </summary>
internal static class InteropOverlayRepaintContract
{
    /// <summary>
    /// Assembly name that the Unity-side owner type must come from; CanRestoreField and
    /// HasSourceOwner compare it with Assembly.Name.
    /// </summary>
    private const string ModuleName = "UnityEngine.UIElementsModule";
    /// <summary>
    /// Full name that both the original Unity type and the generated interop type must carry.
    /// </summary>
    private const string OwnerName = "UnityEngine.UIElements.UIElementsRuntimeUtility";

    /// <summary>
    /// Returns true only when the field passes HasEventField and the owner context pairs the
    /// original and generated types. Neither type may already have a field, and the generated type
    /// may not have a property, named like the field or "repaintUpdateCallback", so restoring
    /// cannot collide with an existing member. The field belongs to the Unity assembly, and the
    /// resolver must map its declaring type to exactly owner.NewType.
    /// </summary>
    internal static bool CanRestoreField(
        FieldDefinition field,
        InteropTypeContext owner,
        InteropUnstripTypeResolver resolver)
    {
        if (!HasEventField(field) ||
            owner.OriginalType is null || owner.ClassPointerFieldRef is null ||
            owner.OriginalType.FullName != OwnerName ||
            owner.OriginalType.DeclaringType is not null ||
            owner.OriginalType.DeclaringModule.Assembly.Name != ModuleName ||
            owner.OriginalType.IsValueType || owner.OriginalType.IsInterface ||
            owner.OriginalType.GenericParameters.Count != 0 ||
            owner.NewType.FullName != OwnerName ||
            owner.NewType.DeclaringType is not null || owner.NewType.IsValueType ||
            owner.NewType.IsInterface ||
            owner.NewType.DeclaringModule != owner.AssemblyContext.Imports.Module ||
            owner.NewType.GenericParameters.Count != 0 ||
            resolver.ResolveRaw(field.DeclaringType!.ToTypeSignature(), true)?.Resolve() != owner.NewType ||
            owner.OriginalType.Fields.Any(candidate =>
                candidate.Name == field.Name || candidate.Name == "repaintUpdateCallback") ||
            owner.NewType.Fields.Any(candidate =>
                candidate.Name == field.Name || candidate.Name == "repaintUpdateCallback") ||
            owner.NewType.Properties.Any(candidate =>
                candidate.Name == field.Name || candidate.Name == "repaintUpdateCallback"))
            return false;

        // The field's delegate type must resolve through the resolver to the generated
        // Il2CppSystem.Action checked below.
        var delegateType = field.Signature!.FieldType;
        // The Action context must map mscorlib System.Action to Il2CppSystem.Action, must have a
        // class pointer, and must pass InteropDelegateContracts.CanStoreNativeDelegate.
        var action = owner.AssemblyContext.GlobalContext.TryGetTypeByName("mscorlib", "System.Action");
        if (action?.OriginalType is null || action.ClassPointerFieldRef is null ||
            action.OriginalType.FullName != "System.Action" ||
            action.OriginalType.DeclaringModule.Assembly.Name != "mscorlib" ||
            action.OriginalType.GenericParameters.Count != 0 ||
            action.NewType.FullName != "Il2CppSystem.Action" ||
            !InteropDelegateContracts.CanStoreNativeDelegate(action.OriginalType, action.NewType) ||
            resolver.ResolveRaw(delegateType, true)?.Resolve() != action.NewType)
            return false;

        // Single throws if Invoke is missing or appears more than once. The repaint method calls
        // the stored delegate with no arguments (see HasRepaintBody), so the generated Invoke must
        // also be parameterless and return void.
        var invoke = action.NewType.Methods.Single(method => method.Name == "Invoke").Signature!;
        if (invoke.ParameterTypes.Count != 0 ||
            invoke.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void })
            return false;

        // Both accessors must report this same field and the same registration flag. The method at
        // 0x06001D70 must read the field in the repaint shape. The Register and Unregister
        // player-loop methods, returned as the last out argument, must have generated
        // counterparts.
        var owningType = field.DeclaringType!;
        var add = FindMethod(owningType, 0x0600_1D66);
        var remove = FindMethod(owningType, 0x0600_1D67);
        if (!TryGetAccessor(add, out var publicField, out var panelsRegistered, out _,
                out var addMethod) ||
            !TryGetAccessor(remove, out var publicFieldFromRemove, out var removeMask, out _,
                out var removeMethod) ||
            publicField != field || publicFieldFromRemove != field ||
            panelsRegistered != removeMask ||
            !HasRepaintBody(FindMethod(owningType, 0x0600_1D70), field) ||
            !HasNativeLoopMethod(owner, addMethod!) || !HasNativeLoopMethod(owner, removeMethod!))
            return false;

        // The registration flag must map to a pointer-backed field declared on the original type
        // that is static, not a literal, and typed bool.
        var maskField = owner.TryGetFieldByUnityAssemblyField(removeMask!);
        if (maskField?.PointerField is null ||
            !ReferenceEquals(maskField.OriginalField.DeclaringType, owner.OriginalType) ||
            !maskField.OriginalField.IsStatic || maskField.OriginalField.IsLiteral ||
            maskField.OriginalField.Signature?.FieldType is not CorLibTypeSignature
            {
                ElementType: ElementType.Boolean
            })
            return false;

        // Two references in each inner accessor (a load at offset 0, an address load at 21), one
        // in each outer accessor, and two in the repaint method: 2+2+1+1+2 = 8.
        const int occurrenceCount = 8;

        var occurrences = 0;
        // Every method of every type in the Unity module is scanned, not just the owner's, so a
        // reference from any other type is also caught.
        foreach (var method in owningType.DeclaringModule!.GetAllTypes()
                     .SelectMany(candidate => candidate.Methods))
        {
            // Methods without a CIL body have no instructions to inspect.
            if (method.CilMethodBody is null)
                continue;
            foreach (var instruction in method.CilMethodBody.Instructions)
            {
                // A string literal that contains the field's name anywhere in the module ends the
                // check with false.
                if (instruction.OpCode.Code == CilCode.Ldstr &&
                    instruction.Operand is string text &&
                    text.Contains("s_onRepaintOverlayPanels", StringComparison.Ordinal))
                    return false;
                // Only instructions whose operand is a field with the same name as the target
                // field are examined further.
                if (instruction.Operand is not IFieldDescriptor descriptor ||
                    descriptor.Name != field.Name)
                    continue;

                // Same-named fields declared on other types are ignored.
                if (descriptor.DeclaringType?.FullName != OwnerName)
                    continue;

                // A reference to this owner's field from any other type, or one that does not
                // resolve to exactly this definition, rejects.
                if (method.DeclaringType != owningType || !IsField(instruction, field))
                    return false;

                // These offsets are raw body offsets, including any Nop instructions, unlike the
                // Nop-free arrays used by the shape checks.
                var token = method.MetadataToken.ToInt32();
                var offset = instruction.Offset;
                var opcode = instruction.OpCode.Code;

                // Each allowed site is a (method token, offset, opcode) triple. For example, an
                // ldsfld at offset 1 in 0x06001D66 is the add accessor's null test, and an ldsflda
                // at offset 21 in 0x06001D64 is the address passed to CompareExchange.
                var recognized =
                    ((token == 0x0600_1D64 || token == 0x0600_1D65) &&
                        ((offset == 0 && opcode == CilCode.Ldsfld) ||
                            (offset == 21 && opcode == CilCode.Ldsflda))) ||
                    (token == 0x0600_1D66 && offset == 1 && opcode == CilCode.Ldsfld) ||
                    (token == 0x0600_1D67 && offset == 8 && opcode == CilCode.Ldsfld) ||
                    (token == 0x0600_1D70 && (offset == 78 || offset == 90) && opcode == CilCode.Ldsfld);
                // An unexpected site rejects immediately, so the counter only ever counts
                // recognized sites.
                if (!recognized)
                    return false;
                occurrences++;
            }
        }
        // The eight triples are distinct and each offset holds one instruction, so the count
        // cannot exceed eight; equality therefore means every expected reference is present.
        return occurrences == occurrenceCount;
    }

    /// <summary>
    /// Accepts only the add (0x06001D66) or remove (0x06001D67) accessor on the owner. On success
    /// it returns the event field, the s_RegisteredPlayerloopCallback flag, the matching inner
    /// accessor, and the Register or Unregister player-loop method.
    /// </summary>
    internal static bool TryGetAccessor(
        MethodDefinition? source,
        out FieldDefinition? eventField,
        out FieldDefinition? panelsRegistered,
        out MethodDefinition? innerAccessor,
        out MethodDefinition? playerLoopMethod)
    {
        // The outs are cleared first, so every false return leaves all four null.
        eventField = null;
        panelsRegistered = null;
        innerAccessor = null;
        playerLoopMethod = null;
        if (source is null || !HasSourceOwner(source.DeclaringType))
            return false;
        // The add flag selects which inner accessor, player-loop method, expected names and IL
        // sequence apply below.
        bool add;
        if (source.MetadataToken.ToInt32() == 0x0600_1D66)
            add = true;
        else if (source.MetadataToken.ToInt32() == 0x0600_1D67)
            add = false;
        else
            return false;

        var owningType = source.DeclaringType!;
        // Fields are found by metadata token and then checked by name and attributes, so any other
        // field at that token fails.
        var field = owningType.Fields.FirstOrDefault(static candidate =>
            candidate.MetadataToken.ToInt32() == 0x0400_0C41);
        var register = owningType.Fields.FirstOrDefault(static candidate =>
            candidate.MetadataToken.ToInt32() == 0x0400_0C43);
        // Add pairs with inner 0x06001D64 and manager 0x06001D7E; remove pairs with 0x06001D65 and
        // 0x06001D7F. A missing method yields null, which HasInnerAccessor and HasSourceMethod
        // reject.
        var inner = FindMethod(owningType, add ? 0x0600_1D64 : 0x0600_1D65);
        var manager = FindMethod(owningType, add ? 0x0600_1D7E : 0x0600_1D7F);
        if (!HasEventField(field) ||
            register?.Name != "s_RegisteredPlayerloopCallback" ||
            !IsStaticStorage(register!) || register!.CustomAttributes.Count != 0 ||
            register.Signature!.FieldType is not CorLibTypeSignature
            {
                ElementType: ElementType.Boolean
            } ||
            !HasSourceMethod(source,
                add ? "add_onRepaintOverlayPanels" : "remove_onRepaintOverlayPanels",
                MethodAttributes.Assembly | MethodAttributes.SpecialName,
                field!.Signature!.FieldType) ||
            source.CustomAttributes.Count != 0 ||
            !HasInnerAccessor(inner!, field, add) ||
            !HasSourceMethod(manager,
                add ? "RegisterPlayerloopCallback" : "UnregisterPlayerloopCallback",
                MethodAttributes.Public) ||
            manager!.CustomAttributes.Count != 0)
            return false;

        // The body must have exactly one zero-initialized bool local, which holds the ceq result,
        // and no exception handlers.
        var body = source.CilMethodBody!;
        if (!body.InitializeLocals || body.LocalVariables.Count != 1 ||
            body.ExceptionHandlers.Count != 0 ||
            body.LocalVariables[0].VariableType is not CorLibTypeSignature
            {
                ElementType: ElementType.Boolean
            })
            return false;

        // Nops are dropped so the comparison ignores them; all indices below refer to this array.
        var code = WithoutNops(body);
        // Add: if the field is null, it calls the register method, then falls through to the inner
        // add, so the first subscriber registers the callback. Remove: it calls the inner remove
        // first, then unregisters if the field became null.
        var expected = add
            ? new[]
            {
                CilCode.Ldsfld, CilCode.Ldnull, CilCode.Ceq, CilCode.Stloc_0, CilCode.Ldloc_0,
                CilCode.Brfalse_S, CilCode.Call, CilCode.Ldarg_0, CilCode.Call, CilCode.Ret
            }
            : new[]
            {
                CilCode.Ldarg_0, CilCode.Call, CilCode.Ldsfld, CilCode.Ldnull, CilCode.Ceq,
                CilCode.Stloc_0, CilCode.Ldloc_0, CilCode.Brfalse_S, CilCode.Call, CilCode.Ret
            };
        // Operand checks: the field load, the inner call and the manager call sit at fixed
        // indices. The brfalse.s target must be ldarg.0 (index 7) for add and ret (index 9) for
        // remove, so only the manager call is skipped.
        if (!HasOpcodes(code, expected) ||
            !IsField(code[add ? 0 : 2], field) ||
            !IsMethod(code[add ? 8 : 1], inner!) ||
            !IsMethod(code[add ? 6 : 8], manager) ||
            !IsTarget(code, code[add ? 5 : 7].Operand, add ? 7 : 9))
            return false;

        eventField = field;
        panelsRegistered = register;
        innerAccessor = inner;
        playerLoopMethod = manager;
        return true;
    }

    /// <summary>
    /// Pins one exact type definition: name, token, a single-module assembly with this module MVID,
    /// attributes exactly Abstract|Sealed, no nesting, generic parameters, interfaces or custom
    /// attributes, and a base type of netstandard System.Object.
    /// </summary>
    private static bool HasSourceOwner(TypeDefinition? type)
    {
        if (type?.FullName == OwnerName && type.MetadataToken.ToInt32() == 0x0200_036C &&
            type.DeclaringModule?.Assembly?.Name == ModuleName &&
            type.DeclaringModule.Assembly.Modules.Count == 1 &&
            type.DeclaringModule.Mvid == new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb") &&
            type.Attributes == (TypeAttributes.Abstract | TypeAttributes.Sealed) && type.DeclaringType is null &&
            type.GenericParameters.Count == 0 && type.Interfaces.Count == 0 &&
            type.CustomAttributes.Count == 0) return IsCoreType(type.BaseType?.ToTypeSignature(), "System.Object");
        return false;
    }

    /// <summary>
    /// The field must be token 0x04000C41, named s_onRepaintOverlayPanels, private static storage
    /// of reference type netstandard System.Action. It must carry exactly two attributes:
    /// CompilerGenerated first, then DebuggerBrowsable.
    /// </summary>
    private static bool HasEventField(FieldDefinition? field)
    {
        if (field is null || !HasSourceOwner(field.DeclaringType) ||
            field.MetadataToken.ToInt32() != 0x0400_0C41 || field.Name != "s_onRepaintOverlayPanels" ||
            !IsStaticStorage(field) || field.Signature!.FieldType is not TypeDefOrRefSignature { IsValueType: false } ||
            !IsCoreType(field.Signature.FieldType, "System.Action") ||
            field.CustomAttributes.Count != 2 || !IsCompilerGenerated(field.CustomAttributes[0]))
            return false;
        // The second attribute must use the instance void
        // DebuggerBrowsableAttribute(DebuggerBrowsableState) constructor. It must have one fixed
        // argument, read as an int, and no named arguments; only state value 0 passes.
        var attribute = field.CustomAttributes[1];
        if (attribute.Constructor is not { } constructor ||
            !IsCoreType(constructor.DeclaringType?.ToTypeSignature(),
                "System.Diagnostics.DebuggerBrowsableAttribute") ||
            !HasCallSignature(constructor.Signature, true, 0) ||
            constructor.Name != ".ctor" ||
            constructor.Signature!.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void } ||
            constructor.Signature.ParameterTypes.Count != 1 ||
            !IsCoreType(constructor.Signature.ParameterTypes[0],
                "System.Diagnostics.DebuggerBrowsableState") || attribute.Signature is not { } signature ||
            signature.NamedArguments.Count != 0 || signature.FixedArguments.Count != 1 ||
            signature.FixedArguments[0].Element is not int state)
            return false;
        return state == 0;
    }

    /// <summary>
    /// Attributes must be exactly Private|Static, which excludes initonly and literal fields. The
    /// field may have no constant, RVA data, explicit offset or marshalling descriptor, and its
    /// signature must have no this.
    /// </summary>
    private static bool IsStaticStorage(FieldDefinition field) =>
        field.Attributes == (FieldAttributes.Private | FieldAttributes.Static) && field.Constant is null &&
        field.FieldRva is null && !field.FieldOffset.HasValue &&
        field.MarshalDescriptor is null && field.Signature is { HasThis: false };

    /// <summary>
    /// Checks the private inner accessor's lock-free update loop. Local 0 starts as the field
    /// value. Each pass sets local1 = local0 and local2 = (Action)Delegate.Combine or
    /// Remove(local1, arg0), then local0 = Interlocked.CompareExchange(ref field, local2, local1).
    /// The loop repeats from index 2 while local0 != local1. All three locals must have the field's
    /// Action type.
    /// </summary>
    private static bool HasInnerAccessor(MethodDefinition method, FieldDefinition field, bool add)
    {
        var action = field.Signature!.FieldType;
        if (!HasSourceMethod(method, add ? "add_s_onRepaintOverlayPanels" : "remove_s_onRepaintOverlayPanels",
                MethodAttributes.Private | MethodAttributes.SpecialName, action) ||
            method.CustomAttributes.Count != 1 ||
            !IsCompilerGenerated(method.CustomAttributes[0]))
            return false;
        var body = method.CilMethodBody!;
        var code = WithoutNops(body);
        if (!body.InitializeLocals || body.ExceptionHandlers.Count != 0 ||
            body.LocalVariables.Count != 3 ||
            body.LocalVariables.Any(local => !SignatureComparer.Default.Equals(local.VariableType, action)) ||
            !HasOpcodes(code,
                CilCode.Ldsfld, CilCode.Stloc_0, CilCode.Ldloc_0, CilCode.Stloc_1, CilCode.Ldloc_1,
                CilCode.Ldarg_0, CilCode.Call, CilCode.Castclass, CilCode.Stloc_2, CilCode.Ldsflda,
                CilCode.Ldloc_2, CilCode.Ldloc_1, CilCode.Call, CilCode.Stloc_0, CilCode.Ldloc_0,
                CilCode.Ldloc_1, CilCode.Bne_Un_S, CilCode.Ret) ||
            !IsField(code[0], field) || !IsField(code[9], field) ||
            !IsTarget(code, code[16].Operand, 2))
            return false;
        // Operand checks: castclass targets the field's Action type. The index 6 call is the
        // static non-generic Delegate.Combine or Remove(Delegate, Delegate) returning Delegate.
        // The index 12 call is Interlocked.CompareExchange with one type argument equal to Action.
        if (code[7].Operand is not ITypeDefOrRef local ||
            !SignatureComparer.Default.Equals(local.ToTypeSignature(), action) ||
            code[6].Operand is not IMethodDescriptor delegateMethod ||
            delegateMethod is MethodSpecification ||
            delegateMethod.Name != (add ? "Combine" : "Remove") ||
            !IsCoreType(delegateMethod.DeclaringType?.ToTypeSignature(), "System.Delegate") ||
            !HasCallSignature(delegateMethod.Signature, false, 0) ||
            !IsCoreType(delegateMethod.Signature!.ReturnType, "System.Delegate") ||
            delegateMethod.Signature.ParameterTypes.Count != 2 ||
            delegateMethod.Signature.ParameterTypes.Any(parameter =>
                !IsCoreType(parameter, "System.Delegate")) ||
            code[12].Operand is not MethodSpecification compare ||
            compare.Signature!.TypeArguments.Count != 1 ||
            !SignatureComparer.Default.Equals(compare.Signature.TypeArguments[0], action) ||
            compare.Method?.Name != "CompareExchange" ||
            !IsCoreType(compare.Method!.DeclaringType?.ToTypeSignature(), "System.Threading.Interlocked") ||
            !HasCallSignature(compare.Method.Signature, false, 1))
            return false;

        // The open CompareExchange signature must be !!0 (ref !!0, !!0, !!0), that is, written
        // entirely in terms of method generic parameter 0.
        var compareMethod = compare.Method.Signature!;
        return IsMethodParameter(compareMethod.ReturnType) &&
            compareMethod.ParameterTypes.Count == 3 &&
            compareMethod.ParameterTypes[0] is ByReferenceTypeSignature { BaseType: var byRefType } &&
            IsMethodParameter(byRefType) && IsMethodParameter(compareMethod.ParameterTypes[1]) &&
            IsMethodParameter(compareMethod.ParameterTypes[2]);
    }

    /// <summary>
    /// Verifies public static void RepaintOverlayPanels(): it iterates GetSortedPlayerPanels() with
    /// a List&lt;Panel&gt; enumerator, casts each item to BaseRuntimePanel, and calls
    /// RepaintOverlayPanel on it when drawToCameras is false. The enumerator is disposed in a
    /// finally block. The method then invokes the field once if it is non-null.
    /// </summary>
    private static bool HasRepaintBody(MethodDefinition? method, FieldDefinition field)
    {
        if (!HasSourceMethod(method, "RepaintOverlayPanels", MethodAttributes.Public) ||
            method!.CustomAttributes.Count != 0)
            return false;
        var body = method.CilMethodBody!;
        var code = WithoutNops(body);
        // Locals: 0 is the value-type List<Panel>.Enumerator, 1 is BaseRuntimePanel, and 2 and 3
        // are bools. Panel and BaseRuntimePanel must resolve into this same module.
        if (!body.InitializeLocals || body.LocalVariables.Count != 4 ||
            body.ExceptionHandlers.Count != 1 ||
            body.LocalVariables[0].VariableType is not GenericInstanceTypeSignature
            {
                IsValueType: true,
                TypeArguments.Count: 1
            } enumerator ||
            !IsCoreType(enumerator.GenericType.ToTypeSignature(),
                "System.Collections.Generic.List`1+Enumerator") ||
            enumerator.TypeArguments[0].FullName != "UnityEngine.UIElements.Panel" ||
            enumerator.TypeArguments[0].Resolve()?.DeclaringModule != method.DeclaringModule ||
            body.LocalVariables[1].VariableType.FullName != "UnityEngine.UIElements.BaseRuntimePanel" ||
            body.LocalVariables[1].VariableType.Resolve()?.DeclaringModule != method.DeclaringModule ||
            body.LocalVariables.Skip(2).Any(static local => local.VariableType is not CorLibTypeSignature
            {
                ElementType: ElementType.Boolean
            }))
            return false;

        // Branch targets: br.s and brfalse.s go to the MoveNext block (index 17), brtrue.s loops
        // back to get_Current (4), leave.s exits to the field test (25), and the final brfalse.s
        // skips to ret (33). The field is read at indices 25 and 31.
        if (!HasOpcodes(code,
                CilCode.Call, CilCode.Callvirt, CilCode.Stloc_0, CilCode.Br_S, CilCode.Ldloca_S,
                CilCode.Call, CilCode.Castclass, CilCode.Stloc_1, CilCode.Ldloc_1, CilCode.Callvirt,
                CilCode.Ldc_I4_0, CilCode.Ceq, CilCode.Stloc_2, CilCode.Ldloc_2, CilCode.Brfalse_S,
                CilCode.Ldloc_1, CilCode.Call, CilCode.Ldloca_S, CilCode.Call, CilCode.Brtrue_S,
                CilCode.Leave_S, CilCode.Ldloca_S, CilCode.Constrained, CilCode.Callvirt,
                CilCode.Endfinally, CilCode.Ldsfld, CilCode.Ldnull, CilCode.Cgt_Un, CilCode.Stloc_3,
                CilCode.Ldloc_3, CilCode.Brfalse_S, CilCode.Ldsfld, CilCode.Callvirt, CilCode.Ret) ||
            !IsTarget(code, code[3].Operand, 17) || !IsTarget(code, code[14].Operand, 17) ||
            !IsTarget(code, code[19].Operand, 4) || !IsTarget(code, code[20].Operand, 25) ||
            !IsTarget(code, code[30].Operand, 33) || !IsField(code[25], field) ||
            !IsField(code[31], field) || !ReferenceEquals(code[4].Operand, body.LocalVariables[0]) ||
            !ReferenceEquals(code[17].Operand, body.LocalVariables[0]) ||
            !ReferenceEquals(code[21].Operand, body.LocalVariables[0]))
            return false;
        // The castclass operand must equal local 1's type, and the constrained prefix must name
        // the enumerator type, as required for Dispose on a value-type enumerator.
        if (code[6].Operand is not ITypeDefOrRef runtimePanel ||
            !SignatureComparer.Default.Equals(runtimePanel.ToTypeSignature(),
                body.LocalVariables[1].VariableType) ||
            code[22].Operand is not ITypeDefOrRef constrainedType ||
            !SignatureComparer.Default.Equals(constrainedType.ToTypeSignature(),
                (TypeSignature)enumerator))
            return false;
        // A single finally handler must protect indices 3 to 20 and span indices 21 to 24, ending
        // at the field test.
        var handler = body.ExceptionHandlers[0];
        if (handler.HandlerType != CilExceptionHandlerType.Finally ||
            handler.ExceptionType is not null || handler.FilterStart is not null ||
            !IsTarget(code, handler.TryStart, 3) || !IsTarget(code, handler.TryEnd, 21) ||
            !IsTarget(code, handler.HandlerStart, 21) ||
            !IsTarget(code, handler.HandlerEnd, 25))
            return false;

        // Helpers are found by token: the panel list (0x06001D81) and RepaintOverlayPanel
        // (0x06001D71) on the owner, and get_drawToCameras (0x06001285) on the resolved
        // BaseRuntimePanel type.
        var getPanels = FindMethod(method.DeclaringType!, 0x0600_1D81);
        var helper = FindMethod(method.DeclaringType!, 0x0600_1D71);
        var drawToCameras = runtimePanel.Resolve()?.Methods.FirstOrDefault(static candidate =>
            candidate.MetadataToken.ToInt32() == 0x0600_1285);
        if (getPanels?.Name != "GetSortedPlayerPanels" ||
            !HasCallSignature(getPanels!.Signature, false, 0) ||
            getPanels.Signature!.ParameterTypes.Count != 0 ||
            getPanels.Signature.ReturnType is not GenericInstanceTypeSignature
            {
                IsValueType: false,
                TypeArguments.Count: 1
            } panels ||
            !IsCoreType(panels.GenericType.ToTypeSignature(), "System.Collections.Generic.List`1") ||
            !SignatureComparer.Default.Equals(panels.TypeArguments[0], enumerator.TypeArguments[0]) ||
            !HasSourceMethod(helper, "RepaintOverlayPanel", MethodAttributes.Public,
                runtimePanel.ToTypeSignature()) ||
            drawToCameras?.Name != "get_drawToCameras" ||
            !HasCallSignature(drawToCameras!.Signature, true, 0) ||
            drawToCameras.Signature!.ParameterTypes.Count != 0 ||
            drawToCameras.Signature.ReturnType is not CorLibTypeSignature
            {
                ElementType: ElementType.Boolean
            } ||
            !IsMethod(code[0], getPanels) || !IsMethod(code[9], drawToCameras) ||
            !IsMethod(code[16], helper))
            return false;

        // Members called on List<Panel> are declared with the class's type parameter !0, so
        // GetEnumerator's return is List`1+Enumerator<!0> and get_Current returns !0; these are
        // rebuilt here for signature comparison.
        var voidType = method.DeclaringModule!.CorLibTypeFactory.Void;
        var booleanType = method.DeclaringModule.CorLibTypeFactory.Boolean;
        var element = new GenericParameterSignature(GenericParameterType.Type, 0);
        var enumeratorType = new GenericInstanceTypeSignature(enumerator.GenericType, true, element);
        return IsInstanceCall(code[1], panels, "GetEnumerator", enumeratorType) &&
            IsInstanceCall(code[5], enumerator, "get_Current", element) &&
            IsInstanceCall(code[18], enumerator, "MoveNext", booleanType) &&
            code[23].Operand is IMethodDescriptor dispose &&
            IsCoreType(dispose.DeclaringType?.ToTypeSignature(), "System.IDisposable") &&
            IsInstanceCall(code[23], dispose.DeclaringType!.ToTypeSignature(), "Dispose", voidType) &&
            IsInstanceCall(code[32], field.Signature!.FieldType, "Invoke", voidType);
    }

    /// <summary>
    /// The Unity method must map to a generated method declared on owner.NewType with a non-generic
    /// method-info pointer field. That generated method must be public, static, not abstract, not
    /// P/Invoke, non-generic, parameterless and void.
    /// </summary>
    private static bool HasNativeLoopMethod(
        InteropTypeContext owner, MethodDefinition source) =>
        owner.TryGetMethodByUnityAssemblyMethod(source) is { NewMethod: { } native } method &&
        method.NonGenericMethodInfoPointerField is not null &&
        ReferenceEquals(method.OriginalMethod.DeclaringType, owner.OriginalType) &&
        method.OriginalMethod.IsStatic &&
        ReferenceEquals(native.DeclaringType, owner.NewType) &&
        native.IsStatic && native.IsPublic && !native.IsAbstract && !native.IsPInvokeImpl &&
        native.GenericParameters.Count == 0 &&
        HasCallSignature(native.Signature, false, 0) &&
        native.Signature!.ParameterTypes.Count == 0 &&
        native.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void };

    /// <summary>
    /// Requires exact attributes (access|Static|HideBySig), no implementation flags, a CIL body, no
    /// generic parameters and a void return. The parameter types must match the given list in
    /// order. Each parameter needs a definition row with no attributes, constant or marshalling; a
    /// parameter without a definition fails the pattern.
    /// </summary>
    private static bool HasSourceMethod(
        MethodDefinition? method, string name, MethodAttributes access,
        params TypeSignature[] parameters) =>
        method is not null && method.Name == name &&
        method.Attributes == (access | MethodAttributes.Static | MethodAttributes.HideBySig) &&
        method.ImplAttributes == 0 && method.CilMethodBody is not null &&
        method.GenericParameters.Count == 0 && HasCallSignature(method.Signature, false, 0) &&
        method.Signature!.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void } &&
        method.Signature.ParameterTypes.Count == parameters.Length &&
        method.Parameters.Count == parameters.Length &&
        method.Signature.ParameterTypes.Select((parameter, index) =>
            SignatureComparer.Default.Equals(parameter, parameters[index])).All(matches => matches) &&
        method.Parameters.All(static parameter =>
            parameter.Definition is { Attributes: 0, Constant: null, MarshalDescriptor: null });

    /// <summary>
    /// Matches a parameterless CompilerGeneratedAttribute constructor used with no fixed or named
    /// arguments.
    /// </summary>
    private static bool IsCompilerGenerated(CustomAttribute attribute) =>
        attribute.Constructor is { Name: ".ctor" } constructor &&
        IsCoreType(constructor.DeclaringType?.ToTypeSignature(),
            "System.Runtime.CompilerServices.CompilerGeneratedAttribute") &&
        HasCallSignature(constructor.Signature, true, 0) &&
        constructor.Signature!.ParameterTypes.Count == 0 &&
        constructor.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void } &&
        attribute.Signature?.FixedArguments.Count == 0 &&
        attribute.Signature.NamedArguments.Count == 0;

    private static bool IsCoreType(TypeSignature? type, string name)
    {
        var scope = type?.Scope?.GetAssembly();
        return type?.FullName == name && scope?.Name == "netstandard" &&
            scope.Version == new Version(2, 1, 0, 0) &&
            scope.GetPublicKeyToken() is { } token &&
            token.SequenceEqual(new byte[] { 0xCC, 0x7B, 0x13, 0xFF, 0xCD, 0x2D, 0xDD, 0x51 });
    }

    /// <summary>
    /// Calling-convention validity is left to InteropDelegateContracts.HasStandardConvention; this
    /// method adds the instance flag and the generic arity checks.
    /// </summary>
    private static bool HasCallSignature(
        MethodSignature? signature, bool hasThis, int arity) =>
        InteropDelegateContracts.HasStandardConvention(signature) &&
            signature!.HasThis == hasThis && signature.GenericParameterCount == arity;

    /// <summary>
    /// Matches only !!0, the first generic parameter of a method.
    /// </summary>
    private static bool IsMethodParameter(TypeSignature? type) => type is GenericParameterSignature
    {
        ParameterType: GenericParameterType.Method, Index: 0
    };

    /// <summary>
    /// Returns the first method with the given metadata token, or null when none has it.
    /// </summary>
    private static MethodDefinition? FindMethod(TypeDefinition type, int token) =>
        type.Methods.FirstOrDefault(method => method.MetadataToken.ToInt32() == token);

    private static CilInstruction[] WithoutNops(CilMethodBody body) => body.Instructions
        .Where(static instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();

    /// <summary>
    /// Requires the same length and order; one extra or missing instruction fails.
    /// </summary>
    private static bool HasOpcodes(CilInstruction[] code, params CilCode[] expected) =>
        code.Select(static instruction => instruction.OpCode.Code).SequenceEqual(expected);

    /// <summary>
    /// A branch label may point at a Nop that was removed, so the first kept instruction at or
    /// after the label's offset is taken. For example, a Nop at offset 10 followed by ldarg.0 at
    /// offset 11 resolves to ldarg.0. A label past the last instruction yields null and fails.
    /// </summary>
    private static bool IsTarget(CilInstruction[] code, object? target, int index) =>
        target is CilInstructionLabel { Instruction: { } instruction } &&
        code.FirstOrDefault(candidate => candidate.Offset >= instruction.Offset) == code[index];

    /// <summary>
    /// The operand must resolve to this exact definition and have an equal field signature, so a
    /// same-named field elsewhere fails.
    /// </summary>
    private static bool IsField(CilInstruction instruction, FieldDefinition field) =>
        instruction.Operand is IFieldDescriptor descriptor &&
        ReferenceEquals(descriptor.Resolve(), field) &&
        SignatureComparer.Default.Equals(descriptor.Signature, field.Signature);

    /// <summary>
    /// Rejects generic instantiations and requires the reference to resolve to this exact method
    /// with an equal signature.
    /// </summary>
    private static bool IsMethod(CilInstruction instruction, MethodDefinition? method) =>
        method is not null && instruction.Operand is IMethodDescriptor descriptor &&
        descriptor is not MethodSpecification &&
        ReferenceEquals(descriptor.Resolve(), method) &&
        SignatureComparer.Default.Equals(descriptor.Signature, method.Signature);

    /// <summary>
    /// Matches a non-generic, parameterless instance call by name, declaring type and return type,
    /// with no resolution to a definition.
    /// </summary>
    private static bool IsInstanceCall(
        CilInstruction instruction, TypeSignature owner, string name, TypeSignature result) =>
        instruction.Operand is IMethodDescriptor descriptor &&
        descriptor is not MethodSpecification &&
        descriptor.Name == name &&
        SignatureComparer.Default.Equals(descriptor.DeclaringType?.ToTypeSignature(), owner) &&
        HasCallSignature(descriptor.Signature, true, 0) &&
        SignatureComparer.Default.Equals(descriptor.Signature!.ReturnType, result) &&
        descriptor.Signature.ParameterTypes.Count == 0;
}
