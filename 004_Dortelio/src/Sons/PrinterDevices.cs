/*
 * Bridges server commands to the scene's resin printer laptops and their connected printers. It
 * discovers them, captures one by network ID, reads its state into immutable snapshots, and runs
 * recipe selection or print start. Execute publishes a thread-static Invocation while the native
 * call runs, and the internal entry points below consult it, each rechecking actor, world, range
 * and idle state through Invocation.Current. Outbound start-print events are kept in Pending,
 * keyed by native pointer, until they are taken, forgotten, or pruned when the world changes or
 * Bolt stops. Native reads are bracketed by Matches checks, so a snapshot reflects only an
 * unchanged laptop–printer pairing.
 */
using System.Numerics;
using Bolt;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Dortelio.Sons;

/// <summary>
/// Bounded native bridge for discrete printer-laptop devices. Consumers operate on
/// adapter-owned proxies; the Il2CppInterop objects and native attachments remain private.
/// </summary>
public static class PrinterDevices {
    /// <summary>
    /// Compared in squared form by WithinRange: 12 becomes 144, so a device exactly 12 units away
    /// is still in range.
    /// </summary>
    public const float InteractionRange = 12f;
    /// <summary>
    /// Serves three caps: discovery results, the number of pending start-print dispatches, and the
    /// length of recipe names copied by CopyText.
    /// </summary>
    public const int MaximumDevices = 64;
    /// <summary>
    /// TryRead accepts native recipe lists with 1 to 32 entries inclusive and fails on anything
    /// else.
    /// </summary>
    const int MaximumRecipes = 32;
    /// <summary>
    /// Non-null only while Execute runs on this thread. A second Execute on the same thread sees it
    /// and is rejected instead of nesting.
    /// </summary>
    [ThreadStatic] static Invocation? _invocation;
    /// <summary>
    /// Set while Invocation.Current runs. A Current call nested inside the authorization callback
    /// returns false instead of recursing, and an Execute started there is rejected.
    /// </summary>
    [ThreadStatic] static bool _authorizing;
    // Dispatch-thread only; no lock is taken or re-acquired by these adapter methods.
    static readonly Dictionary<nint, PendingDispatch> Pending = [];

    /// <summary>
    /// True only on the thread currently inside Execute, because the backing field is
    /// thread-static.
    /// </summary>
    internal static bool HasActiveInvocation => _invocation != null;
    /// <summary>
    /// Pending is keyed by the native event pointer, so this matches the same native event instance
    /// rather than an equal one.
    /// </summary>
    internal static bool HasPendingDispatch(Bolt.Event? value) => value != null && Pending.ContainsKey(value.Pointer);

    /// <summary>Returns a read-only nearest-first snapshot of attached printers within range.</summary>
    public static bool TryDiscover(WorldRecordContext? world, Vector3 position,
        out IReadOnlyList<PrinterDeviceSnapshot> devices, out string? problem) {
        // Callers get an empty list on every failure path, never a partial one.
        devices = [];
        if (!CheckWorld(world, out problem)) return false;
        if (!Finite(position)) { problem = "Current player position is invalid."; return false; }
        try {
            // FindObjectsOfTypeAll also returns inactive objects, so activity and attachment are
            // filtered later by TryCaptureNative.
            var all = Resources.FindObjectsOfTypeAll<Resin3dPrinterLaptop>();
            // More than 256 candidates fails the whole discovery rather than truncating the scan.
            if (all == null || all.Length > 256) { problem = "Printer discovery exceeds its bounded scene limit."; return false; }
            var values = new List<PrinterDeviceSnapshot>();
            var ids = new HashSet<ulong>();
            foreach (var laptop in all) {
                // Any laptop that fails capture, read or range, or repeats a network ID already
                // seen, is skipped silently; only the first occurrence of an ID is kept.
                if (!TryCaptureNative(world!, laptop, out var handle) ||
                    !TryRead(handle, out var snapshot, out _) ||
                    !WithinRange(position, snapshot!.Position) ||
                    !ids.Add(snapshot.NetworkId)) continue;
                values.Add(snapshot);
            }
            // Orders by squared distance and breaks ties by ascending network ID. For example, two
            // printers both 2 units away with IDs 9 and 3 come out as 3 then 9.
            values.Sort((a, b) => {
                var distance = Vector3.DistanceSquared(position, a.Position)
                    .CompareTo(Vector3.DistanceSquared(position, b.Position));
                return distance == 0 ? a.NetworkId.CompareTo(b.NetworkId) : distance;
            });
            // Truncation happens after sorting, so the nearest 64 devices are the ones kept.
            if (values.Count > MaximumDevices) values.RemoveRange(MaximumDevices, values.Count - MaximumDevices);
            // The world is rechecked after the native scan. A world change during discovery then
            // fails the call instead of returning snapshots tied to a stale world.
            if (!CheckWorld(world, out problem)) return false;
            devices = values.AsReadOnly();
            return true;
        } catch (Exception) { problem = "Native printer discovery is unavailable."; return false; }
    }

