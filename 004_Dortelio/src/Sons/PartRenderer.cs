/*
 * Keeps one preview renderer in step with one live source renderer by comparing the source against
 * snapshots held here. The constructor records the clone's blend-shape weights and the native
 * pointers of its material slots. Each Sync reads the source, writes only the values that differ
 * into the clone, and updates the snapshots. Apply combines the caller's part visibility with the
 * source's last seen enabled state. Owned holds per-slot materials that survive material swaps.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Dortelio.Sons;

// A preview renderer mirrors one live renderer. Sync copies its enabled state, blend-shape weights and
// material swaps, while overridden blend shapes keep their own weights.
internal sealed class PartRenderer
{
    /// <summary>
    /// Filled on the first ShapeNames call and reused afterwards.
    /// </summary>
    private string[] _shapeNames;

    /// <summary>
    /// Starts true, so the clone is shown until a Sync sees a disabled source.
    /// </summary>
    internal bool SourceEnabled { get; private set; } = true;

    internal PartRenderer(Renderer clone, Renderer source, int[] bones)
    {
        Clone = clone;
        Skinned = clone.TryCast<SkinnedMeshRenderer>();
        Source = source;
        SourceSkinned = source != null ? source.TryCast<SkinnedMeshRenderer>() : null;
        Bones = bones;
        Mesh sharedMesh = Skinned != null ? Skinned.sharedMesh : null;
        // Weights has one entry per blend shape of the clone's mesh, or none when the clone is not
        // skinned or its mesh fails the Live check; Sync reads the source's weights by these same
        // indices.
        Weights = new float[PreviewStage.Live(sharedMesh) ? sharedMesh.blendShapeCount : 0];
        for (int shape = 0; shape < Weights.Length; shape++) Weights[shape] = Skinned.GetBlendShapeWeight(shape);
        Il2CppReferenceArray<Material> materials = clone.sharedMaterials;
        // Material identity is kept as native pointers, with zero for an empty slot, so Sync can
        // detect a swap without comparing managed wrappers.
        Materials = new nint[materials.Length];
        for (int slot = 0; slot < materials.Length; slot++)
            Materials[slot] = materials[slot] != null ? materials[slot].Pointer : System.IntPtr.Zero;
        Owned = new Material[materials.Length];
    }

    internal Renderer Clone { get; }
    internal SkinnedMeshRenderer Skinned { get; }
    internal Renderer Source { get; }
    internal SkinnedMeshRenderer SourceSkinned { get; }
    internal int[] Bones { get; }
    internal float[] Weights { get; }
    /// <summary>
    /// When null, every shape follows the source; otherwise a true entry at a shape index keeps the
    /// clone's own weight.
    /// </summary>
    internal bool[] Overrides { get; set; }
    internal nint[] Materials { get; private set; }
    internal Material[] Owned { get; private set; }

    /// <summary>
    /// The clone renders only when both the part and the source are visible.
    /// </summary>
    internal void Apply(bool partVisible) { Clone.enabled = partVisible && SourceEnabled; }

    internal string[] ShapeNames()
    {
        if (_shapeNames != null) return _shapeNames;
        Mesh sharedMesh = Skinned != null ? Skinned.sharedMesh : null;
        // Sized from Weights, so a non-skinned clone gets an empty array and a mesh failing the
        // Live check gets empty names.
        _shapeNames = new string[Weights.Length];
        for (int shape = 0; shape < _shapeNames.Length; shape++)
            _shapeNames[shape] = PreviewStage.Live(sharedMesh) ? sharedMesh.GetBlendShapeName(shape) : "";
        return _shapeNames;
    }

    internal bool Sync(bool partVisible)
    {
        bool changed = false;

        // The source counts as enabled only if the renderer is enabled and its object is active in
        // the hierarchy.
        bool enabled = Source.enabled && Source.gameObject.activeInHierarchy;
        if (enabled != SourceEnabled)
        {
            SourceEnabled = enabled;
            Apply(partVisible);
            changed = true;
        }

        if (SourceSkinned != null && Skinned != null)
            for (int shape = 0; shape < Weights.Length; shape++)
                if (Overrides == null || !Overrides[shape])
                {
                    float weight = SourceSkinned.GetBlendShapeWeight(shape);
                    // Only a weight that differs is written, so a steady pose leaves changed
                    // false.
                    if (weight != Weights[shape])
                    {
                        Weights[shape] = weight;
                        Skinned.SetBlendShapeWeight(shape, weight);
                        changed = true;
                    }
                }

        Il2CppReferenceArray<Material> materials = Source.sharedMaterials;
        // Slot count and every pointer must match; for example, two slots with unchanged pointers
        // return early with the weight and visibility result.
        bool same = materials.Length == Materials.Length;
        for (int slot = 0; same && slot < materials.Length; slot++)
        {
            nint pointer = materials[slot] != null ? materials[slot].Pointer : System.IntPtr.Zero;
            same = pointer == Materials[slot];
        }
        if (same) return changed;

        Material[] owned = new Material[materials.Length];
        nint[] sourceMaterials = new nint[materials.Length];
        Material[] shared = new Material[materials.Length];
        for (int slot = 0; slot < materials.Length; slot++)
        {
            sourceMaterials[slot] = materials[slot] != null ? materials[slot].Pointer : System.IntPtr.Zero;
            // Each slot keeps the owned material already at that index when it passes the Live
            // check, and otherwise shows the source's shared material.
            owned[slot] = slot < Owned.Length ? Owned[slot] : null;
            shared[slot] = PreviewStage.Live(owned[slot]) ? owned[slot] : materials[slot];
        }
        Clone.sharedMaterials = new Il2CppReferenceArray<Material>(shared);
        // Owned materials in slots the source no longer has are destroyed; for example, shrinking
        // from 3 slots to 2 destroys the one in slot 2.
        for (int slot = materials.Length; slot < Owned.Length; slot++)
            if (PreviewStage.Live(Owned[slot]))
                UnityEngine.Object.Destroy(Owned[slot]);
        // Updating the snapshot makes the next Sync compare against this material set.
        Materials = sourceMaterials;
        Owned = owned;
        return true;
    }
}
