/*
 * Finds the local player's rig and turns its race, clothing and armour objects into a list of
 * renderer groups used as preview sources. TryRead first runs TryReadRig, refuses while a look
 * change is still pending, then claims renderers in a fixed order: head, arms, clothing slots,
 * armour slots, and finally leftover skinned meshes. A shared set of renderer pointers gives each
 * renderer to only the first group that reaches it. The constructor stores a signature of child
 * counts and instance pointers, and Changed rebuilds it to tell a caller when the capture no
 * longer matches the player.
 */
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Wearable.Armour;
using Sons.Wearable.Clothing;
using Sons.Wearable.Race;
using System.Collections.Generic;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

// Reads the local player's race, clothing and armour systems and collects their renderers as preview sources.
internal sealed class PlayerAppearanceCapture
{
    private readonly PlayerRaceSystem _race;
    private readonly PlayerClothingSystem _clothing;
    private readonly PlayerArmourSystem _armour;
    /// <summary>
    /// Signature recorded at construction; Changed compares a fresh one against it.
    /// </summary>
    private readonly List<nint> _signature;

    internal List<Source> Sources { get; } = new List<Source>();

    private PlayerAppearanceCapture(Transform skeletonRoot, Transform space, PlayerRaceSystem race,
        PlayerClothingSystem clothing, PlayerArmourSystem armour)
    {
        SkeletonRoot = skeletonRoot;
        Space = space;
        _race = race;
        _clothing = clothing;
        _armour = armour;
        _signature = Signature();
    }

    internal Transform SkeletonRoot { get; }
    internal Transform Space { get; }

    // Reads the race rig alone: the race system, its animation root and the space that holds it.
    internal static bool TryReadRig(out PlayerRaceSystem race, out Transform root, out Transform space,
        out string status)
    {
        race = null;
        root = space = null;
        if (!LocalPlayer.IsInWorld)
        {
            status = "The local player is not in the world.";
            return false;
        }

        GameObject player = LocalPlayer.GameObject;
        race = LocalPlayer.RaceSystem;
        // The rig root is the race system's animation root and must lie under the player object.
        root = Live(race) ? race._animationRoot : null;
        if (!Live(player) || !Live(root) || !root.IsChildOf(player.transform))
        {
            status = "Waiting for the player model to load.";
            return false;
        }

        // Falls back to the root itself when it has no parent.
        space = root.parent != null ? root.parent : root;
        status = "";
        return true;
    }

