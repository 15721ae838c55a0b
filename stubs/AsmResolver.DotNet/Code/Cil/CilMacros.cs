// Stand-in for AsmResolver.DotNet (Code.Cil.CilMacros): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Collections;
using AsmResolver.PE.DotNet.Cil;

namespace AsmResolver.DotNet.Code.Cil;

/// <summary>Short-form and long-form opcode rewriting for a body's instructions.</summary>
internal static partial class CilMacros
{
    internal static void Expand(CilInstruction instruction, CilMethodBody body)
    {
        var code = instruction.OpCode.Code;
        switch (code)
        {
            case >= CilCode.Ldc_I4_M1 and <= CilCode.Ldc_I4_8:
                instruction.ReplaceWith(CilOpCodes.Ldc_I4, instruction.GetLdcI4Constant());
                return;
            case CilCode.Ldc_I4_S:
                instruction.ReplaceWith(CilOpCodes.Ldc_I4, Convert.ToInt32(instruction.Operand));
                return;
            case >= CilCode.Ldloc_0 and <= CilCode.Ldloc_3:
                instruction.ReplaceWith(CilOpCodes.Ldloc, Local(body, code - CilCode.Ldloc_0, instruction.Operand));
                return;
            case >= CilCode.Stloc_0 and <= CilCode.Stloc_3:
                instruction.ReplaceWith(CilOpCodes.Stloc, Local(body, code - CilCode.Stloc_0, instruction.Operand));
                return;
            case >= CilCode.Ldarg_0 and <= CilCode.Ldarg_3:
                instruction.ReplaceWith(CilOpCodes.Ldarg, Argument(body, code - CilCode.Ldarg_0, instruction.Operand));
                return;
            case CilCode.Ldloc_S: instruction.ReplaceWith(CilOpCodes.Ldloc, instruction.Operand); return;
            case CilCode.Stloc_S: instruction.ReplaceWith(CilOpCodes.Stloc, instruction.Operand); return;
            case CilCode.Ldloca_S: instruction.ReplaceWith(CilOpCodes.Ldloca, instruction.Operand); return;
            case CilCode.Ldarg_S: instruction.ReplaceWith(CilOpCodes.Ldarg, instruction.Operand); return;
            case CilCode.Starg_S: instruction.ReplaceWith(CilOpCodes.Starg, instruction.Operand); return;
            case CilCode.Ldarga_S: instruction.ReplaceWith(CilOpCodes.Ldarga, instruction.Operand); return;
        }

        if (instruction.OpCode.OperandType == CilOperandType.ShortInlineBrTarget && LongBranch(code) is { } longForm)
            instruction.ReplaceWith(longForm, instruction.Operand);
    }

    private static object Local(CilMethodBody body, int index, object? fallback) =>
        index < body.LocalVariables.Count ? body.LocalVariables[index] : fallback ?? index;

    private static object Argument(CilMethodBody body, int index, object? fallback) =>
        body.Owner?.Parameters.GetByIndex(index) ?? fallback ?? index;

    internal static void OptimizeOperand(CilInstruction instruction)
    {
        switch (instruction.OpCode.Code)
        {
            case CilCode.Ldc_I4:
                var value = Convert.ToInt32(instruction.Operand);
                if (value is >= -1 and <= 8) instruction.ReplaceWith(CilInstruction.CreateLdcI4(value).OpCode, null);
                else if (value is >= sbyte.MinValue and <= sbyte.MaxValue) instruction.ReplaceWith(CilOpCodes.Ldc_I4_S, (sbyte)value);
                return;
            case CilCode.Ldloc: Shorten(instruction, LocalIndex(instruction.Operand), CilOpCodes.Ldloc_0, CilOpCodes.Ldloc_S); return;
            case CilCode.Stloc: Shorten(instruction, LocalIndex(instruction.Operand), CilOpCodes.Stloc_0, CilOpCodes.Stloc_S); return;
            case CilCode.Ldarg: Shorten(instruction, ArgumentIndex(instruction.Operand), CilOpCodes.Ldarg_0, CilOpCodes.Ldarg_S); return;
            case CilCode.Ldloca when LocalIndex(instruction.Operand) is >= 0 and < 256:
                instruction.ReplaceWith(CilOpCodes.Ldloca_S, instruction.Operand);
                return;
            case CilCode.Ldarga when ArgumentIndex(instruction.Operand) is >= 0 and < 256:
                instruction.ReplaceWith(CilOpCodes.Ldarga_S, instruction.Operand);
                return;
            case CilCode.Starg when ArgumentIndex(instruction.Operand) is >= 0 and < 256:
                instruction.ReplaceWith(CilOpCodes.Starg_S, instruction.Operand);
                return;
        }
    }

