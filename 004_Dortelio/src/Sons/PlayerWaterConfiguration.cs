/*
 * Reads a local player's water-query settings from the native water sensor and animator
 * controller, checks them, and turns them into an immutable record that can be compared, sent as
 * bytes and mapped onto movement-mode settings. TryCapture first uses SourceBound to confirm that
 * every component belongs to the one paused source entity, then reads the values with TryRead,
 * then runs IsCurrentSource to bind and read again so that a change made during capture is caught.
 * Encode and TryDecode share a fixed 168-byte layout, and decoding applies IsValid again.
 * TryCreateSettings, Matches and TryValidateNativeMovement decide whether the record can drive
 * native movement on the server side.
 */
using System;
using System.Text;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using Sons.Physics;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Exact player water-query authority. Masks, optional tag policy,
/// width/offsets and native ocean mode are immutable source observations, not balance constants.
/// </summary>
public sealed class PlayerWaterConfiguration {
    /// <summary>
    /// EncodedLength is 40 header bytes plus MaximumTagBytes: four int32 values at 0–12, five
    /// floats at 16–32, the tag byte count at 36 and up to 128 tag bytes from 40, so 40 + 128 =
    /// 168.
    /// </summary>
    internal const int MaximumTagBytes = 128, EncodedLength = 168;
    /// <summary>
    /// With throwOnInvalidBytes set, a lone surrogate throws EncoderFallbackException when encoding
    /// and invalid UTF-8 throws DecoderFallbackException when decoding; IsValid and TryDecode catch
    /// these.
    /// </summary>
    static readonly System.Text.UTF8Encoding TagEncoding = new(
        encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    public int WaterLayerMask { get; }
    public int BlockerLayerMask { get; }
    /// <summary>
    /// Stored as read from the sensor rather than computed; TryCreateSettings rejects it unless it
    /// equals the union of the water and blocker masks.
    /// </summary>
    public int WaterAndBlockerLayerMask { get; }
    public string? RequiredWaterTag { get; }
    public PlayerNativeOceanMode NativeOceanMode { get; }
    public float ObjectWidth { get; }
    public float WaterlineOffset { get; }
    /// <summary>
    /// Taken from the y component of the controller's minimum height range; SwimExitOffset comes
    /// from x.
    /// </summary>
    public float SwimEnterOffset { get; }
    public float SwimExitOffset { get; }
    public float ForceDisableSwimmingAfter { get; }
    /// <summary>
    /// Does no checking of its own; TryRead and TryDecode are the only creators, and both drop the
    /// instance unless IsValid holds.
    /// </summary>
    private PlayerWaterConfiguration(int waterMask,int blockerMask,int combinedMask,string? tag,
        PlayerNativeOceanMode ocean,float width,float waterline,float enter,float exit,float disableAfter) {
        WaterLayerMask=waterMask; BlockerLayerMask=blockerMask; WaterAndBlockerLayerMask=combinedMask;
        RequiredWaterTag=tag; NativeOceanMode=ocean; ObjectWidth=width; WaterlineOffset=waterline;
        SwimEnterOffset=enter; SwimExitOffset=exit; ForceDisableSwimmingAfter=disableAfter;
    }

    /// <summary>
    /// The sensor out value is set from LocalPlayer before the binding checks and is not cleared on
    /// a later failure, so callers should rely on the return value and detail.
    /// </summary>
    internal static bool TryCapture(BoltEntity? source, PlayerLifecycle? lifecycle,
        FirstPersonCharacter? character, PlayerAnimatorControl? controller,
        PlayerInventory? inventory, out PlayerWaterConfiguration? configuration,
        out WaterLevelSensor? sensor, out string detail) {
        configuration = null; sensor = null;
        detail = "Water configuration requires the exact paused source actor's native sensor binding.";
        if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized) return false;
        sensor = LocalPlayer._WaterLevelSensor_k__BackingField;
        if (!SourceBound(source,lifecycle,character,controller,inventory,sensor)) return false;
        if (!TryRead(controller!,sensor!,out var value,out detail)) return false;
        // Binds and reads a second time and compares bit for bit, so a setting or binding that
        // changed during the first read fails the capture.
        if (!value!.IsCurrentSource(source,lifecycle,character,controller,inventory,sensor)) {
            detail="The source actor's water configuration changed during capture.";
            return false;
        }
        configuration=value;
        detail="Exact source water masks, tag policy, ocean mode, width and thresholds captured; server approval remains required.";
        return true;
    }