    /// <summary>Captures a current native neighborhood by current-world network ID.</summary>
    public static bool TryCapture(WorldRecordContext? world, ulong networkId,
        out PrinterDevice? handle, out PrinterDeviceSnapshot? snapshot, out string? problem) {
        handle = null; snapshot = null;
        if (!CheckWorld(world, out problem)) return false;
        try {
            // ID 0 is never looked up; TryCaptureNative also rejects laptops whose packed ID is 0.
            var entity = networkId == 0 ? null : BoltNetwork.FindEntity(new NetworkId(networkId));
            var laptop = Live(entity) ? entity!.GetComponent<Resin3dPrinterLaptop>() : null;
            // The laptop entity's own ID must equal the requested one, so a component found
            // through a different entity is refused.
            if (!TryCaptureNative(world!, laptop, out var created) || created!.NetworkId != networkId) {
                problem = "That current-world network ID is not an attached printer laptop.";
                return false;
            }
            // The problem text from TryRead is passed through unchanged.
            if (!TryRead(created, out snapshot, out problem)) return false;
            handle = created;
            return true;
        } catch (Exception) {
            problem = "The printer is unavailable.";
            return false;
        }
    }

    /// <summary>Re-reads the exact paired native world, attachments and component values.</summary>
    public static bool TryRead(PrinterDevice? handle, out PrinterDeviceSnapshot? snapshot, out string? problem) {
        // This default covers a null handle. When a handle is present, CheckWorld overwrites the
        // problem text.
        snapshot = null; problem = "The paired printer attachment changed.";
        if (handle == null || !CheckWorld(handle.World, out problem)) return false;
        try {
            var laptop = handle.Laptop;
            var printer = handle.Printer;
            // Verifies the pairing before any component value is read; the same check repeats
            // after reading.
            if (!Matches(handle)) { problem = "The paired printer attachment changed."; return false; }
            var t = laptop.transform.position;
            var position = new Vector3(t.x, t.y, t.z);
            var all = laptop._availableBlueprints;
            var count = all != null ? all.Count : 0;
            var selected = laptop._currentBlueprintIndex;
            // The selected index must lie inside the list. With 3 recipes, an index of 3 or -1
            // fails.
            if (!Finite(position) || count < 1 || count > MaximumRecipes || selected < 0 || selected >= count) {
                problem = "The native printer recipe list is unavailable.";
                return false;
            }
            var recipes = new List<PrinterRecipeSnapshot>(count);
            var ids = new HashSet<int>(count);
            int? selectedId = null;
            for (var i = 0; i < count; i++) {
                var blueprint = all![i];
                // A single invalid or duplicate-ID blueprint fails the whole read instead of being
                // skipped.
                if (!Live(blueprint) || blueprint.Id < 0 || !ids.Add(blueprint.Id) ||
                    blueprint.RequiredResin < 0 || !float.IsFinite(blueprint.TotalPrintTime) ||
                    blueprint.TotalPrintTime < 0f) {
                    problem = "The native printer recipe data is invalid."; return false;
                }
                // Taken from the raw index even when the game-mode filter below drops that recipe.
                // SelectedRecipeId can therefore be absent from Recipes, and Ready then refuses
                // PrintStart.
                if (i == selected) selectedId = blueprint.Id;
                // Only recipes valid for the current game mode are exposed, and Ready accepts only
                // exposed IDs.
                if (laptop.IsValidBlueprintForGameMode(i))
                    recipes.Add(new(blueprint.Id, CopyText(blueprint.Name), blueprint.RequiredResin,
                        blueprint.TotalPrintTime));
            }
            var resin = printer.CurrentResinVolume;
            var capacity = printer.MaxResinVolume;
            // Resin must be finite and non-negative, and capacity must be at least the current
            // resin.
            if (!float.IsFinite(resin) || resin < 0 || !float.IsFinite(capacity) || capacity < resin) {
                problem = "The native printer resin state is unavailable."; return false;
            }
            var printing = printer.IsPrinting;
            var paused = printer.IsPaused;
            // Progress is read only while printing or paused. Otherwise it is NaN, and NaN, like
            // any non-finite native value, becomes null in the snapshot.
            var progress = printing || paused ? printer.PrintJobPercentComplete : float.NaN;
            var plate = printer.HasCompletedPrintsOnTheBed;
            var busy = laptop._isBusy;
            // The server counts as owner only when it owns both the laptop and the printer entity.
            var owned = handle.LaptopEntity.isOwner && handle.PrinterEntity.isOwner;
            // The null-forgiving Value is safe: selected is in range, so the loop either set
            // selectedId or returned. IsIdle requires not busy, not printing, not paused, an empty
            // bed and the Idle native state.
            snapshot = new(handle.World, handle.NetworkId, position, selectedId!.Value, recipes.AsReadOnly(),
                resin, capacity, printing, paused, plate, busy,
                !busy && !printing && !paused && !plate && laptop._printerState == PrinterState.Idle,
                float.IsFinite(progress) ? progress : null, owned);
            // Rechecked after reading. A world switch or attachment change during the read
            // discards the snapshot instead of returning mixed state.
            if (!CheckWorld(handle.World, out problem)) { snapshot = null; return false; }
            if (!Matches(handle)) { snapshot = null; problem = "The paired printer attachment changed."; return false; }
            return true;
        } catch (Exception) { snapshot = null; problem = "Native printer state is unavailable."; return false; }
    }

