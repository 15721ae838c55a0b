namespace Dortelio.Sons;

/// <summary>A live server-local melee source captured around the native transfer.</summary>
public sealed class MeleeActivation
{
    /// <summary>
    /// The source capture and slot are the identity that IsCurrent and Matches hand to
    /// ServerMeleeImpacts through the internal accessors below.
    /// </summary>
    private ServerMeleeImpacts.SourceCapture _source;
    private readonly WorldRecordContext _world;
    private readonly int _slot;
    private bool _retired;
    internal MeleeActivation(
        ServerMeleeImpacts.SourceCapture source,
        WorldRecordContext world,
        int slot)
    {
        _source = source;
        _world = world;
        _slot = slot;
    }
    internal ServerMeleeImpacts.SourceCapture Source => _source;
    internal WorldRecordContext World => _world;
    internal int Slot => _slot;
    internal bool Retired
    {
        get => _retired;
        set => _retired = value;
    }
    /// <summary>Unchanged source record identity.</summary>
    public ulong ActorNetworkId => _source.ActorNetworkId;
    /// <summary>Native instance identity of the melee actor.</summary>
    public int ActorInstanceId => _source.ActorInstanceId;
    /// <summary>Native instance identity of the melee weapon.</summary>
    public int WeaponInstanceId => _source.WeaponInstanceId;
    /// <summary>Initial native raw-damage observation, not a continuously live damageable-budget field.</summary>
    public float InitialRawDamage => _source.OriginalDamage;
    /// <summary>Whether this exact source record and bounded slot remain valid.</summary>
    public bool IsCurrent => ServerMeleeImpacts.ActivationCurrent(this);
    /// <summary>Compares the immutable contact context and each original native request value.</summary>
    public bool Matches(MeleeImpactRequest request)
        => ServerMeleeImpacts.ActivationMatches(this, request);
    /// <summary>Whether this exact source record, slot, and bit-for-bit original values remain.</summary>
    public bool IsPristine(MeleeImpactRequest request)
        => Matches(request)
        && request is
        {
            // The comparisons are bit-for-bit, so AccumulatedDamage must be exactly +0.0 (bits 0)
            // and -0.0 fails. A remaining damage of 25.0 passes against an initial 25.0 only when
            // both have identical bits. A nonzero NativeImpactId or accumulated damage means an
            // earlier application of this attack already ran.
            NativeImpactId: 0
        }
        && BitConverter.SingleToInt32Bits(request.AccumulatedDamage) == 0
        && BitConverter.SingleToInt32Bits(request.OriginalRawDamage)
            == BitConverter.SingleToInt32Bits(InitialRawDamage)
        && BitConverter.SingleToInt32Bits(request.RemainingRawDamage)
            == BitConverter.SingleToInt32Bits(InitialRawDamage);
}

/// <summary>The overall process-global native melee path state.</summary>
public sealed class MeleeImpactHookState
{
    internal MeleeImpactHookState(
        MeleeImpactHookStatus status,
        string detail)
    {
        Status = status;
        Detail = detail;
    }
    /// <summary>Whether the supported native melee handler path is installed.</summary>
    public MeleeImpactHookStatus Status { get; }
    /// <summary>Bounded diagnostic detail.</summary>
    public string Detail { get; }
}

/// <summary>
/// A synchronous view of one native melee impact's original request state.
/// Reject before the native handler runs and on the verified world thread.
/// Do not retain this object after the callback returns.
/// </summary>
public sealed class MeleeImpactRequest
{
    private readonly ServerMeleeImpacts.SourceCapture _source;
    private readonly int _thread;
    private readonly int _colliderId;
    private readonly int _nodeId;
    private bool _rejected;
    private bool _open = true;
    internal MeleeImpactRequest(
        object contact,
        WorldRecordContext world,
        int frame,
        UnityEngine.Collider collider,
        global::Sons.Weapon.DamageNode node,
        ServerMeleeImpacts.SourceCapture source)
    {
        Contact = contact;
        World = world;
        Frame = frame;
        // Copied once at entry. IsCurrent requires Time.time to still have these exact bits, so
        // the request goes stale as soon as game time advances.
        GameTime = UnityEngine.Time.time;
        Collider = collider;
        Node = node;
        _source = source;
        // This is the owning thread, and Reject and IsCurrent refuse any other thread.
        _thread = Environment.CurrentManagedThreadId;
        // These instance IDs are recorded at entry so IsCurrent can tell when Collider or Node no
        // longer refers to the same native object.
        _colliderId = collider.GetInstanceID();
        _nodeId = node.GetInstanceID();
        // The checks short-circuit in this order: wrapper not collected, Unity object alive
        // through its implicit bool conversion, then attached. If any fails, TargetNetworkId and
        // TargetSession stay null.
        var target = ServerWorld.GetMeleeContactEntity(collider);
        if (target is not null
            && !((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)target).WasCollected
            && target
            && target.isAttached)
        {
            TargetNetworkId = target.networkId.PackedValue;
            TargetSession = ServerSessions.ResolveSource(target.source);
        }
    }
    internal object Contact { get; }
    internal WorldRecordContext World { get; }
    internal UnityEngine.Collider Collider { get; }
    internal global::Sons.Weapon.DamageNode Node { get; }
    internal ServerMeleeImpacts.SourceCapture Source => _source;

