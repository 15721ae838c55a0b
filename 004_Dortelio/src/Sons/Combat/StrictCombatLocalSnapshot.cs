namespace Dortelio.Sons.Combat;

/// <summary>
/// Reconciled first-person state for one routed client. This never mixes continuities.
/// </summary>
public sealed class StrictCombatLocalSnapshot
{
    /// <summary>
    /// Values are stored exactly as passed. Nothing checks that Health lies between MinimumHealth
    /// and MaximumHealth, or that ServerState belongs to Binding.
    /// </summary>
    internal StrictCombatLocalSnapshot(
        StrictCombatClient owner,
        StrictCombatLocalPlayer player,
        int frame,
        StrictCombatBinding binding,
        StrictCombatSnapshot serverState,
        float health,
        float minimumHealth,
        float maximumHealth,
        float targetHealth,
        float sickness,
        int dyingState,
        bool hasDied,
        bool downed,
        bool respawning)
    {
        Owner = owner;
        Player = player;
        Frame = frame;
        Binding = binding;
        ServerState = serverState;
        Health = health;
        MinimumHealth = minimumHealth;
        MaximumHealth = maximumHealth;
        TargetHealth = targetHealth;
        Sickness = sickness;
        RawDyingState = dyingState;
        HasDied = hasDied;
        IsDowned = downed;
        IsRespawning = respawning;
    }

    /// <summary>
    /// Owner and Player are not part of the public surface.
    /// </summary>
    internal StrictCombatClient Owner { get; }
    internal StrictCombatLocalPlayer Player { get; }

    /// <summary>Local engine frame observed while applying the snapshot.</summary>
    public int Frame { get; }

    /// <summary>Authenticated continuity that owns this snapshot.</summary>
    public StrictCombatBinding Binding { get; }

    /// <summary>Exact authoritative local state.</summary>
    public StrictCombatSnapshot ServerState { get; }

    /// <summary>Current predicted local condition.</summary>
    public float Health { get; }

    /// <summary>Current reconciled local lower bound.</summary>
    public float MinimumHealth { get; }

    /// <summary>Current reconciled local upper bound.</summary>
    public float MaximumHealth { get; }

    /// <summary>Current reconciled local target.</summary>
    public float TargetHealth { get; }

    /// <summary>Current local sickness value.</summary>
    public float Sickness { get; }

    /// <summary>Raw local dying state value.</summary>
    public int RawDyingState { get; }

    /// <summary>Typed local-player life state, or <see langword="null"/> for an unknown value.</summary>
    public PlayerLifeState? LifeState => RawDyingState switch
    {
        (int)PlayerLifeState.Alive => PlayerLifeState.Alive,
        (int)PlayerLifeState.Dying => PlayerLifeState.Dying,
        (int)PlayerLifeState.Dead => PlayerLifeState.Dead,
        _ => null,
    };

    /// <summary><see langword="true"/> when the local died flag is set.</summary>
    public bool HasDied { get; }

    /// <summary><see langword="true"/> when the local player is downed.</summary>
    public bool IsDowned { get; }

    /// <summary><see langword="true"/> while the local player is respawning.</summary>
    public bool IsRespawning { get; }
}
