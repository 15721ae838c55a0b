/*
 * Binds the mod's inventory enforcement to the game's crafting system and lets the game's own
 * combine animation run only once the matching crafting transaction has been confirmed. A recipe
 * that is satisfied on the mat is captured and sent as a request with per-instance ingredient
 * rows, or as a variant reservation. PumpCraftEffects runs each tick and does one of two jobs.
 * With an `_authority` set, it streams the recipe's counter effects in chunks. Otherwise it waits
 * for those effects, then starts the presentation and returns a receipt. Harmony prefixes and
 * finalizers run the native result, consume, animation-proxy and reveal calls only for the bound
 * recipe and replace placement with the confirmed results. `_craftUiPending`,
 * `_craftEffectsReplyPending` and the entry counters carry the route between these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Sons.Crafting;
using TheForest.Items.Inventory;
using TheForest.Utils;
namespace Dortelio.Sons;
public sealed partial class PlayerInventoryEnforcement : IDisposable {
    /// <summary>
    /// Mat custody counts as held while any item is still on the mat or any placed result has not
    /// yet been collected.
    /// </summary>
    private bool HasNativeCraftMatCustody => _craftMat.Count != 0 || _craftResults.Count != 0;
    /// <summary>
    /// True while any stage of the route is open, including a native or proxy callback still on the
    /// stack and queued continuations. This is wider than the presentation check below.
    /// </summary>
    public bool HasPendingNativeCraftRoute =>
        CraftVariantPending ||
        _craftUiPending ||
        _craftEffectsReplyPending ||
        HasNativeCraftMatCustody ||
        _craftNativeEntries != 0 ||
        _craftProxyEntries != 0 ||
        _craftContinuations.Count != 0;
    /// <summary>
    /// The same as the route check, but without the re-entrancy counters and continuations. It only
    /// asks whether the visible craft is still unresolved.
    /// </summary>
    public bool HasPendingNativeCraftPresentation =>
        CraftVariantPending ||
        _craftUiPending ||
        _craftEffectsReplyPending ||
        HasNativeCraftMatCustody;
    /// <summary>
    /// Installs the crafting mat, completion and variant hooks once, after the inventory hooks and
    /// only on a recognized game build, as the power patches do. Gap: the first commit keeps no
    /// native boundary (target method, address and hash pins) for any crafting hook, so a
    /// recognized build reports the hooks unavailable and the craft UI route stays unbound, since
    /// TryBindCraftingRoute needs _craftHooksInstalled.
    /// </summary>
    internal static void InstallCraftingPatches(Dortelio.Loader.HarmonySupportSnapshot support, Action<string> warning) {
        if (_craftHooksAttempted) return;
        // Set before the checks, so patching is attempted at most once.
        _craftHooksAttempted = true;
        if (!_hooksInstalled || support?.SafeForHarmonyPatches != true ||
            !Dortelio.Loader.GameBuild.IsRecognized || Environment.CurrentManagedThreadId != _hookThread) return;
        warning?.Invoke("Crafting custody hooks unavailable: no native crafting boundary is recorded for this game build.");
    }
    /// <summary>
    /// Every precondition must hold before anything is recorded, and any failure returns false with
    /// the generic detail. The inventory view must not be the plain inventory, and the crafting
    /// system must be the live singleton instance.
    /// </summary>
    public bool TryBindCraftingRoute(global::Sons.Crafting.CraftingSystem crafting, out string detail) {
        detail = "Craft UI route needs installed native hooks, a closed quiescent retained inventory, and exact initialized crafting state.";
        if (!OnThread || !_hooksInstalled || !_craftHooksInstalled || _authority != null || !ReferenceEquals(_guard, this) || IsDisposed || IsFaulted ||
            _busy || _writerDepth != 0 || _craftSource != null || !Current() || HasPendingCustody || crafting == null ||
            crafting.WasCollected || !crafting || !crafting._isInitialized ||
            global::Sons.Crafting.CraftingSystem._Instance_k__BackingField?.Pointer != crafting.Pointer ||
            _inventory._currentView == PlayerInventory.PlayerViews.Inventory) return false;
        // These reads touch native crafting fields and sit inside the try so a throw becomes a
        // failed bind. Binding needs an empty ingredient list, no pending cog-tutorial wait,
        // player state under the local player, and no recipe already held by the animation proxy.
        try {
            if (!Unchanged() || crafting._CurrentIngredients_k__BackingField == null ||
                crafting._CurrentIngredients_k__BackingField.Count != 0 || crafting._waitForCogTutorialCompletion != null ||
                crafting._playerState == null || crafting._playerState.WasCollected || !crafting._playerState ||
                crafting._playerState._data == null || crafting._playerState._data.WasCollected ||
                !crafting._playerState.transform.IsChildOf(LocalPlayer.GameObject.transform) ||
                (crafting._craftingAnimationEventsProxy != null && crafting._craftingAnimationEventsProxy.CurrentRecipe != null)) return false;
            BindCraftMatDispatcher();
            _craftSource = crafting;
            // The player-state pointer and its data pointer are pinned here. CraftSourceCurrent
            // later compares against them to detect a replaced state object.
            _craftSourceCounter = crafting._playerState.Pointer;
            _craftSourceCounterData = crafting._playerState._data.Pointer;
            BindCraftEffectTransport();
            detail = "Native craft UI, exact mat custody and authoritative animation/effects route bound.";
            return true;
        } catch (Exception error) { detail = "Craft UI binding failed: " + error.Message; return false; }
    }
    /// <summary>
    /// Harmony finalizer for native craft completion. When the prefix ran the original under this
    /// owner, it demands full confirmation before advancing. That means every result is placed, the
    /// ingredients are cleared, source, mat and inventory are unchanged, the recipe is no longer
    /// flagged new, and the proxy has released its recipe. Any mismatch faults the owner instead of
    /// propagating.
    /// </summary>
    private static Exception AfterAuthoritativeCraftComplete(bool __runOriginal, Exception __exception, CraftCompletionState __state) {
        PlayerInventoryEnforcement owner = __state.Owner;
        if (owner == null) return __exception;
        try {
            if (__state.Ran) {
                if (!__runOriginal || __exception != null || owner.IsFaulted || !owner._craftResultsPlaced ||
                    !owner._craftIngredientsCleared || !owner._craftResults.TrueForAll(item => item.Placed) ||
                    !owner.CraftSourceCurrent() || !owner.CraftMatCurrent() || !owner.Unchanged() || !owner._craftSourceRecipe.Current() ||
                    owner._craftSource._playerState.Get("isNewCraftingRecipe_" + owner._craftSourceRecipe.Name, true) ||
                    owner._craftSource._craftingAnimationEventsProxy?.CurrentRecipe != null)
                    throw new InvalidOperationException("Native craft completion did not confirm its entire visual/effect path.");
                // Each counter in the confirmed effects must equal the game's crafted count. For
                // example, a counter with After 3 requires GetCrafted to return 3 for that item
                // id.
                foreach (CraftCounter counter in owner._craftSourceEffects.Counters)
                    if (owner._craftSource._playerState.GetCrafted(counter.ItemId) != counter.After) throw new InvalidOperationException("Native craft counter differs from its authoritative effect receipt.");
                // Completion hands over from the visible stage to the reply stage.
                // PumpCraftEffects sends the receipt once the results are collected.
                owner._craftUiPending = false;
                owner._craftEffectsReplyPending = true;
                owner.Detail = "Native crafting animation completed once; exact results remain on the mat until collected.";
            }
        } catch (Exception failure) { owner.Fail(failure.Message); }
        finally {
            // Restores the busy flag saved by the prefix, but only if it ran. The native entry
            // count is decremented whenever an owner was recorded.
            if (__state.Ran) { owner._craftCompleting = false; owner._busy = __state.Busy; }
            owner._craftNativeEntries--;
            if (__exception != null) owner.Fail("Native crafting completion threw: " + __exception.Message);
        }
        return __exception;
    }
    /// <summary>
    /// Harmony prefix that replaces native result placement. When an owner exists it always returns
    /// false, so the game never places results itself. On the bound recipe during completion, it
    /// places the variant or the confirmed results instead.
    /// </summary>
    private static bool BeforeCraftResults(global::Sons.Crafting.CraftingSystem __instance, CraftingRecipe __0, bool __runOriginal) {
        PlayerInventoryEnforcement owner = CraftOwner(__instance);
        if (owner == null) return __runOriginal;
        if (__runOriginal && !owner.IsFaulted && owner._craftCompleting && __0?.Pointer == owner._craftSourceRecipe?.Recipe.Pointer)
            try {
                if (owner.CraftVariantPending) owner.PlaceSourceVariant();
                else owner.PlaceAuthoritativeCraftResults();
            } catch (Exception failure) { owner.Fail("Native craft result placement failed: " + failure.Message); }
        return false;
    }
    /// <summary>
    /// The same gate for ingredient consumption. The game's removal is suppressed, and matching
    /// completions clear the variant or consumed mat ingredients instead.
    /// </summary>
    private static bool BeforeCraftConsume(global::Sons.Crafting.CraftingSystem __instance, CraftingRecipe __0, bool __runOriginal) {
        PlayerInventoryEnforcement owner = CraftOwner(__instance);
        if (owner == null) return __runOriginal;
        if (__runOriginal && !owner.IsFaulted && owner._craftCompleting && __0?.Pointer == owner._craftSourceRecipe?.Recipe.Pointer)
            try {
                if (owner.CraftVariantPending) owner.ClearSourceVariantIngredients();
                else owner.ClearConsumedCraftIngredients();
            } catch (Exception failure) { owner.Fail("Native craft ingredient completion failed: " + failure.Message); }
        return false;
    }
    /// <summary>
    /// Prefix for the animation-events proxy. Proxies other than the bound source's pass through
    /// untouched. The bound proxy runs at most one callback at a time, only after the animation has
    /// started and only for the bound recipe. The owner goes into `__state` so the postfix can
    /// balance the counter.
    /// </summary>
    private static bool BeforeCraftProxy(CraftingAnimationEventsProxy __instance, bool __runOriginal, out PlayerInventoryEnforcement __state) {
        __state = null;
        PlayerInventoryEnforcement owner = CraftOwner(_guard?._craftSource);
        if (owner?._craftSource._craftingAnimationEventsProxy?.Pointer != __instance.Pointer) return __runOriginal;
        if (__runOriginal && owner.OnThread && !owner.IsFaulted && !owner.IsDisposed && !owner._busy && owner._craftUiPending &&
            owner._craftAnimationStarted && owner._craftProxyEntries == 0 && __instance.CurrentRecipe?.Pointer == owner._craftSourceRecipe?.Recipe.Pointer) {
            owner._craftProxyEntries++;
            __state = owner;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Balances the proxy entry count even when the callback threw, and faults the owner on an
    /// exception.
    /// </summary>
    private static Exception AfterCraftProxy(Exception __exception, PlayerInventoryEnforcement __state) {
        if (__state != null) {
            __state._craftProxyEntries--;
            if (__exception != null) __state.Fail("Native animation callback threw: " + __exception.Message);
        }
        return __exception;
    }
    private static bool BeforeCraftReveal(global::Sons.Crafting.CraftingSystem __instance, CraftingRecipe __0, bool __runOriginal)
    {
        PlayerInventoryEnforcement owner = CraftOwner(__instance);
        if (owner == null) return __runOriginal;
        // Reveal is allowed only from inside the single running proxy callback (entries equal 1),
        // and only once per presentation because of `_craftRevealed`.
        if (__runOriginal && owner.OnThread && !owner.IsDisposed && !owner.IsFaulted && owner._craftProxyEntries == 1 &&
            owner._craftUiPending && owner._craftAnimationStarted && !owner._craftRevealed && __0?.Pointer == owner._craftSourceRecipe?.Recipe.Pointer)
        {
            owner._craftRevealed = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Polls the current craft request while the UI is pending. A Rejected receipt ends the route
    /// without a fault. An Unconfirmed one faults. With an applied receipt, or none yet, the
    /// request id is returned.
    /// </summary>
    public bool TryReadCraftPresentationRequest(out ulong request) {
        request = 0;
        if (!OnThread || CraftVariantPending || !_craftUiPending || IsDisposed || IsFaulted || !CraftSourceCurrent()) return false;
        if (TryReadCraftRequestReceipt(_craftUiRequest, out NativeCraftRequestReceipt owner_receipt)) {
            if (owner_receipt.State == NativeCraftRequestState.Rejected) {
                _craftUiPending = false; _craftSourceRecipe = null; Detail = owner_receipt.Detail; return false;
            }
            if (owner_receipt.State == NativeCraftRequestState.Unconfirmed) { Fail(owner_receipt.Detail); return false; }
        }
        request = _craftUiRequest;
        return true;
    }
    internal bool TryApplyCraftPresentation(ulong request, CraftEffectsSnapshot effects, out string detail) {
        detail = "Craft presentation requires final exact native custody and authoritative actor effects.";
        if (!OnThread || CraftVariantPending || IsDisposed || IsFaulted || _busy || _writerDepth != 0 || !CraftSourceCurrent() ||
            request != _craftUiRequest || !TryReadCraftRequestReceipt(request, out NativeCraftRequestReceipt receipt) ||
            receipt.State != NativeCraftRequestState.Applied || effects == null || effects.Transaction != receipt.Transaction ||
            _craftSourceRecipe == null || effects.RecipeFingerprint != _craftSourceRecipe.Fingerprint) return false;
        // A repeated call after presentation began is treated as idempotent. It succeeds only for
        // the same receipt and identical effects, so a retransmitted frame does not restart the
        // animation.
        if (!_craftUiPending) return receipt == _craftSourceReceipt && SameCraftEffects(effects, _craftSourceEffects);
        if (_craftAnimationStarted) { detail = "Authoritative custody is final; the original native animation callback is still pending."; return receipt == _craftSourceReceipt && SameCraftEffects(effects, _craftSourceEffects); }
        // The receipt must describe one contiguous block of transactions: the request, then one
        // native transaction per source row and one per result. For example, Transaction 100 with
        // 2 rows and 1 result needs First 101 and Last 103, since 103 - 100 = 3. The last receipt
        // must be that final grant, with quantity 1, key equal to its transaction, and the
        // recipe's last result.
        if (_craftPresentationAttempted || _craftSourceRecipe == null || !_craftSourceRecipe.Current() || receipt.Transaction <= _craftSourceFloor ||
            receipt.Transaction == ulong.MaxValue || receipt.FirstNativeTransaction != receipt.Transaction + 1 || _craftSourceRows == null ||
            receipt.LastNativeTransaction < receipt.FirstNativeTransaction ||
            (long)(receipt.LastNativeTransaction - receipt.Transaction) != _craftSourceRows.Length + _craftSourceRecipe.Results.Length ||
            LastCompletedTransaction != receipt.LastNativeTransaction || HasPendingCustody || !Unchanged() ||
            LastReceipt is not { Applied: true, IsGrant: true } last || last.Transaction != receipt.LastNativeTransaction ||
            last.InstanceKey != receipt.LastNativeTransaction || last.Quantity != 1 || last.ItemId != _craftSourceRecipe.Results[^1]) return false;
        // Busy makes the other entry points back off while the presentation starts. The finally
        // block clears it on every exit.
        _busy = true;
        try {
            if (!CraftEffectsMatchBefore(effects)) return false;
            _craftSourceReceipt = receipt;
            _craftSourceEffects = effects;
            StartAuthoritativeCraftPresentation();
            detail = "Native combine/animation started after exact authoritative results; completion callback owns final presentation.";
            // A failure recorded through Fail during the start, without a throw, still yields
            // false here.
            return !IsFaulted;
        } catch (Exception error) { detail = "Craft presentation is unconfirmed: " + error.Message; Fail(detail); return false; }
        finally { _busy = false; }
    }
    /// <summary>
    /// Counters are compared position by position, so the same counters in a different order do not
    /// match.
    /// </summary>
    private static bool SameCraftEffects(CraftEffectsSnapshot a, CraftEffectsSnapshot b) {
        if (a == null || b == null || a.Transaction != b.Transaction || a.RecipeFingerprint != b.RecipeFingerprint ||
            a.RecipeWasNew != b.RecipeWasNew || a.Counters.Count != b.Counters.Count) return false;
        for (int i = 0; i < a.Counters.Count; i++) if (a.Counters[i] != b.Counters[i]) return false;
        return true;
    }
    /// <summary>
    /// The bound system counts as current only while it is still the singleton. Its player state
    /// and data must be the pointers pinned at bind. If a recipe is captured, the system's recipe
    /// database must be that recipe's database.
    /// </summary>
    private bool CraftSourceCurrent() =>
        _authority == null && (_bridge?.IsGameplayActive ?? false) && Current() && _craftSource != null && !_craftSource.WasCollected &&
        _craftSource && _craftSource._isInitialized && global::Sons.Crafting.CraftingSystem._Instance_k__BackingField?.Pointer ==
        _craftSource.Pointer && (_craftSourceRecipe == null || _craftSource._recipeDatabase?.Pointer == _craftSourceRecipe.Database.Pointer) &&
        _craftSource._playerState != null && !_craftSource._playerState.WasCollected && _craftSource._playerState &&
        _craftSource._playerState.Pointer == _craftSourceCounter && _craftSource._playerState._data != null &&
        !_craftSource._playerState._data.WasCollected && _craftSource._playerState._data.Pointer == _craftSourceCounterData;
    /// <summary>
    /// Any unmet condition returns silently with no request. This includes a craft cooldown still
    /// running or creative mode.
    /// </summary>
    private void CaptureCraftIntent(CraftingRecipe selected = null) {
        if (CraftVariantPending || _craftUiPending || _busy || IsDisposed || IsFaulted || !IsArmed || HasPendingCustody || _craftContinuations.Count != 0 ||
            !CraftSourceCurrent() || !Unchanged() || _craftSource._timeUntilNextAllowedCraft > 0 || _craftSource._inCreativeMode) return;
        // Without an explicit selection, the game's own satisfied-recipe check picks the recipe.
        if (selected == null && !_craftSource.HasSatisfiedRecipeWithCurrentIngredients(out selected)) return;
        if (selected == null || selected.WasCollected || !selected) return;
        CraftingRecipeDatabase database = _craftSource._recipeDatabase;
        // The database must hold between 1 and 4096 recipes.
        if (database == null || database.WasCollected || !database || database._recipes == null ||
            database._recipes.WasCollected || database._recipes.Count is <= 0 or > 4096) return;
        // The recipe index is found by native pointer identity, not by name or id.
        int recipe = -1;
        for (int i = 0; i < database._recipes.Count; i++)
            if (database._recipes[i]?.Pointer == selected.Pointer) { recipe = i; break; }
        if (recipe < 0) return;
        InventoryCraftRecipe captured = InventoryCraftRecipe.Capture(database, recipe, true);
        if (!CanPresentCraft(captured)) return;
        Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingIngredient> ingredients = _craftSource._CurrentIngredients_k__BackingField;
        if (ingredients == null || ingredients.WasCollected || ingredients.Count != captured.Ingredients.Length) return;
        // Each captured ingredient id must match exactly one current ingredient with the same
        // count and reusable flag. The equal list lengths plus Remove make the match one-to-one.
        Dictionary<int, InventoryCraftRecipe.Ingredient> required = new();
        foreach (InventoryCraftRecipe.Ingredient ingredient in captured.Ingredients) required.Add(ingredient.Id, ingredient);
        foreach (global::Sons.Crafting.CraftingIngredient ingredient in ingredients)
            if (ingredient == null || ingredient.WasCollected || !required.Remove(ingredient.ItemId, out InventoryCraftRecipe.Ingredient match) ||
                ingredient.Count != match.Quantity || ingredient.IsReusable != match.Reusable) return;
        // Mat items are grouped by their source instance key, one unit each. For example, three
        // items from key 7 and one from key 9 give rows (7,3) and (9,1). A debited or stale mat
        // item aborts capture.
        List<CraftIngredient> authoritativeRows = new();
        foreach (CraftMatItem held in _craftMat) {
            if (held.Debited || !held.Current()) return;
            int provider = authoritativeRows.FindIndex(item => item.InstanceKey == held.Source.Entry.Key);
            if (provider < 0) authoritativeRows.Add(new(held.Source.Entry.Key, 1));
            else authoritativeRows[provider] = authoritativeRows[provider] with { Quantity = authoritativeRows[provider].Quantity + 1 };
        }
        // Variant recipes go through the separate reservation path instead of the ordinary
        // request.
        if (captured.IsVariant) {
            BeginCraftVariant(captured, [.. authoritativeRows]);
            Detail = "Retained-instance craft submitted for exact server reservation.";
            return;
        }
        if (!TryRequestCraft(recipe, authoritativeRows, out ulong request, out string consequence)) { Detail = consequence; return; }
        Detail = "Native recipe intent entered the authenticated inventory request transport; custody and effects receipts are pending.";
    }
    /// <summary>
    /// Subscribes both datagram handlers and retirement once. Binding twice is a no-op.
    /// </summary>
    internal void BindCraftEffectTransport() {
        if (_craftEffectsTransportBound) return;
        if (!OnThread || _bridge == null || !Current()) throw new InvalidOperationException("Craft effect transport has no current inventory peer.");
        Datagrams.Received += ReceiveCraftEffects;
        Datagrams.Received += ReceiveCraftVariant;
        _bridge.Retired += RetireCraftEffectTransport;
        _craftEffectsTransportBound = true;
    }
    internal void RetireCraftEffectTransport() {
        if (!_craftEffectsTransportBound) return;
        Datagrams.Received -= ReceiveCraftEffects;
        Datagrams.Received -= ReceiveCraftVariant;
        _bridge.Retired -= RetireCraftEffectTransport;
        _craftEffectsTransportBound = false;
        // Retiring while a variant is unresolved leaves custody unknown, so it faults.
        if (CraftVariantPending) Fail("Craft variant transport retired with unresolved custody.");
    }
    /// <summary>
    /// With an `_authority` set, this sends effect chunks for the applied request. Otherwise it
    /// receives the effects, starts the presentation, and later sends the receipt. Retries are
    /// throttled by RetryTicks from the last send attempt.
    /// </summary>
    internal void PumpCraftEffects() {
        if (!OnThread || !_craftEffectsTransportBound || IsDisposed || IsFaulted || _busy || !IsArmed || _bridge?.IsGameplayActive != true) return;
        try {
            if (!Current()) { Fail("Craft effect transport lost its exact inventory lifetime."); return; }
            PumpCraftVariant();
            if (CraftVariantPending || IsFaulted) return;
            long now = Stopwatch.GetTimestamp();
            if (_authority != null) {
                // The effects read belong to the transaction just before the server reply's first
                // transaction.
                if (!_authority.HasPendingNativeCraftEffects || !_craftServerApplied || _craftServerReply.FirstTransaction == 0 ||
                    !_authority.TryReadCraftEffects(_craftServerReply.FirstTransaction - 1, out CraftEffectsSnapshot snapshot) ||
                    (_craftEffectsSent != 0 && now - _craftEffectsSent < RetryTicks)) return;
                int total = snapshot.Counters.Count;
                if (total is <= 0 or > 128) throw new InvalidOperationException("Craft effects exceed their native recipe bound.");
                // Chunks of at most 10 counters rotate through the total. For example, a total of
                // 25 sends offsets 0, 10 and 20 with counts 10, 10 and 5, then wraps to 0.
                if (_craftEffectsSendOffset >= total) _craftEffectsSendOffset = 0;
                int count = Math.Min(10, total - _craftEffectsSendOffset);
                CraftCounter[] counters = new CraftCounter[count];
                for (int i = 0; i < count; i++) counters[i] = snapshot.Counters[_craftEffectsSendOffset + i];
                CraftEffectFrame frame = new(_baseline.Plan.Id, _baseline.Plan.Generation, _bridge.NetworkId, _baseline.Fingerprint,
                    snapshot.RecipeFingerprint, _craftServerRequest.Request, snapshot.Transaction, false, snapshot.RecipeWasNew, total,
                    _craftEffectsSendOffset, counters);
                // The offset advances only when the datagram is queued. The timestamp updates
                // either way, so a full window waits before retrying.
                if (SendCraftEffects(frame)) _craftEffectsSendOffset = (_craftEffectsSendOffset + count) % total;
                _craftEffectsSent = now;
                return;
            }
            // Called for its side effects: a Rejected receipt ends the route and an Unconfirmed
            // one faults.
            TryReadCraftPresentationRequest(out _);
            if (_craftEffectsIncoming is not { } incoming || incoming.ReceivedCount != incoming.Rows.Length || IsFaulted) return;
            if (_craftUiPending) {
                if (!TryReadCraftRequestReceipt(incoming.Frame.Request, out NativeCraftRequestReceipt receipt) || receipt.State != NativeCraftRequestState.Applied) return;
                // The effects snapshot is built once from the complete frame rows and then cached
                // on the incoming frame.
                incoming.Effects ??= new(incoming.Frame.Transaction, incoming.Frame.RecipeFingerprint, incoming.Rows, incoming.Frame.RecipeWasNew);
                if (!TryApplyCraftPresentation(incoming.Frame.Request, incoming.Effects, out string detail)) { Fail(detail); return; }
                // The animation is now running. The completion finalizer, not this pump, sets the
                // reply pending.
                if (_craftUiPending) return;
                _craftEffectsReplyPending = true;
            }
            // The receipt waits until all results are collected from the mat and no continuations
            // remain.
            if (!_craftEffectsReplyPending || _craftResults.Count != 0 || _craftContinuations.Count != 0 ||
                (_craftEffectsSent != 0 && now - _craftEffectsSent < RetryTicks)) return;
            // The receipt echoes the frame's identity fields but carries no rows.
            CraftEffectFrame reply = incoming.Frame with { IsReceipt = true, RecipeWasNew = false, Total = 0, Offset = 0, Rows = null };
            if (SendCraftEffects(reply)) _craftEffectsReplyPending = false;
            _craftEffectsSent = now;
        } catch (Exception error) { Fail("Craft effects are unconfirmed: " + error.Message); }
    }
    private bool SendCraftEffects(in CraftEffectFrame frame) {
        // Frames are written into a 248-byte stack buffer, and only the written length is sent.
        Span<byte> source = stackalloc byte[248];
        int count = CraftEffectWire.Write(frame, source);
        DatagramSendResult result = Datagrams.Send(_bridge.Peer, source[..count]);
        // A full window is not fatal and is retried later. Any other result besides Queued faults
        // the owner.
        if (result != DatagramSendResult.Queued && result != DatagramSendResult.WindowFull)
            Fail("Craft effects transport unavailable: " + result);
        return result == DatagramSendResult.Queued;
    }
}
