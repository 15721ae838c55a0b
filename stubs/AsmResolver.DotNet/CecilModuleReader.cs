// Stand-in for AsmResolver.DotNet (reading): builds the model from a module Mono.Cecil reads.
namespace AsmResolver.DotNet;

internal static partial class CecilModuleReader
{
    internal static AssemblyDefinition ReadAssembly(string? path, byte[]? bytes) => throw new NotImplementedException();
}