    /// <summary>Validates the server-owned device, range and recipe immediately before interception.</summary>
    public static PrinterDeviceReceipt Execute(PrinterDevice? device, PlayerHandle? player,
        ServerSession? session, HostPlayer? host, PrinterOperation operation, int? recipeId, Func<bool>? stillAuthorized) {
        // Rejects nested calls, calls made during an authorization check, a missing callback, and
        // any operation other than the two supported ones.
        if (_invocation != null || _authorizing || stillAuthorized == null ||
            (operation != PrinterOperation.RecipeSelection && operation != PrinterOperation.PrintStart))
            return Rejected("Printer command context is unavailable.");
        // A null device is not rejected here. Current's TryRead fails for it, so it is rejected
        // just below with the generic message.
        var invocation = new Invocation(device!, player, session, host, operation, recipeId, stillAuthorized);
        // Records whether the native call was reached. An exception after that point reports
        // unknown effects rather than a rejection.
        var sent = false;
        _invocation = invocation;
        try {
            string? problem = null;
            // Stale entries are pruned before counting, so dispatches from a previous world do not
            // block new prints.
            PruneDispatches();
            // Only PrintStart is throttled by the pending-dispatch limit; recipe selection does
            // not create dispatch entries.
            if (operation == PrinterOperation.PrintStart && Pending.Count >= MaximumDevices)
                return Rejected("Printer propagation is still pending; no further print was started.");
            if (!invocation.Current(out var current) || !Ready(current!, operation, recipeId, out problem))
                return Rejected(problem ?? "Player, printer, range or permission changed.");
            // The request passed here carries no routing targets, because no event exists yet.
            if (!ServerPrinters.AuthorizeDeviceCommand(invocation.Request(null)))
                return Rejected("An installed printer policy rejected the command.");
            // State is verified again after the policy returns, so a change during the policy call
            // is caught before the native call is made.
            if (!invocation.Current(out current) || !Ready(current!, operation, recipeId, out problem))
                return Rejected(problem ?? "Player, printer, range or permission changed.");
            // Set before the native call, so an exception thrown from inside it is reported as
            // Queued with unknown effects.
            sent = true;
            // recipeId is non-null here. A null ID maps to -1 in Ready, and because recipe IDs are
            // non-negative it never matches, so the call is rejected earlier.
            if (operation == PrinterOperation.RecipeSelection) device!.Laptop.SetCurrentBlueprintIdRemotely(recipeId!.Value);
            else device!.Laptop.StartPrint(true);
            // Reads state back immediately. NativeObserved is returned only when the selected ID
            // now matches, or the printer is printing or paused.
            if (TryRead(device, out var observed, out _)) {
                var observable = operation == PrinterOperation.RecipeSelection
                    ? observed!.SelectedRecipeId == recipeId
                    : observed!.IsPrinting || observed.IsPaused;
                if (observable)
                    return new(PrinterDeviceReceiptStatus.NativeObserved,
                        operation == PrinterOperation.RecipeSelection
                            ? "Native recipe selection observed; peer delivery is unconfirmed."
                            : "Native print activity observed; resin debit, peer delivery and production completion are unconfirmed.",
                        observed);
            }
            // Rejected is set by the internal checks that run during the native call. Otherwise
            // the call counts as queued, and the last snapshot (possibly null) is attached.
            return invocation.Rejected
                ? Rejected("A native printer boundary rejected the command; no completed job is asserted.")
                : new(PrinterDeviceReceiptStatus.Queued,
                    "Native invocation returned; the requested state has not been observed. Read status before retrying.",
                    observed);
        } catch (Exception) {
            return sent
                ? new(PrinterDeviceReceiptStatus.Queued,
                    "Native invocation did not return cleanly; its effects are unknown. Read status before retrying.",
                    null)
                : Rejected("Printer command validation is unavailable.");
        } finally { _invocation = null; }
    }

