/*
 * Guards a player inventory's flashlight power and craft requests while a source client and an
 * authority exchange datagrams over a bridge peer. A Harmony prefix and finalizer on the
 * flashlight controller's Update hold a writer scope and suspend auto-refill while a retained
 * power module runs, and they fail the guard if the binding moves. On the source, a flashlight's
 * power is captured and retained, then server Project frames are applied through ApplyPower and
 * answered Applied or Unconfirmed. On the authority, PumpPower resends the pending projection
 * until an Applied frame completes it or it times out. Craft requests reserve exact mat
 * selections, and the craft-effect rows that come back are reassembled frame by frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using SonsSdk;
using HarmonyLib;
using Dortelio.Loader;
using PathologicalGames;
using Sons.Animation.Mae;
using Sons.Gameplay.GameSetup;
using Sons.Gui;
using Sons.Input;
using Sons.Item;
using Sons.Items.Core;
using Sons.Save;
using Sons.Weapon;
using UnityEngine;
using UnityEngine.SceneManagement;
using SteamRuntimeNet = Steamworks;
using UdpkitRuntimeNet = Sons.Multiplayer.Connection.Udpkit;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
	/// <summary>
	/// Frames that fail any identity or state check are dropped quietly. Only frames that pass and
	/// then break a rule inside the try cause a Fail.
	/// </summary>
	void ReceiveCraftEffects(Datagram datagram)
	{
		// While held-only custody is pending, craft effects are ignored before any other check
		// runs.
		if (HasPendingHeldOnlyCustody) {
			return;
		}
		CraftEffectFrame frame;
		// A frame must come from the bridge's own peer, parse, and match the baseline's migration
		// id, generation and fingerprint and the bridge's network id.
		if (!OnThread || !_craftEffectsTransportBound || IsDisposed || IsFaulted ||
		    _busy || !IsArmed || _bridge?.IsGameplayActive != true || datagram == null ||
		    !ReferenceEquals(datagram.Peer, _bridge.Peer) ||
		    !CraftEffectWire.TryRead(datagram.Payload.Span, out frame) ||
		    frame.MigrationId != _baseline.Plan.Id ||
		    frame.Generation != _baseline.Plan.Generation ||
		    frame.NetworkId != _bridge.NetworkId ||
		    frame.BaselineFingerprint != _baseline.Fingerprint) {
			return;
		}
		try {
			if (!Current()) { Fail("Craft effects sender no longer owns this inventory lifetime."); return; }
			if (_authority != null) {
				// On the authority, only a receipt for the applied server request acknowledges
				// effects, and only if its transaction sits just before the reply's first
				// transaction. For example, a FirstTransaction of 10 accepts only receipt 9. Every
				// other frame is ignored here.
				if (frame.IsReceipt && _craftServerApplied && frame.Request == _craftServerRequest.Request &&
				    _craftServerReply.FirstTransaction != 0 &&
				    frame.Transaction == _craftServerReply.FirstTransaction - 1UL) {
					_authority.TryAcknowledgeCraftEffects(frame.Transaction, frame.RecipeFingerprint);
				}
				return;
			}
			// On the source, effects are taken only for the current UI request and captured
			// recipe, with no writer active. The transaction must be newer than the floor recorded
			// by TryRequestCraft.
			if (!frame.IsReceipt && _writerDepth == 0 && frame.Request == _craftUiRequest &&
			    _craftSourceRecipe != null && frame.RecipeFingerprint == _craftSourceRecipe.Fingerprint &&
			    frame.Transaction > _craftSourceFloor) {
				// The first accepted frame fixes the transfer's transaction, request, row total
				// and RecipeWasNew flag. A later frame that disagrees throws and faults the
				// receive.
				_craftEffectsIncoming ??= new CraftEffectTransfer(frame);
				var transfer = _craftEffectsIncoming;
				if (frame.Transaction != transfer.Frame.Transaction || frame.Request != transfer.Frame.Request ||
				    frame.Total != transfer.Rows.Length || frame.RecipeWasNew != transfer.Frame.RecipeWasNew) {
					throw new InvalidOperationException("Craft effects changed their immutable receipt identity.");
				}
				// Rows land at frame.Offset plus their position, so a frame with Offset 4 and
				// three rows fills slots 4, 5 and 6. A retransmitted row must equal the stored
				// one, and each slot counts toward ReceivedCount only once.
				for (int offset = 0; offset < frame.Rows.Length; offset++) {
					int index = frame.Offset + offset;
					if (transfer.Received[index]) {
						if (transfer.Rows[index] != frame.Rows[offset]) {
							throw new InvalidOperationException("Craft effect row changed on retransmission.");
						}
					} else {
						transfer.Rows[index] = frame.Rows[offset];
						transfer.Received[index] = true;
						transfer.ReceivedCount++;
					}
				}
				// The reply is flagged only after every row has arrived, the UI request is no
				// longer pending and source effects exist.
				if (!_craftUiPending && transfer.ReceivedCount == transfer.Rows.Length &&
				    _craftSourceEffects != null) {
					_craftEffectsReplyPending = true;
				}
			}
		}
		catch (Exception exception) {
			// Identity or retransmission mismatches thrown above end up here and fault the
			// enforcement.
			Fail("Craft effects receive failed: " + exception.Message);
		}
	}

	/// <summary>
	/// The attempted flag is set before the eligibility checks, so an attempt refused for any
	/// reason is never retried. Patching needs installed base hooks, Harmony support, a recognized
	/// game build and the hook thread.
	/// </summary>
	internal static void InstallPowerPatches(HarmonySupportSnapshot support, Action<string> warning)
	{
		if (_nativePowerHooksAttempted) {
			return;
		}
		_nativePowerHooksAttempted = true;
		if (!_hooksInstalled || support?.SafeForHarmonyPatches != true ||
		    !GameBuild.IsRecognized || Environment.CurrentManagedThreadId != _hookThread) {
			return;
		}
		Harmony patcher = null;
		try {
			MethodInfo flashlight = AccessTools.Method(typeof(FlashlightController), "Update", Type.EmptyTypes);
			// The target method goes through QualifyBoundary with a fixed return type and expected
			// values before anything is patched. If it throws, the catch below handles the failure
			// and nothing is installed.
			QualifyBoundary(flashlight, (typeof(void), 55360464, 1696,
				"B96BAB65A4511969FB5DBA1EF528C9D81F1F47FA079E5A7D53B1BAE15DFEE3BD"));
			patcher = new Harmony("com.solmerel.sotf.endnightloader.sons-player-inventory-power");
			// The prefix runs first and the finalizer last, so the guard's scope encloses any
			// other patches on Update.
			patcher.Patch(flashlight,
				prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(BeforeFlashlightPower)) { priority = Priority.First },
				finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(AfterFlashlightPower)) { priority = Priority.Last });
			// The installed flag is set only after Patch returns, and the capture and apply paths
			// require it.
			_nativePowerHooksInstalled = true;
		}
		catch (Exception exception) {
			// On failure, everything this Harmony instance applied is removed. A rollback that
			// throws is reported in the same warning.
			string rollback = "";
			try {
				patcher?.UnpatchSelf();
			}
			catch (Exception unpatch) {
				rollback = " Patch rollback unconfirmed: " + unpatch.Message;
			}
			warning?.Invoke("Flashlight consumer exclusion unavailable: " + exception.Message + rollback);
		}
	}

	/// <summary>
	/// A default __state tells the finalizer there is nothing to undo. Skipped originals stay
	/// skipped, and controllers whose power module isn't retained run unguarded. A retained module
	/// out of range skips Update after a single Fail.
	/// </summary>
	static bool BeforeFlashlightPower(FlashlightController __instance, bool __runOriginal,
		out FlashlightUpdateScope __state)
	{
		__state = default;
		if (!__runOriginal) {
			return false;
		}
		if (__instance == null || __instance.WasCollected || !__instance) {
			return true;
		}
		var inventory = _guard;
		if (inventory == null || !inventory.IsNativeGuardHeld ||
		    !inventory.RetainsModule(__instance._powerCapacity)) {
			return true;
		}
		if (!inventory.OnThread) {
			throw new InvalidOperationException("Retained flashlight Update left its game thread.");
		}
		if (!InventoryPower.ValidModule(__instance._powerCapacity)) {
			if (!inventory.IsFaulted) {
				inventory.Fail("Retained flashlight power is outside its admitted native range.");
			}
			return false;
		}
		// The finalizer lowers _writerDepth only when EnterWriter reported that it entered.
		EnterWriter(out bool entered);
		// The scope records the module pointer and the original threshold. The threshold is then
		// set to -1 for the length of the original Update and restored by the finalizer.
		__state = new FlashlightUpdateScope(inventory, __instance._powerCapacity.Pointer,
			__instance._autoRefilThreshold, entered);
		__instance._autoRefilThreshold = -1;
		return true;
	}

	/// <summary>
	/// Returning the exception lets Harmony rethrow the original's failure. A finalizer with no
	/// guard in its state passes the exception straight through.
	/// </summary>
	static Exception AfterFlashlightPower(FlashlightController __instance, Exception __exception,
		FlashlightUpdateScope __state)
	{
		if (__state.Guard == null) {
			return __exception;
		}
		try {
			if (__instance != null && !__instance.WasCollected && __instance) {
				// The binding is counted as unchanged only if the threshold is still -1 and the
				// module pointer is the same one. The threshold is restored either way, and a Fail
				// follows when the binding changed.
				bool boundaryFailure = __instance._autoRefilThreshold == -1f &&
				    __instance._powerCapacity?.Pointer == __state.Module;
				__instance._autoRefilThreshold = __state.Threshold;
				if (!boundaryFailure) {
					__state.Guard.Fail("Flashlight consumer binding changed inside its retained Update.");
				}
			}
			if (__exception != null) {
				__state.Guard.Fail("Retained flashlight Update failed: " + __exception.Message);
			}
		} catch (Exception exception) {
			__state.Guard.Fail("Flashlight consumer exclusion could not restore its exact scope: " + exception.Message);
			// If restoring throws, the original exception takes precedence over the restore
			// exception.
			return __exception ?? exception;
		} finally {
			// The writer depth is lowered in finally, so no path through the finalizer leaves it
			// raised.
			if (__state.Entered) {
				_writerDepth--;
			}
		}
		return __exception;
	}

	/// <summary>
	/// Capture is only for the source side, idle with no writer, with power hooks installed and the
	/// native guard held. The item must be a single instance that matches its baseline entry, and
	/// the controller must sit under that item's object.
	/// </summary>
	public bool TryCaptureSourceFlashlightPower(ulong instanceKey, FlashlightController controller,
		out FlashlightPowerCapture capture, out string detail)
	{
		capture = default;
		detail = "Installed power guards and the retained source's exact initialized flashlight are required.";
		if (!OnThread || _busy || _writerDepth != 0 || IsDisposed || IsFaulted || _authority != null ||
		    !_nativePowerHooksInstalled || !_hooksInstalled || !IsNativeGuardHeld) {
			return false;
		}
		try {
			if (!SourceLifetime() || !Unchanged()) {
				return false;
			}
			SourceItem source = FindPowerSource(instanceKey);
			if (source == null || source.Quantity != 1 || source.Instance == null ||
			    !PlayerInventoryBaseline.MatchesInstance(source.Entry, source.Instance) ||
			    !InventoryPower.TryCaptureFlashlight(source.Instance, controller, out capture, out detail)) {
				return false;
			}
			var itemObject = source.Instance._ItemObject_k__BackingField;
			var module = InventoryPower.FindPowerModule(source.Instance);
			if (itemObject == null || itemObject.WasCollected || !itemObject ||
			    !controller.transform.IsChildOf(itemObject.transform) || !RetainsModule(module)) {
				return false;
			}
			// Capturing again for a known key must reproduce the retained item id, capacity,
			// charge, drain and threshold exactly. The controller may be rebound only if the old
			// one is gone or has the same pointer.
			if (_sourcePower.TryGetValue(instanceKey, out var retained)) {
				if (!SourcePowerCurrent(retained, source) || capture.ItemId != retained.Capture.ItemId ||
				    capture.Capacity != retained.Capture.Capacity || capture.Charge != retained.Charge ||
				    capture.DrainPerSecond != retained.Capture.DrainPerSecond ||
				    capture.AutoRefillThreshold != retained.Capture.AutoRefillThreshold ||
				    retained.Controller != null && !retained.Controller.WasCollected && retained.Controller &&
				    retained.Controller.Pointer != controller.Pointer) {
					return false;
				}
				retained.Controller = controller;
			} else {
				_sourcePower.Add(instanceKey, new SourceFlashlightPower(source.Instance, module, capture, controller));
			}
			detail = "Exact source power retained under native consumer exclusion; server baseline and activity approval remain required.";
			return true;
		}
		catch (Exception exception) {
			detail = "Source flashlight capture failed: " + exception.Message;
			return false;
		}
	}

	/// <summary>
	/// Reads whether the retained flashlight is lit, and on success reports active as true only for
	/// an enabled controller of the local player.
	/// </summary>
	public bool TryReadSourceFlashlightActivity(ulong instanceKey, out bool active, out string detail)
	{
		active = false;
		detail = "The exact retained flashlight controller and active source bridge are required.";
		if (!OnThread || _busy || _writerDepth != 0 || IsDisposed || IsFaulted || !IsArmed ||
		    _authority != null || _bridge?.IsGameplayActive != true) {
			return false;
		}
		try {
			if (!Current() || !_sourcePower.TryGetValue(instanceKey, out var power)) {
				return false;
			}
			var source = FindPowerSource(instanceKey);
			if (!SourcePowerCurrent(power, source)) {
				return false;
			}
			var controller = power.Controller;
			bool available = controller != null && !controller.WasCollected && controller;
			// A stowed item (negative equipment slot) succeeds only when its controller is missing
			// or inactive, and active stays false.
			if (source.Entry.EquipmentSlot < 0) {
				if (available && controller.isActiveAndEnabled) {
					return false;
				}
				detail = "The exact flashlight is stowed and inactive.";
				return true;
			}
			// An equipped item is captured again and must keep its capacity, drain and threshold,
			// and its controller must still sit under the item's object.
			if (!available ||
			    !InventoryPower.TryCaptureFlashlight(power.Item, controller, out var current, out _) ||
			    current.Capacity != power.Capture.Capacity ||
			    current.DrainPerSecond != power.Capture.DrainPerSecond ||
			    current.AutoRefillThreshold != power.Capture.AutoRefillThreshold) {
				return false;
			}
			var itemObject = power.Item._ItemObject_k__BackingField;
			if (itemObject == null || itemObject.WasCollected || !itemObject ||
			    !controller.transform.IsChildOf(itemObject.transform)) {
				return false;
			}
			active = controller.isActiveAndEnabled && controller.IsLocalPlayer();
			detail = "Actual native controller activity observed; validate actor input and held custody on the server.";
			return true;
		}
		catch (Exception exception) {
			detail = "Flashlight activity observation failed: " + exception.Message;
			return false;
		}
	}

	/// <summary>
	/// A linear search that returns the first source item with this key, or null.
	/// </summary>
	SourceItem FindPowerSource(ulong key)
	{
		foreach (var source in _sourceItems) {
			if (source.Entry.Key == key) {
				return source;
			}
		}
		return null;
	}

	/// <summary>
	/// A retained capture stays current only while the item, module, module data and volume
	/// callback keep the same native pointers. The item ids must still match, and the module's max
	/// and current volume must equal the captured capacity and the retained charge.
	/// </summary>
	bool SourcePowerCurrent(SourceFlashlightPower power, SourceItem source)
	{
		return SourceLifetime() && IsNativeGuardHeld && source != null && source.Quantity == 1 &&
		       source.Instance != null && !source.Instance.WasCollected && !power.Item.WasCollected &&
		       source.Instance.Pointer == power.Item.Pointer &&
		       source.Entry.ItemId == power.Capture.ItemId && power.Item._itemID == power.Capture.ItemId &&
		       RetainsModule(power.Module) && InventoryPower.FindPowerModule(power.Item)?.Pointer == power.Module.Pointer &&
		       (power.Module._data?.Pointer ?? 0) == power.Data &&
		       (power.Module.OnVolumeChanged?.Pointer ?? 0) == power.Callback &&
		       InventoryPower.Same(power.Module._MaxVolume_k__BackingField, power.Capture.Capacity) &&
		       InventoryPower.Same(power.Module._CurrentVolume_k__BackingField, power.Charge);
	}

	/// <summary>
	/// The revision must be strictly newer, and BeforeCharge must equal the retained charge.
	/// NeedsBattery must agree with Active and charge/capacity at or below the threshold. For
	/// example, charge 20, capacity 100 and threshold 0.25 require NeedsBattery on an active frame.
	/// A stowed item may never be projected active.
	/// </summary>
	bool ApplyPower(in PowerFrame frame)
	{
		if (InventoryFrozen || !Unchanged() || !_nativePowerHooksInstalled ||
		    !_sourcePower.TryGetValue(frame.State.InstanceKey, out var power)) {
			return false;
		}
		var source = FindPowerSource(frame.State.InstanceKey);
		if (!SourcePowerCurrent(power, source) || frame.State.Revision <= power.Revision ||
		    !PlayerInventoryBaseline.MatchesInstance(source.Entry, power.Item) ||
		    frame.State.ItemId != power.Capture.ItemId ||
		    !InventoryPower.Same(frame.State.Capacity, power.Capture.Capacity) ||
		    !InventoryPower.Same(frame.BeforeCharge, power.Charge) ||
		    frame.State.NeedsBattery != (frame.State.Active &&
		        frame.State.Charge / frame.State.Capacity <= power.Capture.AutoRefillThreshold) ||
		    (frame.State.Active && source.Entry.EquipmentSlot < 0)) {
			return false;
		}
		// The item must still have an entry in the current snapshot, and its module hash must
		// equal the frame's before hash.
		int index = FindCurrentEntry(source);
		if (index < 0 || PlayerInventoryWire.HashModules(PlayerInventoryBaseline.CaptureModules(power.Item)) !=
		    frame.BeforeModules) {
			return false;
		}
		// The expected module state after the write: the current state with only the container
		// volume replaced.
		var previous = source.Entry.ModuleState with { ContainerVolume = frame.State.Charge };
		// Charge is written only when it differs. A collected callback is refused before the
		// write, and a live callback is invoked with the new charge.
		if (!InventoryPower.Same(power.Charge, frame.State.Charge)) {
			var changed = power.Module.OnVolumeChanged;
			if (changed != null && changed.WasCollected) {
				return false;
			}
			power.Module._CurrentVolume_k__BackingField = frame.State.Charge;
			power.Charge = frame.State.Charge;
			changed?.Invoke(power.Charge);
		}
		// Native volume code may discover a legitimate state fact, but no
		// nested item or storage change is ever serialized from it.
		if (!Current() || !SourcePowerCurrent(power, source) ||
		    PlayerInventoryBaseline.CaptureModuleState(power.Item) != previous) {
			return false;
		}
		string afterModules = PlayerInventoryBaseline.CaptureModules(power.Item);
		if (PlayerInventoryWire.HashModules(afterModules) != frame.AfterModules) {
			return false;
		}
		var candidate = PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);
		// The fresh snapshot must confirm that the only change is this module at this index.
		if (!_currentSnapshot.ConfirmsModuleChange(candidate, index, afterModules, previous)) {
			return false;
		}
		var entry = source.Entry;
		// The source item is replaced with a new entry that carries the new modules and state. All
		// other fields are copied.
		_sourceItems[_sourceItems.IndexOf(source)] = new SourceItem(new PlayerInventoryBaseline.Entry {
			Key = entry.Key,
			ItemId = entry.ItemId,
			Quantity = source.Quantity,
			Modules = afterModules,
			ModuleState = previous,
			EquipmentSlot = entry.EquipmentSlot,
			ClothingSlots = entry.ClothingSlots,
			ArmourSlot = entry.ArmourSlot,
			ArmourPoints = entry.ArmourPoints,
			DefinitionOnly = entry.DefinitionOnly
		}, source.Instance);
		// The snapshot and the revision advance only once every check has passed.
		_currentSnapshot = candidate;
		power.Revision = frame.State.Revision;
		return true;
	}

	/// <summary>
	/// Always false on the source, where no authority exists.
	/// </summary>
	internal bool HasNativePowerCustody =>
		_authority?.HasPendingNativePowerProjection == true ||
		_authority?.HasPendingNativePowerSupply == true;

	/// <summary>
	/// Authority-side pump that lets the authority advance, then sends its pending projection. It
	/// resends at most once per RetryTicks and fails once TimeoutTicks pass without an Applied
	/// frame.
	/// </summary>
	internal void PumpPower()
	{
		if (!OnThread || _busy || IsDisposed || IsFaulted || !IsArmed ||
		    _authority == null || _bridge?.IsGameplayActive != true) {
			return;
		}
		if (!Current()) {
			Fail("Power endpoint lost its actor lifetime.");
			return;
		}
		_authority.PumpPower(!HasPendingCustody);
		if (IsFaulted || !_authority.TryGetPowerProjection(out var frame)) {
			return;
		}
		long now = Stopwatch.GetTimestamp();
		// A new transaction restarts both the timeout clock and the retry clock.
		if (_sentPowerTransaction != frame.Transaction) {
			_sentPowerTransaction = frame.Transaction;
			_powerStarted = now;
			_powerSent = 0;
		}
		if (now - _powerStarted >= TimeoutTicks) {
			Fail("Exact power projection was not acknowledged; native consumers remain guarded.");
			return;
		}
		if (_powerSent == 0 || now - _powerSent >= RetryTicks) {
			_powerSent = now;
			SendPower(frame);
		}
	}

	/// <summary>
	/// Returns false only for datagrams that aren't a power frame from the bridge peer. True means
	/// the frame was consumed, even when it was ignored.
	/// </summary>
	internal bool ReceivePower(Datagram message)
	{
		if (!OnThread || IsDisposed || _busy || _bridge == null || message == null ||
		    !ReferenceEquals(message.Peer, _bridge.Peer) ||
		    !PowerWire.TryRead(message.Payload.Span, out var frame)) {
			return false;
		}
		if (frame.MigrationId != _baseline.Plan.Id ||
		    frame.Generation != _baseline.Plan.Generation ||
		    frame.NetworkId != _bridge.NetworkId ||
		    frame.Fingerprint != _baseline.Fingerprint ||
		    !_bridge.IsGameplayActive || (_authority == null && _writerDepth != 0)) {
			return true;
		}
		// _busy blocks reentry through the other entry points, which all check it, and is cleared
		// in finally.
		_busy = true;
		try {
			if (!Current()) {
				Fail("Power projection lost its exact bridge lifetime.");
				return true;
			}
			if (_authority != null) {
				// The authority accepts only a frame equal to its pending projection apart from
				// Kind. Echoed Project frames are ignored, and any reply other than a completing
				// Applied is a fault.
				if (IsFaulted || !IsArmed || !_authority.TryGetPowerProjection(out var current) ||
				    frame != current with { Kind = frame.Kind }) {
					return true;
				}
				if (frame.Kind == PowerMessage.Project) {
					return true;
				}
				if (frame.Kind != PowerMessage.Applied || !_authority.CompletePowerProjection(in frame)) {
					Fail("Native power projection is unconfirmed; no retry or resource adoption is authorized.");
					return true;
				}
				LastCompletedTransaction = frame.Transaction;
				LastReceipt = null;
				return true;
			}
			if (frame.Kind != PowerMessage.Project) {
				return true;
			}
			// A repeated Project that was already answered gets the stored reply resent without
			// being applied again.
			if (_powerReply.Transaction != 0 && frame == _powerReply with { Kind = PowerMessage.Project }) {
				SendPower(_powerReply);
				return true;
			}
			// New projections are refused while other inventory work is pending or frozen, or if
			// the transaction isn't newer than the last one received.
			if (IsFaulted || !IsArmed || _hasPending || _intakePending || _hasIncomingGrant ||
			    _sourceStowAwaitingCommit || SourceEquipPending || InventoryFrozen ||
			    frame.Transaction <= _lastReceived) {
				return true;
			}
			_lastReceived = frame.Transaction;
			// The reply is preset to Unconfirmed and _lastReceived advances first, so a later
			// duplicate after a failed or throwing apply can only receive Unconfirmed.
			_powerReply = frame with { Kind = PowerMessage.Unconfirmed };
			if (ApplyPower(in frame)) {
				_powerReply = frame with { Kind = PowerMessage.Applied };
				LastCompletedTransaction = frame.Transaction;
				LastReceipt = null;
			} else {
				Fail("Exact source power projection failed; competing native consumers remain excluded.");
			}
			SendPower(_powerReply);
			return true;
		} catch (Exception exception) {
			Fail("Power transport or native projection failed: " + exception.Message);
			return true;
		} finally {
			_busy = false;
		}
	}

	void SendPower(in PowerFrame frame)
	{
		// The frame is serialized into a fixed-length stack buffer. Queued and WindowFull both
		// count as sent, and any other result is a fault.
		Span<byte> payload = stackalloc byte[PowerWire.Length];
		PowerWire.Write(frame, payload);
		var sent = Datagrams.Send(_bridge.Peer, payload);
		if (sent is not (DatagramSendResult.Queued or DatagramSendResult.WindowFull)) {
			Fail("Power projection transport unavailable (" + sent + ").");
		}
	}

	internal bool HasPendingNativeCraftRequest => _craftSourcePending || _craftServerPending;
	/// <summary>
	/// True when no server craft is pending, or when the pending one is ready.
	/// </summary>
	internal bool NativeCraftRequestMayMutate => !_craftServerPending || _craftServerReady;

	/// <summary>
	/// Recipe indexes run from 0 to 4095 and ingredient counts from 1 to 256. Each ingredient key
	/// must be unique and nonzero, with a positive quantity and a stowed source that holds enough.
	/// Instance-backed items must be single and selected once, and each key's mat count must equal
	/// its quantity.
	/// </summary>
	public bool TryRequestCraft(int recipeIndex, IReadOnlyList<CraftIngredient> ingredients,
		out ulong request, out string detail)
	{
		request = 0;
		detail = "Native craft intent needs an idle active source and an exact retained mat selection.";
		if (!OnThread || _writerDepth != 0 || _busy || IsDisposed || IsFaulted || !IsArmed ||
		    _authority != null || _bridge?.IsGameplayActive != true || HasPendingCustody ||
		    SourceActionInputHeld || _craftUiPending || _craftEffectsReplyPending ||
		    _craftContinuations.Count != 0 || _nextCraftRequest == ulong.MaxValue || recipeIndex < 0 ||
		    recipeIndex >= 4096 ||
		    ingredients == null || ingredients.Count == 0 ||
		    ingredients.Count > 256) {
			return false;
		}
		try {
			if (!CraftSourceCurrent() || !_craftMatBindings || !CraftMatCurrent() || _craftResults.Count != 0) {
				return false;
			}
			var recipe = InventoryCraftRecipe.Capture(_craftSource._recipeDatabase, recipeIndex);
			if (PlayerLifecycle.IsInventoryIngressFenced(_inventory, out _) || !Current() || !Unchanged()) {
				return false;
			}
			var rows = new CraftIngredient[ingredients.Count];
			var before = new int[rows.Length];
			var keys = new HashSet<ulong>();
			for (int i = 0; i < rows.Length; i++) {
				rows[i] = ingredients[i];
				if (!keys.Add(rows[i].InstanceKey) || rows[i].InstanceKey == 0 || rows[i].Quantity <= 0) {
					return false;
				}
				SourceItem source = null;
				foreach (var candidate in _sourceItems) {
					if (candidate.Entry.Key == rows[i].InstanceKey) {
						source = candidate;
						break;
					}
				}
				if (source == null || !Stowed(source.Entry) || source.Quantity < rows[i].Quantity ||
				    MatCount(rows[i].InstanceKey) != rows[i].Quantity ||
				    (source.Instance != null &&
				     (source.Instance.WasCollected || source.Quantity != 1 || rows[i].Quantity != 1))) {
					return false;
				}
				before[i] = source.Quantity;
			}
			// The summed quantities must equal the mat count, so rows of 3 and 1 need four mat
			// entries. checked arithmetic turns overflow into an exception, which is caught as a
			// refusal.
			int expectedCount = 0;
			foreach (var selection in rows) {
				expectedCount = checked(expectedCount + selection.Quantity);
			}
			// The native permutation is only a presentation list; it is not wire authority.
			if (!recipe.Current() || expectedCount != _craftMat.Count || !CanPresentCraft(recipe) ||
			    !_craftSource.HasSatisfiedRecipeWithCurrentIngredients(out var selected) ||
			    selected?.Pointer != recipe.Recipe.Pointer) {
				return false;
			}
			// A counter at ulong.MaxValue was refused earlier, so this increment can't wrap.
			request = ++_nextCraftRequest;
			_craftSourceRows = rows;
			_craftSourceBefore = before;
			_craftSourceRequest = new PlayerCraftFrame(
				_baseline.Plan.Id, _baseline.Plan.Generation, _bridge.NetworkId, _baseline.Fingerprint,
				request, recipeIndex, rows.Length, PlayerCraftWire.HashSelections(rows),
				PlayerCraftMessage.Request, 0, 0, 0, null, recipe.Fingerprint);
			_craftSourceReply = default;
			_craftSourcePending = true;
			_craftSendOffset = 0;
			_craftStarted = Stopwatch.GetTimestamp();
			_craftSent = 0;
			_craftProgress = _lastReceived;
			_craftSourceRecipe = recipe;
			_craftUiRequest = request;
			// This floor is what ReceiveCraftEffects compares against to reject effects from older
			// transactions.
			_craftSourceFloor = LastCompletedTransaction;
			_craftRevealed = _craftIngredientsCleared = _craftResultsPlaced = _craftAnimationStarted =
				_craftPresentationAttempted = false;
			_craftDebitIndex = 0;
			_craftEffectsIncoming = null;
			_craftEffectsReplyPending = false;
			_craftEffectsSent = 0;
			_craftUiPending = true;
			detail = Detail =
				"Exact mat keys/instances reserved; server recipe approval and native custody receipts are pending.";
			_craftRequestReceipt = new NativeCraftRequestReceipt(request,
				NativeCraftRequestState.Pending, 0, 0, 0, detail);
			return true;
		}
		catch (Exception exception) {
			detail = "Native craft intent refused: " + exception.Message;
			return false;
		}
	}

	/// <summary>
	/// Only the latest request's receipt is readable. While it is still pending on a disposed or
	/// faulted enforcement, it reads as Unconfirmed with the current Detail, and the stored receipt
	/// stays unchanged.
	/// </summary>
	public bool TryReadCraftRequestReceipt(ulong request, out NativeCraftRequestReceipt receipt)
	{
		receipt = default;
		if (!OnThread || _craftRequestReceipt is not { } value || value.Request != request) {
			return false;
		}
		if (_craftSourcePending && (IsDisposed || IsFaulted)) {
			value = value with { State = NativeCraftRequestState.Unconfirmed, Detail = Detail };
		}
		receipt = value;
		return true;
	}
}
