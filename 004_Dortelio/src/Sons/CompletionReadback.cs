/*
 * Holds the result of reading one server completion observation back against live native state. A
 * top-level snapshot stores its UTC time when it is built and holds one entry per created entity
 * and one per registered free-form structure. Each entry carries its source result, a read status
 * and whatever values could be read.
 */
namespace Dortelio.Sons;

using System.Collections.Generic;
using System;

/// <summary>
/// Native read-back of one server completion observation.
/// </summary>
public sealed class CompletionReadback
{
    internal CompletionReadback(
        BlueprintCompletionObservation source,
        CompletionEntityReadback[] entities,
        CompletionFreeFormReadback[] structures)
    {
        Source = source;
        // Wraps the given arrays without copying them, so callers must not change them afterwards,
        // and a null array throws here.
        Entities = System.Array.AsReadOnly<CompletionEntityReadback>(entities);
        Structures = System.Array.AsReadOnly<CompletionFreeFormReadback>(structures);
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public BlueprintCompletionObservation Source { get; }
    public IReadOnlyList<CompletionEntityReadback> Entities { get; }
    public IReadOnlyList<CompletionFreeFormReadback> Structures { get; }
    /// <summary>
    /// ConstructionObservation caps each list at 4096 entries. A source with 5000 created entities
    /// therefore yields 4096 entries, and this property is true.
    /// </summary>
    public bool ResultsTruncated {
        get => Structures.Count != Source.RegisteredStructures.Count
            || Entities.Count != Source.CreatedEntities.Count;
    }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class CompletionEntityReadback
{
    /// <summary>
    /// The optional values default to null, so Unavailable and Failed entries carry only the source
    /// and the status.
    /// </summary>
    internal CompletionEntityReadback(
        BlueprintEntityResult source,
        ConstructionResultReadStatus status,
        bool? serverOwnsEntity = null,
        int? saveId = null,
        bool? nativeStructureRegistered = null,
    ulong? currentNetworkId = null)
    {
        Source = source;
        ReadStatus = status;
        ServerOwnsEntity = serverOwnsEntity;
        SaveId = saveId;
        NativeStructureRegistered = nativeStructureRegistered;
        CurrentNetworkId = currentNetworkId;
    }

    public BlueprintEntityResult Source { get; }
    public ConstructionResultReadStatus ReadStatus { get; }
    public bool? ServerOwnsEntity { get; }
    public int? SaveId { get; }
    public bool? NativeStructureRegistered { get; }
    public ulong? CurrentNetworkId { get; }
}

public sealed class CompletionFreeFormReadback
{
    internal CompletionFreeFormReadback(
        BlueprintFreeFormResult source,
        ConstructionResultReadStatus status,
        ushort[] profileIds = null)
    {
        Source = source;
        ReadStatus = status;
        // A null profile array becomes an empty list, so ElementProfileIds is never null.
        ElementProfileIds = Array.AsReadOnly(profileIds ?? Array.Empty<ushort>());
    }

    public BlueprintFreeFormResult Source { get; }
    public ConstructionResultReadStatus ReadStatus { get; }
    public IReadOnlyList<ushort> ElementProfileIds { get; }
}