    internal static bool TryRead(out PlayerAppearanceCapture capture, out string status)
    {
        capture = null;
        PlayerRaceSystem race;
        Transform root, space;
        if (!TryReadRig(out race, out root, out space, out status)) return false;

        PlayerClothingSystem clothing = LocalPlayer.ClothingSystem;
        PlayerStats stats = LocalPlayer.Stats;
        // Anything failing the Live check becomes null, so the code below only tests for null.
        PlayerArmourSystem armour = Live(stats) ? stats.ArmourSystem : null;
        if (!Live(clothing)) clothing = null;
        if (!Live(armour)) armour = null;

        // Pending work is any queued race model, any clothing id still loading, or any delayed
        // blend-shape data.
        if (race._modelCountToApply > 0
            || clothing != null && (Count(clothing._clothingIdsCurrentlyLoading) > 0
                || Count(clothing._delayedBlendShapeDataToApply) > 0))
        {
            // A pending swap would leave this enumeration describing the old appearance.
            status = "look-settling";
            return false;
        }

        PlayerAppearanceCapture result = new PlayerAppearanceCapture(root, space, race, clothing, armour);
        // Holds pointers of renderers already given to a group, so a renderer reachable from
        // several owners is counted once.
        HashSet<nint> claimed = new HashSet<nint>();
        List<Source> ordered = new List<Source>();
        int expressionStart = -1;
        // Stays -1 if the call throws; only the head group gets this offset.
        try { expressionStart = race.GetExpressionBlendsStartIndex(); } catch { }
        AddSource(ordered, claimed, "race.head", race._head, expressionStart);
        AddSource(ordered, claimed, "race.arms", race._arms, -1);

        if (clothing != null)
        {
            Il2CppSystem.Collections.Generic.List<PlayerClothingSystem.ClothingHookupData> clothingItems =
                clothing._clothingHookupData;
            for (int index = 0; clothingItems != null && index < clothingItems.Count; index++)
            {
                PlayerClothingSystem.ClothingHookupData item = clothingItems[index];
                // Ids take the form clothing.<Slot>, and UniqueId adds a numeric suffix when a
                // slot name repeats.
                if (item != null && Live(item.Instance))
                    AddSource(ordered, claimed, "clothing." + item.Slot, item.Instance.gameObject, -1);
            }
        }
        if (armour != null)
        {
            Il2CppSystem.Collections.Generic.List<PlayerArmourSystem.ArmourSlotData> armourItems = armour._armourSlotData;
            for (int index = 0; armourItems != null && index < armourItems.Count; index++)
            {
                PlayerArmourSystem.ArmourSlotData item = armourItems[index];
                if (item != null && Live(item.ArmourInstance))
                    AddSource(ordered, claimed, "armour." + item.Slot, item.ArmourInstance.gameObject, -1);
            }
        }

        // Skinned meshes under the space that no source has claimed, outside the Hips subtree, grouped by
        // their direct child of the space.
        Transform armature = PreviewSkeleton.FindChild(root, "Hips");
        // Leftover meshes are grouped by the pointer of their top-level child of the space.
        Dictionary<nint, Source> naked = new Dictionary<nint, Source>();
        foreach (SkinnedMeshRenderer body in space.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!Live(body) || claimed.Contains(body.Pointer)) continue;
            if (armature != null && body.transform.IsChildOf(armature)) continue;
            // Walks up to the direct child of the space; for a mesh at space/Body/Mesh the owner
            // is Body.
            Transform owner = body.transform;
            while (owner.parent != null && owner.parent.Pointer != space.Pointer) owner = owner.parent;
            // Skipped when the walk reached the top without meeting the space, or when the owner
            // is the rig root.
            if (owner.parent == null || owner.Pointer.Equals(root.Pointer)) continue;
            Source source;
            if (!naked.TryGetValue(owner.Pointer, out source))
            {
                // Checked against both the ordered groups and the leftover groups so ids stay
                // unique across the whole capture.
                source = new Source(UniqueId(ordered, naked.Values, "body." + owner.name), owner.gameObject, -1);
                naked.Add(owner.Pointer, source);
            }
            claimed.Add(body.Pointer);
            source.Add(body);
        }

        // Leftover groups go first in Sources, followed by the ordered head, arms, clothing and
        // armour groups.
        foreach (Source source in naked.Values)
            if (source.Enabled.Count > 0 || source.Skipped.Count > 0) result.Sources.Add(source);
        result.Sources.AddRange(ordered);

