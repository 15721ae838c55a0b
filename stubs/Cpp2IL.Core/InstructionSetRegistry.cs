// Stand-in for Cpp2IL.Core (Cpp2IL.Core.InstructionSetRegistry): only the members Dortelio calls.
using Cpp2IL.Core.Api;
using LibCpp2IL;

namespace Cpp2IL.Core;

/// <summary>The instruction set registered for each architecture id.</summary>
public static partial class InstructionSetRegistry
{
    private static readonly Dictionary<InstructionSetId, Cpp2IlInstructionSet> Registered = new();

    public static void RegisterInstructionSet<T>(InstructionSetId id) where T : Cpp2IlInstructionSet, new()
    {
        lock (Registered)
            Registered.Add(id, new T());
    }

    /// <summary>Throws KeyNotFoundException for an id nothing registered.</summary>
    public static Cpp2IlInstructionSet GetInstructionSet(InstructionSetId id)
    {
        lock (Registered)
            return Registered[id];
    }
}
