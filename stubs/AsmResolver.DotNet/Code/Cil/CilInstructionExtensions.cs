// Stand-in for AsmResolver.DotNet (Code.Cil.CilInstructionExtensions): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace AsmResolver.DotNet.Code.Cil;

public static partial class CilInstructionExtensions
{
    /// <summary>How many values the instruction pushes.</summary>
    public static int GetStackPushCount(this CilInstruction instruction) => instruction.OpCode.StackBehaviourPush switch
    {
        CilStackBehaviour.Push0 => 0,
        CilStackBehaviour.Push1 or CilStackBehaviour.PushI or CilStackBehaviour.PushI8 or CilStackBehaviour.PushR4
            or CilStackBehaviour.PushR8 or CilStackBehaviour.PushRef => 1,
        CilStackBehaviour.Push1_Push1 => 2,
        CilStackBehaviour.VarPush => GetCallSignature(instruction) is { } signature && signature.ReturnsValue ? 1 : 0,
        _ => 0,
    };

    /// <summary>How many values the instruction pops (a ret pops the method's return value, if any).</summary>
    public static int GetStackPopCount(this CilInstruction instruction, CilMethodBody? body) => instruction.OpCode.StackBehaviourPop switch
    {
        CilStackBehaviour.Pop0 => 0,
        CilStackBehaviour.Pop1 or CilStackBehaviour.PopI or CilStackBehaviour.PopRef => 1,
        CilStackBehaviour.Pop1_Pop1 or CilStackBehaviour.PopI_Pop1 or CilStackBehaviour.PopI_PopI or CilStackBehaviour.PopI_PopI8
            or CilStackBehaviour.PopI_PopR4 or CilStackBehaviour.PopI_PopR8 or CilStackBehaviour.PopRef_Pop1 or CilStackBehaviour.PopRef_PopI => 2,
        CilStackBehaviour.PopI_PopI_PopI or CilStackBehaviour.PopRef_PopI_PopI or CilStackBehaviour.PopRef_PopI_PopI8
            or CilStackBehaviour.PopRef_PopI_PopR4 or CilStackBehaviour.PopRef_PopI_PopR8 or CilStackBehaviour.PopRef_PopI_PopRef
            or CilStackBehaviour.PopRef_PopI_Pop1 => 3,
        CilStackBehaviour.VarPop => GetVariablePopCount(instruction, body),
        CilStackBehaviour.PopAll => -1,
        _ => 0,
    };

    private static int GetVariablePopCount(CilInstruction instruction, CilMethodBody? body)
    {
        if (instruction.OpCode.Code == CilCode.Ret)
            return body?.Owner?.Signature is { } own && own.ReturnsValue ? 1 : 0;
        var signature = GetCallSignature(instruction);
        if (signature is null) return 0;
        var count = signature.ParameterTypes.Count + signature.SentinelParameterTypes.Count;
        if (signature.HasThis && instruction.OpCode.Code != CilCode.Newobj) count++;
        if (instruction.OpCode.Code == CilCode.Calli) count++;
        return count;
    }

    private static MethodSignature? GetCallSignature(CilInstruction instruction) => instruction.Operand switch
    {
        IMethodDescriptor method => method.Signature,
        StandAloneSignature { Signature: MethodSignature signature } => signature,
        _ => null,
    };
}
