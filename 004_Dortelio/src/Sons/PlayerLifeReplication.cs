/*
 * Captures, encodes and checks a compact record of the held local player's hit-detection flag,
 * tied to one survival snapshot by a SHA-256 digest of that snapshot's export. TryCapture reads
 * live game state twice around building the record and yields it only if nothing moved in between;
 * Export and TryDecode round-trip it as 48 bytes; Matches later confirms that a decoded record
 * belongs to a given survival snapshot. PlayerLifeTransition freezes an authority's identity and
 * committed values at construction, and the damage receipt records one damage application.
 */
namespace Dortelio.Sons;

using System;
using System.Security.Cryptography;
using TheForest.Utils;

public sealed class PlayerLifeAdmission
{
    /// <summary>
    /// Layout: bytes 0–3 magic, 4–7 hit-detection flag (0 or 1), 8–15 source network id, 16–47 the
    /// 32-byte SHA-256 survival digest; 4+4+8+32 = 48.
    /// </summary>
    public const int EncodedLength = 48;
    const uint Magic = 0x31464C50; // PLF1

    readonly byte[] _survivalDigest;
    public ulong SourceNetworkId { get; }
    public bool HitDetection { get; }

    PlayerLifeAdmission(ulong source, bool hitDetection, byte[] digest)
    {
        SourceNetworkId = source; HitDetection = hitDetection; _survivalDigest = digest;
    }

    /// <summary>
    /// Succeeds only for a recognized build with player roles available, a paused lifecycle and a
    /// non-null survival snapshot. The source must be the attached, owned local entity that the
    /// lifecycle started from, with the same packed network id as the snapshot. Setup and stats
    /// must be live children of it, not healing, and their runtime state must equal the snapshot's.
    /// Any exception becomes a refusal message in detail.
    /// </summary>
    public static bool TryCapture(BoltEntity source, PlayerLifecycle lifecycle, PlayerSurvivalSnapshot survival, out PlayerLifeAdmission admission, out string detail)
    {
        admission = null; detail = "The exact held local source and its survival baseline are required.";
        if (!Dortelio.Loader.GameBuild.IsRecognized || !PlayerRoles.IsAvailable || lifecycle?.IsPaused != true || survival is null)
            return false;
        try
        {
            // Frame count and the setup and stats references are kept so the later re-check can
            // prove the flag was read within one unchanged frame.
            var firstFrame = UnityEngine.Time.frameCount;
            var firstSetup = LocalPlayer.ScriptSetup;
            var firstStats = LocalPlayer.Stats;
            if (source == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)source).WasCollected
                || !source.isAttached || !source.isOwner || lifecycle.OriginalEntity?.Pointer != source.Pointer
                || LocalPlayer.Entity?.Pointer != source.Pointer || source.networkId.PackedValue != survival.SourceNetworkId
                || firstSetup == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)firstSetup).WasCollected
                || firstStats == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)firstStats).WasCollected
                || !firstSetup.transform.IsChildOf(source.transform) || !firstStats.transform.IsChildOf(source.transform)
                || firstStats._healing || firstStats._isHealing
                || !PlayerAuthorityDynamics.TryCaptureRuntimeState(firstStats, lifecycle, out var firstRuntime, out detail)
                || firstRuntime != survival.Runtime)
                return false;
            var original = firstSetup._HitDetection_k__BackingField;
            // The digest binds the record to this exact survival export, so a later change to the
            // snapshot makes Matches fail.
            var candidate = new PlayerLifeAdmission(survival.SourceNetworkId, original, System.Security.Cryptography.SHA256.HashData(survival.Export()));
            // Any frame advance, unpause, swapped component or changed flag since the first read
            // discards the candidate rather than yielding a possibly torn observation.
            if (firstFrame != UnityEngine.Time.frameCount || !lifecycle.IsPaused || LocalPlayer.ScriptSetup?.Pointer != firstSetup.Pointer
                || LocalPlayer.Stats?.Pointer != firstStats.Pointer || LocalPlayer.Entity?.Pointer != source.Pointer
                || firstSetup._HitDetection_k__BackingField != original)
                return false;
            admission = candidate;
            detail = "Exact source hit-detection observation captured and tied to the survival payload; server approval is still required.";
            return true;
        }
        catch (System.Exception error) { detail = "Life admission capture refused: " + error.Message; return false; }
    }

    public byte[] Export()
    {
        var bytes = new byte[EncodedLength];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), HitDetection ? 1u : 0u);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(8), SourceNetworkId);
        // SHA-256 always yields 32 bytes, which fill offsets 16 through 47 exactly.
        _survivalDigest.CopyTo(bytes, 16);
        return bytes;
    }

    /// <summary>
    /// Rejects the input on wrong length, wrong magic, a flag value above 1 or a zero network id,
    /// leaving admission null.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> bytes, out PlayerLifeAdmission admission)
    {
        admission = null;
        if (bytes.Length != EncodedLength || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic
            || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]) > 1
            || System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]) == 0) return false;
        admission = new(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]) != 0, bytes[16..48].ToArray());
        return true;
    }

    /// <summary>
    /// Recomputes the snapshot digest and compares it in fixed time after the cheaper network id
    /// check.
    /// </summary>
    internal bool Matches(PlayerSurvivalSnapshot survival) => survival is not null && SourceNetworkId == survival.SourceNetworkId
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(_survivalDigest, System.Security.Cryptography.SHA256.HashData(survival.Export()));
}