    /// <summary>
    /// Requires server ownership of both components and an idle printer. The chosen recipe must
    /// also appear in the exposed list. For PrintStart, resin must cover the recipe: 10 resin
    /// against a requirement of 12 fails.
    /// </summary>
    static bool Ready(PrinterDeviceSnapshot snapshot, PrinterOperation operation, int? recipeId, out string? problem) {
        problem = null;
        if (snapshot == null || !snapshot.IsServerOwned) problem = "The server does not own both native printer components.";
        else if (!snapshot.IsIdle) problem = "Printer is busy, printing, paused, or has prints on its bed.";
        else {
            // PrintStart always uses the currently selected recipe and ignores recipeId.
            // RecipeSelection with a null recipeId uses -1, which matches nothing.
            var id = operation == PrinterOperation.PrintStart ? snapshot.SelectedRecipeId : recipeId ?? -1;
            PrinterRecipeSnapshot? selected = null;
            foreach (var recipe in snapshot.Recipes) if (recipe.Id == id) { selected = recipe; break; }
            if (selected == null) problem = "Choose a recipe ID shown in this printer's status.";
            else if (operation == PrinterOperation.PrintStart && snapshot.Resin < selected.RequiredResin)
                problem = "The printer does not contain enough resin for its selected recipe.";
        }
        return problem == null;
    }

    /// <summary>
    /// Returns false when no invocation is active, or when the laptop or operation differs, so the
    /// caller handles it as unrelated. Returns true when it belongs to the active invocation;
    /// request stays null and the invocation is marked rejected if the recheck fails.
    /// </summary>
    internal static bool TryReadInvocation(Resin3dPrinterLaptop laptop, PrinterOperation operation,
        out PrinterRequest? request) {
        request = null;
        var invocation = _invocation;
        if (invocation == null || laptop.Pointer != invocation.Device.Laptop.Pointer ||
            operation != invocation.Operation) return false;
        if (invocation.Current(out var snapshot) && Ready(snapshot!, operation, invocation.RecipeId, out _))
            request = invocation.Request(null);
        else invocation.Rejected = true;
        return true;
    }