    /// <summary>
    /// The null-forgiving operators are safe because SourceBound returns false unless controller
    /// and sensor are alive, and the &amp;&amp; stops there.
    /// </summary>
    internal bool IsCurrentSource(BoltEntity? source, PlayerLifecycle? lifecycle,
        FirstPersonCharacter? character, PlayerAnimatorControl? controller,
        PlayerInventory? inventory, WaterLevelSensor? sensor) =>
        SourceBound(source,lifecycle,character,controller,inventory,sensor)
        && TryRead(controller!,sensor!,out var now,out _) && SameConfiguration(now!);

    private static bool SourceBound(BoltEntity? source,PlayerLifecycle? lifecycle,
        FirstPersonCharacter? character,PlayerAnimatorControl? controller,
        PlayerInventory? inventory,WaterLevelSensor? sensor) {
        // Requires an attached, owned player-network entity that is not already a carrier, live
        // components, an enabled and active sensor, and controller and sensor whose native class
        // is exactly the expected class, so a subclass pointer fails.
        if (!Alive(source) || !source!.isAttached || !source.isOwner
            || source.prefabId!=BoltPrefabs.PlayerNetwork || PlayerRoles.IsCurrentCarrier(source)
            || !Alive(character) || !Alive(controller) || !Alive(inventory) || !Alive(sensor)
            || !sensor!.enabled || !sensor.gameObject.activeInHierarchy
            || IL2CPP.il2cpp_object_get_class(controller!.Pointer)!=
                Il2CppClassPointerStore<PlayerAnimatorControl>.NativeClassPtr
            || IL2CPP.il2cpp_object_get_class(sensor.Pointer)!=
                Il2CppClassPointerStore<WaterLevelSensor>.NativeClassPtr) return false;
        // With a lifecycle it must be paused and hold this source; without one, both character and
        // controller must be disabled.
        if (lifecycle!=null) {
            if (!lifecycle.IsPaused || !Same(lifecycle.OriginalEntity,source)) return false;
        } else if (character!.enabled || controller!.enabled) {
            return false; // no admitted source is paused; never read a live second consumer
        }
        // Fails both when the fence state can't be read and when the inventory is not fenced.
        if (!PlayerLifecycle.IsInventoryIngressFenced(inventory,out var fenced) || !fenced) return false;

        // Every LocalPlayer cache, and the nearest BoltEntity above each component, must point at
        // these exact native objects, and the controller's transforms must have the source
        // transform as their root.
        var player=LocalPlayer._instance; var actor=source!.transform;
        return Alive(player) && Same(LocalPlayer._Entity_k__BackingField,source)
            && Same(LocalPlayer._AnimControl_k__BackingField,controller)
            && Same(LocalPlayer._WaterLevelSensor_k__BackingField,sensor)
            && Same(player._animControl,controller) && Same(player._fpc,character)
            && Same(player._inventory,inventory) && Same(player._waterLevelSensor,sensor)
            && Same(player.GetComponentInParent<BoltEntity>(true),source)
            && Same(character!.GetComponentInParent<BoltEntity>(true),source)
            && Same(inventory!.GetComponentInParent<BoltEntity>(true),source)
            && Same(controller!.GetComponentInParent<BoltEntity>(true),source)
            && Same(sensor!.GetComponentInParent<BoltEntity>(true),source)
            && Same(controller._transform,controller.transform)
            && Same(controller.rootTr,actor) && Same(controller._transform.root,actor);
    }

    private static bool TryRead(PlayerAnimatorControl controller, WaterLevelSensor sensor,
        out PlayerWaterConfiguration? configuration, out string detail) {
        configuration=null; detail="The native water settings are unavailable or outside the bounded capture format.";
        // A null or empty whitelist means no tag requirement, and exactly one non-empty entry
        // becomes RequiredWaterTag.
        var native=sensor._tagFilter;
        if (native!=null && (native.WasCollected || native.Count<0)) return false;
        if (native!=null && native.Count>1) {
            detail="The native water tag whitelist has multiple entries; the SDK single-tag query cannot represent it.";
            return false;
        }
        var tag=native==null || native.Count==0 ? null : native[0];
        if (native!=null && native.Count==1 && string.IsNullOrEmpty(tag)) {
            detail="A null/empty whitelist entry cannot be converted to an unrestricted tag policy.";
            return false;
        }
        // NaN or infinity fails IsFinite, and a positive value means an exit is pending; only a
        // finite value at or below zero is accepted.
        if (!float.IsFinite(controller._disableSwimmingTimer) || controller._disableSwimmingTimer>0f) {
            detail="An active native swimming-exit timestamp needs its own continuation handoff.";
            return false;
        }
        // y goes to the enter threshold and x to the exit threshold, matching the constructor's
        // parameter order.
        var range=controller._waterMinHeightRange;
        var value=new PlayerWaterConfiguration(sensor._waterLayerMask.value,
            sensor._blockerLayerMask.value,sensor._waterAndBlockerMask.value,tag,
            (PlayerNativeOceanMode)sensor._oceanInteraction,sensor._objectWidth,controller._underWaterOffset,
            range.y,range.x,controller._forceDisableSwimmingAfter);
        if (!value.IsValid) return false;
        configuration=value; return true;
    }

