/*
 * Declares four private immutable records, each tying an InteropTypeContext owner to an array that
 * pairs method definitions with their InteropRestorationEntry values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Code;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Carries the constructor's entry separately from the method pairs. Record equality compares
    /// the Methods array by reference, not by its contents.
    /// </summary>
    private sealed record ReplayBinding(InteropTypeContext Owner, InteropRestorationEntry ConstructorEntry, (MethodDefinition InteropMethod, InteropRestorationEntry Entry)[] Methods);

    /// <summary>
    /// Holds a source TypeDefinition beside the owner and has no constructor entry.
    /// </summary>
    private sealed record MovieTextureBinding(
        InteropTypeContext Owner,
        TypeDefinition Source,
        (MethodDefinition Target, InteropRestorationEntry Entry)[] Methods
    );

    /// <summary>
    /// Same shape as ReplayBinding: the constructor entry comes first, then the method pairs.
    /// </summary>
    private sealed record StyleEnumBinding(
        InteropTypeContext Owner,
        InteropRestorationEntry ConstructorEntry,
        (MethodDefinition Method, InteropRestorationEntry Entry)[] Methods
    );

    /// <summary>
    /// Same shape as MovieTextureBinding: a source type plus method pairs.
    /// </summary>
    private sealed record WwwBinding(
        InteropTypeContext Owner,
        TypeDefinition Source,
        (MethodDefinition Destination, InteropRestorationEntry Entry)[] Methods
    );
}
