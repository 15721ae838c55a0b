// Stand-in for LibCpp2IL (LibCpp2IL.DefaultInstructionSets): only the members Dortelio calls.
namespace LibCpp2IL;

public static partial class DefaultInstructionSets
{
    public static readonly InstructionSetId X86_32 = new("x86_32");
    public static readonly InstructionSetId X86_64 = new("x86_64");
}
