/*
 * Defines the scalar value, the property selector and the per-read request that property handlers
 * receive. A request copies identity and ownership fields from a PropertyRead when it is built and
 * then acts as a lease. Its decisions and lookups succeed only on the creating thread and only
 * until Close clears the read. Handlers may roll back to the previous value or pin a server value,
 * and Selected and Decision record the outcome.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Dortelio.Sons;

public sealed record BoltPropertyHookState(BoltEventHookStatus Status, string Detail);

public readonly struct BoltPropertySelector
{
    internal BoltPropertySelector(
        int stateTypeId,
        int propertyIndex,
        BoltScalarKind kind)
    {
        StateTypeId = stateTypeId;
        PropertyIndex = propertyIndex;
        Kind = kind;
    }

    public int StateTypeId { get; }

    public int PropertyIndex { get; }

    public BoltScalarKind Kind { get; }

    /// <summary>
    /// Only the kind is checked; the type id and index are not range-checked here.
    /// </summary>
    public bool IsValid => Kind != BoltScalarKind.Unsupported;
}

/// <summary>
/// Every kind is held as 32 raw bits: Boolean as 0 or 1, Int32 reinterpreted unchecked (so -1
/// becomes 0xFFFFFFFF), and Single as its IEEE bit pattern.
/// </summary>
public readonly struct BoltScalar
{
    public BoltScalarKind Kind { get; }

    internal uint Bits { get; }

    internal BoltScalar(BoltScalarKind kind, uint bits)
    {
        Kind = kind;
        Bits = bits;
    }

    public static BoltScalar FromBoolean(bool value) =>
        new(BoltScalarKind.Boolean, value ? 1u : 0u);

    public static BoltScalar FromInt32(int value) =>
        new(BoltScalarKind.Int32, unchecked((uint)value));

    public static BoltScalar FromSingle(float value) =>
        new(BoltScalarKind.Single, BitConverter.SingleToUInt32Bits(value));

    /// <summary>
    /// The out value is always filled from the bits; only the return value says whether the kind
    /// matched.
    /// </summary>
    public bool TryGetBoolean(out bool value)
    {
        value = Bits != 0;
        return Kind == BoltScalarKind.Boolean;
    }

    public bool TryGetInt32(out int value)
    {
        value = unchecked((int)Bits);
        return Kind == BoltScalarKind.Int32;
    }

    public bool TryGetSingle(out float value)
    {
        value = BitConverter.UInt32BitsToSingle(Bits);
        return Kind == BoltScalarKind.Single;
    }

    /// <summary>
    /// This compares bits, not numbers, so for Single the values 0.0 and -0.0 differ.
    /// </summary>
    internal bool SameBits(BoltScalar other) =>
        Kind == other.Kind && Bits == other.Bits;

    /// <summary>
    /// NaN and infinities are refused for Single; Boolean and Int32 accept any bits here.
    /// </summary>
    internal bool IsValidServerValue =>
        Kind != BoltScalarKind.Unsupported &&
        (Kind != BoltScalarKind.Single ||
            float.IsFinite(BitConverter.UInt32BitsToSingle(Bits)));
}

/// <summary>
/// A read lease for one observed field state. Reject is authoritative.
/// </summary>
public sealed class BoltPropertyRequest
{
    /// <summary>
    /// Close overwrites this field with default, which nulls Scope and ends the lease.
    /// </summary>
    private BoltProperties.PropertyRead _read;
    private readonly int _thread =
        Environment.CurrentManagedThreadId;

    internal BoltPropertyRequest(BoltProperties.PropertyRead read, BoltScalar proposed)
    {
        _read = read;
        Previous = read.Previous;
        Proposed = Selected = proposed;
        EntityNetworkId = read.Scope.EntityId;
        SourceConnectionId = read.Scope.SourceId;
        StateTypeId = read.Scope.TypeId;
        PropertyIndex = read.PropertyIndex;
        WireFrame = read.Scope.WireFrame;
        IsLocallyOwned = read.Scope.IsOwner;
        IsSourceEntityOwner = read.Scope.IsSourceOwner;
    }

    public ulong EntityNetworkId { get; }
    public uint SourceConnectionId { get; }
    public int StateTypeId { get; }
    public int PropertyIndex { get; }
    public int WireFrame { get; }
    public bool IsLocallyOwned { get; }
    public bool IsSourceEntityOwner { get; }
    public BoltScalar Previous { get; }
    public BoltScalar Proposed { get; }
    public BoltScalar Selected { get; private set; }
    public BoltPropertyDecision Decision { get; private set; }

    /// <summary>
    /// A closed request, or a call from any thread other than the constructing one, sees false, so
    /// each public action below then fails without throwing.
    /// </summary>
    private bool IsOpen =>
        _read.Scope is not null &&
        Environment.CurrentManagedThreadId == _thread;

    /// <summary>
    /// A rollback overrides an earlier server value and cannot be undone; Selected goes back to
    /// Previous.
    /// </summary>
    public bool Reject()
    {
        if (!IsOpen) return false;
        Decision = BoltPropertyDecision.Rollback;
        Selected = Previous;
        return true;
    }

    /// <summary>
    /// Repeating the same bits succeeds again; a different value after a server value forces a
    /// rollback and returns false.
    /// </summary>
    public bool TryUseServerValue(BoltScalar value)
    {
        if (!IsOpen ||
            Decision == BoltPropertyDecision.Rollback ||
            value.Kind != Proposed.Kind ||
            !value.IsValidServerValue) return false;

        if (Decision == BoltPropertyDecision.ServerValue &&
            !Selected.SameBits(value))
        {
            // A later handler cannot clobber an earlier
            // declared-property override; a conflicting value rolls back.
            Reject();
            return false;
        }

        Selected = value;
        Decision = BoltPropertyDecision.ServerValue;
        return true;
    }

    /// <summary>
    /// A null expected session never matches, and the comparison is by reference.
    /// </summary>
    public bool IsFromSession(ServerSession? expected) =>
        expected is not null &&
        TryGetSourceSession(out ServerSession? actual) &&
        ReferenceEquals(expected, actual);

    public bool TryGetSourceSession(out ServerSession? session)
    {
        session = null;
        if (!IsOpen) return false;
        // Any exception thrown while resolving the source is caught and reported as false.
        try
        {
            if (!_read.Scope.MatchesContext()) return false;
            session = ServerSessions.ResolveObserved(
                _read.Scope.Source);
            return session is not null;
        }
        catch (Exception) { return false; }
    }

    public bool TryGetPropertyName(out string? name)
    {
        name = null;
        if (!IsOpen) return false;
        try
        {
            // Both the scope context and the read's storage must still match before the name is
            // read.
            if (!_read.Scope.MatchesContext() ||
                !_read.MatchesStorage()) return false;
            name = _read.Property.PropertyName;
            return name is not null;
        }
        catch (Exception) { return false; }
    }

    internal void Close() => _read = default;
}
