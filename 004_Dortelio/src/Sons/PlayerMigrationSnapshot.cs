/*
 * Provides two player-side services: a scoped suppression of one local-player animator layer, and
 * a fixed-layout binary envelope for a player's migration observations. Suppression registers a
 * layer-behaviour disabler on the player's AnimatorLayersController, reapplies the layer weight,
 * and can be undone only from the thread that acquired it. The envelope is a 44-byte header of
 * magic, version and nine section lengths, followed by ten sections in a fixed order. TryCreate
 * validates every observation against one BoltMigrationPlan before packing, and TryRead reverses
 * this, requiring each decoded section to re-export byte-identically.
 */
using System;
using System.Buffers.Binary;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using Sons.Animation;
using Object = UnityEngine.Object;

namespace Dortelio.Sons;

public static class PlayerAnimationLayers
{
    /// <summary>
    /// Fails early on a negative index, a world that is not ready, dead player handles, or a layer
    /// without captured Enable-behaviour data. Only after those checks does it create and register
    /// a handle. A false return from the confirmation step still hands back a registered, non-null
    /// handle, which the caller must release.
    /// </summary>
    public static bool TrySuppressLayer(int layer, out PlayerAnimationLayerSuppression? suppression, out string status)
    {
        suppression = null;
        if (layer < 0)
        {
            status = "The animation layer index must be non-negative.";
            return false;
        }

        var readiness = ManagerAccess.GetReadiness();
        if (readiness != ManagerAccessStatus.Ready)
        {
            status = "Animation layer suppression requires the initialized Unity thread and active world: " + readiness + ".";
            return false;
        }
        // Preset so that the plain early returns inside the try block report this message.
        status = "The local player must have the requested native Enable animation layer.";

        try
        {
            var player = TheForest.Utils.LocalPlayer.GameObject;
            var animation = TheForest.Utils.LocalPlayer.AnimControl;
            var animator = TheForest.Utils.LocalPlayer.Animator;
            // Layer indices run from zero to layerCount minus one; with three layers, index 3 is
            // rejected here.
            if (!PlayerAnimationLayerSuppression.Alive(player) || !PlayerAnimationLayerSuppression.Alive(animation) ||
                !PlayerAnimationLayerSuppression.Alive(animator) || layer >= animator.layerCount)
            {
                return false;
            }
            var controller = animation.GetComponent<AnimatorLayersController>();
            // The controller must wrap the same native animator that LocalPlayer exposes. Its
            // layer data must hold an entry keyed by this index, and that entry must carry the
            // same index and the Enable behaviour.
            if (!PlayerAnimationLayerSuppression.Alive(controller) ||
                !PlayerAnimationLayerSuppression.Same(controller._animator, animator) ||
                controller._layersData is null || !controller._layersData.TryGetValue(layer, out var captured) ||
                captured is null || captured.Layer != layer ||
                captured.Behaviour != AnimatorLayersController.LayerBehaviours.Enable)
            {
                return false;
            }

            suppression = new PlayerAnimationLayerSuppression(player, animation, animator, controller, captured, layer);
            suppression.Register();
            // Confirmation needs both the layer data's CurrentWeight and the animator's own weight
            // to be exactly zero right after Register.
            if (!suppression.IsCurrent || captured.CurrentWeight != 0f ||
                animator.GetLayerWeight(layer) != 0f)
            {
                status = "The animation layer suppression could not be confirmed; release the returned handle.";
                return false;
            }
            status = "The local animation layer is suppressed.";
            return true;
        }
        catch (Exception exception)
        {
            status = "Animation layer suppression failed; release any returned handle: " + exception.Message;
            RuntimeEntryPoint.LogSource.LogWarning("Animation layer " + layer + " suppression failed: " + exception);
            return false;
        }
    }
}

