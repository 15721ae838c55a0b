/*
 * Carries one armour calculation between a server-side route and a source-side route bound to the
 * same bridge, using datagrams. The server captures the calculation as a Command and sends it in
 * fragments, resending every quarter second. The source reassembles and verifies it, runs the
 * native effects and answers Applied. The server then acknowledges inventory, settles and sends
 * Commit; the source completes and answers Completed, and only then does the server expose the
 * settlement. State belongs to the creating thread and advances only through repeated TryPump
 * calls, since Receive only records frames. A failure is sticky: accepted work stays retained with
 * its owners and the route answers Unconfirmed.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Bolt;
namespace Dortelio.Sons;

/// <summary>
/// Bounded command/effect/publication transport for one replacement-bound armour calculation.
/// </summary>
internal sealed class PlayerArmourRoute : IDisposable
{
    /// <summary>
    /// Allows one route per bridge. The weak table lets an entry go with its bridge, and this class
    /// never removes entries, so a bridge gets at most one route over its lifetime, even after
    /// Dispose.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerBridge, PlayerArmourRoute> Used = new();
    /// <summary>
    /// Retry interval in Stopwatch ticks, a quarter second. For example, a frequency of 10,000,000
    /// gives 2,500,000 ticks; Math.Max keeps it at least one tick.
    /// </summary>
    private static readonly long RetryTicks = Math.Max(1, Stopwatch.Frequency / 4);
    private readonly PlayerBridge _bridge;
    private readonly PlayerArmourAuthority? _server;
    private readonly PlayerInventoryAuthority? _inventory;
    private readonly PlayerArmourSource? _source;
    /// <summary>
    /// Carried in every Ready frame, and a decoded command's ArmourFingerprint must equal it before
    /// the source accepts the command.
    /// </summary>
    private readonly string _baselineFingerprint;
    /// <summary>
    /// Only this thread may dispatch, pump, receive or dispose; calls from other threads return
    /// false, are ignored or throw.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// On the server this is the dispatched command until Completed arrives; on the source it is
    /// the decoded command until it completes.
    /// </summary>
    private Command? _command;
    /// <summary>
    /// Keeps the finished command so the source can re-acknowledge repeated frames for it, and so
    /// the server can match TryReadSettlement against it.
    /// </summary>
    private Command? _completed;
    private PlayerArmourAuthority.ArmourSettlement? _settlement;
    private PlayerArmourAuthority.ArmourSettlement? _completedSettlement;
    /// <summary>
    /// Header of the first fragment of the command being reassembled; later fragments must carry
    /// the same identity and total.
    /// </summary>
    private Frame _assembling;
    private byte[]? _assembly;
    private bool[]? _fragments;
    private int _receivedFragments;
    /// <summary>
    /// Byte offset of the next fragment to send, so a send stopped by a full window resumes at that
    /// fragment.
    /// </summary>
    private int _sendOffset;
    private bool _peerReady;
    private bool _applied;
    private bool _committed;
    private bool _completedAckDue;
    private bool _registered;
    /// <summary>
    /// Guards TryPump against re-entry; ConfirmsSourceEffects also requires it.
    /// </summary>
    private bool _pumping;
    /// <summary>
    /// Timestamp of the last resend; zero forces a send on the next pump.
    /// </summary>
    private long _sent;
    internal bool IsDisposed { get; private set; }
    internal string? FailureReason { get; private set; }
    /// <summary>
    /// True while a command is held, a reassembly is partial, a Completed acknowledgement is owed,
    /// or the source still holds work. Dispatch is refused and Dispose fails the route while it is
    /// true.
    /// </summary>
    internal bool HasPendingCustody => _command != null || _assembly != null || _completedAckDue || (_source?.HasPendingCustody ?? false);
    internal bool IsPeerPrepared => _peerReady && !IsDisposed && FailureReason == null;

    /// <summary>
    /// The factories set either the server and inventory pair or the source, never both, and later
    /// code branches on `_server != null`.
    /// </summary>
    private PlayerArmourRoute(PlayerBridge bridge, PlayerArmourAuthority? server, PlayerInventoryAuthority? inventory, PlayerArmourSource? source, string fingerprint)
    {
        _bridge = bridge;
        _server = server;
        _inventory = inventory;
        _source = source;
        _baselineFingerprint = fingerprint;
    }

    /// <summary>
    /// Prepares the server end. The bridge must be a live, inactive server bridge, both owners must
    /// match the prepared route, and the bridge must not already have a route.
    /// </summary>
    internal static bool TryPrepareServer(PlayerBridge bridge, PlayerArmourAuthority? armour, PlayerInventoryAuthority? inventory, out PlayerArmourRoute? route, out string detail)
    {
        route = null;
        detail = "Armour route requires this inactive bridge's exact approved armour/inventory owners.";
        if (bridge?.IsServer != true || bridge.IsDisposed || bridge.IsGameplayActive || armour == null || inventory == null ||
            !armour.MatchesPreparedRoute(bridge, inventory) || Used.TryGetValue(bridge, out _)) return false;
        var value = new PlayerArmourRoute(bridge, armour, inventory, null, armour.AcceptedBaselineFingerprint);
        // Binds before Register, so a refused bind leaves no table entry and no event
        // subscriptions.
        if (!inventory.TryBindArmourRoute(value, bridge)) return false;
        value.Register(); route = value; detail = "Server armour command/receipt route prepared without consuming combat ingress."; return true;
    }

    /// <summary>
    /// Prepares the source end from the retained local snapshot. The route takes the snapshot's
    /// fingerprint as its baseline.
    /// </summary>
    internal static bool TryPrepareSource(PlayerBridge bridge, PlayerInventoryEnforcement? inventory, PlayerArmourAuthority.Snapshot snapshot, out PlayerArmourRoute? route, out string detail)
    {
        route = null;
        detail = "Armour source requires the retained local capture, not a decoded observation.";
        if (bridge == null || Used.TryGetValue(bridge, out _)) return false;
        bool ready = PlayerArmourSource.TryPrepare(bridge, inventory, snapshot, out var value, out detail);
        if (value == null) return false;
        // A source that exists but is not ready still comes back to the caller, unregistered and
        // with false, so the caller can read it or dispose it.
        var actor = new PlayerArmourRoute(bridge, null, null, value, snapshot.Fingerprint); route = actor; if (!ready) return false;
        actor.Register(); return true;
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws if the bridge already has an entry. After this the route
    /// hears every datagram, filters them itself, and disposes itself when the bridge retires.
    /// </summary>
    private void Register()
    {
        Used.Add(_bridge, this);
        Datagrams.Received += Receive;
        _bridge.Retired += Dispose;
        _registered = true;
    }

    /// <summary>
    /// Starts a server exchange for one calculation. It needs a Ready from the peer, active
    /// gameplay, an idle route and a calculation owned by this route's armour authority.
    /// </summary>
    internal bool TryDispatch(PlayerArmourAuthority.Calculation? calculation, out string detail)
    {
        detail = FailureReason ?? "Armour dispatch awaits a prepared peer and idle exact owners.";
        if (_server == null || IsDisposed || FailureReason != null || _pumping || !_peerReady || !_bridge.IsGameplayActive ||
            Environment.CurrentManagedThreadId != _thread || HasPendingCustody || calculation == null || !ReferenceEquals(calculation.Owner, _server)) return false;
        try
        {
            RequireCurrent();
            // Captures before reserving, so an oversized command throws while nothing is reserved
            // and Fail has no command to retain.
            var captured = Command.Capture(calculation);
            if (!_server.TryReserveArmour(calculation, out detail)) return false;
            // Stores the command before marking the inventory. If the mark fails or names a
            // different fingerprint, Fail then sees `_command` and hands the calculation to the
            // inventory as unconfirmed.
            _command = captured; _applied = _committed = false; _settlement = null; _sendOffset = 0; _sent = 0;
            if (!_inventory!.TryBeginArmourSource(calculation, out var marked, out detail) || marked != captured.Fingerprint)
                throw new InvalidOperationException("Exact armour source dispatch could not be marked.");
            detail = "Armour custody reserved and exact source command retained; native and publication receipts are pending."; return true;
        }
        catch (Exception exception) { Fail(exception.Message); detail = FailureReason!; return false; }
    }

    /// <summary>
    /// Holds only while TryPump runs on this thread, after the source's Applied receipt, and only
    /// for the very calculation object and fingerprint held now.
    /// </summary>
    internal bool ConfirmsSourceEffects(PlayerInventoryAuthority inventory, PlayerArmourAuthority.Calculation calculation, string fingerprint) =>
        Environment.CurrentManagedThreadId == _thread && !IsDisposed && FailureReason == null && _pumping &&
        ReferenceEquals(inventory, _inventory) && _applied && _command != null && ReferenceEquals(_command.Numbers, calculation) && _command.Fingerprint == fingerprint;

    /// <summary>
    /// Returns the settlement only after Completed has moved the command to `_completed`, and only
    /// for that same calculation object.
    /// </summary>
    internal bool TryReadSettlement(PlayerArmourAuthority.Calculation calculation, out PlayerArmourAuthority.ArmourSettlement? settlement)
    {
        settlement = null;
        if (_server == null || IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            !_bridge.IsGameplayActive || !ReferenceEquals(_completed?.Numbers, calculation)) return false;
        // RequireCurrent throws if the bridge, peer or owners retired; the catch turns that into a
        // route failure.
        try { RequireCurrent(); settlement = _completedSettlement; return settlement != null; }
        catch (Exception exception) { Fail(exception.Message); return false; }
    }

    /// <summary>
    /// Advances the exchange one step and does any due sends. It returns true while the exchange is
    /// healthy, even if it is still waiting.
    /// </summary>
    internal bool TryPump(out string detail)
    {
        detail = FailureReason ?? "Armour transport awaits activation.";
        // Pumping is skipped inside Unity's fixed-timestep phase and while another pump is
        // running.
        if (IsDisposed || _pumping || Environment.CurrentManagedThreadId != _thread || !_bridge.IsGameplayActive || UnityEngine.Time.inFixedTimeStep) return false;
        _pumping = true;
        try
        {
            RequireTransport();
            // A failed route holding a command tells the peer Unconfirmed on every pump, without
            // the retry timer, and makes no other progress.
            if (FailureReason != null)
            {
                if (_command != null)
                {
                    var frame = Frame.For(Message.Unconfirmed, _command);
                    Send(frame.Write());
                }
                return false;
            }
            RequireCurrent();
            if (_server != null)
            {
                if (_command == null) { detail = "Armour route is idle; no hit was consumed."; return true; }
                // Settles once after Applied: inventory acknowledgement first, then armour
                // settlement. A refusal at either step throws and fails the route with the command
                // retained.
                if (_applied && !_committed)
                {
                    if (!_inventory!.TryAcknowledgeArmourSource(this, _bridge.Peer, _command.Numbers.Transaction, _command.Fingerprint, out detail))
                        throw new InvalidOperationException(detail);
                    if (!_server.TrySettleArmour(_command.Numbers, out _settlement, out detail)) throw new InvalidOperationException(detail);
                    // Zeroing `_sent` sends Commit on this same pass instead of waiting out the
                    // interval.
                    _committed = true; _sent = 0;
                }
                if (Due())
                {
                    // After commit, Commit is resent each interval until Completed arrives; before
                    // that the full command is resent.
                    if (_committed)
                    {
                        var commit = Frame.For(Message.Commit, _command);
                        if (Send(commit.Write())) _sent = Stopwatch.GetTimestamp();
                    }
                    else SendCommand();
                }
            }
            else
            {
                if (_command != null)
                {
                    // Starts the native effects once per command. A source that reports failure
                    // stops the route at once.
                    if (!_source!.HasPendingCustody && !_applied)
                    {
                        _source.TryBegin(_command, out detail);
                        if (_source.FailureReason != null) throw new InvalidOperationException(_source.FailureReason);
                    }
                    // Polls each pump until the source confirms its effects.
                    if (_source!.HasPendingCustody && !_applied) _applied = _source.TryConfirmEffects(_command, out detail);
                    // Completes only after both the local effects and the server's Commit. The
                    // command then moves to `_completed`, and a Completed acknowledgement is
                    // queued.
                    if (_committed && _applied && _source.TryComplete(_command, out detail))
                    { _completed = _command; _command = null; _completedAckDue = true; _sent = 0; }
                    if (_source.FailureReason != null) throw new InvalidOperationException(_source.FailureReason);
                    // Applied is repeated each interval until Commit arrives and completion clears
                    // `_command`.
                    if (_command != null && _applied && Due())
                    {
                        var receipt = Frame.For(Message.Applied, _command);
                        if (Send(receipt.Write())) _sent = Stopwatch.GetTimestamp();
                    }
                }
                if (_completedAckDue)
                {
                    var frame = Frame.For(Message.Completed, _completed!);
                    // The acknowledgement is sent once it is queued. A repeated Command or Commit
                    // for the finished command re-arms it in Receive.
                    if (Send(frame.Write())) _completedAckDue = false;
                }
                // Ready is announced only while the source has neither a command nor a finished
                // one, repeating each interval until the server dispatches.
                if (_command == null && _completed == null && Due())
                {
                    var ready = ReadyFrame;
                    if (Send(ready.Write())) _sent = Stopwatch.GetTimestamp();
                }
            }
            detail = "Armour delivery retained; only native effects and exact final publication release this stage."; return true;
        }
        catch (Exception exception) { Fail(exception.Message); detail = FailureReason!; return false; }
        finally { _pumping = false; }
    }

    /// <summary>
    /// Ready uses zero transaction and revision and the baseline fingerprint. The server compares
    /// whole frames, so a differing baseline is never taken as ready.
    /// </summary>
    private Frame ReadyFrame => new(Message.Ready, _bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, 0, 0, _baselineFingerprint);
    /// <summary>
    /// True on the first send after a reset, or once a full retry interval has passed since the
    /// last stamp.
    /// </summary>
    private bool Due() => _sent == 0 || Stopwatch.GetTimestamp() - _sent >= RetryTicks;

    /// <summary>
    /// Sends every fragment of the command in order. A 1200-byte command makes eight fragments at
    /// offsets 0, 164, … 1148, the last one 52 bytes.
    /// </summary>
    private void SendCommand()
    {
        while (_sendOffset < _command!.Bytes.Length)
        {
            int bytes = Math.Min(Frame.ChunkBytes, _command.Bytes.Length - _sendOffset);
            var frame = Frame.For(Message.Command, _command) with { Offset = (ushort)_sendOffset, Total = (ushort)_command.Bytes.Length };
            // A full window stops here with `_sendOffset` kept, and the next due pump resumes from
            // that fragment.
            if (!Send(frame.Write(_command.Bytes.Slice(_sendOffset, bytes)))) return;
            _sendOffset += bytes;
        }
        // The timestamp is set only after the last fragment, so a partial send is resumed on the
        // next pump.
        _sendOffset = 0; _sent = Stopwatch.GetTimestamp();
    }

    private bool Send(byte[] bytes)
    {
        // WindowFull counts as try-again-later; Queued counts as sent; any other result throws and
        // fails the route.
        var result = Datagrams.Send(_bridge.Peer, bytes);
        if (result == DatagramSendResult.WindowFull) return false;
        if (result != DatagramSendResult.Queued) throw new InvalidOperationException("Armour transport is uncertain: " + result);
        return true;
    }

    /// <summary>
    /// Handles datagrams from the event. It ignores frames from other threads, peers, migration
    /// plans, generations or actors, and malformed frames, before touching any state.
    /// </summary>
    private void Receive(Datagram datagram)
    {
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread || datagram == null ||
            !ReferenceEquals(datagram.Peer, _bridge.Peer) || !_bridge.Peer.IsCurrent || !_bridge.IsGameplayActive || !Frame.TryRead(datagram.Payload.Span, out var frame) ||
            frame.Migration != _bridge.Plan.Id || frame.Generation != _bridge.Plan.Generation || frame.Actor != _bridge.NetworkId) return;
        try
        {
            RequireCurrent();
            if (_server != null)
            {
                // Record equality compares every field, including kind, baseline fingerprint and
                // zero offsets.
                if (frame == ReadyFrame) { _peerReady = true; return; }
                // Frames for anything but the held command are dropped. SameCommand ignores kind,
                // so each kind is checked against the held identity.
                if (_command == null || !frame.SameCommand(Frame.For(frame.Kind, _command))) return;
                if (frame.Kind == Message.Unconfirmed) throw new InvalidOperationException("Source reports uncertain armour effects; accepted hit remains retained.");
                if (frame.Kind == Message.Applied) { _applied = true; _sent = 0; }
                else if (frame.Kind == Message.Completed && _committed) { _completed = _command; _completedSettlement = _settlement; _command = null; _sent = 0; }
                return;
            }
            // Repeats of a finished command only re-arm its Completed acknowledgement; they never
            // restart it.
            if (_completed != null && frame.SameCommand(Frame.For(frame.Kind, _completed)))
            { if (frame.Kind is Message.Command or Message.Commit) _completedAckDue = true; return; }
            if (frame.Kind == Message.Command)
            {
                ReceiveFragment(frame, datagram.Payload.Span[Frame.HeaderBytes..]);
                return;
            }
            if (_command == null || !frame.SameCommand(Frame.For(frame.Kind, _command))) return;
            if (frame.Kind == Message.Unconfirmed) throw new InvalidOperationException("Server retained uncertain armour custody.");
            if (frame.Kind == Message.Commit)
            {
                // Commit is accepted only after this route saw the effects confirmed and the
                // source still reports them applied.
                if (!_applied || !_source!.EffectsApplied) throw new InvalidOperationException("Armour publication arrived without this source's native receipt.");
                _committed = true;
            }
        }
        catch (Exception exception) { Fail(exception.Message); }
    }

    /// <summary>
    /// Adds one command fragment. When every fragment is present, it decodes and checks the whole
    /// command before holding it.
    /// </summary>
    private void ReceiveFragment(Frame frame, ReadOnlySpan<byte> bytes)
    {
        if (_command != null)
        {
            // Fragments of another transaction or revision are dropped while a command is held. A
            // retry of the held command must match its bytes exactly.
            if (frame.Transaction != _command.Numbers.Transaction || frame.Revision != _command.Numbers.BeforeRevision) return;
            if (!frame.SameCommand(Frame.For(Message.Command, _command)) || frame.Total != _command.Bytes.Length ||
                !_command.Bytes.Slice(frame.Offset, bytes.Length).SequenceEqual(bytes)) throw new InvalidOperationException("An accepted armour command changed during retry.");
            // A retried command after Applied means the receipt may be lost, so the receipt is
            // resent on the next pump.
            if (_applied) _sent = 0;
            return;
        }
        // A new command must be based on the source's current revision and use a transaction newer
        // than the last one.
        if (frame.Revision != _source!.Revision || frame.Transaction <= _source.LastTransaction) return;
        if (_assembly == null)
        {
            _assembling = frame; _assembly = new byte[frame.Total];
            // Slot count is a ceiling division: a total of 400 gives (400 + 163) / 164 = 3
            // fragments.
            _fragments = new bool[(frame.Total + Frame.ChunkBytes - 1) / Frame.ChunkBytes]; _receivedFragments = 0;
        }
        if (!_assembling.SameCommand(frame) || _assembling.Total != frame.Total) throw new InvalidOperationException("An unfinished armour command changed identity.");
        // TryRead accepts only offsets that are multiples of ChunkBytes, so dividing gives the
        // fragment slot.
        int index = frame.Offset / Frame.ChunkBytes;
        // A duplicate fragment must repeat the same bytes; a differing copy throws.
        if (_fragments![index])
        {
            if (!_assembly!.AsSpan(frame.Offset, bytes.Length).SequenceEqual(bytes))
                throw new InvalidOperationException("An armour fragment changed on retry.");
            return;
        }
        bytes.CopyTo(_assembly!.AsSpan(frame.Offset));
        _fragments[index] = true; _receivedFragments++;
        if (_receivedFragments != _fragments.Length) return;
        // Command.Read re-derives the command and throws on any inconsistency, which fails the
        // route.
        var decoded = Command.Read(_assembly!);
        // The decoded content must agree with the frame envelope it came in, and must be built on
        // this source's baseline.
        if (decoded.Plan != _bridge.Plan || decoded.Actor != _bridge.NetworkId || decoded.Fingerprint != frame.Fingerprint ||
            decoded.Numbers.Transaction != frame.Transaction || decoded.Numbers.BeforeRevision != frame.Revision || decoded.ArmourFingerprint != _baselineFingerprint)
            throw new InvalidOperationException("Armour command does not match its authenticated envelope/baseline.");
        // Clears reassembly so HasPendingCustody now reflects the held command, and zeroes `_sent`
        // so Applied goes out as soon as effects are confirmed.
        _command = decoded; _applied = _committed = false; _sent = 0; _assembly = null; _fragments = null;
    }

    private void RequireTransport()
    {
        // The bridge must be live, its peer current, and it must still resolve a current target.
        if (_bridge.IsDisposed || !_bridge.Peer.IsCurrent || !_bridge.TryReadCurrentTarget(out _))
            throw new InvalidOperationException("Exact armour bridge/peer retired.");
    }

    private void RequireCurrent()
    {
        RequireTransport();
        // The server checks that its owners still match the prepared route; the source checks
        // itself.
        if (_server != null ? !_server.MatchesPreparedRoute(_bridge, _inventory!) : !_source!.Current()) throw new InvalidOperationException("Exact armour participant retired or faulted.");
    }

    /// <summary>
    /// Keeps the first failure reason. On the server it hands any held calculation to the inventory
    /// as unconfirmed and records the route failure; on the source it fails the source too.
    /// </summary>
    private void Fail(string detail)
    {
        FailureReason ??= detail;
        if (_server != null && _command != null) _inventory!.RetainUnconfirmedArmour(_command.Numbers, FailureReason);
        if (_server != null) _inventory!.RetainArmourRouteFailure(this, FailureReason!);
        _source?.Fail(FailureReason);
    }

    public void Dispose()
    {
        // Dispose runs on the game thread only, including from the bridge's Retired event.
        if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Armour routing belongs to its game thread.");
        if (IsDisposed) return;
        // Retiring with pending custody fails the route first, so held work is retained rather
        // than dropped.
        if (HasPendingCustody) Fail("Armour route retired with accepted work retained; do not replay or refund.");
        IsDisposed = true;
        if (_registered)
        {
            Datagrams.Received -= Receive;
            _bridge.Retired -= Dispose;
            _registered = false;
        }
        _source?.Dispose();
    }

    /// <summary>
    /// Binary form of one calculation, tied to its migration plan, actor and both fingerprints. Its
    /// fingerprint is a SHA-256 hex digest of the encoded bytes.
    /// </summary>
    internal sealed class Command
    {
        /// <summary>
        /// At most 1200 bytes: the command-size bound that Frame.TryRead also enforces on Total.
        /// </summary>
        internal const int MaximumBytes = 1200;
        private readonly byte[] _bytes;
        internal BoltMigrationPlan Plan { get; }
        internal ulong Actor { get; }
        internal string ArmourFingerprint { get; }
        internal string InventoryFingerprint { get; }
        internal PlayerArmourAuthority.Calculation Numbers { get; }
        internal string Fingerprint { get; }
        internal ReadOnlySpan<byte> Bytes => _bytes;
        private Command(BoltMigrationPlan plan, ulong actor, string armour, string inventory, PlayerArmourAuthority.Calculation numbers)
        {
            Plan = plan; Actor = actor; ArmourFingerprint = armour; InventoryFingerprint = inventory; Numbers = numbers;
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(0x32435241u); writer.Write(plan.Id.ToByteArray()); writer.Write(plan.Generation); writer.Write(plan.OldNetworkId);
                writer.Write(plan.PrefabId); writer.Write(plan.StateTypeId); writer.Write(plan.ContractId.ToByteArray()); writer.Write(plan.ContractVersion);
                // Fingerprints are written as raw bytes. Read takes back 32 bytes for each, so
                // both must be 64 hex digits to round-trip.
                writer.Write(actor); writer.Write(Convert.FromHexString(armour)); writer.Write(Convert.FromHexString(inventory));
                writer.Write(numbers.Transaction); writer.Write(numbers.BeforeRevision); writer.Write(numbers.BeforeInventoryTransaction);
                writer.Write(numbers.IncomingDamage); writer.Write(numbers.IgnoreArmour); writer.Write(numbers.Demonic);
                WriteState(writer, numbers.Before); WriteState(writer, numbers.After);
                writer.Write(numbers.RemainingDamage); writer.Write(numbers.GoldenApplied); writer.Write(numbers.ChangeCount);
                for (int slot = 0; slot < numbers.ChangeCount; slot++)
                {
                    var change = numbers.GetChange(slot);
                    writer.Write(change.OrderIndex); writer.Write(change.Before.Index); writer.Write(change.Absorbed); writer.Write(change.Broken);
                }
                _bytes = stream.ToArray();
                // Oversize throws inside the constructor, before Fingerprint is set.
                if (_bytes.Length > MaximumBytes) throw new InvalidOperationException("Armour command exceeds the native slot bound.");
                Fingerprint = Convert.ToHexString(SHA256.HashData(_bytes));
            }
        }
        internal static Command Capture(PlayerArmourAuthority.Calculation numbers) =>
            new(numbers.Owner.Plan, numbers.Owner.ActorNetworkId, numbers.Owner.AcceptedBaselineFingerprint, numbers.Owner.AcceptedInventoryFingerprint, numbers);
        /// <summary>
        /// Parses only the identity, the inputs and the before state. It then recalculates the
        /// result and re-encodes it, so after-state, remaining damage and slot changes are checked
        /// by byte-exact equality, not parsed.
        /// </summary>
        internal static Command Read(byte[] bytes)
        {
            if (bytes == null || bytes.Length > MaximumBytes) throw new InvalidDataException("Armour command size is invalid.");
            using var reader = new BinaryReader(new MemoryStream(bytes, false));
            if (reader.ReadUInt32() != 0x32435241u) throw new InvalidDataException("Unknown armour command.");
            var plan = new BoltMigrationPlan(new Guid(reader.ReadBytes(16)), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadInt32(), reader.ReadInt32(), new Guid(reader.ReadBytes(16)), reader.ReadUInt32());
            ulong actor = reader.ReadUInt64(); string armour = Convert.ToHexString(reader.ReadBytes(32)), inventory = Convert.ToHexString(reader.ReadBytes(32));
            ulong transaction = reader.ReadUInt64(), revision = reader.ReadUInt64(), inventoryTransaction = reader.ReadUInt64(); float damage = reader.ReadSingle(); bool ignore = reader.ReadBoolean(), demonic = reader.ReadBoolean();
            var before = ReadState(reader);
            // Transaction must be nonzero and newer than the inventory transaction, and revision
            // must leave room for one increment.
            if (!plan.IsValid || actor == 0 || transaction == 0 || inventoryTransaction >= transaction || revision == ulong.MaxValue) throw new InvalidDataException("Invalid armour transaction identity.");
            // Recalculates with no owner, so Numbers on a decoded command has a null Owner.
            var numbers = PlayerArmourAuthority.Calculate(null, transaction, revision, inventoryTransaction, before, damage, ignore, demonic);
            var value = new Command(plan, actor, armour, inventory, numbers);
            if (!value.Bytes.SequenceEqual(bytes)) throw new InvalidDataException("Armour command numbers are inconsistent.");
            return value;
        }
        /// <summary>
        /// Compares two layouts field by field. Floats are compared by their bits.
        /// </summary>
        internal static bool SameState(PlayerArmourAuthority.State a, PlayerArmourAuthority.State b)
        {
            if (a == null || b == null || a.SlotCount != b.SlotCount || a.OrderCount != b.OrderCount || a.NextAvailableOrderIndex != b.NextAvailableOrderIndex ||
                a.WearingGoldenClothing != b.WearingGoldenClothing || !SameFloat(a.GoldenGeneralMultiplier, b.GoldenGeneralMultiplier) ||
                !SameFloat(a.GoldenDemonicMultiplier, b.GoldenDemonicMultiplier)) return false;
            for (int i = 0; i < a.OrderCount; i++) if (a.GetOrderSlot(i) != b.GetOrderSlot(i)) return false;
            for (int i = 0; i < a.SlotCount; i++)
            {
                var left = a.GetSlot(i); var right = b.GetSlot(i);
                if (left.Index != right.Index || left.InventoryKey != right.InventoryKey || left.ItemId != right.ItemId || !SameFloat(left.RemainingPoints, right.RemainingPoints)) return false;
            }
            return true;
        }
        /// <summary>
        /// Bitwise comparison: 0.0 and -0.0 differ, and two NaNs are equal only with identical
        /// bits.
        /// </summary>
        internal static bool SameFloat(float a, float b) => BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        /// <summary>
        /// Writes counts, golden flags and multipliers, then order entries, then each slot, in the
        /// order ReadState reads them back.
        /// </summary>
        private static void WriteState(BinaryWriter writer, PlayerArmourAuthority.State state)
        {
            writer.Write(state.SlotCount); writer.Write(state.OrderCount); writer.Write(state.NextAvailableOrderIndex); writer.Write(state.WearingGoldenClothing);
            writer.Write(state.GoldenGeneralMultiplier); writer.Write(state.GoldenDemonicMultiplier);
            for (int i = 0; i < state.OrderCount; i++) writer.Write(state.GetOrderSlot(i));
            for (int i = 0; i < state.SlotCount; i++) { var slot = state.GetSlot(i); writer.Write(slot.Index); writer.Write(slot.InventoryKey); writer.Write(slot.ItemId); writer.Write(slot.RemainingPoints); }
        }
        /// <summary>
        /// Reads a layout and rejects more than 12 slots or order entries, and any non-finite
        /// multiplier.
        /// </summary>
        private static PlayerArmourAuthority.State ReadState(BinaryReader reader)
        {
            int slots = reader.ReadInt32(), orders = reader.ReadInt32(), next = reader.ReadInt32(); bool golden = reader.ReadBoolean(); float general = reader.ReadSingle(), demonic = reader.ReadSingle();
            if (slots is < 0 or > 12 || orders is < 0 or > 12 || !float.IsFinite(general) || !float.IsFinite(demonic)) throw new InvalidDataException("Invalid armour layout.");
            var order = new int[orders]; var result = new PlayerArmourAuthority.Slot[slots];
            for (int i = 0; i < orders; i++)
            {
                order[i] = reader.ReadInt32();
                // Each order entry must name an existing slot and must not repeat an earlier
                // entry.
                if ((uint)order[i] >= slots || Array.IndexOf(order, order[i], 0, i) >= 0) throw new InvalidDataException("Invalid configured armour order.");
            }
            for (int i = 0; i < slots; i++)
            {
                result[i] = new PlayerArmourAuthority.Slot(reader.ReadInt32(), reader.ReadUInt64(), reader.ReadInt32(), reader.ReadSingle());
                // Each slot must sit at its own index, and an empty item must go with a zero
                // inventory key and the reverse.
                if (result[i].Index != i || result[i].ItemId < 0 || (result[i].ItemId == 0) != (result[i].InventoryKey == 0) || !float.IsFinite(result[i].RemainingPoints)) throw new InvalidDataException("Invalid armour slot.");
                // Nonzero inventory keys must be distinct across slots.
                for (int previous = 0; previous < i; previous++) if (result[i].InventoryKey != 0 && result[i].InventoryKey == result[previous].InventoryKey) throw new InvalidDataException("Repeated armour inventory key.");
            }
            return new PlayerArmourAuthority.State(result, order, next, golden, general, demonic);
        }
    }
    /// <summary>
    /// Frame kinds on the wire. TryRead rejects kind bytes outside 1 to 6.
    /// </summary>
    internal enum Message : byte { Command = 1, Applied = 2, Commit = 3, Completed = 4, Unconfirmed = 5, Ready = 6 }
    /// <summary>
    /// Fixed 92-byte header plus an optional body. Only Command frames carry a body, a fragment at
    /// Offset of a command Total bytes long.
    /// </summary>
    private readonly record struct Frame(Message Kind, Guid Migration, ulong Generation, ulong Actor, ulong Transaction, ulong Revision, string Fingerprint, ushort Offset = 0, ushort Total = 0)
    {
        private const uint Magic = 0x5241504Du;
        internal const int HeaderBytes = 92;
        /// <summary>
        /// 92 + 164 = 256, the largest frame TryRead accepts.
        /// </summary>
        internal const int ChunkBytes = 164;
        internal static bool Matches(ReadOnlySpan<byte> bytes) => bytes.Length >= HeaderBytes && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;
        /// <summary>
        /// Identity ignores kind, offset and total, so frames of different kinds for one command
        /// compare as the same command.
        /// </summary>
        internal bool SameCommand(Frame other) => Migration == other.Migration && Generation == other.Generation && Actor == other.Actor && Transaction == other.Transaction && Revision == other.Revision && Fingerprint == other.Fingerprint;
        internal static Frame For(Message kind, Command command) => new(kind, command.Plan.Id, command.Plan.Generation, command.Actor, command.Numbers.Transaction, command.Numbers.BeforeRevision, command.Fingerprint);
        /// <summary>
        /// Layout: magic, version 1, kind, body length, migration GUID, then generation, actor,
        /// transaction and revision as little-endian 64-bit values, 32 fingerprint bytes, offset
        /// and total, then the body.
        /// </summary>
        internal byte[] Write(ReadOnlySpan<byte> body = default)
        {
            var result = new byte[HeaderBytes + body.Length]; var span = result.AsSpan();
            BinaryPrimitives.WriteUInt32LittleEndian(span, Magic); span[4] = 1; span[5] = (byte)Kind;
            BinaryPrimitives.WriteUInt16LittleEndian(span[6..], (ushort)body.Length);
            Migration.TryWriteBytes(span[8..]); BinaryPrimitives.WriteUInt64LittleEndian(span[24..], Generation);
            BinaryPrimitives.WriteUInt64LittleEndian(span[32..], Actor); BinaryPrimitives.WriteUInt64LittleEndian(span[40..], Transaction);
            BinaryPrimitives.WriteUInt64LittleEndian(span[48..], Revision); Convert.FromHexString(Fingerprint).CopyTo(span.Slice(56, 32));
            BinaryPrimitives.WriteUInt16LittleEndian(span[88..], Offset); BinaryPrimitives.WriteUInt16LittleEndian(span[90..], Total);
            body.CopyTo(span[HeaderBytes..]); return result;
        }
        /// <summary>
        /// Accepts a frame only if magic, version, kind and declared body length all agree, and the
        /// frame is at most 256 bytes.
        /// </summary>
        internal static bool TryRead(ReadOnlySpan<byte> bytes, out Frame frame)
        {
            frame = default;
            if (!Matches(bytes) || bytes.Length > 256 || bytes[4] != 1 || bytes[5] is < 1 or > 6 ||
                BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]) != bytes.Length - HeaderBytes) return false;
            frame = new Frame((Message)bytes[5], new Guid(bytes.Slice(8, 16)), BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]), BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[40..]), BinaryPrimitives.ReadUInt64LittleEndian(bytes[48..]), Convert.ToHexString(bytes.Slice(56, 32)),
                BinaryPrimitives.ReadUInt16LittleEndian(bytes[88..]), BinaryPrimitives.ReadUInt16LittleEndian(bytes[90..]));
            // Frames other than Command must be bare headers with zero offset and total.
            if (frame.Kind != Message.Command) return frame.Offset == 0 && frame.Total == 0 && bytes.Length == HeaderBytes;
            // A fragment must start on a chunk boundary inside the command and carry exactly the
            // remaining bytes, capped at one chunk. For a total of 400 at offset 328 that is 72
            // bytes.
            int total = frame.Total; return total is > 0 and <= Command.MaximumBytes && frame.Offset < total && frame.Offset % ChunkBytes == 0 &&
                bytes.Length - HeaderBytes == Math.Min(ChunkBytes, total - frame.Offset);
        }
    }
}