    /// <summary>
    /// Passes only when approval was given, state still checks out and, for PrintStart, the pending
    /// limit has room. Any failure marks the invocation rejected.
    /// </summary>
    internal static bool FinishInvocationAuthorization(bool approved) {
        var invocation = _invocation;
        var result = approved && invocation != null && invocation.Current(out var snapshot) &&
            Ready(snapshot!, invocation.Operation, invocation.RecipeId, out _) &&
            (invocation.Operation != PrinterOperation.PrintStart || Pending.Count < MaximumDevices);
        if (!result && invocation != null) invocation.Rejected = true;
        return result;
    }

    /// <summary>
    /// Returns true to let unrelated events through, including any event sent outside a PrintStart
    /// invocation. Returns false to block a start-print event when one was already recorded for
    /// this invocation, when the pending limit is full, or when inspection throws.
    /// </summary>
    internal static bool ObserveSend(Bolt.Event? value) {
        var invocation = _invocation;
        if (invocation == null || value == null || invocation.Operation != PrinterOperation.PrintStart) return true;
        try {
            // Only start-print events aimed at this device's network ID, with exactly the Targets
            // value 4 and a null RaisedBy, are tracked. Other events pass unrecorded.
            if (value.TryCast<Resin3dPrinterStartPrintEvent>() is not { } start ||
                start.GetTargetNetworkIdValue().PackedValue != invocation.Device.NetworkId ||
                value.Targets != 4 || value.RaisedBy != null) return true;
            PruneDispatches();
            // At most one event is recorded per invocation. A second matching send is blocked and
            // the invocation is marked rejected.
            if (invocation.Sent || Pending.Count >= MaximumDevices) { invocation.Rejected = true; return false; }
            invocation.Sent = true;
            Pending.Add(value.Pointer, new(value, invocation));
        } catch (Exception) { invocation.Rejected = true; return false; }
        return true;
    }

    /// <summary>
    /// Removes the entry whether or not it still qualifies. Returns true whenever an entry existed,
    /// even if the checks fail or throw and request stays null, so callers must test request as
    /// well as the result.
    /// </summary>
    internal static bool TryTakeDispatch(Bolt.Event value, out PrinterRequest? request, out Func<bool>? stillAuthorized) {
        request = null; stillAuthorized = null;
        if (!Pending.Remove(value.Pointer, out var pending)) return false;
        try {
            if (value.TryCast<Resin3dPrinterStartPrintEvent>() is { } start && value.RaisedBy == null &&
                value.Targets == 4 &&
                start.GetTargetNetworkIdValue().PackedValue == pending.Invocation.Device.NetworkId &&
                pending.StillAuthorized()) {
                // Unlike the pre-send request, this one carries the event's routing targets.
                request = pending.Invocation.Request(value.Targets);
                stillAuthorized = pending.StillAuthorized;
            }
        } catch (Exception) { }
        return true;
    }

    /// <summary>
    /// Safe to call with null or with an event that was never recorded.
    /// </summary>
    internal static void ForgetDispatch(Bolt.Event? value) { if (value != null) Pending.Remove(value.Pointer); }

    /// <summary>
    /// Drops every entry while Bolt is not running. Otherwise it drops only entries whose device
    /// world is no longer current.
    /// </summary>
    static void PruneDispatches() {
        if (Pending.Count == 0) return;
        var running = BoltNetwork.isRunning;
        List<nint>? stale = null;
        foreach (var pending in Pending)
            if (!running || !pending.Value.Invocation.Device.World.IsCurrent) (stale ??= []).Add(pending.Key);
        if (stale != null) foreach (var key in stale) Pending.Remove(key);
    }

    /// <summary>
    /// Requires an active laptop and printer that reference each other. Both entities must be
    /// attached with native attachments, and the laptop ID must be non-zero.
    /// </summary>
    static bool TryCaptureNative(WorldRecordContext world, Resin3dPrinterLaptop? laptop, out PrinterDevice? handle) {
        handle = null;
        if (!Live(laptop) || !laptop!.isActiveAndEnabled || !laptop.gameObject.activeInHierarchy) return false;
        var printer = laptop._connectedPrinter;
        if (!Live(printer) || !printer!.isActiveAndEnabled || !printer.gameObject.activeInHierarchy ||
            !Live(printer._connectedLaptop) || printer._connectedLaptop.Pointer != laptop.Pointer) return false;
        var laptopEntity = laptop.entity; var printerEntity = printer.entity;
        if (!Live(laptopEntity) || !laptopEntity.isAttached || laptopEntity.networkId.PackedValue == 0 ||
            !Live(printerEntity) || !printerEntity.isAttached || laptopEntity._entity == null || printerEntity._entity == null) return false;
        handle = new(world, laptop, printer, laptopEntity, printerEntity);
        // The handle is built from current values and then checked once through the same Matches
        // used on every later read.
        return Matches(handle);
    }