/// <summary>
/// Keeps native handles captured at acquisition so that later checks can compare them by pointer
/// against the current local player objects.
/// </summary>
public sealed class PlayerAnimationLayerSuppression : IDisposable
{
    private readonly UnityEngine.GameObject _player;
    private readonly PlayerAnimatorControl _animation;
    private readonly UnityEngine.Animator _animator;
    private readonly AnimatorLayersController _controller;
    private readonly AnimatorLayersController.LayerData _layer;
    private readonly LayerBehaviourActivator _disabler;
    private readonly ILayerBehaviourActivator _registration;
    /// <summary>
    /// Captured at construction; IsCurrent and TryRelease both compare against it, so the handle is
    /// bound to its acquiring thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Set at the start of any release attempt and never cleared, so IsCurrent stays false even
    /// after a failed release.
    /// </summary>
    private bool _releasing;
    private bool _released;

    public int Layer { get; }
    public bool IsReleased => _released;

    internal PlayerAnimationLayerSuppression(UnityEngine.GameObject player, PlayerAnimatorControl animation, UnityEngine.Animator animator,
        AnimatorLayersController controller, AnimatorLayersController.LayerData layer, int index)
    {
        _player = player;
        _animation = animation;
        _animator = animator;
        _controller = controller;
        _layer = layer;
        Layer = index;
        _disabler = new LayerBehaviourActivator("Dortelio", index, true, -1f);
        // The interface view of the same disabler is what gets registered and what Registered
        // looks for in the layer's Disablers list by native pointer.
        _registration = _disabler.Cast<ILayerBehaviourActivator>();
    }

    /// <summary>
    /// Re-verifies everything on each read: same thread, no release started, a ready world, and
    /// live objects identical to the current LocalPlayer ones. The controller must still be the
    /// component on the animation object, the layer binding must hold, and the disabler must be
    /// active and present in the layer's list.
    /// </summary>
    public bool IsCurrent =>
        Environment.CurrentManagedThreadId == _thread && !_releasing && !_released &&
        ManagerAccess.GetReadiness() == ManagerAccessStatus.Ready && Alive(_player) && Alive(_animation) &&
        Alive(_animator) && Same(_player, TheForest.Utils.LocalPlayer.GameObject) &&
        Same(_animation, TheForest.Utils.LocalPlayer.AnimControl) && Same(_animator, TheForest.Utils.LocalPlayer.Animator) &&
        Same(_controller, _animation.GetComponent<AnimatorLayersController>()) && LayerBound &&
        _disabler.IsActive && _registration.IsActive && Registered;

    /// <summary>
    /// Applies the weight in the same call so that TrySuppressLayer can read the resulting weights
    /// immediately. WeightAlpha is set to 1 before UpdateCurrentWeight, so the recomputed weight is
    /// written to the animator by ApplyTo.
    /// </summary>
    internal void Register()
    {
        _controller.RegisterLayerBehaviourDisabler(_registration);
        _layer.RefreshState(_animator);
        _layer.WeightAlpha = 1f;
        _layer.UpdateCurrentWeight();
        _layer.ApplyTo(_animator);
    }

    /// <summary>
    /// Holds only while the controller still maps this index to the very LayerData captured at
    /// acquisition, and that data keeps its index and Enable behaviour. The index must also remain
    /// below the animator's layer count.
    /// </summary>
    private bool LayerBound =>
        Alive(_controller) && Same(_controller._animator, _animator) && _controller._layersData is not null &&
        _controller._layersData.TryGetValue(Layer, out var current) && Same(_layer, current) &&
        _layer.Layer == Layer && Layer < _animator.layerCount &&
        _layer.Behaviour == AnimatorLayersController.LayerBehaviours.Enable;

