/*
 * Defines the request, result and snapshot types that describe a preview body, plus the retarget
 * skeleton and the handle for one rendered part. Part requests come only from factory methods,
 * which trim IDs and derive a Key string that identifies the source and any attach bone.
 * PreviewSkeleton starts with a single root node and creates empty mirror nodes for source bones
 * as TryMap or TryMapPath reach them, indexing each node by path and by name. ResetPose then poses
 * those nodes from mesh bind poses. PreviewPart holds the cloned renderers for one part and gates
 * every edit on Editable. Blend shape and material edits call MarkDirty on the stage, and
 * visibility changes call ContentChanged. Remove tears down the part's objects, owned materials
 * and load handle once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace Dortelio.Sons;

/// <summary>Render-only stage settings.</summary>
public sealed class PreviewStageOptions
{
    public string? OwnerId;
    public bool AllowTitleScene;
    public Color Background = new(0.110f, 0.110f, 0.120f, 1f);
    public float QualityScale = 1f;
    public PreviewLightRig? LightRig;
    public bool VolumeOverrides;
    public int ContinuousMaxHz = 30;
}

/// <summary>The exact camera state accepted by a preview.</summary>
public readonly record struct PreviewCameraState(
    PreviewFocus Focus,
    float Yaw,
    float Pitch,
    float Distance,
    float MinDistance,
    float MaxDistance,
    bool Settling);

/// <summary>Options for one still capture.</summary>
public sealed class PreviewCaptureOptions
{
    public bool LivePose;
}

/// <summary>An ordered body of parts, optionally naming the part that supplies the skeleton.</summary>
public sealed class PreviewBodyRequest
{
    public PreviewBodyRequest(IEnumerable<PreviewPartRequest> parts, string? skeletonPartId = null)
    {
        // The parts are copied into an array here, so the caller's sequence is enumerated once and
        // later changes to it are not seen; a null sequence gives an empty body.
        _parts = parts?.ToArray() ?? [];
        // A blank skeleton part ID means no part is named, and any other value is stored trimmed.
        SkeletonPartId = string.IsNullOrWhiteSpace(skeletonPartId) ? null : skeletonPartId.Trim();
    }

    public IReadOnlyList<PreviewPartRequest> Parts => _parts;
    public string? SkeletonPartId { get; }

    private readonly PreviewPartRequest[] _parts;
}

/// <summary>A lazy Addressables, cloneable prefab, or loaded prefab part.</summary>
public sealed class PreviewPartRequest
{
    private PreviewPartRequest(string partId, PreviewPartSource source, object? runtimeKey, GameObject? prefab, string key, string? attachBone)
    {
        PartId = partId;
        Source = source;
        RuntimeKey = runtimeKey;
        Prefab = prefab;
        Key = key;
        AttachBone = attachBone;
    }

    public string PartId { get; }
    internal PreviewPartSource Source { get; }
    internal object? RuntimeKey { get; }
    internal GameObject? Prefab { get; }
    internal string Key { get; }
    internal string? AttachBone { get; }

    /// <summary>
    /// A string key is used as its own text, and other keys use their ToString text. For example, a
    /// runtime key "Body/Torso" yields Key "key:Body/Torso". A null key throws, and Create rejects
    /// a key whose text is blank.
    /// </summary>
    public static PreviewPartRequest FromAddressable(string partId, object runtimeKey) => runtimeKey switch
    {
        null => throw new ArgumentException("An Addressables runtime key is required.", nameof(runtimeKey)),
        string s => Create(partId, runtimeKey, s),
        Il2CppSystem.Object i => Create(partId, runtimeKey, i.ToString()),
        _ => Create(partId, runtimeKey, runtimeKey.ToString())
    };

    /// <summary>
    /// Delegates to FromAddressable with the reference's RuntimeKey, so the same key rules and
    /// errors apply.
    /// </summary>
    public static PreviewPartRequest FromAssetReference(string partId, AssetReference reference)
        => reference != null ? FromAddressable(partId, reference.RuntimeKey) : throw new ArgumentNullException(nameof(reference));

    /// <summary>
    /// The prefab must be non-null, not reported as collected, and still alive as a Unity object. A
    /// destroyed prefab also throws ArgumentNullException. Because the Key is built from the
    /// instance ID, two requests for the same loaded prefab share a Key.
    /// </summary>
    public static PreviewPartRequest FromPrefab(string partId, GameObject prefabAsset)
        => prefabAsset != null && !prefabAsset.WasCollected && prefabAsset
            ? new(RequireId(partId), PreviewPartSource.Prefab, null, prefabAsset,
                "prefab:" + prefabAsset.GetInstanceID().ToString(CultureInfo.InvariantCulture), null)
            : throw new ArgumentNullException(nameof(prefabAsset));

    /// <summary>
    /// Returns a new request and leaves this one unchanged. A blank bone name means no attachment
    /// and keeps the Key. For example, Key "key:Hat" with AttachTo(" Head ") gives Key
    /// "key:Hat@Head" and AttachBone "Head".
    /// </summary>
    public PreviewPartRequest AttachTo(string boneName)
    {
        var bone = string.IsNullOrWhiteSpace(boneName) ? null : boneName.Trim();
        return new(PartId, Source, RuntimeKey, Prefab, Key + (bone != null ? "@" + bone : ""), bone);
    }

    private static PreviewPartRequest Create(string partId, object runtimeKey, string? rawKey)
    {
        var key = rawKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("An Addressables runtime key is required.", nameof(runtimeKey));
        }
        return new(RequireId(partId), PreviewPartSource.Addressable, runtimeKey, null, "key:" + key, null);
    }

    /// <summary>
    /// Returns the ID trimmed, so " arm " and "arm" become the same part ID.
    /// </summary>
    private static string RequireId(string partId) => string.IsNullOrWhiteSpace(partId)
        ? throw new ArgumentException("A part ID is required.", nameof(partId))
        : partId.Trim();
}

/// <summary>The outcome of one incremental body exchange, including per-part failures.</summary>
public sealed class PreviewBuildResult
{
    private PreviewBuildResult(bool succeeded, long buildId, string status, IReadOnlyList<string> rebuiltPartIds, IReadOnlyDictionary<string, string> failedParts)
    {
        Succeeded = succeeded;
        BuildId = buildId;
        Status = status;
        RebuiltPartIds = rebuiltPartIds;
        FailedParts = failedParts;
    }

    public bool Succeeded { get; }
    public long BuildId { get; }
    public string Status { get; }
    public IReadOnlyList<string> RebuiltPartIds { get; }
    public IReadOnlyDictionary<string, string> FailedParts { get; }

    /// <summary>
    /// Each input is copied, so later changes to the caller's list or dictionary do not show in the
    /// result. A null status becomes "" and null collections become empty. Failure keys are
    /// compared ordinally.
    /// </summary>
    internal static PreviewBuildResult Create(bool succeeded, long buildId, string? status,
        IEnumerable<string> rebuiltPartIds, IDictionary<string, string>? failedParts)
        => new(succeeded, buildId, status ?? "", Array.AsReadOnly(rebuiltPartIds?.ToArray() ?? []),
            new ReadOnlyDictionary<string, string>(failedParts != null
                ? new Dictionary<string, string>(failedParts, StringComparer.Ordinal) : new Dictionary<string, string>(StringComparer.Ordinal)));
}

/// <summary>A small immutable diagnostic view of one stage.</summary>
public sealed class PreviewStageSnapshot
{
    private PreviewStageSnapshot(string ownerId, bool alive, bool visible, int width, int height, string tier, string lightLayers,
        int layer, string frameSource, string litShaderMode, string exposure, int partCount, string lastRenderUtc, string status, string updatedUtc)
    {
        OwnerId = ownerId;
        Alive = alive;
        Visible = visible;
        Width = width;
        Height = height;
        Tier = tier;
        LightLayers = lightLayers;
        Layer = layer;
        FrameSource = frameSource;
        LitShaderMode = litShaderMode;
        Exposure = exposure;
        PartCount = partCount;
        LastRenderUtc = lastRenderUtc;
        Status = status;
        UpdatedUtc = updatedUtc;
    }

    public string OwnerId { get; }
    public bool Alive { get; }
    public bool Visible { get; }
    public int Width { get; }
    public int Height { get; }
    public string Tier { get; }
    public string LightLayers { get; }
    public int Layer { get; }
    public string FrameSource { get; }
    public string LitShaderMode { get; }
    public string Exposure { get; }
    public int PartCount { get; }
    public string LastRenderUtc { get; }
    public string Status { get; }
    public string UpdatedUtc { get; }

    /// <summary>
    /// Blank tier becomes "base" and blank frame source becomes "default". The light layers flag
    /// becomes "on" or "off". Times use the round-trip "O" format, or "" when there has been no
    /// render. UpdatedUtc records the moment this snapshot is created.
    /// </summary>
    internal static PreviewStageSnapshot Create(string ownerId, bool alive, bool visible, int width, int height, string tier,
        bool lightLayers, int layer, string frameSource, string litShaderMode, string exposure, int partCount, DateTimeOffset? lastRender, string status)
        => new(ownerId, alive, visible, width, height, string.IsNullOrWhiteSpace(tier) ? "base" : tier,
            lightLayers ? "on" : "off", layer, string.IsNullOrWhiteSpace(frameSource) ? "default" : frameSource,
            litShaderMode ?? "", exposure ?? "", partCount, lastRender?.ToString("O") ?? "", status ?? "",
            DateTimeOffset.UtcNow.ToString("O"));
}

/// <summary>The retarget skeleton: source bones are recreated as empty children of its root.</summary>
internal sealed class PreviewSkeleton
{
    /// <summary>
    /// Caps the node count, root included. TryMap returns false once the count is reached.
    /// </summary>
    private const int MaxNodes = 2048;

    private readonly Transform _source;
    private readonly int _layer;
    /// <summary>
    /// Paths are slash-joined source names relative to the source, and the root's path is "".
    /// _byName keeps the first node seen with each name.
    /// </summary>
    private readonly Dictionary<string, int> _byPath = new(StringComparer.Ordinal), _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Names seen on more than one node. TryFind will not resolve these by name alone.
    /// </summary>
    private readonly HashSet<string> _repeatedNames = new(StringComparer.Ordinal);
    /// <summary>
    /// _chain is a scratch buffer that TryMap reuses. _nodes and _parents share indexes, and a
    /// parent always has a lower index than its children.
    /// </summary>
    private readonly List<Transform> _nodes = [], _chain = [];
    private readonly List<int> _parents = [];
    /// <summary>
    /// Built on first use by SourceNames and then kept, so bones added under the source afterwards
    /// are not in it.
    /// </summary>
    private Dictionary<string, Transform?>? _sourceNames;

    /// <summary>
    /// The root is named after the source and added at index 0 with path "" and parent -1. It is
    /// placed relative to the source only when a space object other than the source itself is
    /// given.
    /// </summary>
    internal PreviewSkeleton(string key, Transform source, Transform? space, Transform parent, int layer)
    {
        Key = key;
        _source = source;
        _layer = layer;
        var root = new GameObject(source.name) { layer = layer };
        root.transform.SetParent(parent, false);
        if (space != null && space.Pointer != source.Pointer)
        {
            PreviewStage.PlaceRelative(root.transform, source, space);
        }
        Add(root.transform, "", -1);
        // When the source is itself named Hips, there is no second lookup base. Otherwise the
        // first depth-first descendant named Hips supplies its parent, so TryMapPath can resolve
        // paths that start below that parent.
        var hips = source.name == "Hips" ? source : FindChild(source, "Hips");
        _sourceHipsParent = hips != null && hips.Pointer != source.Pointer ? hips.parent : null;
    }

    internal string Key { get; }
    internal Transform Root => _nodes[0];
    internal int Count => _nodes.Count;
    internal Transform Node(int index) => _nodes[index];
    internal int ParentOf(int index) => _parents[index];

    /// <summary>
    /// Walks up from the bone to the source, then creates any missing nodes from the top down,
    /// copying each bone's local transform. For example, mapping Hips/Spine on a fresh skeleton
    /// creates "Hips" at index 1 with parent 0, then "Hips/Spine" at index 2 with parent 1. A
    /// second call for Spine returns 2 without creating anything.
    /// </summary>
    internal bool TryMap(Transform sourceBone, out int index)
    {
        index = -1;
        if (!PreviewStage.Live(sourceBone) || !PreviewStage.Live(_source))
        {
            return false;
        }

        _chain.Clear();
        var current = sourceBone;
        while (current != null && current.Pointer != _source.Pointer)
        {
            _chain.Add(current);
            current = current.parent;
        }
        // Reaching null means the bone is not under the source. Mapping the source itself leaves
        // the chain empty and returns the root, index 0.
        if (current == null)
        {
            return false;
        }

        index = 0;
        var path = "";
        for (var i = _chain.Count - 1; i >= 0; i--)
        {
            var node = _chain[i];
            path = path.Length == 0 ? node.name : path + "/" + node.name;
            // Paths are built from names, so source siblings with the same name share one node.
            if (_byPath.TryGetValue(path, out var existing))
            {
                index = existing;
                continue;
            }
            // Hitting the cap partway down leaves the ancestors already created in place and
            // returns false.
            if (_nodes.Count >= MaxNodes)
            {
                return false;
            }
            var object_ = new GameObject(node.name) { layer = _layer };
            object_.transform.SetParent(_nodes[index], false);
            object_.transform.localPosition = node.localPosition;
            object_.transform.localRotation = node.localRotation;
            object_.transform.localScale = node.localScale;
            index = Add(object_.transform, path, index);
        }
        return true;
    }

    internal bool TryMapPath(string path, out int index)
    {
        index = -1;
        if (string.IsNullOrWhiteSpace(path) || !PreviewStage.Live(_source))
        {
            return false;
        }
        // Paths are relative to the prefab root; the source may itself be that root, or the skeleton's Hips.
        // Try suffixes longest first, then fall back to the unique leaf name.
        var trimmed = path.Trim().Trim('/');
        // For "Root/Hips/Spine", this tries "Root/Hips/Spine", then "Hips/Spine", then "Spine".
        // Each is tried under the source first and then under the Hips parent. The first transform
        // found is mapped.
        for (var start = 0; start < trimmed.Length;)
        {
            var rest = trimmed[start..];
            var direct = _source.Find(rest);
            if (direct == null && _sourceHipsParent != null)
            {
                direct = _sourceHipsParent.Find(rest);
            }
            if (direct != null)
            {
                return TryMap(direct, out index);
            }
            var cut = trimmed.IndexOf('/', start);
            if (cut < 0)
            {
                break;
            }
            start = cut + 1;
        }
        // Falls back to the leaf name, which resolves only when exactly one transform under the
        // source has that name.
        var slash = trimmed.LastIndexOf('/');
        var leaf = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        return SourceNames().TryGetValue(leaf, out var named) && named != null && TryMap(named, out index);
    }

    /// <summary>
    /// Null when no Hips transform is found under the source or the source itself is named Hips.
    /// </summary>
    private readonly Transform? _sourceHipsParent;

    /// <summary>
    /// Only nodes already created by TryMap or TryMapPath can be found. The key is tried first as a
    /// full path such as "Hips/Spine", then as a bone name unless that name is repeated. A
    /// destroyed node counts as not found.
    /// </summary>
    internal bool TryFind(string? boneName, out Transform? bone)
    {
        bone = null;
        if (string.IsNullOrWhiteSpace(boneName))
        {
            return false;
        }
        var key = boneName.Trim();
        if ((_byPath.TryGetValue(key, out var index) || !_repeatedNames.Contains(key) && _byName.TryGetValue(key, out index))
            && PreviewStage.Live(_nodes[index]))
        {
            bone = _nodes[index];
        }
        return bone != null;
    }

    /// <summary>Derive bone pose from the meshes' bind poses, independent of the source's current animated pose.</summary>
    internal void ResetPose(IReadOnlyList<(SkinnedMeshRenderer Renderer, int[]? Bones)> renderers)
    {
        // Each entry's bone array gives, for each bind pose slot, a skeleton node index. A bind
        // pose maps mesh space to that bone's space, so the renderer's world matrix times its
        // inverse is the bone's world matrix at bind time.
        var worlds = new Matrix4x4[_nodes.Count];
        var assigned = new bool[_nodes.Count];
        foreach (var (renderer, bones) in renderers)
        {
            if (!PreviewStage.Live(renderer) || bones == null)
            {
                continue;
            }
            var mesh = renderer.sharedMesh;
            if (!PreviewStage.Live(mesh))
            {
                continue;
            }
            var binds = mesh.bindposes;
            var count = Math.Min(binds.Length, bones.Length);
            var rendererWorld = renderer.transform.localToWorldMatrix;
            for (var i = 0; i < count; i++)
            {
                var bone = bones[i];
                // Out-of-range indexes are skipped. The first renderer to assign a node wins, and
                // later renderers cannot override it.
                if (bone < 0 || bone >= assigned.Length || assigned[bone])
                {
                    continue;
                }
                var bind = binds[i];
                // A nearly singular bind matrix has no usable inverse and is skipped.
                if (Mathf.Abs(bind.determinant) < 1e-12f)
                {
                    continue;
                }
                worlds[bone] = rendererWorld * bind.inverse;
                assigned[bone] = true;
            }
        }
        // Visiting nodes in index order sets every parent before its children, so each child's
        // local matrix is computed against its parent's updated transform. Nodes without a bind
        // pose, and matrices that fail to decompose, keep their current local pose.
        for (var i = 0; i < _nodes.Count; i++)
        {
            var node = _nodes[i];
            if (!assigned[i] || !PreviewStage.Live(node))
            {
                continue;
            }
            var parent = node.parent;
            if (!PreviewStage.TryDecompose(parent != null ? parent.worldToLocalMatrix * worlds[i] : worlds[i],
                out var position, out var rotation, out var scale))
            {
                continue;
            }
            node.localPosition = position;
            node.localRotation = rotation;
            node.localScale = scale;
        }
    }

    /// <summary>
    /// Registers the node at the next index. A name seen before stays mapped to its first node and
    /// is marked as repeated.
    /// </summary>
    private int Add(Transform node, string path, int parent)
    {
        var index = _nodes.Count;
        _nodes.Add(node);
        _parents.Add(parent);
        _byPath[path] = index;
        var name = node.name;
        if (_byName.ContainsKey(name))
        {
            _repeatedNames.Add(name);
        }
        else
        {
            _byName[name] = index;
        }
        return index;
    }

    /// <summary>
    /// GetComponentsInChildren(true) includes the source itself and inactive children. A name found
    /// more than once is stored as null, so a leaf lookup for it fails.
    /// </summary>
    private Dictionary<string, Transform?> SourceNames()
    {
        if (_sourceNames != null)
        {
            return _sourceNames;
        }

        _sourceNames = new Dictionary<string, Transform?>(StringComparer.Ordinal);
        var repeated = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bone in _source.GetComponentsInChildren<Transform>(true))
        {
            if (bone == null)
            {
                continue;
            }
            var name = bone.name;
            if (!_sourceNames.TryAdd(name, bone))
            {
                repeated.Add(name);
            }
        }
        foreach (var name in repeated)
        {
            _sourceNames[name] = null; // a repeated name resolves to no unique bone
        }
        return _sourceNames;
    }

    /// <summary>
    /// Searches depth-first, checking each child before its descendants and returning the first
    /// match; the parent itself is never compared.
    /// </summary>
    internal static Transform? FindChild(Transform parent, string name)
    {
        for (var i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.name == name)
            {
                return child;
            }
            var found = FindChild(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}

/// <summary>One visible body part. Unity members may only be read while <see cref="Removed"/> is false.</summary>
public sealed class PreviewPart
{
    private readonly PreviewStage _stage;
    private readonly List<Renderer> _renderers = [];
    /// <summary>
    /// A live read-only wrapper over _renderers, so renderers added later appear through it.
    /// </summary>
    private readonly ReadOnlyCollection<Renderer> _view;
    private bool _visible = true;

    /// <summary>
    /// Add appends to Entries and _renderers together, so Renderers[i] is the clone of Entries[i]
    /// and rendererIndex means the same in every method.
    /// </summary>
    internal List<PartRenderer> Entries { get; } = [];
    internal List<GameObject> Objects { get; } = [];

    internal PreviewPart(PreviewStage stage, string partId, string key, int expressionOffset)
    {
        _stage = stage;
        PartId = partId;
        Key = key;
        ExpressionBlendShapeOffset = expressionOffset;
        _view = _renderers.AsReadOnly();
    }

    public string PartId { get; }
    /// <summary>One clone per topology-compatible renderer. Valid only while this part has not been replaced or disposed.</summary>
    public IReadOnlyList<Renderer> Renderers => Removed ? Array.Empty<Renderer>() : _view;
    public int ExpressionBlendShapeOffset { get; }
    /// <summary>
    /// The getter returns the stored flag even after removal. The setter ignores unchanged values
    /// and calls when editing is not allowed; otherwise it applies the flag to each entry and calls
    /// ContentChanged rather than MarkDirty.
    /// </summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            if (!Editable() || _visible == value)
            {
                return;
            }
            _visible = value;
            foreach (var entry in Entries)
            {
                entry.Apply(value);
            }
            _stage.ContentChanged();
        }
    }

    internal string Key { get; }
    internal GameObject? Node { get; set; }
    internal GameObject? Prefab { get; set; }
    internal AsyncOperationHandle<GameObject>? Handle { get; set; }
    internal bool Removed { get; private set; }

    /// <summary>
    /// Returns an empty list when editing is not allowed, the index is out of range, or the clone
    /// is destroyed.
    /// </summary>
    public IReadOnlyList<string> GetBlendShapeNames(int rendererIndex)
        => Editable() && TryEntry(rendererIndex, out var entry) ? entry!.ShapeNames() : Array.Empty<string>();

    /// <summary>
    /// Rejects NaN and infinite weights, empty names, and entries without a skinned renderer. The
    /// name is resolved against the shared mesh and must fall within the recorded Weights. The
    /// weight is then set on the renderer and recorded, and the slot is flagged in Overrides, which
    /// is allocated on first use at the same length as Weights.
    /// </summary>
    public bool TrySetBlendShape(int rendererIndex, string name, float weight)
    {
        if (!Editable() || !float.IsFinite(weight) || string.IsNullOrEmpty(name) || !TryEntry(rendererIndex, out var entry) || entry!.Skinned == null)
        {
            return false;
        }

        var mesh = entry.Skinned.sharedMesh;
        var raw = PreviewStage.Live(mesh) ? mesh.GetBlendShapeIndex(name) : -1;
        if (raw < 0 || raw >= entry.Weights.Length)
        {
            return false;
        }
        entry.Skinned.SetBlendShapeWeight(raw, weight);
        entry.Weights[raw] = weight;
        (entry.Overrides ??= new bool[entry.Weights.Length])[raw] = true;
        _stage.MarkDirty();
        return true;
    }

    /// <summary>
    /// Repeated calls return the same copy while it is alive. The slot must exist both in Owned and
    /// in the clone's current material array, otherwise the result is null.
    /// </summary>
    public Material? GetOwnedMaterial(int rendererIndex, int slot)
    {
        if (!Editable() || !TryEntry(rendererIndex, out var entry))
        {
            return null;
        }
        if (slot < 0 || slot >= entry!.Owned.Length)
        {
            return null;
        }
        var current = entry.Owned[slot];
        if (PreviewStage.Live(current))
        {
            return current;
        }
        // The editable copy is made from the clone's current material array rather than handing the source asset onward.
        var materials = entry.Clone.sharedMaterials;
        if (slot >= materials.Length || !PreviewStage.Live(materials[slot]))
        {
            return null;
        }
        current = new Material(materials[slot]) { name = "Preview " + materials[slot].name };
        entry.Owned[slot] = current;
        // Unity's sharedMaterials getter returns a copy of the array, so the edited array has to
        // be assigned back for the new material to render.
        materials[slot] = current;
        entry.Clone.sharedMaterials = materials;
        _stage.MarkDirty();
        return current;
    }

    /// <summary>
    /// Must be the only way entries are added, so that Entries and the renderer view stay aligned.
    /// </summary>
    internal void Add(PartRenderer entry)
    {
        Entries.Add(entry);
        _renderers.Add(entry.Clone);
    }

    /// <summary>The first teardown error; every destroy is best-effort so one failure cannot strand the rest.</summary>
    internal string? Remove()
    {
        if (Removed)
        {
            return null;
        }
        Removed = true;
        string? error = null;
        foreach (var object_ in Objects)
        {
            if (!PreviewStage.Live(object_))
            {
                continue;
            }
            try
            {
                object_.SetActive(false);
                Object.Destroy(object_);
            }
            catch (Exception exception)
            {
                error ??= exception.Message;
            }
        }
        foreach (var entry in Entries)
        {
            foreach (var material in entry.Owned)
            {
                if (!PreviewStage.Live(material))
                {
                    continue;
                }
                try { Object.Destroy(material); }
                catch (Exception exception) { error ??= exception.Message; }
            }
        }
        error ??= ReleaseHandle();
        Objects.Clear();
        return error;
    }

    /// <summary>
    /// Taking the handle first means a second call passes null to ReleaseLoad rather than releasing
    /// the same load twice.
    /// </summary>
    internal string? ReleaseHandle() => PreviewStage.ReleaseLoad(TakeHandle());

    /// <summary>
    /// Hands the handle to the caller and clears it, so whoever takes it becomes responsible for
    /// releasing it.
    /// </summary>
    internal AsyncOperationHandle<GameObject>? TakeHandle()
    {
        var handle = Handle;
        Handle = null;
        return handle;
    }

    /// <summary>
    /// False when the index is out of range or the clone has been destroyed. Callers use the entry
    /// only when the result is true.
    /// </summary>
    private bool TryEntry(int index, out PartRenderer? entry)
    {
        entry = index >= 0 && index < Entries.Count ? Entries[index] : null;
        return entry != null && PreviewStage.Live(entry.Clone);
    }

    /// <summary>
    /// Editing needs both a part that has not been removed and a stage that currently allows edits.
    /// </summary>
    private bool Editable() => !Removed && _stage.CanEdit();
}
