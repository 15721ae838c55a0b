/*
 * Recognises, instruction by instruction, the IL shapes that a UQuery-style traversal helper and
 * its nested matcher type must have: the traversal method, the matcher's accessors and
 * constructor, and its OnRuleMatchedElement override. Every check runs on AsmResolver's model of
 * the loaded module and returns false at the first mismatch. Call targets, fields and methods are
 * pinned by fixed metadata tokens and must resolve inside the declaring module. The projection
 * flag selects a two-argument variant, which has an extra result value and a generic result type,
 * instead of the single-callback form. Shared helpers at the end compare opcode sequences, branch
 * targets and member references.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration {
    /// <summary>
    /// Matches a body that takes a cached matcher from a static field. It keeps that instance only
    /// when its callBack getter returns null; otherwise it constructs a new one. Inside try it
    /// stores the arguments, calls the owner method with two fields of this, and in finally nulls
    /// what it stored.
    /// </summary>
    private static bool HasUQueryTraversalBody(MethodDefinition method, bool projection) {
        var body = method.CilMethodBody!;
        // Nop instructions are dropped before matching, so every index used below counts only the
        // remaining instructions.
        var code = body.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        var expected = projection
            ? new[] {
                CilCode.Ldsfld,
                CilCode.Stloc_0,
                CilCode.Ldloc_0,
                CilCode.Callvirt,
                CilCode.Ldnull,
                CilCode.Cgt_Un,
                CilCode.Stloc_1,
                CilCode.Ldloc_1,
                CilCode.Brfalse_S,
                CilCode.Newobj,
                CilCode.Stloc_0,
                CilCode.Ldloc_0,
                CilCode.Ldarg_2,
                CilCode.Callvirt,
                CilCode.Ldloc_0,
                CilCode.Ldarg_1,
                CilCode.Callvirt,
                CilCode.Ldloc_0,
                CilCode.Ldarg_0,
                CilCode.Ldfld,
                CilCode.Ldarg_0,
                CilCode.Ldfld,
                CilCode.Callvirt,
                CilCode.Leave_S,
                CilCode.Ldloc_0,
                CilCode.Ldnull,
                CilCode.Callvirt,
                CilCode.Ldloc_0,
                CilCode.Ldnull,
                CilCode.Callvirt,
                CilCode.Endfinally,
                CilCode.Ret
            }
            : new[] {
                CilCode.Ldsfld,
                CilCode.Stloc_0,
                CilCode.Ldloc_0,
                CilCode.Callvirt,
                CilCode.Ldnull,
                CilCode.Cgt_Un,
                CilCode.Stloc_1,
                CilCode.Ldloc_1,
                CilCode.Brfalse_S,
                CilCode.Newobj,
                CilCode.Stloc_0,
                CilCode.Ldloc_0,
                CilCode.Ldarg_1,
                CilCode.Callvirt,
                CilCode.Ldloc_0,
                CilCode.Ldarg_0,
                CilCode.Ldfld,
                CilCode.Ldarg_0,
                CilCode.Ldfld,
                CilCode.Callvirt,
                CilCode.Leave_S,
                CilCode.Ldloc_0,
                CilCode.Ldnull,
                CilCode.Callvirt,
                CilCode.Endfinally,
                CilCode.Ret
            };
        // Fixed indices, projection first: 8 is brfalse.s, which must land on 11 (the start of the
        // try) and so skips newobj at 9. Leave.s is at 23 (or 20) and must land on the final ret.
        // Local 0 must be the declaring type's generic matcher instantiated over the type's first
        // generic parameter and, for projection, the method's first generic parameter.
        if (!HasUQueryOpcodes(code, expected) ||
            !body.InitializeLocals ||
            body.LocalVariables.Count != 2 ||
            body.LocalVariables[1].VariableType is not CorLibTypeSignature { ElementType: ElementType.Boolean } ||
            body.LocalVariables[0].VariableType is not GenericInstanceTypeSignature source ||
            source.IsValueType ||
            source.GenericType.DeclaringType?.Resolve() != method.DeclaringType ||
            source.TypeArguments.Count != (projection ? 2 : 1) ||
            source.TypeArguments[0] is not GenericParameterSignature { ParameterType: GenericParameterType.Type, Index: 0 } ||
            projection &&
            source.TypeArguments[1] is not GenericParameterSignature { ParameterType: GenericParameterType.Method, Index: 0 } ||
            !IsUQueryTarget(code, code[8].Operand, 11) ||
            !IsUQueryTarget(code, code[projection ? 23 : 20].Operand, code.Length - 1) ||
            body.ExceptionHandlers.Count != 1) {
            return false;
        }
        // The try must cover indices 11 up to 24 (or 21), and the finally must run from there to
        // the ret. A catch or filter clause is rejected.
        var handler = body.ExceptionHandlers[0];
        if (handler.HandlerType != CilExceptionHandlerType.Finally ||
            handler.ExceptionType != null ||
            handler.FilterStart != null ||
            !IsUQueryTarget(code, handler.TryStart, 11) ||
            !IsUQueryTarget(code, handler.TryEnd, projection ? 24 : 21) ||
            !IsUQueryTarget(code, handler.HandlerStart, projection ? 24 : 21) ||
            !IsUQueryTarget(code, handler.HandlerEnd, code.Length - 1)) {
            return false;
        }
        // Instance method, so ldarg.1 is parameter 0 and ldarg.2 is parameter 1. The callback is
        // the last parameter, which is the one loaded right before set_callBack at index 13.
        var action = method.Signature!.ParameterTypes[projection ? 1 : 0];
        var void_ = method.DeclaringModule!.CorLibTypeFactory.Void;
        // The getter has the matcher's base token and the setter the next token. For projection
        // that gives 0x06001E04 and 0x06001E05, and HasUQueryMatcher checks these same pairs.
        var baseMatcher = projection ? 0x06001E04 : 0x06001E00;
        var actionMatcher = baseMatcher + 1;
        // The same set_callBack token is checked twice, once for storing the argument and once for
        // the null stored in finally. Projection also checks set_result at 16 and 29 against the
        // first parameter's type.
        return IsUQueryField(code[0], method.DeclaringModule, projection ? 0x04000C72 : 0x04000C69) &&
            IsUQueryMethod(code[3], source, baseMatcher, "get_callBack", action) &&
            IsUQueryMethod(code[9], source, projection ? 0x06001E09 : 0x06001E03, ".ctor", void_) &&
            IsUQueryMethod(code[13], source, actionMatcher, "set_callBack", void_, action) &&
            IsUQueryMethod(code[projection ? 26 : 23], source, actionMatcher, "set_callBack", void_, action) &&
            IsUQueryField(code[projection ? 19 : 16], method.DeclaringModule, 0x04000C6A) &&
            IsUQueryField(code[projection ? 21 : 18], method.DeclaringModule, 0x04000C6B) &&
            code[projection ? 22 : 19].Operand is IMethodDescriptor owner &&
            owner.Resolve()?.DeclaringModule == method.DeclaringModule &&
            owner.Resolve()!.MetadataToken.ToInt32() == 0x06001DCE &&
            (!projection ||
                IsUQueryMethod(
                    code[16],
                    source,
                    0x06001E07,
                    "set_result",
                    void_,
                    method.Signature.ParameterTypes[0]) &&
                IsUQueryMethod(
                    code[29],
                    source,
                    0x06001E07,
                    "set_result",
                    void_,
                    method.Signature.ParameterTypes[0]));
    }

    /// <summary>
    /// Validates the nested matcher type: its name, its base UQueryMatcher from
    /// UnityEngine.UIElements.UQuery in the same module, its generic parameters, and the bodies of
    /// its field accessors and constructor. The owner must have at least one generic parameter with
    /// at least one constraint, because the first constraint is read without a count check.
    /// </summary>
    private static bool HasUQueryMatcher(TypeDefinition? matcher, TypeDefinition owner, bool projection) {
        if (matcher == null ||
            matcher.DeclaringType != owner ||
            matcher.DeclaringModule != owner.DeclaringModule ||
            matcher.Name != (projection ? "DelegateQueryMatcher`1" : "ActionQueryMatcher") ||
            matcher.BaseType?.Name != "UQueryMatcher" ||
            matcher.BaseType.DeclaringType?.FullName != "UnityEngine.UIElements.UQuery" ||
            matcher.BaseType.Resolve()?.DeclaringModule != owner.DeclaringModule ||
            matcher.Interfaces.Count != 0 ||
            matcher.GenericParameters.Count != (projection ? 2 : 1) ||
            matcher.GenericParameters[0].Attributes != GenericParameterAttributes.NonVariant ||
            matcher.GenericParameters[0].Constraints.Count != 1 ||
            !SignatureComparer.Default.Equals(
                matcher.GenericParameters[0].Constraints[0].Constraint,
                owner.GenericParameters[0].Constraints[0].Constraint) ||
            projection &&
            (matcher.GenericParameters[1].Attributes != GenericParameterAttributes.NonVariant ||
                matcher.GenericParameters[1].Constraints.Count != 0)) {
            return false;
        }
        // The accessors use consecutive method tokens starting at match, and the backing fields
        // use consecutive field tokens starting at field.
        var match = projection ? 0x06001E04 : 0x06001E00;
        var field = projection ? 0x04000C70 : 0x04000C6F;
        // Odd offsets are setters (ldarg.0, ldarg.1, stfld, ret) and even offsets are getters
        // (ldarg.0, ldfld, ret). offset / 2 pairs each getter with its setter. In projection,
        // offsets 0 and 1 use field 0x04000C70, and offsets 2 and 3 use 0x04000C71.
        for (var offset = 0; offset < (projection ? 4 : 2); offset++) {
            var target = matcher.Methods.FirstOrDefault(method =>
                method.MetadataToken.ToInt32() == match + offset);
            if (target?.CilMethodBody is not { } body ||
                target.IsStatic ||
                target.IsVirtual ||
                body.ExceptionHandlers.Count != 0 ||
                body.LocalVariables.Count != 0) {
                return false;
            }
            var extension = (offset & 1) != 0;
            // Unlike the other bodies, these accessor instructions are not Nop-filtered, so a Nop
            // anywhere makes the opcode comparison fail.
            var path = body.Instructions.ToArray();
            if (!HasUQueryOpcodes(
                    path,
                    extension
                        ? new[] { CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Stfld, CilCode.Ret }
                        : new[] { CilCode.Ldarg_0, CilCode.Ldfld, CilCode.Ret }) ||
                !IsUQueryField(
                    path[extension ? 2 : 1],
                    owner.DeclaringModule!,
                    field + offset / 2)) {
                return false;
            }
        }
        // Only the first method named .ctor is examined. It must be parameterless and only chain
        // to the base constructor token 0x06001DC9.
        var constructor = matcher.Methods.FirstOrDefault(method => method.Name == ".ctor");
        if (constructor?.CilMethodBody is not { } ctor ||
            constructor.IsStatic ||
            constructor.Signature!.ParameterTypes.Count != 0 ||
            ctor.ExceptionHandlers.Count != 0 ||
            ctor.LocalVariables.Count != 0) {
            return false;
        }
        var ctorCode = ctor.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        return HasUQueryOpcodes(ctorCode, new[] { CilCode.Ldarg_0, CilCode.Call, CilCode.Ret }) &&
            ctorCode[1].Operand is IMethodDescriptor { } baseConstructor &&
            baseConstructor.Resolve()?.DeclaringModule == owner.DeclaringModule &&
            baseConstructor.Resolve()!.MetadataToken.ToInt32() == 0x06001DC9;
    }

    /// <summary>
    /// Matches the override that, given the element argument, tries isinst and unbox.any to the
    /// matcher's first generic parameter T. After boxing, it tests the value against null and, when
    /// it is non-null, invokes the callback on it. In projection, the callback's result is added to
    /// a collection.
    /// </summary>
    private static bool HasUQueryMatchBody(TypeDefinition matcher, bool projection) {
        var method =
            matcher.Methods.FirstOrDefault(candidate =>
                candidate.MetadataToken.ToInt32() == (projection ? 0x06001E08 : 0x06001E02));
        // The signature must be a protected virtual instance method returning bool, taking a
        // RuleMatcher and the TransitionElement type. Both parameter types must resolve to the
        // matcher's own module. Locals are T followed by two bools.
        if (method?.CilMethodBody is not { } body ||
            method.Name != "OnRuleMatchedElement" ||
            method.Attributes != (MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual) ||
            method.ImplAttributes != MethodImplAttributes.IL ||
            method.GenericParameters.Count != 0 ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature!) ||
            !method.Signature!.HasThis ||
            method.Signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Boolean } ||
            method.Signature.ParameterTypes.Count != 2 ||
            method.Signature.ParameterTypes[0].FullName != "UnityEngine.UIElements.RuleMatcher" ||
            method.Signature.ParameterTypes[1].FullName != TransitionElement ||
            method.Signature.ParameterTypes.Any(parameter =>
                parameter.Resolve()?.DeclaringModule != matcher.DeclaringModule) ||
            body.ExceptionHandlers.Count != 0 ||
            !body.InitializeLocals ||
            body.LocalVariables.Count != 3 ||
            body.LocalVariables[0].VariableType is not GenericParameterSignature {
                ParameterType: GenericParameterType.Type,
                Index: 0
            } ||
            body.LocalVariables.Skip(1).Any(local =>
                local.VariableType is not CorLibTypeSignature { ElementType: ElementType.Boolean })) {
            return false;
        }
        var code = body.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        // Both paths reach ldc.i4.0, so the matched method returns false whether or not the
        // callback ran. The br.s before ldloc.2 exists only to join those paths.
        var expected = projection
            ? new[] {
                CilCode.Ldarg_2,
                CilCode.Isinst,
                CilCode.Unbox_Any,
                CilCode.Stloc_0,
                CilCode.Ldloc_0,
                CilCode.Box,
                CilCode.Ldnull,
                CilCode.Cgt_Un,
                CilCode.Stloc_1,
                CilCode.Ldloc_1,
                CilCode.Brfalse_S,
                CilCode.Ldarg_0,
                CilCode.Call,
                CilCode.Ldarg_0,
                CilCode.Call,
                CilCode.Ldloc_0,
                CilCode.Callvirt,
                CilCode.Callvirt,
                CilCode.Ldc_I4_0,
                CilCode.Stloc_2,
                CilCode.Br_S,
                CilCode.Ldloc_2,
                CilCode.Ret
            }
            : new[] {
                CilCode.Ldarg_2,
                CilCode.Isinst,
                CilCode.Unbox_Any,
                CilCode.Stloc_0,
                CilCode.Ldloc_0,
                CilCode.Box,
                CilCode.Ldnull,
                CilCode.Cgt_Un,
                CilCode.Stloc_1,
                CilCode.Ldloc_1,
                CilCode.Brfalse_S,
                CilCode.Ldarg_0,
                CilCode.Call,
                CilCode.Ldloc_0,
                CilCode.Callvirt,
                CilCode.Ldc_I4_0,
                CilCode.Stloc_2,
                CilCode.Br_S,
                CilCode.Ldloc_2,
                CilCode.Ret
            };
        // The brfalse.s at index 10 must skip to ldc.i4.0, which is 15 here or 18 in projection.
        // In the 20-instruction variant, br.s at 17 must land on ldloc.2 at 18. The isinst,
        // unbox.any and box operands must all be T.
        if (!HasUQueryOpcodes(code, expected) ||
            !IsUQueryTarget(code, code[10].Operand, projection ? 18 : 15) ||
            !IsUQueryTarget(code, code[code.Length - 3].Operand, code.Length - 2) ||
            new[]
            {
                code[1].Operand as ITypeDefOrRef,
                code[2].Operand as ITypeDefOrRef,
                code[5].Operand as ITypeDefOrRef
            }.Any(type => type?.ToTypeSignature() is not GenericParameterSignature {
                // The goal call is the callBack getter. Its generic return type is the delegate
                // signature whose Invoke must take the first type argument and return void, or,
                // for projection, the second type argument.
                ParameterType: GenericParameterType.Type,
                Index: 0
            }) ||
            code[projection ? 14 : 12].Operand is not IMethodDescriptor { } goal ||
            goal.Resolve()?.DeclaringType != matcher ||
            goal.Resolve()!.MetadataToken.ToInt32() !=
            (projection ? 0x06001E04 : 0x06001E00) ||
            goal.Signature!.ReturnType is not GenericInstanceTypeSignature source ||
            code[projection ? 16 : 14].Operand is not IMethodDescriptor { } predicate ||
            !HasUQuerySourceMember(
                predicate,
                source,
                "Invoke",
                true,
                projection ? source.TypeArguments[1] : matcher.DeclaringModule!.CorLibTypeFactory.Void,
                source.TypeArguments[0])) {
            return false;
        }
        // The non-projection shape has no collection step, so the checks above are complete.
        if (!projection) {
            return true;
        }
        // Index 12 calls the matcher method 0x06001E06. Its generic return type must expose an Add
        // taking the delegate's second type argument, and the result of Invoke is passed to that
        // Add at index 17.
        return code[12].Operand is IMethodDescriptor { } gather &&
            gather.Resolve()?.DeclaringType == matcher &&
            gather.Resolve()!.MetadataToken.ToInt32() == 0x06001E06 &&
            gather.Signature!.ReturnType is GenericInstanceTypeSignature gatherReturn &&
            code[17].Operand is IMethodDescriptor { } add &&
            HasUQuerySourceMember(
                add,
                gatherReturn,
                "Add",
                true,
                matcher.DeclaringModule!.CorLibTypeFactory.Void,
                source.TypeArguments[1]);
    }

    /// <summary>
    /// Requires equal lengths first, so a body that has only extra or missing trailing instructions
    /// fails rather than matching as a prefix.
    /// </summary>
    private static bool HasUQueryOpcodes(CilInstruction[] code, CilCode[] expected) =>
        code.Length == expected.Length && code.Select(instruction => instruction.OpCode.Code).SequenceEqual(expected);

    /// <summary>
    /// Maps a branch label to the first kept instruction at or after its offset. A branch that
    /// lands on a removed Nop therefore still matches the next real instruction at the expected
    /// index.
    /// </summary>
    private static bool IsUQueryTarget(CilInstruction[] code, object? target, int expected) {
        return target is CilInstructionLabel { Instruction: { } instruction } &&
            code.FirstOrDefault(candidate => candidate.Offset >= instruction.Offset) == code[expected];
    }

    /// <summary>
    /// Requires the reference to resolve into the given module, with the given token and with a
    /// signature equal to the definition's.
    /// </summary>
    private static bool IsUQueryField(CilInstruction instruction, ModuleDefinition module, int token) {
        return instruction.Operand is IFieldDescriptor field &&
            field.Resolve() is { } definition &&
            definition.DeclaringModule == module &&
            definition.MetadataToken.ToInt32() == token &&
            SignatureComparer.Default.Equals(field.Signature, definition.Signature);
    }

    /// <summary>
    /// Combines a token check on the resolved definition with HasUQuerySourceMember. That helper
    /// checks the reference's name, return type and parameters against the owner signature.
    /// </summary>
    private static bool IsUQueryMethod(
        CilInstruction instruction,
        TypeSignature owner,
        int token,
        string name,
        TypeSignature result,
        params TypeSignature[] parameters) {
        return instruction.Operand is IMethodDescriptor method &&
            method.Resolve() is { } definition &&
            definition.DeclaringModule == owner.Resolve()?.DeclaringModule &&
            definition.MetadataToken.ToInt32() == token &&
            HasUQuerySourceMember(method, owner, name, true, result, parameters);
    }
}