    /// <summary>
    /// Confirms that both objects are alive and active and still point at each other. It also
    /// confirms each entity still has the attachment and network ID recorded when the handle was
    /// captured.
    /// </summary>
    static bool Matches(PrinterDevice handle) {
        var laptop = handle.Laptop; var printer = handle.Printer;
        return Live(laptop) && Live(printer) && laptop.isActiveAndEnabled && printer.isActiveAndEnabled &&
            laptop.gameObject.activeInHierarchy && printer.gameObject.activeInHierarchy &&
            Live(laptop._connectedPrinter) && laptop._connectedPrinter.Pointer == printer.Pointer &&
            Live(printer._connectedLaptop) && printer._connectedLaptop.Pointer == laptop.Pointer &&
            SameAttachment(laptop.entity, handle.LaptopEntity, handle.LaptopAttachment, handle.NetworkId) &&
            SameAttachment(printer.entity, handle.PrinterEntity, handle.PrinterAttachment, handle.PrinterNetworkId);
    }

    /// <summary>
    /// Fails if the component now has a different entity, is detached, or has a collected or
    /// different native attachment. It also fails if the network ID changed since capture.
    /// </summary>
    static bool SameAttachment(BoltEntity? current, BoltEntity expected, Bolt.Entity attachment, ulong id) {
        return Live(current) && Live(expected) && current!.Pointer == expected.Pointer && current.isAttached &&
            attachment != null && !attachment.WasCollected && current._entity != null &&
            !current._entity.WasCollected && current._entity.Pointer == attachment.Pointer &&
            current.networkId.PackedValue == id;
    }

    /// <summary>
    /// The expected context must be the same instance as the current world record and must still
    /// report itself current. The lookup status is included in the problem text.
    /// </summary>
    static bool CheckWorld(WorldRecordContext? expected, out string? problem) {
        bool current = WorldRecords.TryGetCurrent(out var world, out var status) &&
            expected != null && ReferenceEquals(world, expected) && expected.IsCurrent;
        // Problem is null on success; callers only read it after a false result.
        problem = current ? null! : "The server world is unavailable or changed (" + status + ").";
        return current;
    }

    /// <summary>
    /// Any non-finite coordinate on either side returns false instead of comparing NaN or infinite
    /// distances.
    /// </summary>
    public static bool WithinRange(Vector3 player, Vector3 device) {
        if (!Finite(player) || !Finite(device)) return false;
        const float squaredRange = InteractionRange * InteractionRange;
        return Vector3.DistanceSquared(player, device) <= squaredRange;
    }
    static bool Finite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    /// <summary>
    /// Checks for a null reference, a collected native wrapper, and Unity's destroyed-object
    /// boolean conversion.
    /// </summary>
    static bool Live(UnityEngine.Object? value) => value != null && !value.WasCollected && value;
    /// <summary>
    /// Blank names become a fixed label. Longer names are cut to 64 characters, so a 70-character
    /// name keeps its first 64.
    /// </summary>
    static string CopyText(string? text) {
        text = !string.IsNullOrWhiteSpace(text) ? text! : "Printer recipe";
        return text.Length <= MaximumDevices ? text : text[..MaximumDevices];
    }
    static PrinterDeviceReceipt Rejected(string detail) =>
        new(PrinterDeviceReceiptStatus.Rejected, detail, null);

