// Stand-in for AsmResolver.DotNet (Code.Cil.CilExceptionHandler): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Cil;

namespace AsmResolver.DotNet.Code.Cil;

/// <summary>A protected region and its handler, bounded by labels (an end label points past the last instruction).</summary>
public partial class CilExceptionHandler
{
    public CilExceptionHandlerType HandlerType { get; set; }

    public ICilLabel? TryStart { get; set; }

    public ICilLabel? TryEnd { get; set; }

    public ICilLabel? HandlerStart { get; set; }

    public ICilLabel? HandlerEnd { get; set; }

    public ICilLabel? FilterStart { get; set; }

    /// <summary>The caught exception type of a catch handler.</summary>
    public ITypeDefOrRef? ExceptionType { get; set; }

    public bool IsFat => true;

    public override string ToString() => $"{HandlerType} try {TryStart}..{TryEnd} handler {HandlerStart}..{HandlerEnd}";
}
