/*
 * Runs a two-sided handshake for consuming one inventory item. The authority side (where
 * `_authority` is set) authorizes a request, commits the debit once the source reports removal,
 * and acknowledges the projection. The source side checks a prepared frame against the native
 * objects it captured, removes the item or debits its volume, then begins presentation. Frame
 * kinds move from Request to Prepare, Removed, Project, Applied and Settled, with Rejected and
 * Unconfirmed as exits. `PumpIntake` resends the current frame until a timeout, and
 * `ReceiveIntake` filters every incoming frame before either side handles it.
 */
namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : System.IDisposable {
	/// <summary>
	/// True while a swimming entry key is set but its stow has not completed.
	/// </summary>
	internal bool HasPendingSwimmingStow {
		get {
			return _swimmingEntryKey.IsValid && !_swimmingEntryComplete;
		}
	}

	/// <summary>
	/// Passes only if every captured native reference is still uncollected and still at the same
	/// pointer. The item's module list must hold exactly the one captured module, or be empty when
	/// none was captured. Serialized modules, module state, uses and the reusable flag must be
	/// unchanged, and `PlayerState` must be the captured instance. Only then are the current intake
	/// numbers read and compared with `expected`.
	/// </summary>
	bool IntakeSourceCurrent(ConsumptionNumbers expected) {
		global::Sons.Player.PlayerState counters = null;
		// The null-conditional pointer comparisons treat "both missing" as equal, so a vital that
		// was absent at capture and is still absent does not fail the check.
		if (!Current() || _intakeStats == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_intakeStats).WasCollected ||
			TheForest.Utils.LocalPlayer.Stats?.Pointer != ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_intakeStats).Pointer ||
			_intakeStats._vitals?.Pointer != _intakeVitals?.Pointer ||
			_intakeVitals?._hydration?.Pointer != _intakeHydration?.Pointer ||
			_intakeVitals?._fullness?.Pointer != _intakeFullness?.Pointer ||
			_intakeVitals?._rested?.Pointer != _intakeRest?.Pointer ||
			_intakeVitals?._health?.Pointer != _intakeHealth?.Pointer ||
			_intakeVitals?._sickness?.Pointer != _intakeSickness?.Pointer ||
			_intakeVitals?._stamina?.Pointer != _intakeStamina?.Pointer ||
			_intakeVitals?._vitality?.Pointer != _intakeVitality?.Pointer ||
			_intakeItem == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_intakeItem).WasCollected ||
			_intakeItem._itemID != _intakeRequest.Action.ItemId ||
			_intakeItem.Data?.Pointer != _intakeData ||
			_intakeItem._modules?.Pointer != _intakeModuleList ||
			(_intakeModule != System.IntPtr.Zero
				? _intakeItem._modules.Count != 1 || _intakeItem._modules[0]?.Pointer != _intakeModule
				: _intakeItem._modules.Count != 0) ||
			!PlayerInventoryBaseline.JsonEqual(_intakeModules,
				PlayerInventoryBaseline.CaptureModules(_intakeItem)) ||
			_intakeModuleState != PlayerInventoryBaseline.CaptureModuleState(_intakeItem) ||
			_intakeEdible == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_intakeEdible).WasCollected ||
			!_intakeEdible ||
			_intakeEdible._numberOfUses != _intakeUses ||
			_intakeEdible._isReusable != _intakeReusable ||
			!global::Sons.Player.PlayerState.TryGetInstance(ref counters) ||
			counters == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)counters).WasCollected ||
			((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)counters).Pointer != _intakeCounters?.Pointer) {
			return false;
		}
		// A failed read counts as a mismatch, just like differing numbers.
		return InventoryConsumption.TryReadIntake(_intakeStats, out ConsumptionNumbers actual) &&
			actual == expected;
	}

	/// <summary>
	/// Decides whether `frame.Debit` can be applied to the first source item with the frame's key
	/// and a positive quantity. Its own checks do not change inventory state. `ApplyIntakeDebit`
	/// calls it first, and the source side calls it while validating a Prepare.
	/// </summary>
	bool CanApplyIntakeDebit(in PlayerConsumptionFrame frame) {
		SourceItem source = null;
		foreach (SourceItem candidate in _sourceItems) {
			if (candidate.Entry.Key == frame.Action.Key && candidate.Quantity > 0) {
				source = candidate;
				break;
			}
		}
		ConsumptionDebit debit = frame.Debit;
		// Worn clothing, worn armour (`ArmourSlot` 0 or above), definition-only entries and any
		// quantity, slot or item mismatch all rule the debit out.
		if (source == null || !debit.IsValid ||
			source.Quantity != debit.BeforeQuantity ||
			source.Entry.EquipmentSlot != debit.HeldSlot ||
			source.Entry.ClothingSlots != 0 ||
			source.Entry.ArmourSlot >= 0 ||
			source.Entry.DefinitionOnly ||
			source.Entry.ItemId != frame.Action.ItemId) {
			return false;
		}
		// Without a native instance, only a plain single-use removal of a stowed item qualifies:
		// no volume, no module fingerprint, perishable state -1, not reusable, no captured module.
		if (source.Instance == null) {
			return !debit.UsesVolume &&
				Stowed(source.Entry) &&
				debit.BeforeModuleFingerprint == null &&
				debit.PerishableState == -1 &&
				!_intakeReusable && _intakeModule == System.IntPtr.Zero;
		}
		// With an instance, it must be the captured intake item, still match its entry, and hash
		// to the fingerprint the debit was prepared against.
		if (((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)source.Instance).Pointer !=
				((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_intakeItem).Pointer ||
			!PlayerInventoryBaseline.MatchesInstance(source.Entry, source.Instance) ||
			PlayerInventoryWire.HashModules(source.Entry.Modules) != debit.BeforeModuleFingerprint) {
			return false;
		}
		// A volume debit keeps the item and drains capacity, so it needs a reusable item.
		if (debit.UsesVolume) {
			// Either an exact inventory hand or a currently retained equipped
			// hand may contain and debit capacity.
			return _intakeReusable && (Stowed(source.Entry) ||
				NativeHandSlot(debit.HeldSlot)) &&
				_currentSnapshot.ReplicatedEquipmentMatches() &&
				InventoryConsumption.CanDebitVolume(source.Instance, debit);
		}
		// A non-volume debit consumes a stowed single-use item, and its perishable state must
		// equal the recorded one, or -1 when the item has no perishable component.
		var perishable = FindPerishable(source.Instance);
		return !_intakeReusable && Stowed(source.Entry) &&
			(perishable != null
				? (int)perishable._currentState == debit.PerishableState
				: debit.PerishableState == -1);
	}

	/// <summary>
	/// Applies a debit already approved by `CanApplyIntakeDebit`. A whole-item debit becomes a
	/// Remove action handled by `ApplyRemoval`. A volume debit changes the item's container volume
	/// in place and then rebuilds the source entry and the snapshot.
	/// </summary>
	bool ApplyIntakeDebit(in PlayerConsumptionFrame frame) {
		if (!CanApplyIntakeDebit(frame)) return false;
		ConsumptionDebit debit = frame.Debit;
		if (!debit.UsesVolume) {
			PlayerInventoryFrame removal = frame.Action;
			removal.Kind = PlayerInventoryMessage.Remove;
			return ApplyRemoval(removal);
		}
		SourceItem source = null;
		foreach (SourceItem candidate in _sourceItems) {
			if (candidate.Entry.Key == frame.Action.Key) {
				source = candidate;
				break;
			}
		}
		// No write is attempted while another inventory writer is active or the inventory is
		// frozen.
		if (source == null || _writerDepth != 0 || InventoryFrozen)
			return false;
		// A stowed item is located by item and instance. Otherwise the loop below looks for a
		// snapshot entry whose equipment slot holds this same native instance.
		int sourceSlot = Stowed(source.Entry)
			? FindStoredEntry(_currentSnapshot,
				source.Entry.ItemId, source.Instance)
			: -1;
		for (int slot = 0; sourceSlot < 0 && slot < _currentSnapshot.Entries.Count; slot++) {
			var stored = _currentSnapshot.Entries[slot];
			if (source.Entry.EquipmentSlot >= 0 &&
				stored.ItemId == source.Entry.ItemId &&
				stored.EquipmentSlot == source.Entry.EquipmentSlot &&
				((Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::Sons.Inventory.ItemInstance>)_inventory._equipmentSlots)[stored.EquipmentSlot]?.Pointer ==
					((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)source.Instance).Pointer) {
				sourceSlot = slot;
				break;
			}
		}
		// Module state is required because the new volume is written into a copy of it below.
		if (sourceSlot < 0 || source.Entry.ModuleState == null) return false;
		// The debit is treated as successful only if something run inside `TryDebitVolume` clears
		// this permit. The `finally` clears it regardless, so no later write inherits it.
		_intakeVolumePermit = true;
		try {
			if (!InventoryConsumption.TryDebitVolume(source.Instance, debit) ||
				_intakeVolumePermit || !Current())
				return false;
		}
		finally { _intakeVolumePermit = false; }
		// The new module state is the old state with `ContainerVolume` set to `debit.AfterVolume`.
		// The snapshot must confirm that exactly this slot changed to these modules and state.
		string modules = PlayerInventoryBaseline.CaptureModules(source.Instance);
		PlayerInventoryModuleState state = source.Entry.ModuleState with {
			ContainerVolume = debit.AfterVolume
		};
		PlayerInventoryBaseline retained = PlayerInventoryBaseline.CaptureRetained(
			_baseline.Plan);
		if (!_currentSnapshot.ConfirmsModuleChange(retained, sourceSlot,
				modules, state) || !retained.ReplicatedEquipmentMatches()) {
			return false;
		}
		var entry = source.Entry;
		// The replacement keeps the same key, quantity and slots, because a volume debit changes
		// only the modules.
		_sourceItems[_sourceItems.IndexOf(source)] = new SourceItem(
			new PlayerInventoryBaseline.Entry {
				Key = entry.Key, ItemId = entry.ItemId, Quantity = source.Quantity,
				Modules = modules, ModuleState = state,
				EquipmentSlot = entry.EquipmentSlot,
				ClothingSlots = entry.ClothingSlots, ArmourSlot = entry.ArmourSlot,
				ArmourPoints = entry.ArmourPoints,
				DefinitionOnly = entry.DefinitionOnly
			}, source.Instance);
		// Storing the post-debit modules and state lets later `IntakeSourceCurrent` calls compare
		// against the debited item rather than the original.
		_currentSnapshot = retained;
		_intakeModules = modules;
		_intakeModuleState = state;
		return true;
	}

	/// <summary>
	/// Runs on the authority side once a stored request exists and `CanQueue` allows it.
	/// Authorization makes the prepared frame the pending command and restarts the timeout. A
	/// refusal echoes the request as `ConsumeRejected`. Either way the reply is sent once and the
	/// stored request is cleared.
	/// </summary>
	void ProcessIntakeRequest() {
		if (_authority == null || !_receivedIntakeRequest || !CanQueue) return;
		var request = _serverIntakeRequest;
		PlayerConsumptionFrame prepared;
		string detail;
		if (_authority.TryAuthorizeNativeIntake(request, out prepared, out detail)) {
			_intakeCommand = _serverIntakePrepared = prepared;
			_intakePending = true;
			_intakeStarted = System.Diagnostics.Stopwatch.GetTimestamp();
			_intakeSent = 0;
			_serverIntakeReply = prepared;
		}
		else {
			_serverIntakeReply = request.WithKind(
				PlayerInventoryMessage.ConsumeRejected);
		}
		_receivedIntakeRequest = false;
		Detail = detail;
		SendIntake(_serverIntakeReply);
	}

	/// <summary>
	/// The timeout runs from `_intakeStarted`; once it expires the exchange faults rather than
	/// retrying. Between retries, sends are spaced by `RetryTicks`. An `_intakeSent` of 0 means
	/// nothing has been sent yet, so sending is immediate.
	/// </summary>
	void PumpIntake() {
		if (!_requestingIntake && !_intakePending) return;
		long now = System.Diagnostics.Stopwatch.GetTimestamp();
		if (now - _intakeStarted >= TimeoutTicks) {
			Fail("Consumption acknowledgement timed out; reserved custody/effects are not replayable or refundable.");
			return;
		}
		if (_intakeSent != 0 && now - _intakeSent < RetryTicks)
			return;
		// Requester resends its request, authority its command, source its latest reply.
		PlayerConsumptionFrame frame = _requestingIntake
			? _intakeRequest
			: _authority != null ? _intakeCommand : _intakeReply;
		SendIntake(frame);
	}

	void SendIntake(in PlayerConsumptionFrame frame) {
		// When gameplay is inactive, nothing is sent and `_intakeSent` is not stamped, so the next
		// pump retries at once.
		if (_bridge?.IsGameplayActive != true) return;
		_intakeSent = System.Diagnostics.Stopwatch.GetTimestamp();
		SendIntakeFragments(frame);
	}

	/// <summary>
	/// Returns false only for datagrams that are not intake fragments. Everything else counts as
	/// handled, even when it is dropped for coming from the wrong peer, plan, generation, network
	/// id or fingerprint.
	/// </summary>
	bool ReceiveIntake(Datagram message) {
		if (message == null || !IsIntakeFragment(message.Payload.Span)) return false;
		PlayerConsumptionFrame frame;
		if (!OnThread || IsDisposed || _busy || _bridge?.IsGameplayActive != true ||
			(_authority == null && _writerDepth != 0) ||
			(object)message.Peer != _bridge.Peer ||
			!TryAssembleIntake(message.Payload.Span, out frame) ||
			frame.Action.MigrationId != _baseline.Plan.Id ||
			frame.Action.Generation != _baseline.Plan.Generation ||
			frame.Action.NetworkId != _bridge.NetworkId ||
			frame.Action.Fingerprint != _baseline.Fingerprint) {
			return true;
		}
		// `_busy` blocks re-entry while a frame is being handled.
		_busy = true;
		try {
			if (!Current()) {
				Fail("Consumption lost its exact player lifetime.");
				return true;
			}
			if (_authority != null) ReceiveServerIntake(frame);
			else ReceiveSourceIntake(frame);
		}
		catch (System.Exception error) {
			Fail("Consumption custody/projection is uncertain: " + error.Message);
			// After a fault, a source still holding an Unconfirmed reply resends it so the
			// authority also learns that custody is uncertain.
			if (_authority == null && _intakePending &&
				_intakeReply.Action.Kind == PlayerInventoryMessage.ConsumeUnconfirmed) {
				SendIntake(_intakeReply);
			}
		}
		finally {
			// Clears both permits however handling ends.
			_permit = _intakeVolumePermit = _busy = false;
		}
		return true;
	}

	void ReceiveServerIntake(in PlayerConsumptionFrame frame) {
		// A repeated request gets the stored reply again. After a fault, that happens only if the
		// reply is `Settled`.
		if (frame.Action.Kind == PlayerInventoryMessage.ConsumeRequest) {
			if (frame == _serverIntakeRequest &&
					_serverIntakeReply.Request == frame.Request) {
				if (!IsFaulted || _serverIntakeReply.Action.Kind ==
						PlayerInventoryMessage.ConsumeSettled) {
					SendIntake(_serverIntakeReply);
				}
				return;
			}
			// A new request is stored only when nothing else is in flight and its request number
			// is above the last one, so older or replayed requests are ignored.
			if (IsFaulted || !IsArmed || _receivedIntakeRequest || _intakePending ||
				frame.Debit == default || HasPendingNativeCraftRequest ||
				HasNativePowerCustody || frame.Request <= _lastIntakeRequest) {
				return;
			}
			_serverIntakeRequest = frame;
			_lastIntakeRequest = frame.Request;
			_receivedIntakeRequest = true;
			return;
		}
		// With nothing pending, only a repeated Applied is answered, by resending Settled.
		if (!_intakePending) {
			if (_serverIntakeReply.Action.Kind == PlayerInventoryMessage.ConsumeSettled &&
				frame == _serverIntakeReply.WithKind(PlayerInventoryMessage.ConsumeApplied)) {
				SendIntake(_serverIntakeReply);
			}
			return;
		}
		if (IsFaulted) return;
		if (frame.Action.Kind == PlayerInventoryMessage.ConsumeRemoved) {
			if (frame != _serverIntakePrepared.WithKind(
					PlayerInventoryMessage.ConsumeRemoved)) {
				return;
			}
			// The debit is committed only on the first Removed, while the command is still
			// Prepare. Repeats just resend the resulting command.
			if (_intakeCommand.Action.Kind == PlayerInventoryMessage.ConsumePrepare) {
				if (!_authority.CommitConsumptionDebit(in frame, frame.Debit,
						out PlayerConsumptionFrame command, out string detail)) {
					Fail(detail);
					return;
				}
				_intakeCommand = command;
				Detail = detail;
				_serverIntakeReply = command;
			}
			SendIntake(_intakeCommand);
			return;
		}
		// An Unconfirmed frame matching either the command or the prepared frame faults the
		// authority.
		if (frame.Action.Kind == PlayerInventoryMessage.ConsumeUnconfirmed) {
			if (frame == _intakeCommand.WithKind(frame.Action.Kind) ||
				frame == _serverIntakePrepared.WithKind(frame.Action.Kind)) {
				Fail("Source consumption custody or numeric projection is unconfirmed.");
			}
			return;
		}
		if (frame != _intakeCommand.WithKind(frame.Action.Kind)) return;
		// A rejection is accepted only before commit, and only if `RejectPlainConsumption`
		// confirms that nothing was written.
		if (frame.Action.Kind == PlayerInventoryMessage.ConsumeRejected) {
			if (_intakeCommand.Action.Kind ==
					PlayerInventoryMessage.ConsumePrepare) {
				if (!_authority.RejectPlainConsumption(frame)) {
					Fail("Consumption rejection did not match unwritten custody.");
					return;
				}
				_intakePending = false;
				_serverIntakeReply = frame;
			}
			return;
		}
		// Applied is acknowledged only in reply to a Project command.
		if (frame.Action.Kind != PlayerInventoryMessage.ConsumeApplied ||
			_intakeCommand.Action.Kind != PlayerInventoryMessage.ConsumeProject) {
			return;
		}
		if (!_authority.AcknowledgeConsumptionProjection(frame, frame.Debit,
				out string applied)) {
			Fail(applied);
			return;
		}
		_intakePending = false;
		LastCompletedTransaction = frame.Action.Transaction;
		LastReceipt = new PlayerInventoryReceipt(frame.Action.Transaction,
			frame.Action.Key, frame.Action.ItemId, 1, false, true) {
				IsConsumption = true
			};
		_serverIntakeReply = frame.WithKind(
			PlayerInventoryMessage.ConsumeSettled);
		Detail = applied;
		SendIntake(_serverIntakeReply);
	}

	/// <summary>
	/// Handles the source side: its own request being rejected or prepared, the later Project
	/// command and the final Settled.
	/// </summary>
	void ReceiveSourceIntake(in PlayerConsumptionFrame frame) {
		var kind = frame.Action.Kind;
		if (_requestingIntake && kind == PlayerInventoryMessage.ConsumeRejected &&
			frame == _intakeRequest.WithKind(kind)) {
			ReleaseConsumptionPresentation();
			_requestingIntake = false;
			Detail = "Consumption declined before native custody or effects changed.";
			return;
		}
		// Settlement is accepted only after this side replied Applied. It then drops the captured
		// native references.
		if (kind == PlayerInventoryMessage.ConsumeSettled && _intakePending) {
			if (_intakeReply.Action.Kind == PlayerInventoryMessage.ConsumeApplied &&
				frame == _intakeReply.WithKind(kind)) {
				ReleaseConsumptionPresentation();
				_intakePending = false;
				LastCompletedTransaction = frame.Action.Transaction;
				LastReceipt = new PlayerInventoryReceipt(frame.Action.Transaction,
					frame.Action.Key, frame.Action.ItemId, 1, false, true) {
						IsConsumption = true
					};
				_intakeItem = null; _intakeEdible = null;
				_intakeStats = null; _intakeVitals = null; _intakeCounters = null;
			}
			return;
		}
		// A repeat of an already answered Prepare resends the same reply.
		if (kind == PlayerInventoryMessage.ConsumePrepare) {
			if (_intakeReply.Request != 0 &&
				frame == _intakeReply.WithKind(kind)) {
				SendIntake(_intakeReply);
				return;
			}
			if (IsFaulted || !IsArmed || !_requestingIntake || _intakePending ||
				frame.Request != _intakeRequest.Request ||
				frame.Action.Key != _intakeRequest.Action.Key ||
				frame.Action.ItemId != _intakeRequest.Action.ItemId ||
				frame.Action.BeforeQuantity != _intakeRequest.Action.BeforeQuantity ||
				frame.Before != _intakeRequest.Before ||
				!frame.Debit.IsValid ||
				frame.Debit.BeforeQuantity != frame.Action.BeforeQuantity ||
				frame.Action.Transaction <= _lastReceived) {
				return;
			}
			// Once a Prepare is accepted, the reply defaults to Rejected, so any failed check
			// below sends a rejection.
			_requestingIntake = false;
			_lastReceived = frame.Action.Transaction;
			_intakeCommand = frame;
			_intakeReply = frame.WithKind(
				PlayerInventoryMessage.ConsumeRejected);
			if (InventoryFrozen || _hasIncomingGrant ||	SourceStowPending ||
				SourceEquipPending || !IntakeSourceCurrent(frame.Before) ||
				!Unchanged() || !CanApplyIntakeDebit(frame) ||
				!ConsumptionPresentationReady(frame) ||
				!InventoryConsumption.CanProjectIntake(_intakeStats, frame.Before,
					frame.After)) {
				ReleaseConsumptionPresentation();
				SendIntake(_intakeReply);
				return;
			}
			// Before touching inventory, the reply becomes Unconfirmed, so a failure after this
			// point reports uncertain custody instead of a clean rejection.
			_intakePending = true;
			_intakeReply = frame.WithKind(PlayerInventoryMessage.ConsumeUnconfirmed);
			// After the debit, the intake numbers must still equal `frame.Before`, meaning removal
			// alone applied no effects.
			if (!ApplyIntakeDebit(frame) || !IntakeSourceCurrent(frame.Before)) {
				Fail("Exact consumption source removal is unconfirmed.");
				SendIntake(_intakeReply);
				return;
			}
			_intakeReply = frame.WithKind(PlayerInventoryMessage.ConsumeRemoved);
			// Restarting the timer gives the projection phase its own full timeout.
			_intakeStarted = System.Diagnostics.Stopwatch.GetTimestamp();
			SendIntake(_intakeReply);
			return;
		}
		if (kind != PlayerInventoryMessage.ConsumeProject) {
			return;
		}
		if (_intakeReply.Action.Kind == PlayerInventoryMessage.ConsumeApplied &&
			frame == _intakeReply.WithKind(kind)) {
			SendIntake(_intakeReply);
			return;
		}
		// A Project is honored only after Removed was sent and only for the same reservation.
		if (IsFaulted || !_intakePending ||
			_intakeReply.Action.Kind != PlayerInventoryMessage.ConsumeRemoved ||
			!_intakeCommand.SameReservation(frame)) {
			return;
		}
		BeginConsumptionPresentation(frame);
	}
}