    /// <summary>
    /// Holds one Execute call's actor, target and operation. It also carries the Rejected and Sent
    /// flags that the internal entry points update during the native call.
    /// </summary>
    sealed class Invocation(PrinterDevice device, PlayerHandle? player, ServerSession? session,
        HostPlayer? host, PrinterOperation operation, int? recipeId, Func<bool> authorized) {
        internal readonly PrinterDevice Device = device;
        readonly PlayerHandle? _player = player;
        readonly ServerSession? _session = session;
        readonly HostPlayer? _host = host;
        internal readonly PrinterOperation Operation = operation;
        internal readonly int? RecipeId = recipeId;
        readonly Func<bool> _authorized = authorized;
        internal bool Rejected;
        internal bool Sent;

        internal bool Current(out PrinterDeviceSnapshot? snapshot) {
            snapshot = null;
            if (_authorizing) return false;
            _authorizing = true;
            try {
                // Actor currency is checked on both sides of the external authorization callback,
                // so a session or host change during the callback fails the check. The player's
                // bound position must then be within range of the freshly read printer.
                return ActorCurrent() && _authorized() && ActorCurrent() &&
                    PrinterDevices.TryRead(Device, out snapshot, out _) &&
                    ServerWorld.TryReadPlayerBinding(_player!, out var binding, out _) &&
                    PrinterDevices.WithinRange(binding!.Position, snapshot!.Position);
            } finally { _authorizing = false; }
        }
        /// <summary>
        /// Two actor modes. With no host, the player must be a remote player from this current
        /// session. With a host, there must be no session, and the player must be the host's local
        /// player.
        /// </summary>
        bool ActorCurrent() => _player != null && (_host == null
            ? _session != null && _session.IsCurrent && !_player.IsLocalPlayer && ReferenceEquals(_player.SourceSession, _session)
            : _session == null && _host.IsCurrent && _player.IsLocalPlayer);
        /// <summary>
        /// ReceivedAt is stamped when the request is built, not when the command originally
        /// arrived.
        /// </summary>
        internal PrinterRequest Request(int? routing) => new(Operation, PrinterOrigin.DeviceCommand, _session,
            Device.NetworkId, RecipeId, routing, DateTimeOffset.UtcNow, _host);
    }

    /// <summary>
    /// Keeps a recorded start-print event valid for 5,000 ms from recording; the deadline is
    /// checked before and after the state recheck.
    /// </summary>
    sealed class PendingDispatch(Bolt.Event value, Invocation invocation) {
        internal readonly Bolt.Event Event = value;
        internal readonly Invocation Invocation = invocation;
        readonly long _expiresAt = Environment.TickCount64 + 5_000;
        internal bool StillAuthorized() => Environment.TickCount64 <= _expiresAt && Invocation.Current(out var snapshot) &&
            snapshot is not null && snapshot.IsServerOwned && Environment.TickCount64 <= _expiresAt;
    }
}

/// <summary>Native laptop and printer attachment context for one authoritative printer.</summary>
public sealed class PrinterDevice {
    /// <summary>
    /// Attachments and network IDs are copied at capture, so Matches can later detect a replaced
    /// entity or attachment.
    /// </summary>
    internal PrinterDevice(WorldRecordContext world, Resin3dPrinterLaptop laptop, Resin3dPrinter printer,
        BoltEntity laptopEntity, BoltEntity printerEntity) { World = world; Laptop = laptop; Printer = printer;
        LaptopEntity = laptopEntity; PrinterEntity = printerEntity; LaptopAttachment = laptopEntity._entity;
        PrinterAttachment = printerEntity._entity; NetworkId = laptopEntity.networkId.PackedValue;
        PrinterNetworkId = printerEntity.networkId.PackedValue; }
    public WorldRecordContext World { get; }
    public ulong NetworkId { get; }
    internal ulong PrinterNetworkId { get; }
    internal Resin3dPrinterLaptop Laptop { get; }
    internal Resin3dPrinter Printer { get; }
    internal BoltEntity LaptopEntity { get; }
    internal BoltEntity PrinterEntity { get; }
    internal Bolt.Entity LaptopAttachment { get; }
    internal Bolt.Entity PrinterAttachment { get; }
}