    internal bool IsValid {
        get {
            // The ocean value is cast from a native int, so any number can arrive; only the three
            // named modes pass, and every float must be finite.
            if (NativeOceanMode is not PlayerNativeOceanMode.Float
                and not PlayerNativeOceanMode.Ignore and not PlayerNativeOceanMode.IgnoreInCave
                || !float.IsFinite(ObjectWidth) || !float.IsFinite(WaterlineOffset)
                || !float.IsFinite(SwimEnterOffset) || !float.IsFinite(SwimExitOffset)
                || !float.IsFinite(ForceDisableSwimmingAfter)) return false;
            if (RequiredWaterTag==null) return true;
            // A null tag passes, but a non-null tag must be non-empty and fit in 128 UTF-8 bytes:
            // 128 ASCII characters pass, while 43 three-byte characters (129 bytes) fail.
            try { return RequiredWaterTag.Length>0 && TagEncoding.GetByteCount(RequiredWaterTag)<=MaximumTagBytes; }
            catch (EncoderFallbackException) { return false; }
        }
    }
    /// <summary>
    /// Adds the movement limits: width at least 0, offsets within ±10, enter at or above exit
    /// (enter 0.5 with exit 0.8 fails), and a disable delay from 0 to 60.
    /// </summary>
    internal bool SupportsNativeMovement => IsValid && ObjectWidth>=0f
        && MathF.Abs(WaterlineOffset)<=10f && MathF.Abs(SwimEnterOffset)<=10f
        && MathF.Abs(SwimExitOffset)<=10f && SwimEnterOffset>=SwimExitOffset
        && ForceDisableSwimmingAfter>=0f && ForceDisableSwimmingAfter<=60f;

    /// <summary>
    /// Accepts only on the server, for contacts that belong to this carrier, and when the carrier's
    /// restored water is this exact instance by reference.
    /// </summary>
    internal bool TryValidateNativeMovement(PlayerBridge? bridge,PlayerCarrier? carrier,
        PlayerWaterContactAuthority.ServerContinuation? contacts, out string detail) {
        detail="Native movement water must retain this exact carrier's restored configuration and sensor owner.";
        if (!SupportsNativeMovement || bridge?.IsServer!=true || carrier==null || contacts==null
            || !ReferenceEquals(contacts.Carrier,carrier) || !carrier.IsSurvivalRestored
            || !ReferenceEquals(carrier.RestoredSurvival.Water,this)) return false;
        // RequireCurrent and TryReadCurrentTarget can throw; any exception is turned into a
        // failure detail naming the exception type.
        try {
            contacts.RequireCurrent();
            if (!bridge.TryReadCurrentTarget(out var physicsOwner) || !Same(physicsOwner,carrier.Entity)) return false;
            detail="Exact restored native water configuration retained without point-query or ocean-enum conversion.";
            return true;
        } catch (Exception exception) { detail="Native movement water binding changed ("+exception.GetType().Name+")."; return false; }
    }

    internal bool TryCreateSettings(out PlayerMovementModeSettings settings, out string detail) {
        settings=default; detail="The captured water configuration is outside the movement owner's supported ranges.";
        // A zero water mask would select no water layer, so it is rejected.
        if (!SupportsNativeMovement || WaterLayerMask==0) return false;
        // For example, water 0x10 with blocker 0x01 needs a cached combined mask of exactly 0x11.
        if (WaterAndBlockerLayerMask!=(WaterLayerMask|BlockerLayerMask)) {
            detail="The native cached combined water mask differs from the SDK's water/blocker union.";
            return false;
        }
        if (NativeOceanMode==PlayerNativeOceanMode.IgnoreInCave) {
            detail="Native IgnoreInCave depends on cached cave state/overrides; SDK IgnoreBelowTerrain is not equivalent.";
            return false;
        }
        // Float maps to Include. Only Ignore can reach the other branch,
        // because IgnoreInCave was rejected above.
        settings=new PlayerMovementModeSettings(WaterLayerMask,BlockerLayerMask,RequiredWaterTag,
            NativeOceanMode==PlayerNativeOceanMode.Float
                ? OceanWaterMode.Include : OceanWaterMode.IgnoreBelowTerrain,
            ObjectWidth,WaterlineOffset,SwimEnterOffset,SwimExitOffset,ForceDisableSwimmingAfter);
        detail="Captured water settings are representable; explicit server qualification is still required.";
        return true;
    }

