// Stand-in for AsmResolver.DotNet (Code.Cil.CilMethodBody): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Code.Cil;

/// <summary>A CIL body: AsmResolver.PE instructions, locals and exception handlers.</summary>
public partial class CilMethodBody : MethodBody
{
    public CilMethodBody()
    {
        Instructions = new CilInstructionCollection(this);
    }

    public CilMethodBody(MethodDefinition owner) : this()
    {
        Owner = owner;
    }

    public CilInstructionCollection Instructions { get; }

    public CilLocalVariableCollection LocalVariables { get; } = new();

    public IList<CilExceptionHandler> ExceptionHandlers { get; } = new List<CilExceptionHandler>();

    public int MaxStack { get; set; } = 8;

    public bool InitializeLocals { get; set; }

    /// <summary>Whether the writer computes the stack depth (it always does; kept for the callers that set it).</summary>
    public bool ComputeMaxStackOnBuild { get; set; } = true;

    public bool VerifyLabelsOnBuild { get; set; } = true;
}
