// Stand-in for LibCpp2IL (LibCpp2IL.InstructionSetId): only the members Dortelio calls.
namespace LibCpp2IL;

/// <summary>Names one instruction set; two ids with the same name are the same set.</summary>
public sealed partial class InstructionSetId(string name) : IEquatable<InstructionSetId>
{
    public string Name { get; } = name;

    public bool Equals(InstructionSetId? other) => other is not null && other.Name == Name;

    public override bool Equals(object? obj) => Equals(obj as InstructionSetId);

    public override int GetHashCode() => Name.GetHashCode();

    public override string ToString() => Name;
}