    /// <summary>
    /// Builds the expected settings first, so a record that TryCreateSettings can't represent never
    /// matches; ObjectWidth is compared against MinimumOceanSpatialLength.
    /// </summary>
    internal bool Matches(PlayerMovementModeSettings settings) =>
        TryCreateSettings(out var target,out _) && settings.WaterLayerMask==target.WaterLayerMask
        && settings.BlockerLayerMask==target.BlockerLayerMask
        && string.Equals(settings.RequiredWaterTag,target.RequiredWaterTag,StringComparison.Ordinal)
        && settings.OceanMode==target.OceanMode
        && Bits(settings.MinimumOceanSpatialLength,ObjectWidth)
        && Bits(settings.WaterlineOffset,WaterlineOffset)
        && Bits(settings.SwimEnterOffset,SwimEnterOffset)
        && Bits(settings.SwimExitOffset,SwimExitOffset)
        && Bits(settings.ForceDisableSwimmingAfter,ForceDisableSwimmingAfter);

    /// <summary>
    /// Unlike Matches, this also compares the cached combined mask and the raw ocean mode.
    /// </summary>
    private bool SameConfiguration(PlayerWaterConfiguration other) =>
        other!=null && WaterLayerMask==other.WaterLayerMask && BlockerLayerMask==other.BlockerLayerMask
        && WaterAndBlockerLayerMask==other.WaterAndBlockerLayerMask
        && NativeOceanMode==other.NativeOceanMode
        && string.Equals(RequiredWaterTag,other.RequiredWaterTag,StringComparison.Ordinal)
        && Bits(ObjectWidth,other.ObjectWidth) && Bits(WaterlineOffset,other.WaterlineOffset)
        && Bits(SwimEnterOffset,other.SwimEnterOffset)
        && Bits(SwimExitOffset,other.SwimExitOffset)
        && Bits(ForceDisableSwimmingAfter,other.ForceDisableSwimmingAfter);

    /// <summary>
    /// The span must hold at least 168 bytes or the slice throws. Clearing it first keeps unused
    /// tag bytes zero, as TryDecode requires, and the tag fits only if IsValid holds.
    /// </summary>
    internal void Encode(Span<byte> bytes) {
        bytes=bytes[..EncodedLength]; bytes.Clear();
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes,WaterLayerMask);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes[4..],BlockerLayerMask);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes[8..],WaterAndBlockerLayerMask);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes[12..],(int)NativeOceanMode);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes[16..],ObjectWidth);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes[20..],WaterlineOffset);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes[24..],SwimEnterOffset);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes[28..],SwimExitOffset);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes[32..],ForceDisableSwimmingAfter);
        // A valid instance never has an empty tag, so a count of 0 always stands for a null tag
        // and decodes back to null.
        var byteCount=RequiredWaterTag==null ? 0 : TagEncoding.GetBytes(RequiredWaterTag.AsSpan(),bytes[40..]);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes[36..],byteCount);
    }
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, out PlayerWaterConfiguration? configuration) {
        configuration=null;
        // Lengths other than exactly 168 are rejected, even if the extra bytes are zero.
        if (bytes.Length!=EncodedLength) return false;
        var byteCount=System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[36..]);
        if (byteCount<0 || byteCount>MaximumTagBytes) return false;
        // Bytes after the tag must be zero, so each configuration has only one accepted encoding;
        // with a count of 5, bytes 45 to 167 must all be zero.
        for (var i=40+byteCount;i<bytes.Length;i++) if (bytes[i]!=0) return false;
        string? tag;
        // Invalid UTF-8 in the tag makes decoding fail rather than being replaced.
        try { tag=byteCount==0 ? null : TagEncoding.GetString(bytes[40..(40+byteCount)]); }
        catch (DecoderFallbackException) { return false; }
        var value=new PlayerWaterConfiguration(
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]),tag,
            (PlayerNativeOceanMode)System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes[16..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes[20..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes[24..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes[28..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes[32..]));
        // Applies the same checks as capture, rejecting unknown ocean modes and non-finite floats;
        // the movement ranges are not checked here.
        if (!value.IsValid) return false;
        configuration=value; return true;
    }
    /// <summary>
    /// Compares raw bit patterns, so 0f and -0f are different while two NaNs with the same bits
    /// count as equal.
    /// </summary>
    private static bool Bits(float a,float b)=>BitConverter.SingleToInt32Bits(a)==BitConverter.SingleToInt32Bits(b);
    /// <summary>
    /// Alive rejects a managed null, a collected wrapper and a Unity object whose native side is
    /// destroyed; Same then compares native pointers, not wrapper references.
    /// </summary>
    private static bool Alive(UnityEngine.Object? o)=>o!=null && !o.WasCollected && o; private static bool Same(UnityEngine.Object? a,UnityEngine.Object? b)=>Alive(a) && Alive(b) && a!.Pointer==b!.Pointer;
}
