// Stand-in for MonoMod.Core (MonoMod.Core.Platforms.Runtimes.Core110Runtime): the type the bootstrap probes for.
namespace MonoMod.Core.Platforms.Runtimes;

/// <summary>Marks that this MonoMod.Core knows the .NET 11 runtime; the bootstrap only checks it exists.</summary>
public partial class Core110Runtime
{
}
