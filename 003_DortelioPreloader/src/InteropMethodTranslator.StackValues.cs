/*
 * Infers the types on the CIL evaluation stack for a method body being translated. TransferStack
 * turns the stack recorded before an instruction into the stack after it, calling GetPushedValue
 * to type the single pushed value. MergeStackValue joins two values where control flow meets.
 * TryGetStackValue and TryGetArrayOperand later read the recorded stacks in inputStacks to look at
 * an instruction's operands. A null list means the stack is unknown, and a default StackValue (no
 * type, not null) means that one slot is unknown; both cases make later lookups fail.
 */
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System;
using System.Collections.Generic;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Tries each join rule in order and returns the first that applies. Identical values stay as
    /// they are. A null literal takes on the other side's reference type. Equal signatures keep
    /// that type with a null third argument. Assignability under collection lowering or restored
    /// delegates picks one side's type. Otherwise the common managed base is used. If nothing fits,
    /// the result is unknown, and if either side is collection storage or a managed reference, the
    /// matching mismatch flag is set for the caller.
    /// </summary>
    private StackValue MergeStackValue(StackValue left, StackValue right)
    {
        if (SameStackValue(left, right)) return left;
        // A null literal merges only with an object reference. Value types, generic parameters,
        // pointers and byrefs are left to the later rules.
        if (left.IsNull && IsStackReference(right.Type)) return right;
        if (right.IsNull && IsStackReference(left.Type)) return left;
        if (SignatureComparer.Default.Equals(left.Type, right.Type))
            return new StackValue(left.Type, false, null);
        // When CanAssign accepts the pair in this order, the second argument's type wins. The next
        // line checks the reverse order.
        if (InteropManagedCollectionLowering.CanAssign(context, left.Type, right.Type)) return right;
        if (InteropManagedCollectionLowering.CanAssign(context, right.Type, left.Type)) return left;
        if (CanAssignRestoredDelegate(left.Type, right.Type))
            return new StackValue(right.Type, false, null);
        if (CanAssignRestoredDelegate(right.Type, left.Type))
            return new StackValue(left.Type, false, null);
        var commonBase = InteropRestorationPlan.For(context).CommonManagedBase(left.Type, right.Type);
        if (commonBase is not null)
            return new StackValue(commonBase, false, null);
        if (IsManagedCollectionStackValue(left) || IsManagedCollectionStackValue(right))
            managedCollectionStackMismatch = true;
        if (IsManagedReferenceStackValue(left) || IsManagedReferenceStackValue(right))
            managedReferenceStackMismatch = true;
        return default;
    }

    /// <summary>
    /// Generic parameters are excluded because they may be instantiated with value types.
    /// </summary>
    private static bool IsStackReference(TypeSignature? type)
        => type is not null && !type.IsValueType && type is not GenericParameterSignature
            and not PointerTypeSignature and not ByReferenceTypeSignature;

    /// <summary>
    /// A byref is judged by its referent, so the address of a collection local counts as collection
    /// storage.
    /// </summary>
    private bool IsManagedCollectionStackValue(StackValue value)
        => InteropManagedCollectionLowering.IsStorage(
            context,
            value.Type is ByReferenceTypeSignature byRef ? byRef.BaseType : value.Type);

    private bool IsManagedReferenceStackValue(StackValue value)
        => InteropRestorationPlan.For(context).IsManagedReference(
            value.Type is ByReferenceTypeSignature byRef ? byRef.BaseType : value.Type);

    /// <summary>
    /// Depth 0 is the top of the stack before the instruction runs. For example, with three entries
    /// and depth 1, index 3 - 1 - 1 = 1 is read. The method fails when no stack was recorded, the
    /// stack is unknown, it is too shallow, or the slot is unknown.
    /// </summary>
    private bool TryGetStackValue(CilInstruction instruction, int depth, out StackValue value)
    {
        value = default;
        if (!inputStacks.TryGetValue(instruction, out var stack)
            || stack is null || stack.Count <= depth)
            return false;
        value = stack[stack.Count - depth - 1];
        return value.Type is not null || value.IsNull;
    }

    /// <summary>
    /// Only single-dimension zero-based arrays qualify. Both the array and its element type are
    /// passed through resolver. The method fails if either does not resolve or if the element
    /// resolves to a pointer or byref. The out values may still be set when it returns false.
    /// </summary>
    private bool TryGetArrayOperand(
        CilInstruction instruction,
        int depth,
        out SzArrayTypeSignature? sourceArray,
        out TypeSignature? rewrittenArray,
        out TypeSignature? element)
    {
        sourceArray = null;
        rewrittenArray = null;
        element = null;
        if (!TryGetStackValue(instruction, depth, out var value)
            || value.Type is not SzArrayTypeSignature array)
            return false;
        sourceArray = array;
        rewrittenArray = resolver.Resolve(array);
        element = resolver.Resolve(array.BaseType);
        return rewrittenArray is not null
            && element is not (null or PointerTypeSignature or ByReferenceTypeSignature);
    }

    /// <summary>
    /// endfinally and leave empty the evaluation stack, so their result is known even when the
    /// input stack is not.
    /// </summary>
    private static bool ClearsEvaluationStack(CilCode code)
        => code is CilCode.Endfinally or CilCode.Leave or CilCode.Leave_S;

    private List<StackValue>? TransferStack(
        CilMethodBody original,
        CilInstruction instruction,
        List<StackValue>? input)
    {
        // This check comes before the null test, so an unknown stack becomes a known empty one
        // after leave or endfinally.
        if (ClearsEvaluationStack(instruction.OpCode.Code))
            return [];
        if (input is null)
            return null;
        // dup copies the whole top StackValue, null flag included. On an empty stack the result is
        // unknown.
        if (instruction.OpCode.Code == CilCode.Dup)
            return input.Count == 0 ? null : [.. input, input[^1]];

        var pop = instruction.GetStackPopCount(original);
        var push = instruction.GetStackPushCount();
        // A negative count or too few entries makes the rest of the stack unknown instead of
        // guessing.
        if (pop < 0 || push < 0 || input.Count < pop) return null;
        var next = new List<StackValue>(input);
        next.RemoveRange(next.Count - pop, pop);
        // Only a single push is typed. Any other count above zero adds unknown slots.
        if (push == 1)
            next.Add(GetPushedValue(instruction, input));
        else
            for (var i = 0; i < push; i++) next.Add(default);
        return next;
    }

    /// <summary>
    /// input is the stack before the pops, so input[^1] is the instruction's last operand. Cases
    /// that break or do not match fall through to an unknown value.
    /// </summary>
    private StackValue GetPushedValue(CilInstruction instruction, List<StackValue> input)
    {
        var corLib = imports.Module.CorLibTypeFactory;
        switch (instruction.OpCode.Code)
        {
            case CilCode.Ldnull:
                return new StackValue(null, true);
            // Only type tokens are typed, as System.RuntimeTypeHandle from the context's core
            // library. Method and field tokens stay unknown.
            case CilCode.Ldtoken when instruction.Operand is ITypeDefOrRef:
                return new StackValue(
                    context.CorLib.TryGetTypeByName("System.RuntimeTypeHandle")?.OriginalType?.ToTypeSignature(),
                    false);
            case CilCode.Ldloc:
                if (instruction.Operand is CilLocalVariable local)
                    return new StackValue(local.VariableType, false);
                break;
            case CilCode.Ldarg:
                if (instruction.Operand is Parameter argument)
                    return new StackValue(
                        SourceParameterType(argument), false);
                break;
            case CilCode.Ldloca:
                if (instruction.Operand is CilLocalVariable addressLocal)
                    return new StackValue(addressLocal.VariableType.MakeByReferenceType(), false);
                break;
            case CilCode.Ldarga:
                if (instruction.Operand is Parameter argumentAddress)
                    return new StackValue(SourceParameterType(argumentAddress).MakeByReferenceType(), false);
                break;
            case CilCode.Ldfld or CilCode.Ldflda or CilCode.Ldsfld or CilCode.Ldsflda:
                if (instruction.Operand is IFieldDescriptor field && field.Signature is not null)
                {
                    // Generic field types are instantiated through the field's declaring type, so
                    // a field of type T on a generic instance pushes the instantiated type.
                    var fieldType = field.Signature.FieldType
                        .InstantiateGenericTypes(GenericContext.FromField(field));
                    return new StackValue(
                        instruction.OpCode.Code is CilCode.Ldflda or CilCode.Ldsflda
                            ? fieldType.MakeByReferenceType() : fieldType, false);
                }
                return default;
            case CilCode.Call or CilCode.Callvirt or CilCode.Newobj:
                if (instruction.Operand is IMethodDescriptor method)
                {
                    // newobj pushes the constructed type, not the constructor's void return. A
                    // readonly reference reported by TryGetReadonlyReference is replaced by the
                    // type it gives back.
                    var pushedType = instruction.OpCode.Code == CilCode.Newobj
                        ? method.DeclaringType?.ToTypeSignature()
                        : method.Signature?.ReturnType
                            .InstantiateGenericTypes(GenericContext.FromMethod(method));
                    if (TryGetReadonlyReference(pushedType, out var readonlySource))
                        pushedType = readonlySource;
                    return new StackValue(pushedType, false);
                }
                return default;
            case CilCode.Newarr:
                if (instruction.Operand is ITypeDefOrRef localElement)
                    return new StackValue(localElement.ToTypeSignature().MakeSzArrayType(), false);
                break;
            case CilCode.Ldobj or CilCode.Unbox_Any:
                return new StackValue((instruction.Operand as ITypeDefOrRef)?.ToTypeSignature(), false);
            case CilCode.Castclass or CilCode.Isinst:
                if (instruction.Operand is not ITypeDefOrRef castType) return default;
                var cast = castType.ToTypeSignature();
                return new StackValue(
                    !cast.IsValueType && (cast is not GenericParameterSignature generic
                        || IsReferenceGeneric(generic))
                        ? cast : sourceObjectType, false);
            case CilCode.Unbox:
                if (instruction.Operand is ITypeDefOrRef unboxed)
                    return new StackValue(unboxed.ToTypeSignature().MakeByReferenceType(), false);
                break;
            case CilCode.Box:
                // A box contract from collection lowering takes priority. Otherwise the object is
                // typed as sourceObjectType, and the boxed type is carried as the third argument.
                if (instruction.Operand is ITypeDefOrRef boxed
                    && InteropManagedCollectionLowering.TryGetBoxContract(context, boxed.ToTypeSignature(), out var contract))
                    return new StackValue(contract, false);
                return new StackValue(sourceObjectType, false,
                    (instruction.Operand as ITypeDefOrRef)?.ToTypeSignature());
            case CilCode.Ldind_Ref:
                // This types the load only when the address on top is a byref; the result is its
                // referent.
                return input[^1].Type is ByReferenceTypeSignature { BaseType: var referent }
                    ? new StackValue(referent, false) : default;
            case CilCode.Ldelem:
                return new StackValue((instruction.Operand as ITypeDefOrRef)?.ToTypeSignature(), false);
            case CilCode.Ldelem_Ref:
                // For ldelem.ref the array sits below the index, so it is read from input[^2].
                return input[^2].Type is SzArrayTypeSignature { BaseType: var arrayElement }
                    ? new StackValue(arrayElement, false) : default;
            case CilCode.Ldelema:
                if (instruction.Operand is ITypeDefOrRef localAddress)
                    return new StackValue(localAddress.ToTypeSignature().MakeByReferenceType(), false);
                break;
            case CilCode.Ldstr:
                return new StackValue(corLib.String, false);
            // Small integer loads, conversions, comparisons and sizeof all leave an int32 on the
            // CIL stack.
            case CilCode.Ldc_I4 or CilCode.Ldind_I1 or CilCode.Ldind_U1 or CilCode.Ldind_I2
                or CilCode.Ldind_U2 or CilCode.Ldind_I4 or CilCode.Ldind_U4
                or CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or CilCode.Conv_U4
                or CilCode.Conv_Ovf_I1_Un or CilCode.Conv_Ovf_I2_Un or CilCode.Conv_Ovf_I4_Un
                or CilCode.Conv_Ovf_U1_Un or CilCode.Conv_Ovf_U2_Un or CilCode.Conv_Ovf_U4_Un
                or CilCode.Ldelem_I1 or CilCode.Ldelem_U1 or CilCode.Ldelem_I2 or CilCode.Ldelem_U2
                or CilCode.Ldelem_I4 or CilCode.Ldelem_U4
                or CilCode.Conv_Ovf_I1 or CilCode.Conv_Ovf_U1 or CilCode.Conv_Ovf_I2
                or CilCode.Conv_Ovf_U2 or CilCode.Conv_Ovf_I4 or CilCode.Conv_Ovf_U4
                or CilCode.Conv_U2 or CilCode.Conv_U1
                or CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un
                or CilCode.Sizeof:
                return new StackValue(corLib.Int32, false);
            case CilCode.Ldc_I8 or CilCode.Ldind_I8 or CilCode.Conv_I8 or CilCode.Conv_U8
                or CilCode.Conv_Ovf_I8_Un or CilCode.Conv_Ovf_U8_Un or CilCode.Ldelem_I8
                or CilCode.Conv_Ovf_I8 or CilCode.Conv_Ovf_U8:
                return new StackValue(corLib.Int64, false);
            // Native-size results, including ldlen, are typed as IntPtr.
            case CilCode.Ldind_I or CilCode.Conv_Ovf_I_Un or CilCode.Conv_Ovf_U_Un or CilCode.Ldlen
                or CilCode.Ldelem_I or CilCode.Conv_I or CilCode.Conv_Ovf_I or CilCode.Conv_Ovf_U
                or CilCode.Conv_U:
                return new StackValue(corLib.IntPtr, false);
            case CilCode.Localloc:
                return new StackValue(corLib.Void.MakePointerType(), false);
            case CilCode.Ldc_R4 or CilCode.Ldind_R4 or CilCode.Conv_R4 or CilCode.Ldelem_R4:
                return new StackValue(corLib.Single, false);
            case CilCode.Ldc_R8 or CilCode.Ldind_R8 or CilCode.Conv_R8 or CilCode.Conv_R_Un
                or CilCode.Ldelem_R8:
                return new StackValue(corLib.Double, false);
            case CilCode.Shl or CilCode.Shr or CilCode.Shr_Un or CilCode.Neg or CilCode.Not:
                {
                    // The result follows the value operand. For shifts, the amount on top is
                    // ignored: for shl, value x and amount 3 gives x's numeric type.
                    var left = input[^(instruction.OpCode.Code is CilCode.Not or CilCode.Neg ? 1 : 2)];
                    return NumericStackValue(left.Type);
                }
            case CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Div or CilCode.Div_Un
                or CilCode.Rem or CilCode.Rem_Un or CilCode.And or CilCode.Or or CilCode.Xor
                or CilCode.Add_Ovf or CilCode.Add_Ovf_Un or CilCode.Mul_Ovf or CilCode.Mul_Ovf_Un
                or CilCode.Sub_Ovf or CilCode.Sub_Ovf_Un:
                {
                    var raw = input[^2];
                    var amount = input[^1];
                    var left = NumericStackValue(raw.Type);
                    var right = NumericStackValue(amount.Type);
                    if (instruction.OpCode.Code is CilCode.Add or CilCode.Sub
                        or CilCode.Add_Ovf_Un or CilCode.Sub_Ovf_Un)
                    {
                        // Pointer arithmetic: a pointer plus or minus an int32 or native int keeps
                        // the pointer type. For example, an int* minus an int32 stays int*.
                        if (raw.Type is PointerTypeSignature
                            && right.Type?.ElementType is ElementType.I4 or ElementType.I)
                            return raw;
                        // Addition also accepts the integer first, so int32 + int* yields the
                        // pointer.
                        if ((instruction.OpCode.Code is CilCode.Add or CilCode.Add_Ovf_Un)
                            && amount.Type is PointerTypeSignature
                            && left.Type?.ElementType is ElementType.I4 or ElementType.I)
                            return amount;
                        // The difference of two pointers is a native int.
                        if (instruction.OpCode.Code is CilCode.Sub or CilCode.Sub_Ovf_Un
                            && raw.Type is PointerTypeSignature && amount.Type is PointerTypeSignature)
                            return new StackValue(corLib.IntPtr, false);
                    }
                    // Mixed native int and int32 operands widen to native int, in either order.
                    if (left.Type?.ElementType == ElementType.I && right.Type?.ElementType == ElementType.I4)
                        return new StackValue(corLib.IntPtr, false);
                    if (left.Type?.ElementType == ElementType.I4 && right.Type?.ElementType == ElementType.I)
                        return new StackValue(corLib.IntPtr, false);
                    // Any other combination must match once normalized, or the result is unknown.
                    if (!SameStackValue(left, right))
                        return default;
                    return left;
                }
        }
        return default;
    }
}