    /// <summary>
    /// A linear scan comparing native pointers. A null Disablers list counts as not registered.
    /// </summary>
    private bool Registered
    {
        get
        {
            var registered = _layer.Disablers;
            if (registered is null)
            {
                return false;
            }
            for (var index = 0; index < registered.Count; index++)
            {
                if (Same(registered[index], _registration))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Release is idempotent once it succeeds, and it is rejected outright on any other thread.
    /// After a failure or an exception, _released stays false, so the caller can retry.
    /// </summary>
    public bool TryRelease(out string status)
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            status = "Animation layer suppression must be released on its acquisition thread.";
            return false;
        }
        status = "Animation layer suppression released.";
        if (_released)
        {
            return true;
        }
        _releasing = true;
        try
        {
            if (Registered)
            {
                _layer.RemoveDisabler(_registration);
            }
            // Checked again after removal, because success is judged by the list contents rather
            // than by the removal call itself.
            if (Registered)
            {
                status = "The captured animation layer still contains this disabler; retry release.";
                return false;
            }
            // When the animator is gone or the layer data was replaced, the weight is not
            // reapplied, but the handle is still marked released.
            if (Alive(_animator) && LayerBound)
            {
                _layer.RefreshState(_animator);
                _layer.UpdateCurrentWeight();
                _layer.ApplyTo(_animator);
            }
            _released = true;
            return true;
        }
        catch (Exception exception)
        {
            status = "Animation layer " + Layer + " suppression release failed; retry release: " + exception;
            return false;
        }
    }

    /// <summary>
    /// Throws with the release status, for example when called from another thread or while the
    /// disabler remains registered.
    /// </summary>
    public void Dispose()
    {
        if (!TryRelease(out var detail))
        {
            throw new InvalidOperationException(detail);
        }
    }

    /// <summary>
    /// Combines the interop checks (a wrapper that was not collected and a non-zero native pointer)
    /// with Unity's overloaded inequality, which also reports destroyed objects as null.
    /// </summary>
    internal static bool Alive(Object? value) => value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero && value != null;
    /// <summary>
    /// Two nulls, a collected wrapper or a zero pointer all yield false, so only live wrappers of
    /// one native object compare equal.
    /// </summary>
    internal static bool Same(Il2CppObjectBase first, Il2CppObjectBase second) =>
        first is not null && second is not null && !first.WasCollected && !second.WasCollected &&
        first.Pointer != IntPtr.Zero && first.Pointer == second.Pointer;
}

/// <summary>
/// Exact approval observation of every migrating player byte and the existing surface
/// inventory.
/// </summary>
public sealed class PlayerMigrationSnapshot
{
    /// <summary>
    /// TryRead rejects any payload whose first four little-endian bytes differ from this value or
    /// whose next four differ from Version.
    /// </summary>
    private const uint Magic = 0x3250_4D41u; // "AMP2"
    private const uint Version = 7u;
    /// <summary>
    /// Magic at 0, version at 4, then nine int32 lengths at offsets 8 through 40, giving 4 + 4 + 9
    /// × 4 = 44. The life section has no length field.
    /// </summary>
    private const int HeaderLength = 44;
    /// <summary>
    /// Fixed size of the life section, which sits between survival and exposure. Both TryCreate's
    /// budget and ValidLengths count it as exactly this many bytes.
    /// </summary>
    private const int LifeLength = 48;
    /// <summary>
    /// The motion profile must encode to exactly this many bytes, both when written and when read.
    /// </summary>
    private const int ProfileLength = 420;
    /// <summary>
    /// Upper bound for the whole envelope; the section caps below it only narrow individual
    /// sections.
    /// </summary>
    private const int MaximumPayloadBytes = 1_048_576;
    private const int MaximumExposureBytes = 2_162_688;
    private const int MaximumWaterBytes = 2_097_152;
    /// <summary>
    /// Private copies; the Export methods return clones, so callers cannot change the stored bytes.
    /// </summary>
    private readonly byte[] _state;
    private readonly byte[] _animation;
    private readonly byte[] _encoded;

    public BoltMigrationPlan Plan => Inventory.Plan;
    public PlayerInventoryBaseline Inventory { get; }
    public PlayerCarrierProfile CarrierProfile { get; }
    public PlayerSurvivalSnapshot Survival { get; }
    public PlayerHeldOnlyAuthority.Snapshot HeldOnly { get; }
    public PlayerArmourAuthority.Snapshot Armour { get; }

    public byte[] Export() => (byte[])_encoded.Clone();
    public byte[] ExportPlayerState() => (byte[])_state.Clone();
    public byte[] ExportAnimationState() => (byte[])_animation.Clone();
    /// <summary>
    /// Internal views that expose the stored arrays without copying.
    /// </summary>
    internal ReadOnlySpan<byte> PlayerState => _state;
    internal ReadOnlySpan<byte> AnimationState => _animation;
    internal ReadOnlySpan<byte> Encoded => _encoded;

