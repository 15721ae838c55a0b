/*
 * Holds the state the translator's partial parts share: the generated method, its owner's type
 * context, the rewrite context, runtime imports, the type resolver and the current source method.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Extensions;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    private readonly MethodDefinition target;
    private readonly InteropTypeContext ownerType;
    private readonly InteropRewriteContext context;
    private readonly InteropRuntimeReferences imports;
    private readonly InteropUnstripTypeResolver resolver;
    private MethodDefinition? sourceMethod;
}
