// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.IL2CPPChainloader): the chainloader whose assembly resolves "GameAssembly".
namespace RedLoader.Unity.IL2CPP;

public partial class IL2CPPChainloader
{
}