    /// <summary>
    /// Copies the state and animation sections, then writes the header and the ten sections back to
    /// back. The order is state, animation, inventory, profile, survival, life, exposure, water,
    /// held-only, armour. For example, with a 100-byte state and a 50-byte animation, animation
    /// starts at 144 and inventory at 194.
    /// </summary>
    private PlayerMigrationSnapshot(PlayerInventoryBaseline inventory, PlayerCarrierProfile carrierProfile,
        PlayerSurvivalSnapshot survival, PlayerHeldOnlyAuthority.Snapshot heldOnly, PlayerArmourAuthority.Snapshot armour,
        ReadOnlySpan<byte> state, ReadOnlySpan<byte> animation, ReadOnlySpan<byte> inventoryBytes,
        ReadOnlySpan<byte> profileBytes, ReadOnlySpan<byte> survivalBytes, ReadOnlySpan<byte> exposureBytes, ReadOnlySpan<byte> waterBytes,
        ReadOnlySpan<byte> heldOnlyBytes, ReadOnlySpan<byte> armourBytes)
    {
        Inventory = inventory;
        CarrierProfile = carrierProfile;
        Survival = survival;
        HeldOnly = heldOnly;
        Armour = armour;
        _state = state.ToArray();
        _animation = animation.ToArray();
        // Exported here rather than passed in. Its length is not written to the header, and
        // TryRead takes LifeLength bytes at this position.
        var life = survival.LifeAdmission!.Export();
        _encoded = new byte[checked(HeaderLength + state.Length + animation.Length + inventoryBytes.Length + profileBytes.Length +
            survivalBytes.Length + life.Length + exposureBytes.Length + waterBytes.Length + heldOnlyBytes.Length + armourBytes.Length)];
        var destination = _encoded.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(destination, Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], Version);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], state.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..], animation.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[16..], inventoryBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[20..], profileBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[24..], survivalBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[28..], exposureBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[32..], waterBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[36..], heldOnlyBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(destination[40..], armourBytes.Length);
        state.CopyTo(destination[HeaderLength..]);
        animation.CopyTo(destination[(HeaderLength + state.Length)..]);
        inventoryBytes.CopyTo(destination[(HeaderLength + state.Length + animation.Length)..]);
        profileBytes.CopyTo(destination[(HeaderLength + state.Length + animation.Length + inventoryBytes.Length)..]);
        survivalBytes.CopyTo(destination[(HeaderLength + state.Length + animation.Length + inventoryBytes.Length + profileBytes.Length)..]);
        // Offset of the life section; the four sections after it are placed relative to this
        // cursor.
        var cursor = HeaderLength + state.Length + animation.Length + inventoryBytes.Length + profileBytes.Length + survivalBytes.Length;
        life.CopyTo(destination[cursor..]);
        exposureBytes.CopyTo(destination[(cursor + life.Length)..]);
        waterBytes.CopyTo(destination[(cursor + life.Length + exposureBytes.Length)..]);
        heldOnlyBytes.CopyTo(destination[(cursor + life.Length + exposureBytes.Length + waterBytes.Length)..]);
        armourBytes.CopyTo(destination[(cursor + life.Length + exposureBytes.Length + waterBytes.Length + heldOnlyBytes.Length)..]);
    }

    /// <summary>
    /// Validates the complete player state, exact inventory, native follower motion and the
    /// reliably bounded application survival snapshot. Any missing byte, bound violation or plan
    /// mismatch rejects the capture rather than truncating preserved player data.
    /// </summary>
    public static bool TryCreate(BoltMigrationPlan plan, ReadOnlySpan<byte> playerState, ReadOnlySpan<byte> animationState,
        PlayerInventoryBaseline inventory, PlayerCarrierProfile? carrierProfile, PlayerSurvivalSnapshot? survival,
        PlayerHeldOnlyAuthority.Snapshot? heldOnly, PlayerArmourAuthority.Snapshot? armour,
        out PlayerMigrationSnapshot? snapshot, out string detail)
    {
        snapshot = null;
        detail = "Complete observations for the exact player migration are required.";
        // Short-circuit order matters: SurvivalMatches returns false on null, which is what makes
        // the later survival! dereferences reachable only with a value.
        if (!plan.IsValid || inventory is null || inventory.Plan != plan || heldOnly is null || heldOnly.Plan != plan ||
            armour is null || !armour.MatchesInventory(inventory) || !ProfileMatches(plan, carrierProfile, out detail) ||
            !SurvivalMatches(plan, survival, out detail) || survival!.LifeAdmission is null || !survival.LifeAdmission.Matches(survival) ||
            survival.ExposureBaseline is null || survival.WaterContacts is null ||
            !PlayerPreservation.TryValidateMigrationState(plan, playerState, animationState, out detail))
        {
            return false;
        }
        byte[] inventoryBytes = inventory.Export();
        byte[] survivalBytes = survival.Export();
        byte[] exposureBytes = survival.ExposureBaseline.Export();
        // Encoded into an exact 420-byte stack buffer; any shorter encoding is rejected.
        Span<byte> profileBytes = stackalloc byte[ProfileLength];
        if (!carrierProfile!.TryEncode(profileBytes, out var profileLength) || profileLength != ProfileLength)
        {
            detail = "The complete native motion profile could not be encoded.";
            return false;
        }
        var heldOnlyBytes = heldOnly.Export();
        var armourBytes = armour.Export();
        // Computed in long so that large section sizes cannot overflow. Water is sized last from
        // whatever remains; with every other section plus the header and life totalling 1,000,000
        // bytes, water may use at most 48,576.
        var remainingPayload = (long)MaximumPayloadBytes - HeaderLength - playerState.Length - animationState.Length -
            inventoryBytes.Length - profileLength - survivalBytes.Length - LifeLength - exposureBytes.Length -
            heldOnlyBytes.Length - armourBytes.Length;
        // A remainder below 1 leaves no room for a non-empty water section, which ValidLengths
        // would reject anyway.
        if (remainingPayload < 1 ||
            !survival.WaterContacts.TryExportForEnvelope(checked((int)remainingPayload), out var waterBytes)) {
            detail = "The complete environment history exceeds the remaining migration payload bound; nothing was omitted.";
            return false;
        }
        // The same length rule TryRead applies, with the total summed in long, so the writer
        // produces only shapes the reader accepts.
        if (!ValidLengths(playerState.Length, animationState.Length, inventoryBytes.Length, profileBytes.Length,
                survivalBytes.Length, exposureBytes.Length, waterBytes.Length, heldOnlyBytes.Length, armourBytes.Length,
                (long)HeaderLength + playerState.Length + animationState.Length + inventoryBytes.Length + profileBytes.Length +
                survivalBytes.Length + LifeLength + exposureBytes.Length + waterBytes.Length + heldOnlyBytes.Length + armourBytes.Length))
        {
            detail = "The complete player capture exceeds the reliable migration payload bound; nothing was truncated.";
            return false;
        }
        snapshot = new PlayerMigrationSnapshot(inventory, carrierProfile, survival, heldOnly, armour,
            playerState, animationState, inventoryBytes, profileBytes, survivalBytes, exposureBytes, waterBytes, heldOnlyBytes, armourBytes);
        detail = "Player, animation, motion, survival, environment history and inventory correlated; explicit server approval is still required.";
        return true;
    }

    /// <summary>Reconstructs only a complete player+inventory tuple from a bound snapshot.</summary>
    public static bool TryRead(BoltMigrationSnapshot migration, out PlayerMigrationSnapshot? snapshot, out string detail)
    {
        snapshot = null;
        detail = "A correlated player migration snapshot is required.";
        // Without a valid plan, none of the plan-bound observations below can be checked.
        if (migration is null || !migration.Plan.IsValid)
        {
            return false;
        }
        var encoded = migration.PayloadSpan;
        if (encoded.Length < HeaderLength || BinaryPrimitives.ReadUInt32LittleEndian(encoded) != Magic ||
            BinaryPrimitives.ReadUInt32LittleEndian(encoded[4..]) != Version)
        {
            return false;
        }
        // Read as signed values; negative or zero lengths fail the positive-range checks in
        // ValidLengths.
        var stateLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[8..]);
        var animationLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[12..]);
        var inventoryLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[16..]);
        var profileLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[20..]);
        var survivalLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[24..]);
        var exposureLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[28..]);
        var waterLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[32..]);
        var heldOnlyLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[36..]);
        var armourLength = BinaryPrimitives.ReadInt32LittleEndian(encoded[40..]);
        // The payload length itself is passed as the total, so the declared lengths plus header
        // and life must account for every byte. This rules out trailing data and keeps every slice
        // below in range.
        if (!ValidLengths(stateLength, animationLength, inventoryLength, profileLength, survivalLength, exposureLength,
                waterLength, heldOnlyLength, armourLength, encoded.Length))
        {
            return false;
        }
        var playerState = encoded.Slice(HeaderLength, stateLength);
        var animationState = encoded.Slice(HeaderLength + stateLength, animationLength);
        var inventoryBytes = encoded.Slice(HeaderLength + stateLength + animationLength, inventoryLength);
        var profileBytes = encoded.Slice(HeaderLength + stateLength + animationLength + inventoryLength, profileLength);
        var survivalBytes = encoded.Slice(HeaderLength + stateLength + animationLength + inventoryLength + profileLength, survivalLength);
        var cursor = HeaderLength + stateLength + animationLength + inventoryLength + profileLength + survivalLength;
        var lifeBytes = encoded.Slice(cursor, LifeLength);
        var nextCursor = cursor + lifeBytes.Length;
        var exposureBytes = encoded.Slice(nextCursor, exposureLength);
        var waterBytes = encoded.Slice(nextCursor + exposureLength, waterLength);
        var heldOnlyBytes = encoded.Slice(nextCursor + exposureLength + waterLength, heldOnlyLength);
        var armourBytes = encoded.Slice(nextCursor + exposureLength + waterLength + heldOnlyLength, armourLength);
        // Imported ahead of the chain because the decoded contacts are later bound into the
        // survival snapshot.
        if (!PlayerWaterContactSnapshot.TryImport(waterBytes, out var waterContacts)) {
            detail = "The native water contact observation is malformed or exceeds its bounds.";
            return false;
        }
        // Inventory is decoded before armour because armour is read against it. Survival is
        // decoded before its life admission, exposure baseline and water contacts are bound to it.
        if (!PlayerPreservation.TryValidateMigrationState(migration.Plan, playerState, animationState, out detail) ||
            !PlayerInventoryBaseline.TryReadObservation(migration.Plan, inventoryBytes.ToArray(), out var inventory, out detail) ||
            !PlayerCarrierProfile.TryDecode(profileBytes, out var carrierProfile, out detail) ||
            !ProfileMatches(migration.Plan, carrierProfile, out detail) ||
            !PlayerSurvivalSnapshot.TryDecode(survivalBytes, out var survival, out detail) || !SurvivalMatches(migration.Plan, survival, out detail) ||
            !PlayerLifeAdmission.TryDecode(lifeBytes, out var life) || !survival.TryBindLifeAdmission(life) ||
            !PlayerExposureSnapshot.TryImport(exposureBytes.ToArray(), out var exposure, out detail) ||
            !survival.TryBindExposureBaseline(exposure, out detail) || !survival.TryBindWaterContacts(waterContacts, out detail) ||
            !PlayerHeldOnlyAuthority.Snapshot.TryReadObservation(migration.Plan, heldOnlyBytes.ToArray(), out var heldOnly, out detail) ||
            !PlayerArmourAuthority.Snapshot.TryReadObservation(migration.Plan, inventory, armourBytes.ToArray(), out var armour, out detail))
        {
            return false;
        }
        // Requiring each section to equal its own re-export rejects payloads that decode but are
        // not canonical. As a result, the rebuilt envelope matches the received payload byte for
        // byte.
        if (!inventory.Export().AsSpan().SequenceEqual(inventoryBytes))
        {
            detail = "Inventory observation is not in the canonical form used by its approval fingerprint.";
            return false;
        }
        Span<byte> canonicalProfile = stackalloc byte[ProfileLength];
        if (!carrierProfile!.TryEncode(canonicalProfile, out var canonicalProfileLength) ||
            canonicalProfileLength != ProfileLength || !canonicalProfile.SequenceEqual(profileBytes))
        {
            detail = "The native motion profile is not canonically encoded.";
            return false;
        }
        if (!survival!.Export().AsSpan().SequenceEqual(survivalBytes))
        {
            detail = "The survival observation is not canonically encoded.";
            return false;
        }
        if (!exposure!.Export().AsSpan().SequenceEqual(exposureBytes) || !waterContacts.Export().AsSpan().SequenceEqual(waterBytes) ||
            !life.Export().AsSpan().SequenceEqual(lifeBytes) || !heldOnly!.Export().AsSpan().SequenceEqual(heldOnlyBytes) ||
            !armour!.Export().AsSpan().SequenceEqual(armourBytes))
        {
            detail = "The environment, life, held-item or armour observation is not canonically encoded.";
            return false;
        }
        // Every section has just been shown to equal its export, and life.Export matches the slice
        // the constructor will re-export. The stored envelope therefore equals the received
        // payload.
        snapshot = new PlayerMigrationSnapshot(inventory, carrierProfile!, survival!, heldOnly!, armour!,
            playerState, animationState, inventoryBytes, profileBytes, survivalBytes, exposureBytes, waterBytes, heldOnlyBytes, armourBytes);
        detail = "Complete correlated observations decoded; no ownership or inventory approval was granted.";
        return true;
    }

    /// <summary>
    /// Structural validation comes first; identity is then checked against the plan's old network
    /// id, prefab id and state type id.
    /// </summary>
    private static bool ProfileMatches(BoltMigrationPlan plan, PlayerCarrierProfile? profile, out string detail)
    {
        if (!PlayerCarrierProfile.ValidateProfile(profile, out detail))
        {
            return false;
        }
        if (profile!.SourceNetworkId != plan.OldNetworkId || profile.PrefabId != plan.PrefabId ||
            profile.StateTypeId != plan.StateTypeId)
        {
            detail = "The native motion profile belongs to a different player or schema.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sets the mismatch message up front and returns false for null or for any mismatch of network
    /// id, prefab id or state type id.
    /// </summary>
    private static bool SurvivalMatches(BoltMigrationPlan plan, PlayerSurvivalSnapshot? survival, out string detail)
    {
        detail = "The survival observation belongs to a different player or schema.";
        return survival is not null && survival.SourceNetworkId == plan.OldNetworkId &&
            survival.PrefabId == plan.PrefabId && survival.StateTypeId == plan.StateTypeId;
    }

    /// <summary>
    /// Each section must be non-empty and within its cap, and the profile must be exactly 420
    /// bytes. The total must equal the exact sum and stay within 1,048,576. For example, sections
    /// of 1000, 200, 5000, 420, 300, 800, 64, 40 and 100 bytes, plus 44 for the header and 48 for
    /// life, require a payload of exactly 8016 bytes.
    /// </summary>
    private static bool ValidLengths(int state, int animation, int inventory, int profile, int survival, int exposure, int water, int heldOnly, int armour, long total) =>
        state is > 0 and <= 65_536 && animation is > 0 and <= 65_536 &&
        inventory is > 0 and <= MaximumPayloadBytes && profile == ProfileLength &&
        survival is > 0 and <= MaximumPayloadBytes && exposure is > 0 and <= MaximumExposureBytes &&
        water is > 0 and <= MaximumWaterBytes && heldOnly is > 0 and <= MaximumPayloadBytes && armour is > 0 and <= 408 &&
        total == (long)HeaderLength + state + animation + inventory + profile + survival + LifeLength + exposure + water + heldOnly + armour &&
        total <= MaximumPayloadBytes;
}