        // Also fails when there are no groups at all, since TrueForAll is true for an empty list.
        if (result.Sources.TrueForAll(source => source.Enabled.Count == 0))
        {
            status = "The local player has no visible renderers to capture.";
            return false;
        }
        capture = result;
        status = "";
        return true;
    }

    internal bool Changed()
    {
        // Any tracked object failing the Live check, or a different race system or animation root
        // on the player, counts as a change before the signature is built.
        if (!Live(_race) || !Live(SkeletonRoot) || !Live(Space) || !Live(LocalPlayer.RaceSystem)
            || !Equals(LocalPlayer.RaceSystem.Pointer, _race.Pointer)
            || _race._animationRoot == null || !Equals(_race._animationRoot.Pointer, SkeletonRoot.Pointer))
            return true;

        List<nint> signature = Signature();
        // A length difference means items were added or removed; otherwise entries are compared in
        // order.
        if (signature.Count != _signature.Count) return true;
        for (int index = 0; index < signature.Count; index++)
            if (signature[index] != _signature[index]) return true;
        return false;
    }

    private List<nint> Signature()
    {
        // Layout: space child count, root child count, head and arms pointers, then one entry per
        // clothing item and one per armour item, with zero for a null item or a missing instance.
        List<nint> result = new List<nint>(16);
        result.Add(Space.childCount); result.Add(SkeletonRoot.childCount);
        result.Add(Pointer(_race._head)); result.Add(Pointer(_race._arms));
        if (Live(_clothing))
        {
            Il2CppSystem.Collections.Generic.List<PlayerClothingSystem.ClothingHookupData> clothing =
                _clothing._clothingHookupData;
            for (int index = 0; clothing != null && index < clothing.Count; index++)
                result.Add(clothing[index] != null ? Pointer(clothing[index].Instance) : System.IntPtr.Zero);
        }
        if (Live(_armour))
        {
            Il2CppSystem.Collections.Generic.List<PlayerArmourSystem.ArmourSlotData> armour = _armour._armourSlotData;
            for (int index = 0; armour != null && index < armour.Count; index++)
                result.Add(armour[index] != null ? Pointer(armour[index].ArmourInstance) : System.IntPtr.Zero);
        }
        return result;
    }

    private static void AddSource(List<Source> sources, HashSet<nint> claimed, string id, GameObject owner,
        int expressionOffset)
    {
        if (!Live(owner)) return;
        // The id is made unique only against groups added so far.
        Source source = new Source(UniqueId(sources, new Source[0], id), owner, expressionOffset);
        // claimed.Add is false for a renderer that was already claimed, so it stays with the group
        // that reached it first.
        foreach (Renderer renderer in owner.GetComponentsInChildren<Renderer>(true))
            if (Live(renderer) && claimed.Add(renderer.Pointer)) source.Add(renderer);
        // A group is kept only when at least one renderer was accepted into either list.
        if (source.Enabled.Count > 0 || source.Skipped.Count > 0) sources.Add(source);
    }

    private static string UniqueId(IEnumerable<Source> first, IEnumerable<Source> second, string id)
    {
        HashSet<string> used = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (Source source in first) used.Add(source.PartId);
        foreach (Source source in second) used.Add(source.PartId);
        string result = id;
        // With clothing.Hat and clothing.Hat.2 already used, the result is clothing.Hat.3.
        for (int suffix = 2; used.Contains(result); suffix++) result = id + "." + suffix;
        return result;
    }

    internal sealed class Source
    {
        internal Source(string partId, GameObject owner, int expressionOffset)
        { PartId = partId; Owner = owner; ExpressionOffset = expressionOffset; }

        internal string PartId { get; }
        internal GameObject Owner { get; }
        /// <summary>
        /// The head group carries the expression blend start index; every other group has -1.
        /// </summary>
        internal int ExpressionOffset { get; }
        internal List<Renderer> Enabled { get; } = new List<Renderer>();
        internal List<Renderer> Skipped { get; } = new List<Renderer>();

        internal void Add(Renderer renderer)
        {
            // Renderers that are neither skinned nor mesh renderers are dropped and go into
            // neither list.
            if (renderer.TryCast<SkinnedMeshRenderer>() == null && renderer.TryCast<MeshRenderer>() == null) return;
            // Disabled or inactive renderers are kept in Skipped instead of being dropped.
            if (renderer.enabled && renderer.gameObject.activeInHierarchy) Enabled.Add(renderer);
            else Skipped.Add(renderer);
        }
    }

    /// <summary>
    /// Treats a null list as empty.
    /// </summary>
    private static int Count<T>(Il2CppSystem.Collections.Generic.List<T> list) { return list != null ? list.Count : 0; }

    /// <summary>
    /// Returns zero when the object fails the Live check, so a destroyed instance and an empty slot
    /// look the same in the signature.
    /// </summary>
    private static nint Pointer(Component value) { return Live(value) ? value.Pointer : System.IntPtr.Zero; }
    private static nint Pointer(GameObject value) { return Live(value) ? value.Pointer : System.IntPtr.Zero; }

    /// <summary>
    /// An object is live only if it is non-null, its wrapper has not been collected, and Unity's
    /// bool conversion reports it as not destroyed.
    /// </summary>
    private static bool Live(UnityEngine.Object value) { return value != null && !value.WasCollected && (bool)value; }
}
