/*
 * Immutable snapshots of one player's movement and of their equipment and condition, each stamped
 * with the UTC time it was built. Values are kept as raw numbers next to typed views that map
 * known codes and return null for anything else, so an unrecognised code is kept rather than
 * forced into an enum. Both constructors are internal, so instances come only from code inside
 * this assembly.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Sons;

/// <summary>
/// Every value is fixed at construction; speeds, crouch, climb and water blend are stored exactly
/// as passed, with no scaling or clamping.
/// </summary>
public sealed class PlayerMovementSnapshot
{
    internal PlayerMovementSnapshot(
        PlayerHandle binding,
        WorldRecordContext world,
        int frame,
        float horizontalSpeed,
        float verticalSpeed,
        float overallSpeed,
        float crouch,
        float climbSpeed,
        float inWaterBlend,
        bool inWater,
        bool zipLineAttached,
        bool inMidAction,
        bool inMenus,
        int caveMask,
        bool drivingGolfCart,
        bool passengerGolfCart,
        bool onRaft)
    {
        Binding = binding;
        World = world;
        Frame = frame;
        RawHorizontalSpeed = horizontalSpeed;
        RawVerticalSpeed = verticalSpeed;
        RawOverallSpeed = overallSpeed;
        RawCrouch = crouch;
        RawClimbSpeed = climbSpeed;
        RawInWaterBlend = inWaterBlend;
        InWater = inWater;
        ZipLineAttached = zipLineAttached;
        IsInMidAction = inMidAction;
        InMenus = inMenus;
        RawCaveMask = caveMask;
        DrivingGolfCart = drivingGolfCart;
        PassengerGolfCart = passengerGolfCart;
        OnRaft = onRaft;
        // ObservedAt records wall-clock UTC when this object is built and is independent of the
        // Frame value passed in.
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public PlayerHandle Binding { get; }
    public WorldRecordContext World { get; }
    public int Frame { get; }

    public float RawHorizontalSpeed { get; }
    public float RawVerticalSpeed { get; }
    public float RawOverallSpeed { get; }
    public float RawCrouch { get; }
    public float RawClimbSpeed { get; }
    public float RawInWaterBlend { get; }
    public bool InWater { get; }
    public bool ZipLineAttached { get; }
    public bool IsInMidAction { get; }
    public bool InMenus { get; }
    public int RawCaveMask { get; }
    public bool DrivingGolfCart { get; }
    public bool PassengerGolfCart { get; }
    public bool OnRaft { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class PlayerStateSnapshot
{
    internal PlayerStateSnapshot(
        ServerSession session,
        ulong networkId,
        int[] heldItemIds,
        int rightHandHeldItemId,
        int heldOnlyItemId,
        int heldOnlyItemCount,
        int rawDyingState,
        bool armourAvailable,
        int armourEntryCount,
        int[] armourIds,
        bool isGoldArmorPlated,
        int rawCurrentView,
        int rawTiedUpState)
    {
        Session = session;
        NetworkId = networkId;
        // Array.AsReadOnly wraps the passed array without copying it, so later writes to
        // heldItemIds show through HeldItemIds; a null array throws here, and the same holds for
        // armourIds below.
        HeldItemIds = Array.AsReadOnly(heldItemIds);
        RightHandHeldItemId = rightHandHeldItemId;
        HeldOnlyItemId = heldOnlyItemId;
        HeldOnlyItemCount = heldOnlyItemCount;
        RawDyingState = rawDyingState;
        ArmourAvailable = armourAvailable;
        ArmourEntryCount = armourEntryCount;
        PlayerArmourIds = Array.AsReadOnly(armourIds);
        IsGoldArmorPlated = isGoldArmorPlated;
        RawCurrentView = rawCurrentView;
        RawTiedUpState = rawTiedUpState;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ServerSession Session { get; }
    public ulong NetworkId { get; }
    public IReadOnlyList<int> HeldItemIds { get; }
    public int RightHandHeldItemId { get; }
    public int HeldOnlyItemId { get; }
    public int HeldOnlyItemCount { get; }
    public int RawDyingState { get; }

    /// <summary>
    /// Codes 0, 1 and 2 map to Alive, Dying and Dead; any other value, for example 3 or -1, yields
    /// null while RawDyingState keeps the number.
    /// </summary>
    public PlayerLifeState? LifeState => RawDyingState switch
    {
        0 => PlayerLifeState.Alive,
        1 => PlayerLifeState.Dying,
        2 => PlayerLifeState.Dead,
        _ => null
    };

    public bool ArmourAvailable { get; }
    public int ArmourEntryCount { get; }
    public IReadOnlyList<int> PlayerArmourIds { get; }
    /// <summary>
    /// True when fewer ids were captured than the reported entry count: ArmourEntryCount 5 with
    /// three ids gives 3 &lt; 5, so true; an equal or larger number of ids gives false.
    /// </summary>
    public bool ArmourTruncated => PlayerArmourIds.Count < ArmourEntryCount;
    public bool IsGoldArmorPlated { get; }
    public int RawCurrentView { get; }
    /// <summary>
    /// Decoding is delegated to ServerWorld.KnownPlayerView and recomputed from RawCurrentView on
    /// each access.
    /// </summary>
    public PlayerView? KnownView => ServerWorld.KnownPlayerView(RawCurrentView);
    public int RawTiedUpState { get; }
    public DateTimeOffset ObservedAt { get; }
}
