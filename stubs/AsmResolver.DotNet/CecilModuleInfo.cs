// Stand-in for AsmResolver.DotNet (module file details): what Mono.Cecil read that the model does not expose, kept for writing back.
using C = Mono.Cecil;

namespace AsmResolver.DotNet;

/// <summary>The kind, architecture, flags, resources and entry point of a module read from a file.</summary>
internal sealed partial class CecilModuleInfo
{
    internal CecilModuleInfo(C.ModuleKind kind, C.TargetArchitecture architecture, C.ModuleAttributes attributes, C.ModuleCharacteristics characteristics)
    {
        Kind = kind;
        Architecture = architecture;
        Attributes = attributes;
        Characteristics = characteristics;
    }

    internal C.ModuleKind Kind { get; }

    internal C.TargetArchitecture Architecture { get; }

    internal C.ModuleAttributes Attributes { get; }

    internal C.ModuleCharacteristics Characteristics { get; }

    internal List<(string Name, uint Attributes, byte[] Data)> Resources { get; } = new();

    internal MethodDefinition? EntryPoint { get; set; }
}
