// Stand-in for Cpp2IL.Core (Cpp2IL.Core.Api.Cpp2IlInstructionSet): only the members Dortelio calls.
namespace Cpp2IL.Core.Api;

/// <summary>Base of the instruction sets that disassemble one architecture.</summary>
public abstract partial class Cpp2IlInstructionSet
{
}
