using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    private sealed partial record SharedStaticFactory;
}
