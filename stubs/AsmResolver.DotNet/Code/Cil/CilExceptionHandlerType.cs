// Stand-in for AsmResolver.DotNet (Code.Cil.CilExceptionHandlerType): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Code.Cil;

public enum CilExceptionHandlerType
{
    Exception = 0,
    Filter = 1,
    Finally = 2,
    Fault = 4,
}
