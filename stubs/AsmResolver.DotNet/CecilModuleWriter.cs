// Stand-in for AsmResolver.DotNet (writing): turns the model into a Mono.Cecil module and writes it.
namespace AsmResolver.DotNet;

internal static partial class CecilModuleWriter
{
    internal static void Write(ModuleDefinition module, Stream stream) => throw new NotImplementedException();
}