    private static void Shorten(CilInstruction instruction, int index, CilOpCode zeroForm, CilOpCode shortForm)
    {
        if (index is >= 0 and <= 3) instruction.ReplaceWith(((CilCode)((int)zeroForm.Code + index)).ToOpCode(), null);
        else if (index is > 3 and < 256) instruction.ReplaceWith(shortForm, instruction.Operand);
    }

    private static int LocalIndex(object? operand) => operand switch
    {
        CilLocalVariable variable => variable.Index,
        IConvertible convertible => convertible.ToInt32(null),
        _ => -1,
    };

    private static int ArgumentIndex(object? operand) => operand switch
    {
        Parameter parameter => parameter.Index,
        IConvertible convertible => convertible.ToInt32(null),
        _ => -1,
    };

    internal static bool ShortenBranch(CilInstruction instruction)
    {
        if (instruction.OpCode.OperandType != CilOperandType.InlineBrTarget || instruction.Operand is not ICilLabel label) return false;
        var shortForm = ShortBranch(instruction.OpCode.Code);
        if (shortForm is null) return false;
        // The short form is 3 bytes shorter, so measure the distance from the end of the short instruction.
        var delta = label.Offset - (instruction.Offset + shortForm.Value.Size + 1);
        if (delta is < sbyte.MinValue or > sbyte.MaxValue) return false;
        instruction.ReplaceWith(shortForm.Value, label);
        return true;
    }

    private static CilOpCode? LongBranch(CilCode code) => code switch
    {
        CilCode.Br_S => CilOpCodes.Br, CilCode.Brfalse_S => CilOpCodes.Brfalse, CilCode.Brtrue_S => CilOpCodes.Brtrue,
        CilCode.Beq_S => CilOpCodes.Beq, CilCode.Bge_S => CilOpCodes.Bge, CilCode.Bgt_S => CilOpCodes.Bgt,
        CilCode.Ble_S => CilOpCodes.Ble, CilCode.Blt_S => CilOpCodes.Blt, CilCode.Bne_Un_S => CilOpCodes.Bne_Un,
        CilCode.Bge_Un_S => CilOpCodes.Bge_Un, CilCode.Bgt_Un_S => CilOpCodes.Bgt_Un, CilCode.Ble_Un_S => CilOpCodes.Ble_Un,
        CilCode.Blt_Un_S => CilOpCodes.Blt_Un, CilCode.Leave_S => CilOpCodes.Leave,
        _ => null,
    };

    private static CilOpCode? ShortBranch(CilCode code) => code switch
    {
        CilCode.Br => CilOpCodes.Br_S, CilCode.Brfalse => CilOpCodes.Brfalse_S, CilCode.Brtrue => CilOpCodes.Brtrue_S,
        CilCode.Beq => CilOpCodes.Beq_S, CilCode.Bge => CilOpCodes.Bge_S, CilCode.Bgt => CilOpCodes.Bgt_S,
        CilCode.Ble => CilOpCodes.Ble_S, CilCode.Blt => CilOpCodes.Blt_S, CilCode.Bne_Un => CilOpCodes.Bne_Un_S,
        CilCode.Bge_Un => CilOpCodes.Bge_Un_S, CilCode.Bgt_Un => CilOpCodes.Bgt_Un_S, CilCode.Ble_Un => CilOpCodes.Ble_Un_S,
        CilCode.Blt_Un => CilOpCodes.Blt_Un_S, CilCode.Leave => CilOpCodes.Leave_S,
        _ => null,
    };
}