public sealed class PlayerLifeTransition
{
    /// <summary>
    /// Identity, intake transaction, committed stat values and burn time are read from the owner
    /// once here, so later owner changes do not alter this transition.
    /// </summary>
    internal PlayerLifeTransition(PlayerLifeAuthority owner, ulong sequence, ulong survivalRevision, PlayerLifePhase phase, PlayerLifeSourceAction action,
        float health, float targetHealth, PlayerReviveRequest revive, System.Nullable<InventoryDeathReceipt> death)
    { Owner = owner; Migration = owner.Migration; ActorNetworkId = owner.ActorNetworkId; LifeGeneration = owner.LifeGeneration; Sequence = sequence;
      SurvivalRevision = survivalRevision; IntakeTransaction = owner.IntakeTransaction; NumericValues = owner.ReadCommittedSourceValues(); BurnTime = owner.ReadCommittedBurnTime(); Phase = phase; SourceAction = action; Health = health; TargetHealth = targetHealth; ReviveRequest = revive; DeathCustody = death; }
    internal PlayerLifeAuthority Owner { get; }
    internal PlayerStatValues NumericValues { get; }
    internal float BurnTime { get; }
    public System.Guid Migration { get; }
    public ulong ActorNetworkId { get; }
    public ulong LifeGeneration { get; }
    public ulong Sequence { get; }
    public ulong SurvivalRevision { get; }
    public ulong IntakeTransaction { get; }
    public PlayerLifePhase Phase { get; }
    public PlayerLifeSourceAction SourceAction { get; }
    /// <summary>
    /// Always returns the enum default; no source death type is stored.
    /// </summary>
    public global::Sons.Player.Stats.DeathType DeathTypeSource => default;
    public float Health { get; }
    public float TargetHealth { get; }
    public PlayerReviveRequest ReviveRequest { get; }
    public System.Nullable<InventoryDeathReceipt> DeathCustody { get; }
    /// <summary>
    /// Unlike the other members, this reads the owner live, so it turns false once the owner's
    /// completed sequence reaches this transition's sequence.
    /// </summary>
    public bool SourcePresentationPending => Sequence > Owner.SourceCompletedSequence;
}

public readonly record struct PlayerStatDamageReceipt(ulong LifeGeneration, ulong SurvivalRevision, float Damage, float HealthBefore, float HealthAfter, PlayerStatDamageResult Result);
