// Stand-in for Cpp2IL.Core (Cpp2IL.Core.InstructionSets.X86InstructionSet): only the members Dortelio calls.
using Cpp2IL.Core.Api;

namespace Cpp2IL.Core.InstructionSets;

public partial class X86InstructionSet : Cpp2IlInstructionSet
{
}