/// <summary>Read-only printer state. Print progress is null when no print job is active.</summary>
public sealed class PrinterDeviceSnapshot {
    /// <summary>
    /// Values are fixed at construction; reading again requires another TryRead.
    /// </summary>
    internal PrinterDeviceSnapshot(WorldRecordContext world, ulong networkId, Vector3 position,
        int selectedRecipe, IReadOnlyList<PrinterRecipeSnapshot> recipes, float resin, float capacity, bool printing,
        bool paused, bool plate, bool busy, bool idle, float? progress, bool owned) {
        World = world; NetworkId = networkId; Position = position; SelectedRecipeId = selectedRecipe;
        Recipes = recipes; Resin = resin; ResinCapacity = capacity; IsPrinting = printing; IsPaused = paused;
        HasCompletedPrintsOnBed = plate; IsBusy = busy; IsIdle = idle; PrintProgress = progress; IsServerOwned = owned;
    }
    public string DeviceType => "Resin3dPrinter";
    public WorldRecordContext World { get; }
    public ulong NetworkId { get; }
    public Vector3 Position { get; }
    public int SelectedRecipeId { get; }
    public IReadOnlyList<PrinterRecipeSnapshot> Recipes { get; }
    public float Resin { get; }
    public float ResinCapacity { get; }
    public bool IsPrinting { get; }
    public bool IsPaused { get; }
    public bool HasCompletedPrintsOnBed { get; }
    public bool IsBusy { get; }
    public bool IsIdle { get; }
    public float? PrintProgress { get; }
    public bool IsServerOwned { get; }
    /// <summary>
    /// Stamped when the snapshot object is created, after the native values were read.
    /// </summary>
    public DateTimeOffset ObservedAt { get; } = DateTimeOffset.UtcNow;
}
/// <summary>
/// Copied recipe data. The name is already defaulted and truncated by CopyText.
/// </summary>
public sealed class PrinterRecipeSnapshot {
    internal PrinterRecipeSnapshot(int id, string name, int resin, float seconds) {
        Id = id; Name = name; RequiredResin = resin; PrintSeconds = seconds;
    }
    public int Id { get; } public string Name { get; }
    public int RequiredResin { get; } public float PrintSeconds { get; }
}
/// <summary>
/// Observed is null for rejections and for native calls that threw.
/// </summary>
public sealed class PrinterDeviceReceipt {
    internal PrinterDeviceReceipt(PrinterDeviceReceiptStatus status, string detail,
        PrinterDeviceSnapshot? observed) { Status = status; Detail = detail; Observed = observed; }
    public PrinterDeviceReceiptStatus Status { get; }
    public string Detail { get; }
    public PrinterDeviceSnapshot? Observed { get; }
}
public sealed class ServerPrinterState {
    internal ServerPrinterState(PrinterHookStatus status, string detail) { Status = status; Detail = detail; }
    public PrinterHookStatus Status { get; }
    public string Detail { get; }
}
/// <summary>
/// Carries one command through policy checks. Decisions are accepted only on the thread that
/// created it, and only until Close.
/// </summary>
public sealed class PrinterRequest {
    bool _rejected;
    /// <summary>
    /// Captured at construction; Reject compares the caller's thread against it.
    /// </summary>
    readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    bool _acceptingDecisions = true;
    internal PrinterRequest(PrinterOperation operation, PrinterOrigin origin,
        ServerSession? sourceSession, ulong targetNetworkId, int? requestedRecipeId, int? routingTargets,
        DateTimeOffset receivedAt, HostPlayer? sourceHostPlayer = null) {
        Operation = operation; Origin = origin; SourceSession = sourceSession; SourceHostPlayer = sourceHostPlayer;
        RequestedTargetNetworkId = targetNetworkId; RequestedRecipeId = requestedRecipeId;
        RoutingTargets = routingTargets; ReceivedAt = receivedAt;
    }
    public PrinterOperation Operation { get; }
    public PrinterOrigin Origin { get; }
    public ServerSession? SourceSession { get; }
    public HostPlayer? SourceHostPlayer { get; }
    public ulong RequestedTargetNetworkId { get; }
    public int? RequestedRecipeId { get; }
    public int? RoutingTargets { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected);
    /// <summary>
    /// Returns false on another thread or after Close. Calling it again while still open just
    /// returns true again.
    /// </summary>
    public bool Reject() {
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions) return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }
    /// <summary>
    /// After this, Reject always fails and IsRejected keeps its last value.
    /// </summary>
    internal void Close() => _acceptingDecisions = false;
}
