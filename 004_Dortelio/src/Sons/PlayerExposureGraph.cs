/*
 * Builds a deterministic model of the triggers, cave systems, area triggers and weather overrides
 * that decide one actor collider's environment, and serializes it so another instance can rebuild
 * and verify the same model. Create runs Build once. Every Pin, Geometry call and callback
 * compilation appends to a definition stream that both sides must reproduce byte for byte. State,
 * Flag and StateText either capture live per-actor history from the source or read it back from
 * the import, in the same call order. Native callbacks are translated into managed Action<int>
 * closures that update the graph's own copies of trigger counts, cave membership, area mask and
 * object activation. The contact and Late entry points feed trigger events in after RequireCurrent
 * and Check confirm nothing captured has changed, and Selected reports the weather override that
 * currently wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Endnight.Utilities;
using Il2CppInterop.Runtime;
using Sons.Areas;
using Sons.Gameplay;
using Sons.Physics;
using Sons.World;
using TheForest.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

namespace Dortelio.Sons;

internal sealed class PlayerExposureGraph
{
    /// <summary>
    /// Upper bound in bytes (2 * 1024 * 1024 = 2,097,152). It applies both to an imported graph and
    /// to the header, definition and state that Create produces.
    /// </summary>
    internal const int MaximumBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Models of each loaded DirectionalTrigger, keyed by native pointer. They are filled in
    /// Build's first pass so that callbacks compiled later can find them.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Direction> _directions = new System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Direction>();
    /// <summary>
    /// Filter models keyed by pointer; a filter shared by several directional triggers is modelled
    /// once.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Filter> _filters = new System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Filter>();
    /// <summary>
    /// Cave models keyed by pointer. ProxyCalls searches these to find the cave that registered a
    /// proxy callback.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Cave> _caves = new System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Cave>();
    private readonly System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Proxy> _proxies = new System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Proxy>();
    /// <summary>
    /// Area trigger models keyed by pointer, updated by AreaContact.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Area> _areas = new System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Area>();
    /// <summary>
    /// Activation models keyed by target GameObject pointer. ActivationCall creates one per target,
    /// and every compiled call that toggles that target shares it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Activation> _activation = new System.Collections.Generic.Dictionary<nint, PlayerExposureGraph.Activation>();
    /// <summary>
    /// Modelled activeSelf for each GameObject the graph tracks. It is shared across activation
    /// nodes, so an object that is both a toggle target and an ancestor of an override has a single
    /// value.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, bool> _activeSelf = new System.Collections.Generic.Dictionary<nint, bool>();
    /// <summary>
    /// Every registered check. Create runs all of them once at the end, so a scene that differs in
    /// any captured property fails before the graph is returned.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Action> _validate = new System.Collections.Generic.List<System.Action>();
    /// <summary>
    /// Checks per pinned component pointer. Check runs only the list of the component it is given,
    /// so contact handlers validate just the objects on their own path.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<System.Action>> _checks = new System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<System.Action>>();
    /// <summary>
    /// Checks that RequireCurrent runs on every entry: each scene is still loaded, the cave delay
    /// is unchanged, and static cave callback registration is unchanged.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Action> _globalChecks = new System.Collections.Generic.List<System.Action>();
    /// <summary>
    /// Weather overrides in activation order. Selected returns the last live entry, and
    /// ActivationCall moves an override to the end when it becomes effectively active.
    /// </summary>
    private readonly System.Collections.Generic.List<TheForest.World.WeatherSystemWetnessOverride> _order = new System.Collections.Generic.List<TheForest.World.WeatherSystemWetnessOverride>();
    /// <summary>
    /// Maps each component key to the pointer first pinned with it. Ordinal comparison makes keys
    /// match only when they are exactly equal.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, nint> _identities = new System.Collections.Generic.Dictionary<string, nint>(System.StringComparer.Ordinal);
    /// <summary>
    /// Scene handles that already have an unload check, so each scene adds one global check only.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _scenes = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// _definition receives the scene-derived description that both sides must match, and _state
    /// receives per-actor history. _import is non-null only when rebuilding from captured bytes.
    /// </summary>
    private readonly System.IO.BinaryWriter _definition, _state; private readonly System.IO.BinaryReader? _import;
    /// <summary>
    /// True when building from the live actor with no import; State, Flag and StateText branch on
    /// it.
    /// </summary>
    private readonly bool _source;
    private readonly UnityEngine.Collider _actor;
    private readonly string _tag;
    private readonly int _layer;
    /// <summary>
    /// Scene count captured when the graph is constructed; RequireCurrent throws if it later
    /// differs.
    /// </summary>
    private readonly int _sceneCount = SceneManager.sceneCount;
    /// <summary>
    /// Compiled deep-cave listeners, which SetDeep calls with 1 or 0.
    /// </summary>
    private System.Action<int>? _deepChanged;
    /// <summary>
    /// Compiled area listeners, which SetCave calls with the old and new cave area.
    /// </summary>
    private System.Action<int, int>? _areaChanged;
    /// <summary>
    /// _depth bounds nested Run calls, _caveArea is the modelled current cave area, and
    /// _compileDepth bounds nested callback compilation.
    /// </summary>
    private int _depth, _caveArea, _compileDepth;
    /// <summary>
    /// Modelled area mask. It starts from the captured value and is changed by AreaContact and
    /// SetCave.
    /// </summary>
    internal int AreaMask { get; private set; }
    internal bool InCaves { get; private set; }
    internal bool InDeepCaves { get; private set; }
    /// <summary>
    /// Increments after each successful Run and after each area or extent contact change. Callers
    /// can compare values to notice that the model moved.
    /// </summary>
    internal ulong Revision { get; private set; }
    /// <summary>
    /// With imported null this captures live state; otherwise it rebuilds from the current scene
    /// and verifies the result against the import. In both cases captured receives the transfer
    /// bytes.
    /// </summary>
    internal static PlayerExposureGraph Create(UnityEngine.Collider actor, IReadOnlyList<TheForest.World.WeatherSystemWetnessOverride> order, byte[]? imported, out byte[] captured)
    {
        // Fails before any stream is allocated when the actor collider is no longer alive.
        if (!PlayerSurvivalEnvironmentExposure.Alive(actor)) throw new System.InvalidOperationException("Exposure has no exact actor collider.");
        using System.IO.MemoryStream a = new(); using System.IO.MemoryStream b = new();
        using BinaryWriter def = new(a, System.Text.Encoding.UTF8, true), st = new(b, System.Text.Encoding.UTF8, true);
        using System.IO.MemoryStream? inStream = imported == null ? null : new(imported, false);
        using BinaryReader? inReader = inStream == null ? null : new(inStream, new UTF8Encoding(false, true));
        // Definition bytes read from the import. After Build they are compared with the definition
        // rebuilt from this scene.
        byte[]? expected = null;
        if (inReader != null)
        {
            // The import must fit MaximumBytes and begin with the same fixed four-byte header
            // value that Create writes.
            if (imported!.Length > MaximumBytes || inReader.ReadUInt32() != 0x31475045u) throw new System.IO.InvalidDataException("Invalid EPG1 exposure graph.");
            // The 8 subtracted covers the header and this length field, so a definition length
            // larger than the remaining bytes is rejected. After ReadBytes the reader sits at the
            // state section, which State, Flag and StateText then consume.
            int length = inReader.ReadInt32(); if (length < 0 || length > imported.Length - 8) throw new System.IO.InvalidDataException("Invalid exposure graph length.");
            expected = inReader.ReadBytes(length);
        }
        // On the destination, the constructor and Build read state values from inReader in exactly
        // the order the source wrote them.
        PlayerExposureGraph created = new(actor, order, def, st, inReader);
        // Both writers are flushed before the stream lengths and contents are read below.
        created.Build(); def.Flush(); st.Flush();
        // The 8 bytes of overhead are the header and length fields written below, so output never
        // exceeds the bound that the import path accepts.
        const int overhead = 8; if (a.Length + b.Length + overhead > MaximumBytes) throw new System.InvalidOperationException("Exposure graph exceeds its transfer bound.");
        byte[] definition = a.ToArray();
        // Both sides must build byte-identical definitions, and the destination must have read
        // every state byte. Either difference means the scenes, the callback order or the history
        // layout disagree.
        if (inReader != null && (!System.MemoryExtensions.SequenceEqual(definition.AsSpan(), expected.AsSpan()) || inStream!.Position != inStream.Length)) throw new System.InvalidOperationException("Source and destination exposure graph definitions, callback order or exact scene identities differ.");
        using MemoryStream output = new(); using BinaryWriter writer = new(output, System.Text.Encoding.UTF8, true);
        // Layout is the header value, the definition length, the definition bytes, then the state
        // bytes, matching what the import path reads.
        writer.Write(0x31475045u); writer.Write(definition.Length); writer.Write(definition); writer.Write(b.ToArray());
        // On the destination, the import has already matched the rebuilt definition and been read
        // exactly, so a copy of it is returned.
        captured = imported == null ? output.ToArray() : (byte[])imported.Clone();
        // Global checks and then every per-component check run once before the graph is handed
        // out.
        created.RequireCurrent();
        foreach (System.Action validate in created._validate) validate();
        return created;
    }
    /// <summary>
    /// Private so that graphs are only built through Create, which supplies the streams and runs
    /// Build.
    /// </summary>
    private PlayerExposureGraph(UnityEngine.Collider actor, IReadOnlyList<TheForest.World.WeatherSystemWetnessOverride> order, System.IO.BinaryWriter definition, System.IO.BinaryWriter state, System.IO.BinaryReader? import)
    { (_actor, _definition, _state, _import, _source) = (actor, definition, state, import, import == null); _tag = StateText(_source ? actor.tag : null)!; _layer = State(_source ? actor.gameObject.layer : 0); _caveArea = State(_source ? (int)global::Sons.Areas.CaveEntranceManager.CurrentAreaMask : 0); AreaMask = State(_source ? Endnight.Utilities.PlayerLocation.GetLocalPlayerAreaMask() : 0); InCaves = Flag(_source && global::Sons.Areas.CaveEntranceManager.IsInCaves); InDeepCaves = Flag(_source && global::Sons.Areas.CaveEntranceManager.IsInDeepCaves);
        // The layer must be a valid Unity layer because it feeds 1 << _layer and the layer
        // collision matrix query.
        if (_layer < 0 || _layer > 31) throw new System.IO.InvalidDataException("Invalid source exposure collider layer.");
        // A restored actor on another layer would collide differently, so its layer must equal the
        // imported one.
        if (!_source && actor.gameObject.layer != _layer) throw new System.InvalidOperationException("The restored exposure collider does not use the source physics layer.");
        // The caller's order seeds _order, and pinning each entry puts its identity and values
        // into the definition.
        foreach (TheForest.World.WeatherSystemWetnessOverride item in order) { Pin(item); _order.Add(item); } }
    /// <summary>
    /// Runs in two phases. First it pins and models every directional trigger, cave system and area
    /// trigger; then it compiles callbacks, which look these models up and would throw if run
    /// earlier.
    /// </summary>
    private void Build()
    {
        // Loaded writes the type name and count and returns components in key order, so both sides
        // visit triggers identically.
        DirectionalTrigger[] directionals = Loaded<DirectionalTrigger>();
        foreach (DirectionalTrigger value in directionals)
        {
            Pin(value); Geometry(value._colliderA); Geometry(value._colliderB); _definition.Write(value._useInnerBoundary);
            // Each count is how many times the actor's GameObject appears in the matching native
            // list; on the destination the values come from the import instead.
            Direction node = new() { Native = value, Inner = value._useInnerBoundary, A = State(_source ? Count(value._trackedA, _actor.gameObject) : 0), B = State(_source ? Count(value._trackedB, _actor.gameObject) : 0), RemoveA = State(_source ? Count(value._toRemoveA, _actor.gameObject) : 0), RemoveB = State(_source ? Count(value._toRemoveB, _actor.gameObject) : 0) };
            // First is -1 when the actor is not tracked. Otherwise it is the native direction
            // recorded for the actor, which must be 0 for side A or 1 for side B.
            int first = _source ? value._trackedObjects.IndexOf(_actor.gameObject) : -1; node.First = State(first < 0 ? -1 : (int)value._trackedDirections[first]); node.Transition = Flag(_source && value._inTransitions.Contains(_actor.gameObject));
            if (node.A < 0 || node.B < 0 || node.RemoveA < 0 || node.RemoveB < 0 || node.First < -1 || node.First > 1) throw new System.IO.InvalidDataException("Invalid directional trigger history.");
            // The collider and exit delegate references captured here are what the check below
            // compares on every later validation.
            _directions.Add(value.Pointer, node); FilterTriggerCollider filterA = value._colliderA, filterB = value._colliderB; Il2CppSystem.Action<GameObject> exitA = value._onExitedAEvent, exitB = value._onExitedBEvent;
            AddCheck(value, () => { if (value._useInnerBoundary != node.Inner || !PlayerSurvivalEnvironmentExposure.Same(value._colliderA, filterA) || !PlayerSurvivalEnvironmentExposure.Same(value._colliderB, filterB) || !SameDelegate(value._onExitedAEvent, exitA) || !SameDelegate(value._onExitedBEvent, exitB)) throw new System.InvalidOperationException("Directional exposure definition changed."); });
        }
        foreach (global::Sons.Areas.CaveSystem caveValue in Loaded<global::Sons.Areas.CaveSystem>())
        {
            Pin(caveValue); _definition.Write((int)caveValue._areaId); Cave node = new() { Native = caveValue };
            // Delay is the number of frames until the pending left-extents check, clamped at 0, or
            // -1 when none is pending. It travels as a relative delay so Due is rebased on the
            // local frame count. Example: a request for frame 105 captured at frame 100 gives
            // delay 5, so Due is the destination frame plus 5.
            int delay = State(_source && caveValue._requestedCheckLeftExtentsFrame >= 0 ? System.Math.Max(0, caveValue._requestedCheckLeftExtentsFrame - Time.frameCount) : -1); if (delay < -1) throw new System.IO.InvalidDataException("Invalid cave exit deadline."); node.Due = delay < 0 ? -1 : checked(Time.frameCount + delay);
            if (caveValue._extents == null) throw new System.InvalidOperationException("Cave extents are unavailable."); _definition.Write(caveValue._extents.Count);
            foreach (TriggerProxy extent in caveValue._extents) { Geometry(extent); }
            // The count of active extents cannot exceed the number of extents.
            int active = State(_source ? caveValue._activeExtents?.Count ?? 0 : 0); if (active < 0 || active > caveValue._extents.Count) throw new System.IO.InvalidDataException("Invalid active cave extent history.");
            // Each active extent is transferred as its index into _extents, so the destination
            // maps it onto its own object. Duplicate and out-of-range indices are rejected.
            for (int index = 0; index < active; index++) { int extent = State(_source ? caveValue._extents.IndexOf(caveValue._activeExtents[index]) : 0); if (extent < 0 || extent >= caveValue._extents.Count || node.Active.Contains(caveValue._extents[extent])) throw new System.IO.InvalidDataException("Cave extent history does not map to the exact scene definition."); node.Active.Add(caveValue._extents[extent]); }
            // An extent must be active exactly when it has a registered callback, is not blocked,
            // passes the tag filter and touches the actor at its current pose. Imported history
            // therefore has to agree with physics on the destination.
            foreach (TriggerProxy proxy in caveValue._extents)
            { bool expected = caveValue._extentsCallbacks?.ContainsKey(proxy) == true && !proxy._block && (string.IsNullOrEmpty(proxy._tagFilter) || proxy._tagFilter == _tag) && HasProxyContact(proxy); if (node.Active.Contains(proxy) != expected) throw new System.InvalidOperationException("Cave extent history is not attributable to the exact actor collider at the captured pose."); }
            _caves.Add(caveValue.Pointer, node);
        }
        // The static delay goes into the definition, and its current value is frozen by a global
        // check.
        _definition.Write(global::Sons.Areas.CaveSystem._requestCheckLeftExtentsDelayFrames); int delayFrames = global::Sons.Areas.CaveSystem._requestCheckLeftExtentsDelayFrames;
        _globalChecks.Add(() => { if (global::Sons.Areas.CaveSystem._requestCheckLeftExtentsDelayFrames != delayFrames) throw new System.InvalidOperationException("Native cave extent delay changed."); });
        foreach (LocalPlayerAreaMaskTrigger value in Loaded<LocalPlayerAreaMaskTrigger>())
        {
            // Count is the native applied count, and Previous is the mask the trigger saved when
            // it was first entered.
            Pin(value); Geometry(value); _definition.Write((int)value._areaMask); Area node = new() { Native = value, Count = State(_source ? value._appliedCount : 0), Previous = State(_source ? (int)value._previousMask : 0) };
            if (node.Count < 0) throw new System.IO.InvalidDataException("Negative area contact count.");
            // Count must equal the number of this trigger's colliders that currently touch the
            // actor, so history that physics cannot explain is rejected.
            if (node.Count != CountAreaContacts(value)) throw new System.InvalidOperationException("Area trigger contact history is not attributable to the exact source collider.");
            // On the destination, ReattachEnters is set to the imported count. AreaContact then
            // swallows that many following enter events without raising Count again.
            if (!_source) node.ReattachEnters = node.Count; _areas.Add(value.Pointer, node); int mask = (int)value._areaMask; AddCheck(value, () => { if ((int)value._areaMask != mask) throw new System.InvalidOperationException("Native area trigger definition changed."); });
        }
        // Second phase: compiling exit chains and filter callbacks can reach other directional
        // triggers and caves, so all of them are registered by now.
        foreach (DirectionalTrigger value in directionals)
        { Direction node = _directions[value.Pointer]; node.ExitA = Delegates(value._onExitedAEvent); node.ExitB = Delegates(value._onExitedBEvent); AddFilter(value._colliderA); AddFilter(value._colliderB); }
        // One forced-exit chain per cave is compiled here; CaveLate runs it when no extents remain
        // active.
        foreach (Cave node in _caves.Values) node.ForceExit = ForcedCave(node.Native, false);
        // Every extent proxy is registered, with its callbacks mapped back to the cave that owns
        // them.
        foreach (Cave node in _caves.Values) foreach (TriggerProxy proxy in node.Native._extents) AddProxy(proxy);
        // The static area and deep-cave event lists are compiled last. SetCave and SetDeep call
        // the results, so those calls rely on Build having completed.
        _areaChanged = AreaListeners(CaveEntranceManager._onAreaMaskChanged, CaveEntranceManager._onAreaMaskChangedPersistent);
        _deepChanged = Delegates(CaveEntranceManager._onDeepCavesChanged); Il2CppSystem.Action<global::Sons.Areas.AreaMask, global::Sons.Areas.AreaMask, global::Sons.Areas.PlayerType> areaEvent = CaveEntranceManager._onAreaMaskChanged, persistentAreaEvent = CaveEntranceManager._onAreaMaskChangedPersistent; Il2CppSystem.Action<bool> deepEvent = CaveEntranceManager._onDeepCavesChanged;
        _globalChecks.Add(() => { if (!SameDelegate(CaveEntranceManager._onAreaMaskChanged, areaEvent) || !SameDelegate(CaveEntranceManager._onAreaMaskChangedPersistent, persistentAreaEvent) || !SameDelegate(CaveEntranceManager._onDeepCavesChanged, deepEvent)) throw new System.InvalidOperationException("Native cave callback registration changed."); });
    }
    /// <summary>
    /// Registers a filter on first sight only; later calls for the same pointer return early and
    /// add nothing to the definition.
    /// </summary>
    private void AddFilter(FilterTriggerCollider value)
    {
        if (_filters.ContainsKey(value.Pointer)) return;
        // Tracked records whether the native filter currently lists the actor's GameObject.
        Pin(value); Filter node = new() { Native = value, Mask = (int)value._layerMask, Tag = value._tagFilter, Tracked = Flag(_source && Count(value._trackedObjects, _actor.gameObject) != 0) };
        // Enter and Exit run the compiled native delegates first, then the persistent UnityEvent
        // calls.
        _definition.Write(node.Mask); Text(node.Tag ?? ""); node.Enter = Join(Delegates(value._onEnter), UnityCalls(value._onEnterUnityEvent)); node.Exit = Join(Delegates(value._onExit), UnityCalls(value._onExitUnityEvent)); _filters.Add(value.Pointer, node);
        Il2CppSystem.Action<GameObject> enter = value._onEnter, exit = value._onExit;
        AddCheck(value, () => { if ((int)value._layerMask != node.Mask || value._tagFilter != node.Tag || !SameDelegate(value._onEnter, enter) || !SameDelegate(value._onExit, exit)) throw new System.InvalidOperationException("Native exposure filter definition changed."); });
    }
    /// <summary>
    /// kind 1 is an exit; any other value is treated as an enter.
    /// </summary>
    internal void FilterContact(FilterTriggerCollider value, int kind)
    {
        // Actors whose tag differs from a non-empty filter tag are ignored after validation.
        if (!_filters.TryGetValue(value.Pointer, out Filter? node)) throw new System.InvalidOperationException("Unmapped native exposure filter entered this actor's path."); RequireCurrent(); Check(value); if (!string.IsNullOrEmpty(node.Tag) && node.Tag != _tag) return;
        // An exit fires only while tracked. An enter fires only while untracked and only if the
        // layer passes the mask, where mask 0 accepts every layer. Example: layer 8 requires bit
        // 256 in Mask.
        if (kind == 1) { if (!node.Tracked) return; node.Tracked = false; Run(node.Exit, 0); } else if (!node.Tracked) { if (node.Mask != 0 && (node.Mask & (1 << _layer)) == 0) return; node.Tracked = true; Run(node.Enter, 0); }
    }
    internal bool HasFilter(nint pointer) { return _filters.ContainsKey(pointer); }
    internal bool HasProxy(nint pointer) { return _proxies.ContainsKey(pointer); }
    /// <summary>
    /// kind indexes the Calls array that AddProxy built: 0 enter, 1 exit, 2 stay. Any other value
    /// throws from the array access.
    /// </summary>
    internal void ProxyContact(TriggerProxy value, int kind) { RequireCurrent(); Check(value); if (!_proxies.TryGetValue(value.Pointer, out Proxy? node)) throw new System.InvalidOperationException("Unmapped cave trigger proxy."); if (node.Block || (!string.IsNullOrEmpty(node.Tag) && node.Tag != _tag)) return; Run(node.Calls[kind], 0); }
    internal void AreaContact(LocalPlayerAreaMaskTrigger value, bool enter)
    {
        // Only an actor tagged Player changes the area mask, matching CountAreaContacts.
        RequireCurrent(); Check(value); if (!_areas.TryGetValue(value.Pointer, out Area? node)) throw new System.InvalidOperationException("Unmapped area trigger."); if (_tag != "Player") return;
        // Only the first counted contact switches the mask. Example: with AreaMask 0, entering a
        // mask 4 trigger sets Count 1, Previous 0 and AreaMask 4; a second collider raises Count
        // to 2 with no change; the last exit drops Count to 0 and, since AreaMask is still 4,
        // restores 0.
        if (enter) { if (node.ReattachEnters > 0) { node.ReattachEnters--; return; } if (++node.Count <= 1 && AreaMask != (int)value._areaMask) { node.Previous = AreaMask; AreaMask = (int)value._areaMask; Revision++; } }
        else if (node.Count != 0 && --node.Count <= 0 && AreaMask == (int)value._areaMask) { AreaMask = node.Previous; Revision++; }
    }
    internal void ExtentContact(global::Sons.Areas.CaveSystem value, TriggerProxy extent, bool exit)
    {
        // Validation runs before the cave lookup, so retired or changed components throw first.
        RequireCurrent();
        Check(value);
        Check(extent);
        // The extent must still be alive and listed in this cave's extents, otherwise the callback
        // is rejected.
        if (!_caves.TryGetValue(value.Pointer, out Cave? node) || !PlayerSurvivalEnvironmentExposure.Alive(extent) || !value._extents.Contains(extent))
            throw new System.InvalidOperationException("Unmapped cave extent callback.");

        if (exit)
        {
            // Leaving one extent does not leave the cave; the exit is deferred to CaveLate, which
            // only fires when nothing remains active.
            node.Active.Remove(extent);
            // Schedules CaveLate using the current native delay, which the global checks keep
            // equal to the captured value.
            node.Due = checked(Time.frameCount + global::Sons.Areas.CaveSystem._requestCheckLeftExtentsDelayFrames);
        }
        else if (!node.Active.Contains(extent))
            node.Active.Add(extent);

        Revision++;
    }
    /// <summary>
    /// Pending removals are applied only when there are some; unmodelled triggers are ignored.
    /// </summary>
    internal void DirectionLate(DirectionalTrigger value) { if (_directions.TryGetValue(value.Pointer, out Direction? node) && (node.RemoveA != 0 || node.RemoveB != 0)) { RequireCurrent(); Check(value); node.Late(); } }
    /// <summary>
    /// Once Due is reached, dead extents are dropped and the forced exit runs only if the active
    /// list is empty. Due returns to -1 in both cases, so each deadline is handled once.
    /// </summary>
    internal void CaveLate(global::Sons.Areas.CaveSystem value) { if (!_caves.TryGetValue(value.Pointer, out Cave? node) || node.Due < 0 || Time.frameCount < node.Due) return; RequireCurrent(); Check(value); node.Active.RemoveAll(x => !PlayerSurvivalEnvironmentExposure.Alive(x)); if (node.Active.Count == 0) Run(node.ForceExit, 0); node.Due = -1; }
    internal void RequireCurrent()
    {
        // Every entry point starts here, so a retired actor makes the whole graph unusable.
        if (!PlayerSurvivalEnvironmentExposure.Alive(_actor)) throw new System.InvalidOperationException("Exposure actor collider retired.");
        // The model was built against a fixed set of loaded scenes; any change in their number
        // throws instead of using stale mappings.
        if (UnityEngine.SceneManagement.SceneManager.sceneCount != _sceneCount) throw new System.InvalidOperationException("Loaded scene membership changed; the exposure graph needs a new exact mapping.");
        foreach (System.Action check in _globalChecks) check();
    }
    internal TheForest.World.WeatherSystemWetnessOverride? Selected()
    {
        // Scans from the end, so the most recently appended live override wins. Returns null when
        // none is alive.
        RequireCurrent(); for (int index = _order.Count - 1; index >= 0; index--) if (PlayerSurvivalEnvironmentExposure.Alive(_order[index])) { Check(_order[index]); return _order[index]; } return null;
    }
    private void Run(System.Action<int> action, int argument)
    {
        // More than 64 nested runs throws; the depth is restored first so the counter stays
        // balanced.
        if (++_depth > 64) { _depth--; throw new System.InvalidOperationException("Exposure scene activation cycle."); }
        // Revision increments only when the action returns normally, and the finally block always
        // restores the depth.
        try { action(argument); Revision++; } finally { _depth--; }
    }
    private void SetCave(bool enter, int area)
    {
        // An exit applies only while in caves and only for the area currently modelled; other
        // exits are ignored.
        if (!enter && (!InCaves || _caveArea != area)) return;
        // Listeners receive the old and new area before _caveArea changes. AreaMask is replaced by
        // the cave area on entry and by 0 on exit.
        InCaves = enter; int next = enter ? area : 0; if (_caveArea != next) _areaChanged!(_caveArea, next); _caveArea = next; AreaMask = next;
    }
    private void SetDeep(bool deep)
    {
        // Listeners are called only when the modelled value actually changes.
        if (InDeepCaves == deep) return;
        InDeepCaves = deep;
        _deepChanged!(deep ? 1 : 0);
    }
    /// <summary>
    /// The source writes its live value; the destination ignores current and reads the next int
    /// from the import. Either way the value is echoed to _state, so the destination reproduces the
    /// same state stream.
    /// </summary>
    private int State(int current) { int value = _source ? current : _import!.ReadInt32(); _state.Write(value); return value; }
    /// <summary>
    /// Flags are stored as one byte, and any byte above 1 is rejected.
    /// </summary>
    private bool Flag(bool current) { int value = _source ? (current ? 1 : 0) : _import!.ReadByte(); if (value > 1) throw new System.IO.InvalidDataException("Invalid exposure graph flag."); _state.Write((byte)value); return value != 0; }
    /// <summary>
    /// Null text and text longer than 4096 characters are rejected. The import reader uses a UTF-8
    /// decoder that throws on invalid bytes.
    /// </summary>
    private string? StateText(string? current) { string? value = _source ? current : _import!.ReadString(); if (value == null || value.Length > 4096) throw new System.IO.InvalidDataException("Invalid exposure graph text."); _state.Write(value); return value; }
    /// <summary>
    /// Definition strings are limited to 8192 characters and may not be null, so callers pass an
    /// empty string for absent text.
    /// </summary>
    private void Text(string? text) { if (text == null || text.Length > 8192) throw new System.IO.InvalidDataException("Invalid exposure graph identity."); _definition.Write(text); }
    /// <summary>
    /// Counts entries equal to the actor; a missing or collected native list throws rather than
    /// counting as zero.
    /// </summary>
    private static int Count(Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject>? list, UnityEngine.GameObject actor)
    {
        if (list == null || list.WasCollected) throw new System.InvalidOperationException("Native exposure contact history is missing.");
        int count = 0; foreach (UnityEngine.GameObject value in list) if (PlayerSurvivalEnvironmentExposure.Same(value, actor)) count++; return count;
    }
    /// <summary>
    /// Counts the collider components on the trigger's own GameObject that touch the actor. The
    /// result is 0 for a non-Player actor or an inactive trigger, which AreaContact ignores.
    /// </summary>
    private int CountAreaContacts(LocalPlayerAreaMaskTrigger value)
    {
        if (_tag != "Player" || !value.isActiveAndEnabled) return 0;
        int count = 0; foreach (UnityEngine.Collider collider in value.GetComponents<UnityEngine.Collider>()) if (HasContact(collider)) count++; return count;
    }
    private bool HasProxyContact(TriggerProxy proxy)
    {
        // A proxy is in contact when any collider it reports touches the actor.
        foreach (UnityEngine.Collider collider in proxy.GetColliders()) if (HasContact(collider)) return true;
        return false;
    }
    private bool HasContact(UnityEngine.Collider collider)
    {
        // Contact requires a live, enabled trigger in an active object, layers allowed to collide,
        // no per-pair ignore, and overlapping shapes at the current transforms according to
        // ComputePenetration.
        return PlayerSurvivalEnvironmentExposure.Alive(collider) && collider.enabled && collider.isTrigger && collider.gameObject.activeInHierarchy && !UnityEngine.Physics.GetIgnoreLayerCollision(_layer, collider.gameObject.layer) && !UnityEngine.Physics.GetIgnoreCollision(_actor, collider) && UnityEngine.Physics.ComputePenetration(_actor, _actor.transform.position, _actor.transform.rotation, collider, collider.transform.position, collider.transform.rotation, out _, out _);
    }
    private T[] Loaded<T>() where T : Component
    {
        // FindObjectsOfTypeAll can return objects outside loaded scenes, so only live components
        // whose scene is valid and loaded are kept.
        List<T> values = new(); foreach (T value in Resources.FindObjectsOfTypeAll<T>()) if (PlayerSurvivalEnvironmentExposure.Alive(value) && value.gameObject.scene.IsValid() && value.gameObject.scene.isLoaded) values.Add(value);
        // More than 2048 components of one type throws.
        if (values.Count > 2048) throw new InvalidOperationException("Exposure scene graph exceeds its node bound.");
        // Sorting by Key with ordinal comparison gives both sides the same order regardless of
        // engine enumeration order.
        values.Sort((a, b) => StringComparer.Ordinal.Compare(Key(a), Key(b))); _definition.Write(typeof(T).FullName!); _definition.Write(values.Count); return values.ToArray();
    }
    /// <summary>
    /// Builds an identity from the scene path, the hierarchy names from root to leaf and the
    /// component's index on its GameObject. Each part is length-prefixed so names containing colons
    /// or digits cannot collide. Example: scene Assets/A.unity, objects Root/Door, component index
    /// 2 give 14:Assets/A.unity4:Root4:Door#2.
    /// </summary>
    private static string Key(Component value)
    {
        if (!PlayerSurvivalEnvironmentExposure.Alive(value)) throw new InvalidOperationException("Exposure graph references a missing scene component.");
        Scene scene = value.gameObject.scene; if (!scene.IsValid() || !scene.isLoaded || string.IsNullOrEmpty(scene.path)) throw new InvalidOperationException("Exposure graph has no loaded scene identity.");
        // The stack receives names leaf first and enumerates them root first.
        System.Collections.Generic.Stack<string> path = new(); Transform? current = value.transform;
        // Hierarchies deeper than 128 levels throw.
        while (PlayerSurvivalEnvironmentExposure.Alive(current)) { if (path.Count == 128) throw new InvalidOperationException("Exposure graph hierarchy is too deep."); path.Push(current!.name); current = current.parent; }
        StringBuilder key = new(scene.path.Length + 64); key.Append(scene.path.Length).Append(':').Append(scene.path);
        foreach (string name in path) key.Append(name.Length).Append(':').Append(name);
        var components = value.GetComponents<Component>();
        // The index counts all components on the same GameObject, which separates several
        // components of one object.
        for (int i = 0; i < components.Length; i++) if (PlayerSurvivalEnvironmentExposure.Same(value, components[i])) return key.Append('#').Append(i).ToString();
        throw new InvalidOperationException("Exposure graph component identity was lost.");
    }
    /// <summary>
    /// Every call writes the key and type name to the definition, even for components pinned
    /// before, so each reference is part of what both sides compare. Only the first pin registers
    /// the identity, the check list and the lifetime check.
    /// </summary>
    private void Pin(Component value)
    {
        string key = Key(value); Text(key);
        Text(value.GetIl2CppType().FullName);
        // A key already mapped to a different pointer throws.
        if (_identities.TryGetValue(key, out nint pinned)) { if (pinned != value.Pointer) throw new System.InvalidOperationException("Ambiguous exposure scene identity."); return; }
        _identities.Add(key, value.Pointer); _checks.Add(value.Pointer, new System.Collections.Generic.List<System.Action>()); int instance = value.GetInstanceID(); int scene = value.gameObject.scene.handle;
        // The first component from each scene adds a global check that the scene stays valid and
        // loaded.
        if (_scenes.Add(scene)) { Scene capturedScene = value.gameObject.scene; _globalChecks.Add(() => { if (!capturedScene.IsValid() || !capturedScene.isLoaded) throw new System.InvalidOperationException("An exposure graph scene was unloaded."); }); }
        Behaviour? behaviour = value.TryCast<Behaviour>(); WeatherSystemWetnessOverride? weatherOverride = value.TryCast<WeatherSystemWetnessOverride>();
        if (weatherOverride != null)
        {
            // Wetness and rain values are written to the definition and frozen by a check.
            float wetness = weatherOverride._wetnessOverride, rain = weatherOverride._rainOverride; _definition.Write(wetness); _definition.Write(rain);
            AddCheck(value, () => { if (!PlayerSurvivalEnvironmentExposure.Alive(weatherOverride) || weatherOverride._wetnessOverride != wetness || weatherOverride._rainOverride != rain) throw new System.InvalidOperationException("Native weather override definition changed."); });
            // Clearing behaviour keeps the lifetime check below from freezing the override's
            // activation, which ActivationCall models separately.
            behaviour = null;
        }
        // Other behaviours record their current isActiveAndEnabled; non-behaviours and overrides
        // record false.
        bool active = behaviour != null && behaviour.isActiveAndEnabled; _definition.Write(active);
        // Any change in instance ID, scene handle, scene loading or behaviour activation retires
        // the graph.
        AddCheck(value, () => { if (!PlayerSurvivalEnvironmentExposure.Alive(value) || value.GetInstanceID() != instance || value.gameObject.scene.handle != scene || !value.gameObject.scene.isLoaded || (behaviour != null && behaviour.isActiveAndEnabled != active)) throw new System.InvalidOperationException("Exposure scene producer lifetime or activation changed; captured graph must be retired."); });
    }
    /// <summary>
    /// Proxies are described by the colliders they report through GetColliders; other components by
    /// every collider on their own GameObject. Each collider's check is also registered on the
    /// owner, so Check(owner) validates its geometry.
    /// </summary>
    private void Geometry(UnityEngine.Component value)
    {
        // shapes is used only when the component is not a proxy.
        Pin(value); var shapes = value.GetComponents<UnityEngine.Collider>(); TriggerProxy? proxy = value.TryCast<TriggerProxy>();
        if (proxy != null)
        {
            Il2CppSystem.Collections.Generic.List<UnityEngine.Collider>? native = proxy.GetColliders();
            // A proxy without a collider list cannot be described and throws.
            if (native == null) throw new System.InvalidOperationException("Cave extent geometry is missing.");
            _definition.Write(native.Count);
            foreach (UnityEngine.Collider collider in native) { ColliderDefinition(collider); UnityEngine.Collider captured = collider; AddCheck(value, () => Check(captured)); }
            return;
        }
        _definition.Write(shapes!.Length);
        foreach (UnityEngine.Collider collider in shapes!) { ColliderDefinition(collider); UnityEngine.Collider captured = collider; AddCheck(value, () => Check(captured)); }
    }
    /// <summary>
    /// Writes the pose matrix as 16 floats in Matrix4x4 index order, then trigger, enabled and
    /// layer, then shape data for box, sphere, capsule or mesh colliders. Any other collider type
    /// throws.
    /// </summary>
    private void ColliderDefinition(UnityEngine.Collider value)
    {
        UnityEngine.Collider captured = value; Pin(captured);
        // The world matrix is taken at capture time and must later match exactly.
        for (int i = 0; i < 16; i++) _definition.Write(captured.transform.localToWorldMatrix[i]);
        _definition.Write(captured.isTrigger); _definition.Write(captured.enabled); _definition.Write(captured.gameObject.layer);
        UnityEngine.BoxCollider? box = captured.TryCast<UnityEngine.BoxCollider>();
        if (box != null)
        {
            UnityEngine.Vector3 center = box.center, size = box.size; Vector(center); Vector(size);
            AddCheck(captured, () => { if (!box.center.Equals(center) || !box.size.Equals(size)) throw new System.InvalidOperationException("Exposure box shape changed."); });
        }
        else
        {
            UnityEngine.SphereCollider? sphere = captured.TryCast<UnityEngine.SphereCollider>();
            if (sphere != null)
            {
                UnityEngine.Vector3 center = sphere.center; float radius = sphere.radius; Vector(center); _definition.Write(radius);
                AddCheck(captured, () => { if (!sphere.center.Equals(center) || sphere.radius != radius) throw new System.InvalidOperationException("Exposure sphere shape changed."); });
            }
            else
            {
                UnityEngine.CapsuleCollider? capsule = captured.TryCast<UnityEngine.CapsuleCollider>();
                if (capsule != null)
                {
                    UnityEngine.Vector3 center = capsule.center; float radius = capsule.radius, height = capsule.height; int direction = capsule.direction; Vector(center); _definition.Write(radius); _definition.Write(height); _definition.Write(direction);
                    AddCheck(captured, () => { if (!capsule.center.Equals(center) || capsule.radius != radius || capsule.height != height || capsule.direction != direction) throw new System.InvalidOperationException("Exposure capsule shape changed."); });
                }
                else
                {
                    UnityEngine.MeshCollider? meshCollider = captured.TryCast<UnityEngine.MeshCollider>();
                    if (meshCollider != null)
                    {
                        UnityEngine.Mesh mesh = meshCollider.sharedMesh;
                        // The mesh must be readable because its vertices and triangles are hashed
                        // below.
                        if (!PlayerSurvivalEnvironmentExposure.Alive(mesh) || !mesh.isReadable) throw new System.InvalidOperationException("Exposure mesh collider has no readable exact source/destination geometry.");
                        bool convex = meshCollider.convex; UnityEngine.MeshColliderCookingOptions cooking = meshCollider.cookingOptions; _definition.Write(convex); _definition.Write((int)cooking);
                        var vertices = mesh.vertices;
                        var triangles = mesh.triangles;
                        // Meshes over 65536 vertices or 262144 triangle indices throw.
                        if (vertices == null || triangles == null || vertices.Length > 65536 || triangles.Length > 262144) throw new System.InvalidOperationException("Exposure mesh geometry exceeds its mapping bound.");
                        _definition.Write(vertices.Length); _definition.Write(triangles.Length);
                        using System.IO.MemoryStream payload = new(); using (System.IO.BinaryWriter writer = new(payload, System.Text.Encoding.UTF8, true))
                        {
                            foreach (UnityEngine.Vector3 vertex in vertices)
                            {
                                // Nonfinite vertices throw, since they would make the hash and any
                                // comparison meaningless.
                                if (!float.IsFinite(vertex.x) || !float.IsFinite(vertex.y) || !float.IsFinite(vertex.z)) throw new System.InvalidOperationException("Nonfinite exposure mesh vertex.");
                                writer.Write(vertex.x); writer.Write(vertex.y); writer.Write(vertex.z);
                            }
                            foreach (int index in triangles) writer.Write(index);
                        }
                        // A SHA-256 of the vertex and index payload goes into the definition, so
                        // both sides compare mesh content at a fixed 32-byte cost. GetBuffer can
                        // be longer than the data written, so the span is cut to Length.
                        _definition.Write(System.Security.Cryptography.SHA256.HashData(payload.GetBuffer().AsSpan(0, checked((int)payload.Length))));
                        Mesh capturedMesh = mesh; bool capturedConvex = convex; UnityEngine.MeshColliderCookingOptions capturedCooking = cooking;
                        // Later checks compare mesh identity and collider settings only; the
                        // content itself is hashed once.
                        AddCheck(captured, () => { if (!PlayerSurvivalEnvironmentExposure.Alive(meshCollider) || !PlayerSurvivalEnvironmentExposure.Same(meshCollider.sharedMesh, capturedMesh) || meshCollider.convex != capturedConvex || meshCollider.cookingOptions != capturedCooking) throw new System.InvalidOperationException("Exposure mesh identity changed."); });
                    }
                    else throw new System.InvalidOperationException("Exposure scene collider has no exact supported shape mapping: " + ((Il2CppSystem.Object)captured).GetIl2CppType().FullName);
                }
            }
        }
        UnityEngine.Matrix4x4 matrix = captured.transform.localToWorldMatrix; bool enabled = captured.enabled; bool trigger = captured.isTrigger; int layer = captured.gameObject.layer;
        // Matrix equality is exact, so any movement, rotation or scale change of the trigger
        // retires the graph.
        AddCheck(captured, () => { if (!PlayerSurvivalEnvironmentExposure.Alive(captured) || captured.enabled != enabled || captured.isTrigger != trigger || captured.gameObject.layer != layer || !captured.transform.localToWorldMatrix.Equals(matrix)) throw new System.InvalidOperationException("Exposure trigger geometry changed during actor continuation."); });
    }
    /// <summary>
    /// Nonfinite components throw before anything is written.
    /// </summary>
    private void Vector(UnityEngine.Vector3 value) { if (!float.IsFinite(value.x) || !float.IsFinite(value.y) || !float.IsFinite(value.z)) throw new System.InvalidOperationException("Nonfinite exposure geometry."); _definition.Write(value.x); _definition.Write(value.y); _definition.Write(value.z); }
    /// <summary>
    /// The component must already be pinned, because its list is fetched through the indexer. The
    /// check is also added to _validate for Create's final pass.
    /// </summary>
    private void AddCheck(Component value, System.Action check) { _checks[value.Pointer].Add(check); _validate.Add(check); }
    /// <summary>
    /// Unpinned or dead components throw; otherwise every check registered for that component runs.
    /// </summary>
    private void Check(Component value) { if (!PlayerSurvivalEnvironmentExposure.Alive(value) || !_checks.TryGetValue(value.Pointer, out System.Collections.Generic.List<System.Action>? checks)) throw new System.InvalidOperationException("Unmapped or retired exposure graph component."); foreach (System.Action check in checks) check(); }
    /// <summary>
    /// Two nulls are equal. Otherwise both delegates must be alive and share the same native
    /// pointer.
    /// </summary>
    private static bool SameDelegate(Il2CppSystem.Delegate? left, Il2CppSystem.Delegate? right) => left == null ? right == null : right != null && !left.WasCollected && !right.WasCollected && left.Pointer == right.Pointer;
    /// <summary>
    /// Runs each call in array order with the same argument.
    /// </summary>
    private static System.Action<int> Join(params System.Action<int>[] calls) => argument => { foreach (System.Action<int> call in calls) call(argument); };
    private System.Action<int> Delegates(Il2CppSystem.Delegate? value)
    {
        // A missing delegate writes count 0 and compiles to a no-op.
        if (value == null) { _definition.Write(0); return _ => { }; }
        if (value.WasCollected) throw new System.InvalidOperationException("Exposure delegate history retired.");
        var invocation = value.GetInvocationList();
        // Invocation lists longer than 256 throw.
        if (invocation == null || invocation.Length > 256) throw new System.InvalidOperationException("Exposure callback list is unavailable or too large.");
        _definition.Write(invocation.Length); System.Action<int>[] calls = new System.Action<int>[invocation.Length];
        // Each invocation entry is compiled from its target, declaring type and method name,
        // keeping invocation order.
        for (int i = 0; i < calls.Length; i++) { Il2CppSystem.Delegate delegateValue = invocation[i]; if (delegateValue == null || delegateValue.WasCollected || delegateValue.Method == null) throw new System.InvalidOperationException("Exposure callback identity is unavailable."); calls[i] = Compile(delegateValue.Target?.TryCast<UnityEngine.Object>(), delegateValue.Method!.DeclaringType!.FullName, delegateValue.Method!.Name); }
        return Join(calls);
    }
    /// <summary>
    /// Only persistent calls are translated, because runtime listeners have no serialized target to
    /// map.
    /// </summary>
    private System.Action<int> UnityCalls(UnityEventBase? value)
    {
        if (value == null) { _definition.Write(0); return _ => { }; }
        if (value.WasCollected || value.m_Calls?.m_RuntimeCalls?.Count > 0) throw new System.InvalidOperationException("Exposure UnityEvent has runtime listeners without a scene-serializable mapping.");
        var callsList = value.m_PersistentCalls?.m_Calls; int count = callsList?.Count ?? 0; if (count > 256) throw new System.InvalidOperationException("Exposure UnityEvent exceeds its callback bound."); _definition.Write(count); System.Collections.Generic.List<System.Action<int>> calls = new(count);
        for (int index = 0; index < count; index++)
        {
            PersistentCall call = callsList![index]; if (call == null || call.WasCollected) throw new System.InvalidOperationException("Missing persistent exposure callback.");
            // Calls switched off still write their state to the definition but compile to nothing.
            _definition.Write((int)call.m_CallState); if (call.m_CallState == UnityEventCallState.Off) continue; _definition.Write((int)call.m_Mode);
            string? type = ((Il2CppSystem.Object?)call.m_Target)?.GetIl2CppType().FullName; System.Action<int> operation = Compile(call.m_Target, type, call.m_MethodName!);
            switch (call.m_Mode)
            {
                // Void calls pass 0; Bool calls pass their serialized argument as 1 or 0; every
                // other mode throws.
                case PersistentListenerMode.Void: calls.Add(_ => operation(0)); break;
                case PersistentListenerMode.Bool: if (call.m_Arguments == null) throw new System.InvalidOperationException("Missing exposure boolean argument."); bool flag = call.m_Arguments.m_BoolArgument; _definition.Write(flag); calls.Add(_ => operation(flag ? 1 : 0)); break;
                default: throw new System.InvalidOperationException("Exposure persistent callback has an unsupported argument mode: " + call.m_Mode.ToString());
            }
        }
        return Join(calls.ToArray());
    }
    /// <summary>
    /// When the target is a component or GameObject, the returned call first runs Check on it (on
    /// the transform for a GameObject), so a retired or changed target throws when the call is
    /// invoked.
    /// </summary>
    private System.Action<int> Compile(UnityEngine.Object? target, string? type, string method)
    {
        System.Action<int> operation = CompileOperation(target, type, method);
        UnityEngine.Component? surviving = target?.TryCast<UnityEngine.Component>() ?? target?.TryCast<UnityEngine.GameObject>()?.transform;
        if (surviving == null) return operation;
        // CompileOperation pins these targets on success, which lets Check find their lists here.
        return argument => { Check(surviving); operation(argument); };
    }
    private System.Action<int> CompileOperation(UnityEngine.Object? target, string? type, string method)
    {
        // Writes the type and method name, then dispatches on the target. Nested compilation
        // through Delegates, UnityCalls, ForcedCave and Link is limited to 64 levels.
        Text(type ?? ""); Text(method ?? ""); if (++_compileDepth > 64) { _compileDepth--; throw new System.InvalidOperationException("Cyclic native exposure callback definition."); }
        try
        {
        // Static manager methods have no target. OnCaveEnter and OnCaveExit take the cave area
        // from the argument; unknown methods throw.
        if (target == null && type == typeof(CaveEntranceManager).FullName) return method switch { "OnCaveEnter" => area => SetCave(true, area), "OnCaveExit" => area => SetCave(false, area), "OnDeepCaveEnter" => _ => SetDeep(true), "OnDeepCaveExit" => _ => SetDeep(false), "SetIsInDeepCaves" => value => SetDeep(value != 0), _ => throw Unsupported(type, method) };
        if (!PlayerSurvivalEnvironmentExposure.Alive(target)) throw new System.InvalidOperationException("Exposure callback has no live target: " + type + "." + method);
        // SetActive on a GameObject becomes a modelled activation toggle.
        GameObject? gameObject = target!.TryCast<GameObject>(); if (gameObject != null && method == "SetActive") return ActivationCall(gameObject);
        Component? component = target.TryCast<Component>(); if (component == null) throw Unsupported(type, method); Pin(component);
        DirectionalTrigger? directional = target.TryCast<DirectionalTrigger>();
        if (directional != null)
        {
            if (!_directions.TryGetValue(directional.Pointer, out Direction? direction)) throw Unsupported(type, method);
            // Directional trigger methods drive the trigger's Direction model, with true meaning
            // side A.
            return method switch { "OnAEnter" => _ => direction.Enter(true), "OnBEnter" => _ => direction.Enter(false), "OnAExit" => _ => direction.Exit(true), "OnBExit" => _ => direction.Exit(false), _ => throw Unsupported(type, method) };
        }
        CaveEntrance? entrance = target.TryCast<CaveEntrance>();
        if (entrance != null)
        {
            // The entrance's area and its trigger identity enter the definition on every compile.
            _definition.Write((int)entrance._areaId); Pin(entrance._trigger);
            if (method == "TriggerEnter" || method == "TriggerExit")
            {
                if (!_directions.TryGetValue(entrance._trigger.Pointer, out Direction? direction)) throw Unsupported(type, method);
                // Resets the trigger's modelled history, then runs its side-A exit chain for
                // TriggerEnter or its side-B chain for TriggerExit. ExitA and ExitB are read at
                // invocation, so compiling this before Build assigns them is harmless.
                bool enter = method == "TriggerEnter"; return _ => { direction.Reset(); (enter ? direction.ExitA : direction.ExitB)(0); };
            }
            bool caveEnter = method == "OnCaveEnter"; if (!caveEnter && method != "OnCaveExit") throw Unsupported(type, method);
            // Entrance events are invoked with the entrance's area id, which reaches SetCave as
            // the area.
            System.Action<int> calls = Delegates(caveEnter ? entrance._onCaveEnteredEvent : entrance._onCaveExitedEvent); int area = (int)entrance._areaId; return _ => calls(area);
        }
        global::Sons.Areas.CaveSystem? cave = target.TryCast<global::Sons.Areas.CaveSystem>();
        if (cave != null)
        {
            if (method == "OnCaveEnter") return Delegates(cave._onCaveEnteredEvent);
            if (method == "OnCaveExit") return Delegates(cave._onCaveExitedEvent);
            // A nonzero argument runs the deep-cave enter events, and zero runs the exit events.
            if (method == "SetInDeepCave") { System.Action<int> enter = Delegates(cave._onDeepCaveEnteredEvent), exit = Delegates(cave._onDeepCaveExitedEvent); return value => (value != 0 ? enter : exit)(0); }
            // Forced entry and exit expand into every entrance of this cave.
            if (method == "DoForcedEnter" || method == "DoForcedExit") return ForcedCave(cave, method == "DoForcedEnter");
            throw Unsupported(type, method);
        }
        LinkActivateDirectionalTrigger? link = target.TryCast<LinkActivateDirectionalTrigger>();
        if (link != null)
        {
            // Link triggers map enter-like and exit-like methods onto the root controller's toggle
            // lists.
            if (method == "OnExitedAEvent" || method == "OnEnter") return Link(link, true);
            if (method == "OnExitedBEvent" || method == "OnExit") return Link(link, false);
            throw Unsupported(type, method);
        }
        UnityEventDirectionalTrigger? unityTrigger = target.TryCast<UnityEventDirectionalTrigger>();
        if (unityTrigger != null)
        {
            // The trigger's source is pinned, so its identity enters the definition.
            Pin(unityTrigger._source);
            return method switch { "OnExitedAEvent" => UnityCalls(unityTrigger._onExitedAEvent), "OnExitedBEvent" => UnityCalls(unityTrigger._onExitedBEvent), _ => throw Unsupported(type, method) };
        }
        DeepCaveActivator? activator = target.TryCast<DeepCaveActivator>();
        // A deep-cave activator compiles both branches up front and picks one per call from the
        // argument.
        if (activator != null && method == "OnDeepCavesChanged") { System.Action<int> enter = Join(ToggleList(activator._objectsToActivateEnterDeepCaves, true), ToggleList(activator._objectsToDeactivateEnterDeepCaves, false), UnityCalls(activator._onEnterDeepCaves)), exit = Join(ToggleList(activator._objectsToActivateExitDeepCaves, true), ToggleList(activator._objectsToDeactivateExitDeepCaves, false), UnityCalls(activator._onExitDeepCaves)); return value => (value != 0 ? enter : exit)(0); }
        // Any target or method not handled above throws.
        throw Unsupported(type, method);
        }
        finally { _compileDepth--; }
    }
    /// <summary>
    /// Compiles the trigger method of each entrance, last entrance first. A forced exit also runs
    /// the cave's deep-cave exit events.
    /// </summary>
    private System.Action<int> ForcedCave(global::Sons.Areas.CaveSystem cave, bool enter)
    {
        Il2CppSystem.Collections.Generic.List<CaveEntrance>? entrances = cave._entrances; if (entrances == null || entrances.WasCollected) throw new System.InvalidOperationException("Cave entrance graph is unavailable."); _definition.Write(entrances.Count); System.Collections.Generic.List<System.Action<int>> calls = new();
        for (int index = entrances.Count - 1; index >= 0; index--) { CaveEntrance item = entrances[index]; if (!PlayerSurvivalEnvironmentExposure.Alive(item)) throw new System.InvalidOperationException("Cave entrance graph contains an unresolved retired entry."); calls.Add(Compile(item, typeof(CaveEntrance).FullName, enter ? "TriggerEnter" : "TriggerExit")); }
        if (!enter) calls.Add(Delegates(cave._onDeepCaveExitedEvent)); return Join(calls.ToArray());
    }
    private System.Action<int> Link(LinkActivateDirectionalTrigger link, bool enter)
    {
        // Follows _controllerTrigger to the root, pinning each controller; meeting a link twice
        // throws as a cycle. The root's mirror flag is written.
        System.Collections.Generic.HashSet<nint> seen = new(); while (PlayerSurvivalEnvironmentExposure.Alive(link._controllerTrigger)) { if (!seen.Add(link.Pointer)) throw new System.InvalidOperationException("Cyclic exposure link controller."); Pin(link._controllerTrigger); link = link._controllerTrigger; } _definition.Write(link._mirror);
        // An enter runs the root's enter lists. A non-mirrored exit runs the exit lists, while a
        // mirrored exit inverts the enter lists.
        if (enter) return Join(ToggleList(link._onEnterActivate, true), ToggleList(link._onEnterDeactivate, false)); if (!link._mirror) return Join(ToggleList(link._onExitActivate, true), ToggleList(link._onExitDeactivate, false)); return Join(ToggleList(link._onEnterActivate, false), ToggleList(link._onEnterDeactivate, true));
    }
    private System.Action<int> ToggleList(Il2CppSystem.Collections.Generic.List<GameObject>? list, bool value)
    {
        // A missing list writes count 0 and compiles to a no-op.
        if (list == null) { _definition.Write(0); return _ => { }; }
        // Unavailable lists and lists longer than 2048 throw. Count and target value go into the
        // definition.
        if (list.WasCollected || list.Count > 2048) throw new System.InvalidOperationException("Exposure activation list is unavailable."); _definition.Write(list.Count); _definition.Write(value); System.Action<int>[] calls = new System.Action<int>[list.Count];
        for (int i = 0; i < calls.Length; i++) { if (!PlayerSurvivalEnvironmentExposure.Alive(list[i])) throw new System.InvalidOperationException("Exposure activation list has no exact live scene target."); calls[i] = ActivationCall(list[i]); }
        // Every target in the list receives 1 to activate or 0 to deactivate.
        return _ => { foreach (System.Action<int> call in calls) call(value ? 1 : 0); };
    }
    private System.Action<int> ActivationCall(GameObject target)
    {
        Pin(target.transform);
        if (!_activation.TryGetValue(target.Pointer, out Activation? node))
        {
            // A target may contain at most one weather override, searching inactive children too.
            var overrides = target.GetComponentsInChildren<TheForest.World.WeatherSystemWetnessOverride>(true); if (overrides.Length > 1) throw new System.InvalidOperationException("An activation target contains multiple weather writers with unresolved native lifecycle order.");
            // Targets that contain colliders throw, since the model does not track colliders
            // appearing or disappearing.
            if (target.GetComponentsInChildren<UnityEngine.Collider>(true).Length != 0) throw new System.InvalidOperationException("Exposure activation changes native collision geometry requiring its actor-qualified owner.");
            // Any MonoBehaviour other than a weather override in the subtree throws.
            foreach (UnityEngine.MonoBehaviour child in target.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true)) if (child.TryCast<TheForest.World.WeatherSystemWetnessOverride>() == null) throw new System.InvalidOperationException("Exposure activation includes another native behaviour requiring its real owner: " + child.GetIl2CppType().FullName);
            // Each GameObject's activeSelf is captured only the first time it is seen, so the
            // order of these state flags follows the order of compilation.
            if (!_activeSelf.ContainsKey(target.Pointer)) _activeSelf.Add(target.Pointer, Flag(_source && target.activeSelf));
            node = new() { Target = target, Active = _activeSelf[target.Pointer] };
            if (overrides.Length == 1)
            {
                // The override's enabled flag is captured as state, and its wetness and rain
                // values are written to the definition.
                node.Override = overrides[0]!; Pin(node.Override); node.OverrideEnabled = Flag(_source && node.Override.enabled);
                _definition.Write(node.Override._wetnessOverride); _definition.Write(node.Override._rainOverride);
                List<GameObject> ancestors = new();
                Transform? current = node.Override.transform;
                while (PlayerSurvivalEnvironmentExposure.Alive(current))
                {
                    // Ancestors run from the override's own GameObject up to the root, and each
                    // one's activeSelf is recorded once.
                    Pin(current!); ancestors.Add(current!.gameObject); if (!_activeSelf.ContainsKey(current.gameObject.Pointer)) _activeSelf.Add(current.gameObject.Pointer, Flag(_source && current.gameObject.activeSelf)); current = current.parent;
                }
                _definition.Write(ancestors.Count); node.Ancestors = ancestors.ToArray();
            }
            _activation.Add(target.Pointer, node);
        }
        return value =>
        {
            // Setting the value already modelled does nothing. Otherwise the target's modelled
            // activeSelf changes, and effectiveness is compared before and after.
            Check(node.Target.transform); if (node.Override != null) Check(node.Override); bool next = value != 0; if (next == _activeSelf[node.Target.Pointer]) return; bool before = EffectiveActive(node); node.Active = next; _activeSelf[node.Target.Pointer] = next;
            // Only a live override that was enabled at capture can change the selection.
            if (!PlayerSurvivalEnvironmentExposure.Alive(node.Override) || !node.OverrideEnabled) return; bool after = EffectiveActive(node); if (before == after) return;
            // The override is removed from _order and re-appended only if it became effective,
            // which makes it Selected's new winner.
            int index = _order.FindIndex(x => PlayerSurvivalEnvironmentExposure.Same(x, node.Override)); if (index >= 0) _order.RemoveAt(index); if (after) _order.Add(node.Override!);
        };
    }
    /// <summary>
    /// The override counts as effective only when it was enabled at capture and every ancestor,
    /// including its own GameObject, is alive and modelled active.
    /// </summary>
    private bool EffectiveActive(Activation node) { if (!node.OverrideEnabled || node.Ancestors == null) return false; foreach (GameObject item in node.Ancestors) if (!PlayerSurvivalEnvironmentExposure.Alive(item) || !_activeSelf[item.Pointer]) return false; return true; }
    /// <summary>
    /// Each group writes its listener count. Every listener must be OnAreaMaskChanged on a live
    /// CaveChangeActivate, otherwise the graph cannot model it and throws.
    /// </summary>
    private System.Action<int, int> AreaListeners(params Il2CppSystem.Delegate?[] groups)
    {
        System.Collections.Generic.List<System.Action<int, int>> listeners = new(); foreach (Il2CppSystem.Delegate? group in groups)
        { var invocation = group?.GetInvocationList(); int count = invocation?.Length ?? 0; if (count > 256) throw new System.InvalidOperationException("Area listener graph exceeds its bound."); _definition.Write(count); for (int i = 0; i < count; i++)
            { Il2CppSystem.Delegate listener = invocation![i]; CaveChangeActivate? owner = listener.Target?.TryCast<CaveChangeActivate>(); if (!PlayerSurvivalEnvironmentExposure.Alive(owner) || listener.Method?.Name != "OnAreaMaskChanged") throw new System.InvalidOperationException("Area callback needs a concrete owner: " + listener.Method?.DeclaringType?.FullName + "." + listener.Method?.Name); Pin(owner!); int filter = (int)owner!._areaFilter; _definition.Write(filter); _definition.Write(owner._mirror); System.Action<int> enterCall = Join(ToggleList(owner._enableOnEnteredLocal, true), ToggleList(owner._disableOnEnteredLocal, false), UnityCalls(owner._triggerOnEnteredLocal)), exitCall = owner._mirror ? Join(ToggleList(owner._enableOnEnteredLocal, false), ToggleList(owner._disableOnEnteredLocal, true), UnityCalls(owner._triggerOnExitedLocal)) : Join(ToggleList(owner._enableOnExitedLocal, true), ToggleList(owner._disableOnExitedLocal, false), UnityCalls(owner._triggerOnExitedLocal));
                // The enter call fires when the area moves into the filter's match and the exit
                // call when it moves out; an unchanged match does nothing.
                listeners.Add((oldArea, newArea) => { bool oldMatch = MatchArea(filter, oldArea), newMatch = MatchArea(filter, newArea); if (newMatch && !oldMatch) enterCall(0); else if (oldMatch && !newMatch) exitCall(0); }); } }
        return (oldArea, newArea) => { foreach (System.Action<int, int> listener in listeners) listener(oldArea, newArea); };
    }
    /// <summary>
    /// Filter 0 matches only area 0, one specific constant matches any nonzero area, and other
    /// filters match on shared bits. Example: filter 6 matches area 4 but not area 8.
    /// </summary>
    private static bool MatchArea(int filter, int value) => filter switch { 8258046 => value != 0, 0 => value == 0, _ => (filter & value) != 0 };
    private static System.Exception Unsupported(string? type, string method) => new System.InvalidOperationException("Exposure callback has no concrete native translation: " + type + "." + method);
    private void AddProxy(TriggerProxy value)
    {
        // Each proxy is registered once, even when it appears in several caves.
        if (_proxies.ContainsKey(value.Pointer)) return; Pin(value);
        Proxy node = new() { Native = value, Block = value._block, Tag = value._tagFilter }; _definition.Write(node.Block); Text(node.Tag ?? "");
        // Calls are ordered enter, exit, stay to match ProxyContact's kind. The slot index of each
        // entry comes from the CaveSystem constants and is written to the definition.
        node.Calls = new[] { ProxyCalls(value, value.TriggerEnterEvent, global::Sons.Areas.CaveSystem.EnterCallbackIndex, false), ProxyCalls(value, value.TriggerExitEvent, global::Sons.Areas.CaveSystem.ExitCallbackIndex, true), ProxyCalls(value, value.TriggerStayEvent, global::Sons.Areas.CaveSystem.StayCallbackIndex, false) };
        Il2CppSystem.Action<UnityEngine.Collider> enter = value.TriggerEnterEvent, exit = value.TriggerExitEvent, stay = value.TriggerStayEvent;
        AddCheck(value, () => { if (!PlayerSurvivalEnvironmentExposure.Alive(value) || value._block != node.Block || value._tagFilter != node.Tag || !SameDelegate(value.TriggerEnterEvent, enter) || !SameDelegate(value.TriggerExitEvent, exit) || !SameDelegate(value.TriggerStayEvent, stay)) throw new System.InvalidOperationException("Cave trigger proxy filtering changed."); });
        _proxies.Add(value.Pointer, node);
    }
    private System.Action<int> ProxyCalls(TriggerProxy proxy, Il2CppSystem.Delegate? callbacks, int slot, bool exit)
    {
        // A missing delegate gives count 0; lists longer than 256 throw.
        var values = callbacks == null ? null : callbacks.GetInvocationList(); int count = values?.Length ?? 0; if (count > 256) throw new System.InvalidOperationException("Cave proxy callbacks exceed their mapping bound."); _definition.Write(slot); _definition.Write(count); System.Action<int>[] calls = new System.Action<int>[count];
        for (int index = 0; index < count; index++)
        {
            Il2CppSystem.Delegate delivered = values![index]; global::Sons.Areas.CaveSystem? owner = null;
            // A delivered callback is attributed to the cave whose registered callback for this
            // proxy and slot has the same native pointer. Two matching caves throw as ambiguous.
            foreach (Cave cave in _caves.Values) { var registered = cave.Native._extentsCallbacks; if (registered != null && registered.TryGetValue(proxy, out var items) && items != null && slot >= 0 && slot < items.Length && items[slot] != null && delivered != null && delivered.Pointer == items[slot].Pointer) { if (owner != null) throw new System.InvalidOperationException("Ambiguous native cave proxy callback owner."); owner = cave.Native; } }
            if (owner == null) throw new System.InvalidOperationException("Cave proxy has a callback without an exact registered CaveSystem owner.");
            // The call becomes an ExtentContact on the owning cave. The stay slot passes exit
            // false, so it behaves like an enter.
            Pin(owner); global::Sons.Areas.CaveSystem captured = owner; calls[index] = _ => ExtentContact(captured, proxy, exit);
        }
        return Join(calls);
    }
    /// <summary>
    /// A and B count entries per side, and RemoveA and RemoveB hold removals that Late applies.
    /// First is -1 before any entry, 0 for side A and 1 for side B; Transition marks that both
    /// sides were touched.
    /// </summary>
    private sealed class Direction
    {
        internal DirectionalTrigger Native = null!; internal bool Inner, Transition; internal int A, B, RemoveA, RemoveB, First; internal System.Action<int> ExitA = null!, ExitB = null!;
        /// <summary>
        /// Entering one side while the other side has entries sets Transition; the first side
        /// entered is remembered.
        /// </summary>
        internal void Enter(bool a) { if (a) { A++; if (B > 0) Transition = true; } else { B++; if (A > 0) Transition = true; } if (First == -1) First = a ? 0 : 1; }
        /// <summary>
        /// In inner-boundary mode an exit fires the opposite side's chain only after a transition.
        /// Otherwise, when the other side is empty and was entered first, this side's exit fires.
        /// Example: enter B, enter A, exit B, Late, exit A then fires ExitA.
        /// </summary>
        internal void Exit(bool a) { if (a) RemoveA++; else RemoveB++; if (Inner) { if (!Transition) return; Transition = false; (a ? ExitB : ExitA)(0); return; } if ((a ? B : A) == 0) { if (First == (a ? 1 : 0)) (a ? ExitA : ExitB)(0); First = -1; } }
        /// <summary>
        /// Pending removals are subtracted with a floor of 0, then cleared.
        /// </summary>
        internal void Late() { A = System.Math.Max(0, A - RemoveA); B = System.Math.Max(0, B - RemoveB); RemoveA = RemoveB = 0; }
        /// <summary>
        /// Clears counts, pending removals and First but keeps Transition.
        /// </summary>
        internal void Reset() { A = B = RemoveA = RemoveB = 0; First = -1; }
    }
    /// <summary>
    /// Mask 0 accepts every layer, and an empty Tag accepts every actor.
    /// </summary>
    private sealed class Filter { internal FilterTriggerCollider Native = null!; internal bool Tracked; internal int Mask; internal string? Tag; internal System.Action<int> Enter = null!, Exit = null!; }
    private sealed class Cave
    {
        internal global::Sons.Areas.CaveSystem Native = null!;
        /// <summary>
        /// Forced-exit chain compiled in Build.
        /// </summary>
        internal System.Action<int> ForceExit = null!;
        /// <summary>
        /// Extents currently touching the actor, kept in the order they were added.
        /// </summary>
        internal readonly System.Collections.Generic.List<TriggerProxy> Active = new System.Collections.Generic.List<TriggerProxy>();
        /// <summary>
        /// Frame at which CaveLate re-checks the active extents, or -1 when nothing is pending.
        /// </summary>
        internal int Due = -1;
    }
    /// <summary>
    /// Calls holds enter, exit and stay chains at indices 0, 1 and 2.
    /// </summary>
    private sealed class Proxy { internal TriggerProxy Native = null!; internal bool Block; internal string? Tag; internal System.Action<int>[] Calls = null!; }
    /// <summary>
    /// ReattachEnters counts enter events still to be swallowed after an import.
    /// </summary>
    private sealed class Area { internal LocalPlayerAreaMaskTrigger Native = null!; internal int Count; internal int Previous; internal int ReattachEnters; }
    private sealed class Activation
    {
        /// <summary>
        /// Active mirrors the target's entry in _activeSelf.
        /// </summary>
        internal GameObject Target = null!; internal bool Active;
        internal TheForest.World.WeatherSystemWetnessOverride? Override; internal bool OverrideEnabled;
        /// <summary>
        /// Null when the target contains no weather override.
        /// </summary>
        internal GameObject[]? Ancestors;
    }
}