    /// <summary>Frame number at callback entry.</summary>
    public int Frame { get; }
    /// <summary>UnityEngine.Time.time copied at callback entry.</summary>
    public float GameTime { get; }
    /// <summary>Unchanged source record identity.</summary>
    public ulong ActorNetworkId => _source.ActorNetworkId;
    /// <summary>Native instance identity of the melee actor.</summary>
    public int ActorInstanceId => _source.ActorInstanceId;
    /// <summary>Actor type ID reported by the source record.</summary>
    public int ActorTypeId => _source.ActorTypeId;
    /// <summary>Actor class ID, when readable.</summary>
    public int? ActorClassId => _source.ActorClassId;
    /// <summary>Status-effect count, when readable.</summary>
    public int? StatusEffectCount => _source.StatusEffectCount;
    /// <summary>Native instance identity of the melee weapon.</summary>
    public int WeaponInstanceId => _source.WeaponInstanceId;
    /// <summary>Network ID of the attached contact entity when the contact provides one.</summary>
    public ulong? TargetNetworkId { get; }
    /// <summary>Session resolved from the target entity's source when available.</summary>
    public ServerSession? TargetSession { get; }
    /// <summary>Animation state hash captured with the source.</summary>
    public int AnimationStateHash => _source.AnimationStateHash;
    /// <summary>Whether the native melee action is still running at callback entry.</summary>
    public bool HasRunningAction => _source.HasRunningAction;
    /// <summary>Native DamageNode impact ID. Zero means the first protected application of this melee attack.</summary>
    public int NativeImpactId => _source.NativeImpactId;
    /// <summary>Native melee type.</summary>
    public int MeleeType => _source.MeleeType;
    /// <summary>Native demon-instance damage selector.</summary>
    public bool IsDemonic => _source.IsDemonic;
    /// <summary>Original native raw damage before any earlier impact on this attack.</summary>
    public float OriginalRawDamage => _source.OriginalDamage;
    /// <summary>Raw damage remaining before this application.</summary>
    public float RemainingRawDamage => _source.RemainingDamage;
    /// <summary>Raw damage accumulated by previous applications of the same attack.</summary>
    public float AccumulatedDamage => _source.AccumulatedDamage;
    /// <summary>Weapon weight captured with the source.</summary>
    public float Weight => _source.Weight;
    /// <summary>Copied world position of the native melee swing volume.</summary>
    public System.Numerics.Vector3 Center => new(_source.Center.x, _source.Center.y, _source.Center.z);
    /// <summary>Copied swing-volume velocity.</summary>
    public System.Numerics.Vector3 Velocity => new(_source.Velocity.x, _source.Velocity.y, _source.Velocity.z);
    /// <summary>Whether this request has been rejected.</summary>
    public bool IsRejected => Volatile.Read(in _rejected);

    /// <summary>
    /// Captures the resolved weapon source for this melee impact. Capture must occur synchronously on this
    /// callback's verified world thread; the returned object may be stored and read later.
    /// </summary>
    public bool TryGetActivation(out MeleeActivation? activation)
        => ServerMeleeImpacts.TryGetActivation(this, out activation);

    /// <summary>Rejects this synchronous native impact and tells the caller to skip the original handler.</summary>
    public bool Reject()
    {
        // Called off the owning thread or after Close, this returns false without marking, so a
        // rejection can only land while the callback is open.
        if (Environment.CurrentManagedThreadId != _thread || !_open) return false;
        // This write pairs with the Volatile.Read in IsRejected.
        Volatile.Write(ref _rejected, true);
        return true;
    }
    /// <summary>
    /// Reads the damage-node snapshot of the given player for this request. The request must still be open on this
    /// same verified world thread.
    /// </summary>
    public bool TryReadPlayerDamageNode(
        PlayerHandle binding,
        out PlayerDamageNodeSnapshot? snapshot,
        out CollisionReadStatus status)
        => ServerWorld.TryReadMeleePlayerDamageNode(this, binding, out snapshot, out status);
    /// <summary>
    /// The default form includes the receiver check.
    /// </summary>
    internal bool IsCurrent() => IsCurrent(true);
    internal bool IsCurrent(bool checkReceivers)
    {
        if (Environment.CurrentManagedThreadId != _thread) return false;
        if (!_open) return false;
        try
        {
            // Current runs first without receivers and last with checkReceivers, so the receiver
            // pass runs only after the identity, source and game-time checks all held. IsFinite
            // rules out NaN or infinite times before the bit comparison.
            return ServerMeleeImpacts.Current(this, false)
                && Collider.GetInstanceID() == _colliderId
                && Node.GetInstanceID() == _nodeId
                && _source.IsCurrent()
                && float.IsFinite(GameTime)
                && BitConverter.SingleToInt32Bits(GameTime)
                    == BitConverter.SingleToInt32Bits(UnityEngine.Time.time)
                && ServerMeleeImpacts.Current(this, checkReceivers);
        }
        catch (Exception error)
        {
            // Any exception from these native reads is reported and becomes false, so callers
            // never see it thrown.
            ServerMeleeImpacts.Report(error);
            return false;
        }
    }
    /// <summary>
    /// Closing is one-way: afterwards Reject and IsCurrent always return false for this request.
    /// </summary>
    internal void Close() => _open = false;
}
