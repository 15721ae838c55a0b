/*
 * Runs a phased datagram exchange that lets a source inventory craft a recipe variant under a
 * remote authority's custody, and submits equip or stow requests through the guarded native path.
 * The source sends phase 1 with the recipe and selected rows. The authority answers 2 with a plan
 * and digest, or 7 to decline. The source accepts with 3, the authority commits and sends 4, the
 * source sends 5 once results are collected, and the authority settles with 6. Each message is
 * JSON, hashed with SHA-256, cut into fixed-size fragments by PumpCraftVariant and reassembled by
 * ReceiveCraftVariant. Harmony prefixes redirect native reuse returns and result generation while
 * a variant is pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime;
using RedLoader;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Save;
using TheForest.Items;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    /// <summary>
    /// An exchange stops being pending once Settled, which happens both on a decline and on final
    /// completion.
    /// </summary>
    private bool CraftVariantPending => _craftVariant != null && !_craftVariant.Settled;
    private void ClearSourceVariantIngredients()
    {
        // The cleared flag is set before the loop, so a second call fails this check even if the
        // first one threw partway through.
        CraftVariant.Require(_craftCompleting && _craftResultsPlaced && !_craftIngredientsCleared, "Variant ingredient completion is out of order.");
        _craftIngredientsCleared = true;
        foreach (var input in _craftVariant!.Plan!.Inputs)
        {
            // Mat items are grouped by source entry key, and their count must still equal the
            // planned quantity for that input.
            var items = _craftMat.FindAll(item => item.Source.Entry.Key == input.Key);
            CraftVariant.Require(items.Count == input.Quantity, "Variant ingredient mat count changed.");
            // Plain ingredients are skipped here and stay on the mat, with no debit or visual
            // removal.
            if (input.Disposition == CraftVariantDisposition.Ingredient) continue;
            if (input.Disposition == CraftVariantDisposition.ReturnReusable)
            {
                // A reusable tool must be a single mat item. It is parked in _variantReuse so that
                // BeforeVariantReuseReturn, run from inside the native event, can hand it back.
                // The finally block clears it so later events do not match.
                CraftVariant.Require(items.Count == 1, "Reuse callback has more than one retained tool.");
                _variantReuse = items[0];
                _variantReuseReturned = false;
                try
                {
                    _craftSource!.OnReuseIngredientEvent.Invoke(input.Id);
                    CraftVariant.Require(_variantReuseReturned,
                        "Native reuse listener did not return the retained tool.");
                }
                finally
                {
                    _variantReuse = null;
                }
            }
            else if (input.Disposition == CraftVariantDisposition.Consume)
            {
                // Only the first item's source is debited, once for the whole input quantity. For
                // example, Before 5 and Quantity 2 leave 3. Every mat item is then marked Debited
                // so none is counted again.
                CraftVariant.Require(items[0].Source.Quantity == input.Before, "Variant source debit quantity changed.");
                items[0].Source.Quantity -= input.Quantity;
                foreach (var item in items)
                    item.Debited = true;
            }
            // Both reused and consumed inputs leave the mat, visually and in custody.
            RemoveCraftMatVisual(input.Id, input.Quantity);
            foreach (var item in items)
                _craftMat.Remove(item);
        }
        // Runs after every input is handled, so any drift in unrelated inventory faults the whole
        // completion.
        CraftVariant.Require(CraftMatCurrent() && Unchanged(), "Variant completion changed unrelated physical inventory.");
    }
    /// <summary>
    /// For ingredient groups this guard does not own, the native call keeps its original decision.
    /// For owned groups the native body is always skipped. The retained tool is returned only
    /// during completion, when the group's item id, the argument and the parked tool all agree. A
    /// second call within one invoke faults the guard.
    /// </summary>
    private static bool BeforeVariantReuseReturn(IngredientLayoutItemGroup __instance, int __0, bool __runOriginal)
    {
        var source = CraftOwner(_guard?._craftSource); if (source is null || !source.OwnsIngredientGroup(__instance)) return __runOriginal;
        if (!__runOriginal || !source.OnThread || source.IsFaulted || !source._craftCompleting || source._variantReuse is null ||
            __instance._itemId != __0 || source._variantReuse.Source.Entry.ItemId != __0) return false;
        try { CraftVariant.Require(!source._variantReuseReturned, "Native reuse listener ran twice."); source._variantReuseReturned = true; source.ReturnCraftMatItem(source._variantReuse, false); }
        catch (Exception ex) { source.Fail("Variant reuse return failed: " + ex.Message); }
        return false;
    }
    /// <summary>
    /// For the pending variant's own recipe, the native result list is replaced by
    /// _variantNativeResults. If that list is absent, or the guard is off-thread or faulted, the
    /// native body is skipped and __result is left untouched.
    /// </summary>
    private static bool BeforeVariantGeneratedResults(CraftingRecipe __instance, bool __runOriginal, ref Il2CppSystem.Collections.Generic.List<CraftingRecipe.ResultingItem>? __result)
    {
        var source = CraftOwner(_guard?._craftSource); if (source is null || !source.CraftVariantPending || __instance?.Pointer != source._craftSourceRecipe?.Recipe.Pointer) return __runOriginal;
        if (!__runOriginal || !source.OnThread || source.IsFaulted || source._variantNativeResults is null) return false;
        __result = source._variantNativeResults; return false;
    }
    /// <summary>
    /// Suppresses native list generation only for the recipe of a pending variant. Other recipes
    /// keep their original decision.
    /// </summary>
    private static bool BeforeVariantGenerateList(CraftingRecipe __instance, bool __runOriginal)
        => __runOriginal && (CraftOwner(_guard?._craftSource) is not { CraftVariantPending: true } source ||
            __instance?.Pointer != source._craftSourceRecipe?.Recipe.Pointer);

    /// <summary>
    /// Source-side only, since _authority must be null. The counter must not be at ulong.MaxValue,
    /// so the increment below can never wrap to the request id 0 that receivers reject.
    /// </summary>
    private void BeginCraftVariant(InventoryCraftRecipe recipe, CraftIngredient[] rows)
    {
        CraftVariant.Require(_authority == null && !CraftVariantPending && !_craftUiPending && !HasPendingCustody && !_craftEffectsReplyPending &&
            _nextCraftRequest != ulong.MaxValue && _craftMat.Count > 0 && rows.Length is > 0 and <= 256 &&
            !InventoryFrozen && CraftSourceCurrent() && Unchanged() && CraftMatCurrent(),
            "Variant craft requires exact idle source mat custody.");
        _craftSourceRecipe = recipe;
        _craftSourceRows = rows;
        _craftSourceBefore = new int[rows.Length];
        // Each row must name a stowed source item holding at least the row quantity, and the mat
        // must hold exactly that quantity for its key. The pre-craft quantity is recorded per row
        // index.
        for (int i = 0; i < rows.Length; i++)
        {
            ulong key = rows[i].InstanceKey;
            var source = _sourceItems.Find(item => item.Entry.Key == key);
            CraftVariant.Require(source != null && Stowed(source.Entry) && source.Quantity >= rows[i].Quantity &&
                MatCount(key) == rows[i].Quantity,
                "Variant mat selection differs from source custody.");
            _craftSourceBefore[i] = source.Quantity;
        }
        // The UI request and the variant request share one id, and the last completed transaction
        // is kept as a floor.
        _craftUiRequest = _variantRequest = ++_nextCraftRequest; _craftSourceFloor = LastCompletedTransaction;
        _craftVariant = new CraftVariantExchange(_variantRequest);
        _variantAssembly = null; _variantNativeResults = null;
        // Resets every presentation stage flag so a new craft cannot inherit progress from an
        // earlier one.
        _craftPresentationAttempted = _craftAnimationStarted = _craftResultsPlaced = _craftIngredientsCleared = _craftRevealed = false;
        _craftEffectsIncoming = null;
        _craftUiPending = true;
        // Phase 1 carries only the recipe index, fingerprint and rows. It has no plan or digest
        // yet.
        SetVariantSend(1, new VariantMessage(recipe.Index, recipe.Fingerprint, rows, null, null));
    }

    private void SetVariantSend(byte phase, VariantMessage message)
    {
        // The bound check uses the serialized size, and the receiver applies the same limit to the
        // declared total in each header.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        int length = bytes.Length;
        // An empty message or one over the receiver's bound (the server's for the source, the
        // source's for the server) cannot be fragmented within the receiver's total bounds.
        CraftVariant.Require(length > 0 && length <= (_authority is null ? VariantRequestMaximumBytes : VariantMaximumBytes),
            "Variant message exceeds its bounded custody envelope.");
        _variantSend = bytes;
        // The whole-message hash goes into every fragment header. The receiver ties its reassembly
        // buffer to it and rejects a retransmission whose body differs.
        _variantSendHash = System.Security.Cryptography.SHA256.HashData(bytes);
        _variantSendPhase = phase;
        _variantSending = true;
        // Zero offset and zero sent-time make the next pump start this message from its first
        // fragment without waiting for RetryTicks.
        _variantSendOffset = 0;
        _variantSent = 0;
    }

    /// <summary>
    /// Sends the current message and retransmits it, and on the source also detects finished
    /// collection. The source moves to phase 5 only when the exchange is committed and the UI, mat,
    /// results and continuations are all empty. Uncommitted exchanges fault by exception after
    /// TimeoutTicks, and custody stays reserved.
    /// </summary>
    private void PumpCraftVariant()
    {
        var exchange = _craftVariant;
        if (exchange is null) return;
        long now = Stopwatch.GetTimestamp();
        if (_authority is null && exchange.Committed && !exchange.Completed && !_craftUiPending && _craftMat.Count == 0 &&
            _craftResults.Count == 0 && _craftContinuations.Count == 0)
        {
            CraftVariant.Require(SourceVariantCollected(), "Variant collection changed committed custody.");
            exchange.Completed = true; LastCompletedTransaction = exchange.Plan!.LastTransaction;
            SetVariantSend(5, new VariantMessage(0, null, null, null, exchange.Digest));
        }
        if (!exchange.Committed && !exchange.Settled && now - exchange.Started >= TimeoutTicks)
            throw new InvalidOperationException("Variant preparation timed out; custody remains reserved.");
        // A zero _variantSent means no full pass has finished yet, so sending goes ahead at once.
        // Otherwise the whole message is repeated once RetryTicks have passed.
        if (!_variantSending || _variantSend is null || _variantSent != 0 && now - _variantSent < RetryTicks) return;
        // Header layout: magic (0..3), version 1 (4), phase (5), two zero bytes (6..7), total
        // length, offset, request, generation, network id, plan id, fingerprint (56..87) and
        // message hash (88..119). The body follows.
        Span<byte> packet = stackalloc byte[VariantHeader + VariantBody];
        // At most eight fragments go out per pump. A longer message resumes from the saved offset
        // on a later call.
        for (int pass = 0; pass < 8; pass++)
        {
            // For a message 2.5 bodies long, the fragments start at offsets 0, VariantBody and
            // 2*VariantBody, and the last takes half a body.
            int take = Math.Min(VariantBody, _variantSend.Length - _variantSendOffset);
            packet.Clear();
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(packet, CraftVariantMagic);
            packet[4] = 1; packet[5] = _variantSendPhase;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(packet[8..], _variantSend.Length);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(packet[12..], _variantSendOffset);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(packet[16..], exchange.Request);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(packet[24..], _baseline.Plan.Generation);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(packet[32..], _bridge!.NetworkId);
            _baseline.Plan.Id.TryWriteBytes(packet[40..56]);
            Convert.FromHexString(_baseline.Fingerprint).CopyTo(packet[56..88]);
            _variantSendHash!.CopyTo(packet[88..120]);
            _variantSend.AsSpan(_variantSendOffset, take).CopyTo(packet[VariantHeader..]);
            var result = Datagrams.Send(_bridge.Peer!, packet[..(VariantHeader + take)]);
            // A full window leaves the offset in place, so the next pump resends from that
            // fragment.
            if (result == DatagramSendResult.WindowFull) return;
            CraftVariant.Require(result == DatagramSendResult.Queued, "Variant transport is unavailable.");
            _variantSendOffset += take;
            if (_variantSendOffset != _variantSend.Length) continue;
            // After a full pass the offset wraps for the next retransmission. Sending stops once
            // the exchange is settled, which makes a settling reply go out once unless a duplicate
            // arrives to re-arm it.
            _variantSendOffset = 0; _variantSent = now; if (exchange.Settled) _variantSending = false; return;
        }
    }

    private void ReceiveCraftVariant(Datagram? datagram)
    {
        // Returns at once while held-only custody is pending, before any other check.
        if (HasPendingHeldOnlyCustody) return;
        if (datagram is null || !OnThread || !_craftEffectsTransportBound || IsDisposed || IsFaulted || _busy || !IsArmed ||
            _bridge?.IsGameplayActive != true || !ReferenceEquals(datagram.Peer, _bridge!.Peer) ||
            (_authority is null && _writerDepth != 0)) return;
        var packet = datagram.Payload.Span;
        // A fragment must carry a non-empty body no larger than VariantBody, the magic, version 1
        // and zero reserved bytes.
        if (packet.Length <= VariantHeader || packet.Length > VariantHeader + VariantBody ||
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(packet) != CraftVariantMagic || packet[4] != 1 || packet[6] != 0 || packet[7] != 0) return;
        byte phase = packet[5];
        // The source accepts only phases 2, 4, 6 and 7, and the authority only phases 1, 3 and 5.
        if (_authority is null && phase is not (2 or 4 or 6 or 7) ||
            _authority != null && phase is not (1 or 3 or 5)) return;
        ulong request = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(packet[16..]);
        // Generation, network id, plan id and fingerprint must match this peer's baseline, so
        // fragments from another session are dropped.
        if (request is 0 || System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(packet[24..]) != _baseline.Plan.Generation ||
            System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(packet[32..]) != _bridge.NetworkId ||
            new Guid(packet[40..56]) != _baseline.Plan.Id || Convert.ToHexString(packet[56..88]) != _baseline.Fingerprint) return;
        // The source accepts only its own current request. The authority accepts the latest
        // request or a newer one.
        if (_authority is null ? request != _variantRequest : request < _lastVariantRequest) return;
        int total = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet[8..]), offset = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet[12..]);
        // The total limit mirrors the sender's bound. The offset must be fragment-aligned and the
        // body exactly as long as the sender would cut it at that offset.
        if (total <= 0 || total > (_authority is null ? VariantMaximumBytes : VariantRequestMaximumBytes) ||
            offset < 0 || offset >= total || offset % VariantBody != 0 || packet.Length - VariantHeader != Math.Min(VariantBody, total - offset)) return;
        try
        {
            CraftVariant.Require(Current(), "Variant peer lifetime changed.");
            if (_authority is null)
            {
                // The source ignores phase 4 before preparation, phase 6 before its own
                // completion, and a decline that arrives after it has prepared.
                if (_craftVariant is null || phase == 4 && !_craftVariant.Prepared || phase == 6 && !_craftVariant.Completed || phase == 7 && _craftVariant.Prepared) return;
            }
            else if (phase != 1)
            {
                // Authority follow-up phases need the same prepared request, and phase 5 also
                // needs a committed exchange.
                if (_craftVariant?.Request != request || !_craftVariant.Prepared || phase == 5 && !_craftVariant.Committed) return;
            }
            if (_authority != null && request > _lastVariantRequest)
            {
                // A newer request may open only with phase 1, above the last craft request, while
                // nothing else holds custody.
                if (phase != 1 || request <= _lastCraftRequest || CraftVariantPending || HasPendingCustody || _authority.HasNativeCraftReservation) return;
                var abandoned = _variantAssembly;
                // An earlier request whose message was never fully dispatched counts as abandoned.
                // The fifth abandonment faults the guard.
                if (abandoned != null && !abandoned.Dispatched && ++_abandonedVariants > 4)
                {
                    Fail("Variant source abandoned too many incomplete requests."); return;
                }
                _lastVariantRequest = request; _lastCraftRequest = request; _variantAssembly = null;
            }
            var assembly = _variantAssembly;
            // For the same request, older phases are stale. A newer phase or request replaces the
            // buffer, sized from the declared total and tied to the header hash.
            if (assembly != null && assembly.Request == request && phase < assembly.Phase) return;
            if (assembly == null || assembly.Request != request || phase > assembly.Phase)
                _variantAssembly = assembly = new VariantAssembly(request, phase, total, packet[88..120].ToArray());
            CraftVariant.Require(assembly.Bytes.Length == total && packet[88..120].SequenceEqual(assembly.Digest),
                "Variant retransmission changed its immutable phase body.");
            // The aligned offset gives the fragment index directly, for example offset
            // 2*VariantBody is fragment 2.
            int fragment = offset / VariantBody; var bytes = packet[VariantHeader..];
            if (assembly.Received[fragment])
            {
                CraftVariant.Require(bytes.SequenceEqual(assembly.Bytes.AsSpan(offset, bytes.Length)), "Variant retransmission changed an accepted fragment.");
            }
            else
            {
                bytes.CopyTo(assembly.Bytes.AsSpan(offset)); assembly.Received[fragment] = true; assembly.Count++;
                // Each new fragment restarts the exchange clock, so slow but progressing transfers
                // do not hit the preparation timeout.
                if (_craftVariant != null) _craftVariant.Started = Stopwatch.GetTimestamp();
            }
            if (assembly.Count != assembly.Received.Length) return;
            // A repeat of an already handled message makes a settled authority resend its final
            // reply.
            if (assembly.Dispatched)
            {
                if (_authority != null && _craftVariant?.Settled == true && _craftVariant.Request == request) _variantSending = true;
                return;
            }
            // The digest is checked over the whole reassembled buffer before deserializing.
            // Dispatched is set before the handler runs, so a throwing handler is never run again
            // for the same buffer.
            CraftVariant.Require(SHA256.HashData(assembly.Bytes).AsSpan().SequenceEqual(assembly.Digest), "Variant complete payload differs from its digest.");
            var message = JsonSerializer.Deserialize<VariantMessage>(assembly.Bytes); CraftVariant.Require(message != null, "Variant message is absent.");
            assembly.Dispatched = true;
            if (_authority != null) ReceiveServerVariant(request, phase, message!);
            else ReceiveSourceVariant(phase, message!);
        }
        catch (Exception ex) { Fail("Variant custody is unconfirmed: " + ex.Message); }
    }

    /// <summary>
    /// Phase 1 prepares a plan, and a repeated phase 1 for the current request is ignored. A failed
    /// preparation that left no native reservation and no fault is answered with a settled decline
    /// (7). Otherwise the error goes on to fault the guard.
    /// </summary>
    private void ReceiveServerVariant(ulong request, byte phase, VariantMessage message)
    {
        if (phase == 1)
        {
            if (_craftVariant?.Request == request) return;
            CraftVariantPlan? plan;
            if (CraftVariantPending || message.Selections is not { Length: > 0 and <= 256 }) return;
            try { plan = _authority!.PrepareCraftVariant(message.RecipeIndex, message.RecipeFingerprint!, message.Selections); }
            catch
            {
                if (_authority!.HasNativeCraftReservation || _authority.IsFaulted) throw;
                _craftVariant = new CraftVariantExchange(request) { Settled = true };
                SetVariantSend(7, new VariantMessage(0, null, null, null, null)); return;
            }
            _craftVariant = new CraftVariantExchange(request)
            {
                Plan = plan, Prepared = true,
                Digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plan)))
            };
            SetVariantSend(2, new VariantMessage(0, null, null, plan, _craftVariant.Digest)); return;
        }
        var exchange = _craftVariant;
        if (exchange is null || request != exchange.Request || message.Digest != exchange.Digest || !exchange.Prepared) return;
        if (phase == 3 && !exchange.Committed)
        {
            // Commit happens once, and a repeated phase 3 after commit is ignored.
            _authority!.CommitCraftVariant(exchange.Plan!); exchange.Committed = true;
            SetVariantSend(4, new VariantMessage(0, null, null, null, exchange.Digest));
        }
        else if (phase == 5 && exchange.Committed && !exchange.Settled)
        {
            // Completion records the plan's last transaction and settles before replying 6.
            _authority!.CompleteCraftVariant(exchange.Plan!); LastCompletedTransaction = exchange.Plan!.LastTransaction;
            exchange.Completed = exchange.Settled = true; SetVariantSend(6, new VariantMessage(0, null, null, null, exchange.Digest));
        }
    }

    /// <summary>
    /// Source-side handling of authority replies, gated by the exchange's Prepared, Committed and
    /// Completed flags.
    /// </summary>
    private void ReceiveSourceVariant(byte phase, VariantMessage message)
    {
        var exchange = _craftVariant; if (exchange is null) return;
        if (phase == 7 && !exchange.Prepared)
        {
            // A decline is only valid before preparation, and the inventory and mat must be
            // exactly as they were when the request began.
            CraftVariant.Require(Unchanged() && CraftMatCurrent(), "Rejected variant custody changed.");
            exchange.Settled = true; _craftUiPending = false; _variantSend = null; _variantSending = false; _craftSourceRecipe = null;
            Detail = "Server declined the variant before reserving custody.";
        }
        else if (phase == 2)
        {
            if (exchange.Prepared) return;
            // The digest is recomputed by re-serializing the received plan, so the plan is
            // accepted only if it round-trips to the digest the authority computed.
            CraftVariant.Require(message.Plan != null && message.Digest == Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(message.Plan))),
                "Variant plan digest differs.");
            PrepareSourceVariant(message.Plan!);
            exchange.Plan = message.Plan; exchange.Digest = message.Digest; exchange.Prepared = true;
            SetVariantSend(3, new VariantMessage(0, null, null, null, exchange.Digest));
        }
        else if (message.Digest != exchange.Digest || !exchange.Prepared) return;
        else if (phase == 4 && !exchange.Committed)
        {
            // The commit reply stops retransmission of phase 3 and starts the local craft
            // presentation.
            exchange.Committed = true; _variantSend = null; _variantSending = false; StartSourceVariant();
        }
        else if (phase == 6 && exchange.Completed)
        {
            // Final settlement also clears the pending effects reply, which lets BeginCraftVariant
            // accept a new craft.
            exchange.Settled = true; _variantSend = null; _variantSending = false; _craftEffectsReplyPending = false;
            Detail = "Variant server custody, retained native presentation and result collection settled.";
        }
    }
    public static bool IsEquipmentAuthorityHeld(PlayerInventory? inventory)
        => ProtectsInventory(inventory);

    public static EquipmentIntentSubmission RequestEquipmentEquip(
        PlayerInventory? inventory, ItemInstance? instance, int itemId, out EquipmentIntent? intent, out string detail)
        => RequestEquipmentIntent(inventory, instance, itemId, false, out intent, out detail);

    /// <summary>
    /// A null or collected instance yields item id 0, which RequestEquipmentIntent refuses.
    /// </summary>
    public static EquipmentIntentSubmission RequestEquipmentStow(
        PlayerInventory? inventory, ItemInstance? instance, out EquipmentIntent? intent, out string detail)
        => RequestEquipmentIntent(inventory, instance, instance is null || instance.WasCollected ? 0 : instance._itemID, true, out intent, out detail);

    /// <summary>
    /// Native means the inventory is unprotected and the caller should act directly. Deferred means
    /// retry later, and Unconfirmed means an exception faulted the guard.
    /// </summary>
    private static EquipmentIntentSubmission RequestEquipmentIntent(
        PlayerInventory? inventory, ItemInstance? instance, int itemId,
        bool stow, out EquipmentIntent? intent, out string detail)
    {
        intent = null;
        detail = "Equipment intent requires the exact live source inventory and item.";
        if (inventory is null || inventory.WasCollected || !inventory || itemId <= 0)
            return EquipmentIntentSubmission.Refused;
        if (!ProtectsInventory(inventory))
            return EquipmentIntentSubmission.Native;
        var guard = _guard;
        // A guard bound to another inventory, or a lifecycle hold, defers the request rather than
        // refusing it.
        if (guard?._inventory?.Pointer != inventory.Pointer || IsNativeInventoryLifecycleHeld(inventory))
        {
            detail = "Equipment ingress is held by the player lifecycle.";
            return EquipmentIntentSubmission.Deferred;
        }
        // Only the source side may submit, so a guard with an authority refuses.
        if (!guard.OnThread || guard.IsDisposed || guard.IsFaulted || guard._authority != null)
        {
            detail = guard.Detail;
            return EquipmentIntentSubmission.Refused;
        }
        try
        {
            guard.RefreshEquipmentIntent();
            if (!guard.Current()) return EquipmentIntentSubmission.Refused;
            // An unconfirmed earlier intent blocks new ones until it is resolved.
            if (guard._equipmentIntent?.StateValue == EquipmentIntentState.Unconfirmed)
            {
                detail = guard._equipmentIntent.Detail;
                return EquipmentIntentSubmission.Refused;
            }
            // Any in-flight write, custody, presentation, non-terminal intent or lifecycle fence
            // defers the request.
            if (_writerDepth != 0 || guard._busy || !guard.IsArmed ||
                guard._bridge?.IsGameplayActive != true || guard.HasPendingCustody ||
                guard.HasPendingNativeCraftPresentation ||
                guard._equipmentIntent is { Terminal: false } ||
                PlayerLifecycle.IsInventoryIngressFenced(inventory, out _))
            {
                detail = "Equipment waits for the current authority transaction or lifecycle fence.";
                return EquipmentIntentSubmission.Deferred;
            }
            SourceItem? source = null;
            // Exactly one single-quantity source item must match the id, and the instance pointer
            // too when one is given. For stow it must sit in a hand slot, and for equip it must be
            // stowed. Two matches refuse.
            foreach (var item in guard._sourceItems)
            {
                if (item.Quantity != 1 || item.Entry.ItemId != itemId || item.Instance is null ||
                    item.Instance.WasCollected ||
                    instance is not null && (instance.WasCollected ||
                        item.Instance.Pointer != instance.Pointer) ||
                    (stow ? !NativeHandSlot(item.Entry.EquipmentSlot) : !Stowed(item.Entry)))
                    continue;
                if (source != null)
                {
                    detail = "Item ID does not identify one exact retained equipment instance.";
                    return EquipmentIntentSubmission.Refused;
                }
                source = item;
            }
            if (source is null || stow && instance is null || !SupportsHeldStow(source.Instance.Data)) return EquipmentIntentSubmission.Refused;
            // The counters are captured before the native call, so only a request recorded by this
            // call can exceed them.
            ulong observed = guard._lastReceived;
            ulong lastRequest = stow ? guard._nextStowRequest : guard._nextEquipRequest;
            // The native call is expected to pass through the guarded path, which records the
            // request it sends.
            if (stow) inventory.UnequipItemAtSlot((global::Sons.Items.Core.EquipmentSlot)source.Entry.EquipmentSlot, false, true, false, false, false, false);
            else inventory.TryEquip(source.Instance, false, false, new(), false, false);
            var sent = stow ? guard._nativeStowRequest : guard._nativeEquipRequest;
            // The recorded request must be new and name the same key and item, with the matching
            // requesting flag still set.
            if (sent.Transaction <= lastRequest || sent.Key != source.Entry.Key || sent.ItemId != itemId ||
                (stow ? !guard._requestingStow : !guard._requestingEquip))
            {
                detail = "The guarded equipment path declined this request before submission.";
                return EquipmentIntentSubmission.Refused;
            }
            // Storing the intent makes later submissions defer until it becomes terminal.
            intent = new EquipmentIntent(guard, source.Instance, sent, observed);
            guard._equipmentIntent = intent;
            detail = intent.Detail;
            return EquipmentIntentSubmission.Submitted;
        }
        catch (Exception ex)
        {
            guard.Fail("Equipment intent could not retain exact request custody: " + ex.Message);
            detail = guard.Detail;
            return EquipmentIntentSubmission.Unconfirmed;
        }
    }

    internal void RefreshEquipmentIntent()
    {
        _equipmentIntent?.ReadState();
    }
}
