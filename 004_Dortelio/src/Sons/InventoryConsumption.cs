/*
 * Applies edible-item effects to one server-side player's vitals and stats, staging every change
 * in a ConsumptionVitals value before anything is written. TryCreateServer checks the actor, reads
 * any active cooking recipe, and registers the owner with the inventory authority and with the
 * bridge's Retired event. An intake takes two steps. TryPrepareIntake builds a ConsumptionPlan and
 * a ConsumptionDebit without writing anything; CommitPreparedIntake rechecks the source and the
 * actor, rebases the effects on current vitals, writes them and records a receipt that
 * TryAcknowledge later clears. CommitAccount does the same in one call around a debit the caller
 * performs, and AdvanceCooking counts down the active cooking buff and reverses its linked effects
 * when it expires. The nested Presentation and DefinitionCatalog types check the local
 * consume-animation context and the native edible definitions.
 */
using System;
using System.Collections.Generic;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.StatSystem;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Server-owned edible intake. All reads and writes occur on the game thread.
/// Exact item custody is debited natively before this owner changes actor
/// presentation or vitals; a consumed intake is therefore not reapplied.
/// </summary>
public sealed partial class InventoryConsumption : IDisposable
{
    /// <summary>
    /// Managed copy of one native stat effect. Buff says whether a survival gain also raises that
    /// stat's buff factor in ChangeSurvival. Linked marks effects that belong to a cooking buff;
    /// these are the only ones reversed when the buff expires or is replaced. Record equality lets
    /// SourceCurrent compare two effect arrays element by element.
    /// </summary>
    private readonly record struct Effect(
        global::Sons.Items.Core.StatEffect.Types Type,
        float Amount,
        bool Buff,
        bool Linked);

    /// <summary>
    /// Upper bound on the effects read from a definition, recipe or perishable state.
    /// SupportsPlainIntake returns false for a longer list, and the readers throw before any array
    /// is allocated.
    /// </summary>
    private const int MaximumEffects = 64;
    /// <summary>
    /// Managed thread id captured at construction, so the owner belongs to the thread that created
    /// it. Instance entries compare against it through OnThread, either directly or inside
    /// ActorCurrent, and refuse or throw on any other thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly PlayerBridge _bridge;
    private readonly PlayerInventoryAuthority _authority;
    private readonly PlayerStats _stats;
    private readonly Vitals _vitals;
    /// <summary>
    /// Stat objects retained from the Vitals at construction. ActorCurrent compares each one's
    /// native pointer with the live Vitals field on every check, so if a stat is replaced the owner
    /// refuses further work instead of writing to the old object.
    /// </summary>
    private readonly Stat _health;
    private readonly Stat _sickness;
    private readonly Stat _stamina;
    private readonly Stat _vitality;
    private readonly Stat _hydration;
    private readonly Stat _fullness;
    private readonly Stat _rested;
    /// <summary>
    /// The cooking buff recipe this owner treats as active. ActorCurrent requires it to match the
    /// native active recipe by pointer, and after construction only WriteVitals replaces it.
    /// </summary>
    private StatRecipe _cookingRecipe;
    /// <summary>
    /// Effects of the active cooking recipe, read when that recipe is installed. Their linked
    /// entries are negated when the buff runs out in AdvanceCooking, or in RebaseEffects when a new
    /// cooking intake replaces a buff that still has time left.
    /// </summary>
    private Effect[] _cookingEffects = Array.Empty<Effect>();
    /// <summary>
    /// Frame of the last unscheduled cooking step; -1 means none has run. TryAdvanceCooking uses it
    /// to allow one step per frame, and TryBindSurvivalCooking refuses once it has been set.
    /// </summary>
    private int _cookingFrame = -1;
    /// <summary>
    /// Reentry guard. Each mutating entry sets it for its own duration and clears it in finally,
    /// and the other entries refuse while it is set. ActorCurrent also requires it for a cooking
    /// step driven by the survival runtime.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Survival runtime bound by TryBindSurvivalCooking; it is never replaced while set. Once
    /// bound, unscheduled cooking steps refuse, and its BlocksPlayerLifeActions and
    /// MustDeferStatWriters flags refuse new intake preparations.
    /// </summary>
    private PlayerSurvivalRuntime _survivalCooking;
    /// <summary>
    /// Plan reserved by TryPrepareIntake. The four fields below hold the values that
    /// CommitPreparedIntake must see again. A non-null plan blocks new preparations and cooking
    /// steps.
    /// </summary>
    private ConsumptionPlan _preparedIntake;
    private int _preparedIntakeId;
    private ulong _preparedTransaction;
    private ulong _preparedKey;
    private ConsumptionDebit _preparedDebit;

    public bool IsDisposed {get;private set;}
    /// <summary>
    /// Set only by Fail and never cleared. Once it is true every gated entry refuses, and
    /// CancelPreparedIntake no longer clears a reservation.
    /// </summary>
    public bool IsFaulted {get;private set;}
    /// <summary>
    /// True from a successful commit until TryAcknowledge accepts the matching receipt. While it is
    /// true, no intake can be prepared or committed and cooking does not advance.
    /// </summary>
    public bool HasPendingAcknowledgement {get;private set;}
    public ConsumptionReceipt LastCommittedReceipt {get;private set;}
    public string Detail {get;private set;} =
        "Actor consumption bound; no intake is authorized by binding.";

    /// <summary>
    /// Only stores references. TryCreateServer validates them afterwards through ActorCurrent,
    /// which also confirms that the copied stat and recipe references still equal the live Vitals
    /// fields.
    /// </summary>
    private InventoryConsumption(
        PlayerBridge bridge,
        PlayerInventoryAuthority authority,
        PlayerStats stats,
        Vitals vitals)
    {
        _bridge=bridge;
        _authority=authority;
        _stats=stats;
        _vitals=vitals;
        _health=vitals._health;
        _sickness=vitals._sickness;
        _stamina=vitals._stamina;
        _vitality=vitals._vitality;
        _hydration=vitals._hydration;
        _fullness=vitals._fullness;
        _rested=vitals._rested;
        _cookingRecipe=vitals._activeCookingBuffRecipe;
    }

    /// <summary>
    /// Factory for an actor already in gameplay. The false flag makes ActorCurrent require the
    /// bridge to report gameplay as active.
    /// </summary>
    public static bool TryCreateServer(
        PlayerBridge bridge,
        PlayerInventoryAuthority authority,
        PlayerStats stats,
        Vitals vitals,
        out InventoryConsumption? consumption,
        out string detail) =>
        TryCreateServer(bridge,authority,stats,vitals,false,out consumption,out detail);

    /// <summary>
    /// Factory for an actor still being prepared. The true flag lets the first ActorCurrent and
    /// ReadVitals skip the gameplay-active requirement, and it is passed on to the authority's
    /// BindConsumption.
    /// </summary>
    internal static bool TryPrepareServer(
        PlayerBridge bridge,
        PlayerInventoryAuthority authority,
        PlayerStats stats,
        Vitals vitals,
        out InventoryConsumption? consumption,
        out string detail) =>
        TryCreateServer(bridge,authority,stats,vitals,true,out consumption,out detail);

    private static bool TryCreateServer(
        PlayerBridge bridge,
        PlayerInventoryAuthority authority,
        PlayerStats stats,
        Vitals vitals,
        bool prepared,
        out InventoryConsumption? consumption,
        out string detail)
    {
        consumption=null;
        detail="A current server bridge, enforced account and initialized actor-local disabled stat writers are required.";
        // Null and collected checks run before any object is built. The implicit Unity bool
        // conversion (!stats, !vitals) also rejects destroyed components, which a plain null test
        // would miss.
        if(bridge==null||!bridge.IsServer||authority==null||stats==null||vitals==null||
            stats.WasCollected||vitals.WasCollected||!stats||!vitals)
        {
            return false;
        }
        try
        {
            var owner=new InventoryConsumption(bridge,authority,stats,vitals);
            // The actor must be current before the recipe effects are read. The vitals read that
            // follows acts purely as a check: it throws if the retained state is stale or
            // nonfinite, so the authority only ever binds a verified owner.
            if(!owner.ActorCurrent(prepared))
            {
                return false;
            }
            if(owner._cookingRecipe!=null)
            {
                owner._cookingEffects=ReadEffects(owner._cookingRecipe._statEffects);
                // A cooking recipe whose linked effects could not be reversed on expiry throws
                // here, and the catch below turns that into a refused binding.
                ValidateExpiry(owner._cookingEffects);
            }
            owner.ReadVitals(prepared);
            // If the authority refuses the binding, the owner is dropped before it subscribes to
            // Retired.
            if(!authority.BindConsumption(owner,bridge,prepared))
            {
                return false;
            }
            // Subscription happens only after a successful bind, so retiring the bridge later runs
            // Dispose, which faults this consumption on the authority.
            bridge.Retired+=owner.Dispose;
            consumption=owner;
            detail=owner.Detail;
            return true;
        }
        catch(Exception ex)
        {
            detail="Consumption binding refused: "+ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Public direct route that always refuses. Effects are applied only through the prepared
    /// intake path or through CommitAccount, and both of those carry a native debit alongside the
    /// effects.
    /// </summary>
    public bool TryCommit(
        ulong transaction,
        ulong instanceKey,
        float volumeToConsume,
        out ConsumptionReceipt receipt,
        out string detail)
    {
        receipt=default;
        detail="Use the authenticated native inventory consumption route; direct effects without a custody receipt are refused.";
        return false;
    }

    /// <summary>
    /// First half of the two-step intake. It validates the request, plans the effects from current
    /// vitals and the item's source, and derives the ConsumptionDebit the native inventory must
    /// perform, but writes nothing. The reservation lasts until CommitPreparedIntake consumes it or
    /// CancelPreparedIntake drops it.
    /// </summary>
    internal bool TryPrepareIntake(
        ulong transaction,
        ulong key,
        int id,
        int quantity,
        int heldSlot,
        ItemInstance? item,
        float approvedPortion,
        global::Sons.Inventory.PerishableItemInstanceModule? authoritativePerishable,
        out ConsumptionDebit debit,
        out ConsumptionNumbers before,
        out ConsumptionNumbers after,
        out string detail)
    {
        debit=default;
        before=after=default;
        detail="Consumption requires exact server custody, approved effects and a current bound actor.";
        // Refuses while another intake is reserved or awaiting acknowledgement, and while the
        // survival runtime blocks life actions or defers stat writers. It also refuses a zero
        // transaction or key, a nonpositive quantity, and an item instance with a quantity other
        // than one.
        if(!OnThread||_busy||IsDisposed||IsFaulted||HasPendingAcknowledgement||
            _preparedIntake!=null||_survivalCooking?.BlocksPlayerLifeActions==true||
            _survivalCooking?.MustDeferStatWriters==true||
            transaction==0UL||key==0UL||quantity<=0||item!=null&&quantity!=1)
        {
            return false;
        }
        _busy=true;
        try
        {
            // A null definition with an item instance is not checked here. It fails the first
            // Require inside Plan and is reported through the catch below.
            ItemData? data=ItemDatabaseManager.ItemById(id);
            // Without an instance only plain definitions qualify. TryReadIntake also rejects
            // downed, dying or dead actors and any actor with a combat health owner.
            if(!ActorCurrent()||item==null&&!SupportsPlainIntake(data)||!TryReadIntake(_stats,out before))
            {
                return false;
            }
            var plan=Plan(data,item,approvedPortion,authoritativePerishable);
            after=ConsumptionNumbers.From(plan.After);
            // The plan's Before must equal the numbers just read. CanProjectIntake then requires
            // every staged value to already lie inside its stat's range, so writing the projected
            // numbers will not clamp any of them.
            if(before!=ConsumptionNumbers.From(plan.Before)||!CanProjectIntake(_stats,before,after))
            {
                return false;
            }
            // Quantity after the debit: a volume item keeps its count and loses volume, while
            // anything else loses one unit. For example, quantity 3 of a plain edible becomes 2,
            // and a volume item with quantity 1 stays at 1. Recipe ids use -1 for none, and the
            // module hash is only present when an item instance was planned.
            debit=new ConsumptionDebit(
                quantity,
                plan.Volume==null?quantity-1:quantity,
                heldSlot,
                plan.Volume!=null,
                approvedPortion,
                plan.VolumeMaximum,
                plan.VolumeBefore,
                plan.VolumeAfter,
                plan.VolumeRecipeBefore==null?-1:plan.VolumeRecipeBefore.Id,
                plan.VolumeRecipeAfter==null?-1:plan.VolumeRecipeAfter.Id,
                plan.PerishableState,
                plan.ModulesBefore==null?null:PlayerInventoryWire.HashModules(plan.ModulesBefore));
            // IsValid is the debit's own consistency check; when it fails nothing is reserved.
            if(!debit.IsValid)
            {
                return false;
            }
            // The reservation fields are stored only after every check has passed, so a refused
            // preparation leaves the owner with no reservation.
            _preparedIntakeId=id;
            _preparedTransaction=transaction;
            _preparedKey=key;
            _preparedDebit=debit;
            _preparedIntake=plan;
            detail="Exact server definition/module effects and native debit are reserved; nothing has been applied.";
            return true;
        }
        catch(Exception ex)
        {
            detail="Consumption refused: "+ex.Message;
            return false;
        }
        finally
        {
            _busy=false;
        }
    }

    /// <summary>
    /// Drops the reservation unless a call is in flight, a commit awaits acknowledgement, or the
    /// owner is faulted. The other reservation fields are left in place because every later use is
    /// gated on _preparedIntake being non-null.
    /// </summary>
    internal void CancelPreparedIntake()
    {
        if(OnThread&&!_busy&&!HasPendingAcknowledgement&&!IsFaulted)
        {
            _preparedIntake=null;
        }
    }

    /// <summary>
    /// Second half of the two-step intake, called with the identity of the native debit.
    /// Transaction, key and id must equal the reservation, and quantity must equal the debit's
    /// before quantity. The plan is then rechecked against its source and rebased on current vitals
    /// before anything is written.
    /// </summary>
    internal bool CommitPreparedIntake(
        ulong transaction,
        ulong key,
        int id,
        int quantity,
        out string detail)
    {
        detail="The exact reserved intake no longer matches its native debit receipt.";
        if(!OnThread||_busy||IsDisposed||IsFaulted||HasPendingAcknowledgement||
            _preparedIntake==null||id!=_preparedIntakeId||transaction!=_preparedTransaction||
            key!=_preparedKey||quantity!=_preparedDebit.BeforeQuantity)
        {
            return false;
        }
        _busy=true;
        bool mutating=false;
        try
        {
            // A refusal before the write step leaves the reservation in place, so the caller can
            // still cancel it.
            if(!ActorCurrent()||!TryReadIntake(_stats,out var currentBefore))
            {
                return false;
            }
            var plan=_preparedIntake;
            // SourceCurrent confirms that the definition, effect list, item modules, volume and
            // volume recipe are still as planned; any drift refuses the commit.
            if(!SourceCurrent(plan))
            {
                return false;
            }
            // Rebasing recomputes Before and After from the vitals as they are now, so changes
            // made since preparation are carried through instead of overwritten. For example, if
            // the old cooking buff has expired meanwhile, a new cooking intake no longer reverses
            // its linked effects.
            RebaseEffects(plan);
            var afterNumbers=ConsumptionNumbers.From(plan.After);
            if(currentBefore!=ConsumptionNumbers.From(plan.Before)||
                !CanProjectIntake(_stats,currentBefore,afterNumbers))
            {
                return false;
            }
            // From here on a failure may leave the actor partly written, so the catch faults the
            // owner instead of just refusing. The reservation is cleared before writing, so the
            // same plan cannot be committed twice.
            mutating=true;
            _preparedIntake=null;
            WriteVitals(plan.After,plan.CookingRecipe,plan.CookingEffects);
            if(plan.Volume!=null)
            {
                // Writes the planned volume and recipe straight into the module's backing fields,
                // then reads them back; a mismatch throws and faults the owner.
                plan.Volume._CurrentVolume_k__BackingField=plan.VolumeAfter;
                plan.Volume._statRecipe=plan.VolumeRecipeAfter;
                Require(
                    plan.Volume._CurrentVolume_k__BackingField==plan.VolumeAfter&&
                    SameRecipe(plan.VolumeRecipeAfter,plan.Volume._statRecipe),
                    "Server volume debit readback failed.");
            }
            // ReadVitals also rechecks actor identity, so a changed actor and a failed numeric
            // readback are both faults at this point.
            Require(ReadVitals()==plan.After,"Server numeric effects readback failed.");
            // Modules are captured after the volume write, so the receipt holds the module state
            // from after the debit.
            var modulesAfter=plan.Item==null?null:PlayerInventoryBaseline.CaptureModules(plan.Item);
            // The receipt binds the bridge plan id, generation, network id and the authority's
            // baseline fingerprint to this request, and TryAcknowledge accepts only a value equal
            // to it.
            LastCommittedReceipt=new ConsumptionReceipt(
                _bridge.Plan.Id,
                _bridge.Plan.Generation,
                _bridge.NetworkId,
                _authority.AcceptedBaselineFingerprint,
                transaction,key,id,quantity,_preparedDebit.AfterQuantity,
                _preparedDebit.UsesVolume,
                _preparedDebit.BeforeVolume,_preparedDebit.AfterVolume,
                _preparedDebit.BeforeRecipeId,_preparedDebit.AfterRecipeId,
                plan.ModulesBefore,modulesAfter,plan.Before,plan.After);
            HasPendingAcknowledgement=true;
            Detail=detail=
                "Native source debit confirmed; reserved server effects applied once, client projection pending.";
            return true;
        }
        catch(Exception ex)
        {
            detail="Reserved intake is unconfirmed: "+ex.Message;
            if(mutating)
            {
                Fail(detail);
            }
            return false;
        }
        finally
        {
            _busy=false;
        }
    }

    /// <summary>
    /// Accepts an acknowledgement only from the bridge's current peer, compared by reference, and
    /// only for a receipt equal to the last commit. No vitals are written here, so an
    /// acknowledgement never reapplies effects.
    /// </summary>
    public bool TryAcknowledge(
        ControlPeer authenticatedPeer,
        in ConsumptionReceipt receipt,
        out string detail)
    {
        detail="No exact committed consumption matches this authenticated acknowledgement.";
        // A zero transaction is refused, so a default receipt can never match an owner that has
        // not yet committed.
        if(!OnThread||_busy||IsDisposed||IsFaulted||!ReferenceEquals(authenticatedPeer,_bridge.Peer)||
            receipt.Transaction==0UL||LastCommittedReceipt!=receipt)
        {
            return false;
        }
        _busy=true;
        try
        {
            if(!ActorCurrent()||!TryReadIntake(_stats,out _)||
                !_authority.AcknowledgeConsumption(this))
            {
                return false;
            }
            // The reservation is also cleared here, so no stale plan survives past an acknowledged
            // commit.
            HasPendingAcknowledgement=false;
            _preparedIntake=null;
            Detail=detail="Server consumption acknowledged; no effects were reapplied.";
            return true;
        }
        catch(Exception ex)
        {
            // An exception after the gate is treated as a fault rather than a refusal, leaving the
            // owner permanently faulted.
            Fail("Consumption acknowledgement became uncertain: "+ex.Message);
            detail=Detail;
            return false;
        }
        finally
        {
            _busy=false;
        }
    }

    /// <summary>
    /// Unscheduled cooking step that uses the game's time-of-day delta. It runs at most once per
    /// frame and only while no survival runtime is bound.
    /// </summary>
    public bool TryAdvanceCooking(
        out ConsumptionVitals state,
        out int expiredRecipeId,
        out string detail)=>
        AdvanceCooking(null,null,out state,out expiredRecipeId,out detail);

    /// <summary>
    /// Hands cooking progression to a survival runtime exactly once. It is refused if a runtime is
    /// already bound or an unscheduled step has already run (_cookingFrame is no longer -1), so the
    /// two drivers never both advance the buff.
    /// </summary>
    internal bool TryBindSurvivalCooking(
        PlayerSurvivalRuntime runtime,
        out string detail)
    {
        detail="Cooking requires one exact prepared survival clock on the same actor and inventory authority.";
        if(!OnThread||_busy||runtime==null||_survivalCooking!=null||_cookingFrame!=-1||
            !ActorCurrent()||!_authority.ConsumptionCurrent(this)||
            !runtime.OwnsCookingActor(_bridge,_authority,_stats))
        {
            return false;
        }
        _survivalCooking=runtime;
        return true;
    }

    /// <summary>
    /// Scheduled step using the runtime's own elapsed time. ActorCurrent then requires this step to
    /// run inside the busy section and to be owned by the bound runtime; in that mode the
    /// living-actor check is skipped.
    /// </summary>
    internal bool TryAdvanceSurvivalCooking(
        PlayerSurvivalRuntime runtime,
        float elapsed,
        out ConsumptionVitals state,
        out int expiredRecipeId,
        out string detail)=>
        AdvanceCooking(runtime,elapsed,out state,out expiredRecipeId,out detail);

    /// <summary>
    /// Shared cooking step. Elapsed time is subtracted from the remaining buff seconds; at zero or
    /// below, the buff's linked effects are reversed, the recipe is cleared and its id is reported.
    /// Example: 3 seconds left and 5 elapsed gives -2, so linked effects are removed and
    /// CookingRecipeId becomes -1. It refuses while any intake is reserved, natively or here, or
    /// awaits acknowledgement.
    /// </summary>
    private bool AdvanceCooking(
        PlayerSurvivalRuntime? runtime,
        float? retainedElapsed,
        out ConsumptionVitals state,
        out int expiredRecipeId,
        out string detail)
    {
        state=default;
        expiredRecipeId=-1;
        detail="Cooking requires a current actor and one authoritative update per frame.";
        if(!OnThread||_busy||IsDisposed||IsFaulted||_authority.HasNativeConsumptionReservation||
            _preparedIntake!=null||HasPendingAcknowledgement)
        {
            return false;
        }
        // With an elapsed value, the runtime must be the bound, active owner of this actor.
        // Without one, no runtime may be bound and this frame must not have stepped already.
        if(retainedElapsed.HasValue
            ?runtime==null||!ReferenceEquals(runtime,_survivalCooking)||
                !runtime.IsActive||!runtime.OwnsCookingActor(_bridge,_authority,_stats)
            :_survivalCooking!=null||_cookingFrame==Time.frameCount)
        {
            return false;
        }
        _busy=true;
        bool mutating=false;
        try
        {
            if(!ActorCurrent(cookingRuntime:runtime)||!_authority.ConsumptionCurrent(this))
            {
                return false;
            }
            // A nonfinite or negative delta throws and is reported as a failure.
            var elapsed=retainedElapsed
                ??(float)global::Sons.Environment.TimeOfDayHolder.GetTimeOfDayDelta();
            Require(float.IsFinite(elapsed)&&elapsed>=0f,"The game-time delta is unavailable.");
            state=ReadVitals(cookingRuntime:runtime);
            // With no active recipe, the step only records the frame and returns the state it
            // read; nothing is written.
            if(_cookingRecipe==null)
            {
                _cookingFrame=Time.frameCount;
                detail="No active cooking recipe.";
                return true;
            }
            var recipe=_cookingRecipe;
            var effects=_cookingEffects;
            state=state with {CookingSeconds=state.CookingSeconds-elapsed};
            if(state.CookingSeconds<=0f)
            {
                // Only the CookingRecipeId is reset here; the negative remaining time from the
                // subtraction is written unchanged.
                state=Apply(state,effects,false,true) with {CookingRecipeId=-1};
                expiredRecipeId=recipe.Id;
                recipe=null;
                effects=Array.Empty<Effect>();
            }
            // Identity is checked again just before the write, because Apply reads game settings
            // and actor multipliers in between.
            Require(
                ActorCurrent(cookingRuntime:runtime)&&Finite(state),
                "Actor identity or cooking state changed before expiry commit.");
            mutating=true;
            _cookingFrame=Time.frameCount;
            WriteVitals(state,recipe,effects);
            Require(ReadVitals(cookingRuntime:runtime)==state,"Actor cooking readback did not match its commit.");
            detail=expiredRecipeId==-1
                ?"Actor cooking time advanced."
                :"Actor cooking effects expired; client presentation is pending.";
            return true;
        }
        catch(Exception ex)
        {
            detail="Cooking progression failed: "+ex.Message;
            // A failure faults the owner once writing has begun, or whenever a recipe is active.
            // With no recipe and nothing written, such as a bad delta, it is only a refusal.
            if(mutating||_cookingRecipe!=null)
            {
                Fail(detail);
            }
            state=default;
            expiredRecipeId=-1;
            return false;
        }
        finally
        {
            _busy=false;
        }
    }

    private bool OnThread=>Environment.CurrentManagedThreadId==_thread;

    /// <summary>
    /// Identity check run before every read and write. It requires a live server bridge, in
    /// gameplay unless allowPrepared is set, and disabled stats and vitals components that belong
    /// to each other and sit under the bridge's current target transform. There must be no combat
    /// health owner, every retained stat and recipe must be unchanged, and the actor must be alive
    /// unless a bound runtime owns a cooking step in progress.
    /// </summary>
    private bool ActorCurrent(bool allowPrepared=false,PlayerSurvivalRuntime? cookingRuntime=null)
    {
        if(!OnThread||IsDisposed||IsFaulted||_authority.IsDisposed||_authority.IsFaulted||
            !_bridge.IsServer||(!allowPrepared&&!_bridge.IsGameplayActive)||
            !_bridge.TryReadCurrentTarget(out var target)||_stats==null||_stats.WasCollected||
            !_stats||_stats.enabled||_vitals==null||_vitals.WasCollected||!_vitals||
            _vitals.enabled||_stats._vitals==null||_stats._vitals.Pointer!=_vitals.Pointer||
            !_stats.transform.IsChildOf(target.transform)||!_vitals.transform.IsChildOf(target.transform)||
            Combat.StrictCombatLifeHooks.HasConsumptionHealthOwner(_vitals))
        {
            return false;
        }
        // SameStat also demands finite values and a positive max above min, which keeps the
        // divisions by max and by max minus min in ChangeSurvival well defined.
        return SameStat(_health,_vitals._health)&&
            SameStat(_sickness,_vitals._sickness)&&
            SameStat(_stamina,_vitals._stamina)&&
            SameStat(_vitality,_vitals._vitality)&&
            SameStat(_hydration,_vitals._hydration)&&
            SameStat(_fullness,_vitals._fullness)&&
            SameStat(_rested,_vitals._rested)&&
            (cookingRuntime==null
                ?!_vitals._hasDied&&_health._currentValue>0f
                :_busy&&ReferenceEquals(cookingRuntime,_survivalCooking)&&
                    cookingRuntime.OwnsCookingNumericStep(this))&&
            SameRecipe(_cookingRecipe,_vitals._activeCookingBuffRecipe);
    }

    /// <summary>
    /// Pointer equality plus value sanity: current, min and max are finite, and max is positive and
    /// above min. TryReadIntake passes the same stat twice, which reduces this to the sanity check
    /// alone.
    /// </summary>
    private static bool SameStat(Stat expected,Stat actual) =>
        expected!=null&&!expected.WasCollected&&actual!=null&&!actual.WasCollected&&
        expected.Pointer==actual.Pointer&&
        float.IsFinite(expected._currentValue)&&float.IsFinite(expected._min)&&
        float.IsFinite(expected._max)&&expected._max>0f&&expected._max>expected._min;

    /// <summary>
    /// Two nulls match. Otherwise both recipes must be live and share a native pointer, so a null
    /// recipe never matches a live one.
    /// </summary>
    private static bool SameRecipe(StatRecipe? expected,StatRecipe? actual) =>
        expected is null
            ?actual is null
            :!expected.WasCollected&&expected&&actual is not null&&!actual.WasCollected&&actual&&
                expected.Pointer==actual.Pointer;

    /// <summary>
    /// Marks the owner as faulted for good and reports it to the authority. No code path clears
    /// IsFaulted afterwards.
    /// </summary>
    internal void Fail(string detail)
    {
        IsFaulted=true;
        Detail=detail;
        _authority.FaultConsumption(this,detail);
    }

    /// <summary>
    /// Must run on the game thread and throws anywhere else; a second call returns immediately. It
    /// detaches the cooking runtime and the Retired handler, and faults this consumption on the
    /// authority with a retirement detail.
    /// </summary>
    public void Dispose()
    {
        if(!OnThread)
        {
            throw new InvalidOperationException("Dispose consumption on the game thread.");
        }
        if(IsDisposed)
        {
            return;
        }
        IsDisposed=true;
        _survivalCooking=null;
        _bridge.Retired-=Dispose;
        _authority.FaultConsumption(this,"Consumption owner retired; aggregate recovery is required.");
    }

    /// <summary>
    /// Single-step intake used when the caller performs the native debit itself. After a preflight
    /// confirming that the actor still matches the plan's Before, commitDebit is called with true
    /// for a whole-unit intake or false for a volume serving. Effects and volume are then written
    /// and verified. Once commitDebit has been called, any exception faults the owner and the
    /// detail says not to retry.
    /// </summary>
    internal bool CommitAccount(
        ulong transaction,
        ulong key,
        int id,
        int quantity,
        ItemInstance? item,
        ItemData data,
        float portion,
        global::Sons.Inventory.PerishableItemInstanceModule? authoritativePerishable,
        Action<bool> commitDebit,
        out ConsumptionReceipt receipt,
        out string detail)
    {
        receipt=default;
        bool mutating=false;
        try
        {
            var plan=Plan(data,item,portion,authoritativePerishable);
            // Modules are captured before commitDebit runs, so the receipt's before state comes
            // from ahead of the native change.
            var modulesBefore=item==null?null:PlayerInventoryBaseline.CaptureModules(item);
            Require(ActorCurrent()&&ReadVitals()==plan.Before,"Actor changed during consumption preflight.");
            mutating=true;
            commitDebit(plan.Volume==null);
            WriteVitals(plan.After,plan.CookingRecipe,plan.CookingEffects);
            if(plan.Volume!=null)
            {
                plan.Volume._CurrentVolume_k__BackingField=plan.VolumeAfter;
                plan.Volume._statRecipe=plan.VolumeRecipeAfter;
                Require(
                    plan.Volume._CurrentVolume_k__BackingField==plan.VolumeAfter&&
                    SameRecipe(plan.VolumeRecipeAfter,plan.Volume._statRecipe),
                    "Volume debit readback failed.");
            }
            Require(ReadVitals()==plan.After,"Actor effects readback failed.");
            var modulesAfter=item==null?null:PlayerInventoryBaseline.CaptureModules(item);
            // Unlike the prepared path, the after quantity and the volume fields are derived here
            // from the plan rather than from a stored debit.
            receipt=new ConsumptionReceipt(
                _bridge.Plan.Id,
                _bridge.Plan.Generation,
                _bridge.NetworkId,
                _authority.AcceptedBaselineFingerprint,
                transaction,
                key,
                id,
                quantity,
                plan.Volume==null?quantity-1:quantity,
                plan.Volume!=null,
                plan.VolumeBefore,
                plan.VolumeAfter,
                plan.VolumeRecipeBefore==null?-1:plan.VolumeRecipeBefore.Id,
                plan.VolumeRecipeAfter==null?-1:plan.VolumeRecipeAfter.Id,
                modulesBefore,
                modulesAfter,
                plan.Before,
                plan.After);
            LastCommittedReceipt=receipt;
            HasPendingAcknowledgement=true;
            Detail=detail=
                "Server custody and actor effects committed once; authenticated client projection is pending.";
            return true;
        }
        catch(Exception ex)
        {
            detail="Consumption "+(mutating?"commit is uncertain; do not retry: ":"preflight refused: ")+
                ex.Message;
            if(mutating)
            {
                Fail(detail);
            }
            return false;
        }
    }

    /// <summary>
    /// Decides whether a definition can be consumed without an item instance. It must be an edible
    /// that is not unique, volume or perishable and can be stored, with between one and
    /// MaximumEffects effects. None of them may be linked to cooking, each must be a supported
    /// type, and health effects must be positive. Exceptions from ValidateEffect become false.
    /// </summary>
    internal static bool SupportsPlainIntake(ItemData? data)
    {
        if(data==null||data.WasCollected||!data||data._eachInstanceIsUnique||data._canNotBeStored||
            data._isVolumeContainer||data._isPerishable||(data._type&ItemData.Types.Edible)==0||
            data._usedStatEffect==null||data._usedStatEffect.WasCollected||
            data._usedStatEffect.Length<=0||data._usedStatEffect.Length>MaximumEffects)
        {
            return false;
        }
        try
        {
            foreach(var native in data._usedStatEffect)
            {
                var effect=ReadEffect(native);
                if(effect.Linked)
                {
                    return false;
                }
                ValidateEffect(effect);
            }
            return true;
        }
        catch(InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Static read of the intake numbers from any PlayerStats. It refuses enabled components,
    /// downed, dying or dead actors, stats with invalid ranges, a combat health owner, and an
    /// active recipe that is not a live cooking buff. The result is accepted only when every number
    /// is finite.
    /// </summary>
    internal static bool TryReadIntake(
        PlayerStats stats,
        out ConsumptionNumbers numbers)
    {
        numbers=default;
        if(stats==null||stats.WasCollected||!stats||stats.enabled||stats._playerIsDowned||
            stats._dyingState!=PlayerStats.DyingState.NONE)
        {
            return false;
        }
        var vitals=stats._vitals;
        if(vitals==null||vitals.WasCollected||!vitals||vitals.enabled||vitals._hasDied||
            !SameStat(vitals._health,vitals._health)||vitals._health._currentValue<=0f||
            !SameStat(vitals._sickness,vitals._sickness)||
            !SameStat(vitals._stamina,vitals._stamina)||!SameStat(vitals._vitality,vitals._vitality)||
            !SameStat(vitals._hydration,vitals._hydration)||
            !SameStat(vitals._fullness,vitals._fullness)||!SameStat(vitals._rested,vitals._rested)||
            Combat.StrictCombatLifeHooks.HasConsumptionHealthOwner(vitals))
        {
            return false;
        }
        var recipe=vitals._activeCookingBuffRecipe;
        if(recipe is not null&&(recipe.WasCollected||!recipe||!recipe._isACookingBuff))
        {
            return false;
        }
        numbers=ReadProjectionNumbers(stats);
        return numbers.IsFinite;
    }

    /// <summary>
    /// Reads the same fields that WriteVitals and TryWriteProjectionNumbers write, in
    /// ConsumptionNumbers order. Readback checks compare whole values for equality, so a field
    /// missing from this list would not be verified.
    /// </summary>
    internal static ConsumptionNumbers ReadProjectionNumbers(PlayerStats stats)
    {
        var vitals=stats._vitals;
        var recipe=vitals._activeCookingBuffRecipe;
        if(recipe is not null&&(recipe.WasCollected||!recipe||!recipe._isACookingBuff))
        {
            throw new InvalidOperationException("The projected cooking recipe is unavailable.");
        }
        return new ConsumptionNumbers(
            vitals._hydration._currentValue,
            vitals._fullness._currentValue,
            vitals._rested._currentValue,
            vitals._currentHydrationBuffFactor,
            vitals._currentFullnessBuffFactor,
            vitals._currentRestedBuffFactor,
            vitals._lastCachedHydrationFactor,
            vitals._lastCachedFullnessFactor,
            vitals._lastCachedRestedFactor,
            vitals._targetHealth,
            vitals._sickness._currentValue,
            vitals._stamina._currentValue,
            recipe==null?-1:recipe.Id,
            vitals._remainingCookingBuffTime,
            stats._stealthRating,
            stats._treeCutDamageMultiplier,
            vitals._strengthBoostModifier,
            stats._comfortRating,
            stats._waterResistRating,
            stats._thermalRating,
            stats.SoundRangeDampFactor);
    }

    /// <summary>
    /// Accepts after only when before is exactly what the actor holds now and each ranged value is
    /// unchanged by clamping to its stat. Target health must lie between 0 and the health max, and
    /// the cooking recipe id must resolve. Example: with a hydration max of 100, an after.Hydration
    /// of 104 fails because the clamp yields 100.
    /// </summary>
    internal static bool CanProjectIntake(
        PlayerStats stats,
        ConsumptionNumbers before,
        ConsumptionNumbers after)
    {
        if(!before.IsFinite||!after.IsFinite||!TryReadIntake(stats,out var current)||current!=before)
        {
            return false;
        }
        var vitals=stats._vitals;
        return
            Clamp(vitals._hydration,after.Hydration)==after.Hydration&&
            Clamp(vitals._fullness,after.Fullness)==after.Fullness&&
            Clamp(vitals._rested,after.Rest)==after.Rest&&
            Clamp(vitals._sickness,after.Sickness)==after.Sickness&&
            Clamp(vitals._stamina,after.Stamina)==after.Stamina&&
            after.TargetHealth>=0f&&after.TargetHealth<=vitals._health._max&&
            TryResolveCookingRecipe(vitals,after.CookingRecipeId,out _);
    }

    /// <summary>
    /// Checks the projection, writes it, and confirms through TryReadIntake that the actor now
    /// holds exactly after.
    /// </summary>
    internal static bool TryProjectIntake(
        PlayerStats stats,
        ConsumptionNumbers before,
        ConsumptionNumbers after)
    {
        if(!CanProjectIntake(stats,before,after))
        {
            return false;
        }
        return TryWriteProjectionNumbers(stats,after)&&
            TryReadIntake(stats,out var projected)&&
            projected==after;
    }

    internal static bool CanResolveProjectionRecipe(PlayerStats stats,int recipeId)
    {
        return TryResolveCookingRecipe(stats._vitals,recipeId,out _);
    }

    /// <summary>
    /// Writes every projected field directly, without the combat-hook stat writer that WriteVitals
    /// uses, and returns whether an immediate readback matches. The recipe is resolved first, so an
    /// unknown recipe id writes nothing.
    /// </summary>
    internal static bool TryWriteProjectionNumbers(
        PlayerStats stats,
        ConsumptionNumbers after)
    {
        if(!after.IsFinite)
        {
            return false;
        }
        var vitals=stats._vitals;
        if(!TryResolveCookingRecipe(vitals,after.CookingRecipeId,out var recipe))
        {
            return false;
        }
        vitals._hydration._currentValue=after.Hydration;
        vitals._fullness._currentValue=after.Fullness;
        vitals._rested._currentValue=after.Rest;
        vitals._currentHydrationBuffFactor=after.HydrationBuff;
        vitals._currentFullnessBuffFactor=after.FullnessBuff;
        vitals._currentRestedBuffFactor=after.RestBuff;
        vitals._lastCachedHydrationFactor=after.CachedHydration;
        vitals._lastCachedFullnessFactor=after.CachedFullness;
        vitals._lastCachedRestedFactor=after.CachedRest;
        vitals._targetHealth=after.TargetHealth;
        vitals._sickness._currentValue=after.Sickness;
        vitals._stamina._currentValue=after.Stamina;
        vitals._activeCookingBuffRecipe=recipe;
        vitals._remainingCookingBuffTime=after.CookingSeconds;
        stats._stealthRating=after.Stealth;
        stats._treeCutDamageMultiplier=after.TreeChopBoost;
        vitals._strengthBoostModifier=after.StrengthBoost;
        stats._comfortRating=after.Comfort;
        stats._waterResistRating=after.WaterResistance;
        stats._thermalRating=after.ThermalRating;
        stats.SoundRangeDampFactor=after.SoundRangeDampFactor;
        return ReadProjectionNumbers(stats)==after;
    }

    /// <summary>
    /// An id of -1 resolves to no recipe. Otherwise the active recipe is reused when it has that id
    /// and is a cooking buff, and if not, the vitals' cooking recipe database is searched. The
    /// result must be a live cooking buff with the same id.
    /// </summary>
    private static bool TryResolveCookingRecipe(Vitals vitals,int id,out StatRecipe? recipe)
    {
        recipe=null;
        if(id==-1)
        {
            return true;
        }
        var active=vitals._activeCookingBuffRecipe;
        if(active!=null&&!active.WasCollected&&active&&active.Id==id&&active._isACookingBuff)
        {
            recipe=active;
            return true;
        }
        var database=vitals._cookingRecipeDatabase;
        if(database==null||database.WasCollected||!database)
        {
            return false;
        }
        recipe=database.FindRecipeById(id);
        return recipe!=null&&!recipe.WasCollected&&recipe&&recipe.Id==id&&recipe._isACookingBuff;
    }

    /// <summary>
    /// The item's only module must be an instantiated volume container with a volume-changed
    /// callback. Its max, current volume, recipe id and module fingerprint must all still equal the
    /// debit's before values.
    /// </summary>
    internal static bool CanDebitVolume(ItemInstance? item,in ConsumptionDebit debit)
    {
        if(!debit.IsValid||!debit.UsesVolume||item==null||item.WasCollected||
            item._modules==null||item._modules.WasCollected||item._modules.Count!=1)
        {
            return false;
        }
        var volume=item._modules[0]?.TryCast<VolumeContainerItemInstanceModule>();
        return volume!=null&&!volume.WasCollected&&volume._isInstantiated&&
            volume.OnVolumeChanged!=null&&!volume.OnVolumeChanged.WasCollected&&
            volume._MaxVolume_k__BackingField==debit.MaximumVolume&&
            volume._CurrentVolume_k__BackingField<=volume._MaxVolume_k__BackingField&&
            volume._CurrentVolume_k__BackingField==debit.BeforeVolume&&
            (volume._statRecipe==null?-1:volume._statRecipe.Id)==debit.BeforeRecipeId&&
            (volume._MaxVolume_k__BackingField-(volume._MaxVolume_k__BackingField-debit.AfterVolume)<Mathf.Epsilon?-1:debit.BeforeRecipeId)==debit.AfterRecipeId&&
            PlayerInventoryWire.HashModules(PlayerInventoryBaseline.CaptureModules(item))==
                debit.BeforeModuleFingerprint;
    }

    /// <summary>
    /// The serving is capacity divided by the authored number of uses; for example, max 1.0 with 4
    /// uses gives 0.25. Zero or negative uses, a module list other than one entry, and a
    /// nonpositive or nonfinite result are refused.
    /// </summary>
    internal static bool TrySelectVolumePortion(
        ItemInstance? item,
        int approvedNumberOfUses,
        out float portion)
    {
        portion=0f;
        if(approvedNumberOfUses<=0||item==null||item.WasCollected||
            item._modules==null||item._modules.WasCollected||item._modules.Count!=1)
        {
            return false;
        }
        var volume=item._modules[0]?.TryCast<VolumeContainerItemInstanceModule>();
        if(volume==null||volume.WasCollected||!volume._isInstantiated)
        {
            return false;
        }
        portion=volume._MaxVolume_k__BackingField/approvedNumberOfUses;
        return float.IsFinite(portion)&&portion>0f;
    }

    /// <summary>
    /// Performs the native debit through the module's Empty call with the approved portion. It then
    /// confirms that the same module object is still the item's only module, its max is unchanged,
    /// and its volume and recipe equal the debit's after values.
    /// </summary>
    internal static bool TryDebitVolume(ItemInstance? item,in ConsumptionDebit debit)
    {
        if(!CanDebitVolume(item,debit))
        {
            return false;
        }
        var volume=item!._modules[0].TryCast<VolumeContainerItemInstanceModule>();
        float max=volume._MaxVolume_k__BackingField;
        volume.Empty(debit.Portion);
        return !item.WasCollected&&item._modules?.Count==1&&
            item._modules[0]?.Pointer==volume.Pointer&&!volume.WasCollected&&
            volume._MaxVolume_k__BackingField==max&&
            ConfirmsVolumeDebit(item,debit);
    }

    /// <summary>
    /// Counterpart to CanDebitVolume after the debit, comparing against the after volume and
    /// recipe. The equality is exact in float, so Empty must land on the same value Plan computed.
    /// </summary>
    internal static bool ConfirmsVolumeDebit(ItemInstance? item,in ConsumptionDebit debit)
    {
        if(!debit.IsValid||!debit.UsesVolume||item==null||item.WasCollected||
            item._modules==null||item._modules.WasCollected||item._modules.Count!=1)
        {
            return false;
        }
        var volume=item._modules[0]?.TryCast<VolumeContainerItemInstanceModule>();
        return volume!=null&&!volume.WasCollected&&volume._isInstantiated&&
            volume._MaxVolume_k__BackingField==debit.MaximumVolume&&
            volume._CurrentVolume_k__BackingField==debit.AfterVolume&&
            (volume._statRecipe==null?-1:volume._statRecipe.Id)==debit.AfterRecipeId;
    }

    /// <summary>
    /// Builds the staged intake from current vitals and the effect source: the definition, a
    /// perishable state, or a volume recipe. An item may carry at most one volume and one
    /// perishable module, never both and nothing else. A cooking-buff volume recipe becomes the new
    /// active cooking recipe. ReadSourceEffects keeps a way to reread the same source, so the
    /// commit can detect changes.
    /// </summary>
    private ConsumptionPlan Plan(
        ItemData data,
        ItemInstance? item,
        float volumeToConsume,
        global::Sons.Inventory.PerishableItemInstanceModule? authoritativePerishable)
    {
        Require(
            data!=null&&!data.WasCollected&&data&&(data._type&ItemData.Types.Edible)!=0,
            "Only native edible definitions are consumption actions.");
        var plan=new ConsumptionPlan
        {
            Before=ReadVitals(),
            CookingRecipe=_cookingRecipe,
            Data=data,
            Item=item,
        };
        plan.After=plan.Before;
        plan.CookingEffects=_cookingEffects;
        VolumeContainerItemInstanceModule? volume=null;
        global::Sons.Inventory.PerishableItemInstanceModule? perishable=null;
        if(item!=null)
        {
            // The module list is capped at 32 entries, and the item must carry this definition by
            // both id and native pointer.
            Require(
                !item.WasCollected&&item._itemID==data.Id&&
                item.Data?.Pointer==data.Pointer&&item._modules!=null&&
                !item._modules.WasCollected&&item._modules.Count<=32,
                "The exact server item and its bounded module list are required.");
            foreach(var module in item._modules)
            {
                Require(module!=null&&!module.WasCollected,"An item module is unavailable.");
                var candidateVolume=module.TryCast<VolumeContainerItemInstanceModule>();
                if(candidateVolume!=null)
                {
                    Require(volume==null,"Duplicate volume modules are not supported.");
                    volume=candidateVolume;
                }
                var candidatePerishable=module.TryCast<global::Sons.Inventory.PerishableItemInstanceModule>();
                if(candidatePerishable!=null)
                {
                    Require(perishable==null,"Duplicate perishable modules are not supported.");
                    perishable=candidatePerishable;
                }
                // Any module that is neither a volume nor a perishable module refuses the whole
                // intake.
                Require(
                    candidateVolume!=null||candidatePerishable!=null,
                    "This module has no proven native consumption debit path.");
            }
            // Captured before any change; SourceCurrent later compares this JSON, and
            // TryPrepareIntake hashes it into the debit.
            plan.ModulesBefore=PlayerInventoryBaseline.CaptureModules(item);
        }
        Require(!data._isVolumeContainer||volume!=null,"A volume definition needs its exact server module.");
        Require(!data._isPerishable||perishable!=null,"A perishable definition needs its exact server module.");
        Require(
            volume==null||perishable==null,
            "Combined volume/perishable items require synchronized passive-copy volume custody.");
        if(perishable!=null)
        {
            // Perishable effects come from the separately supplied decay module. It must be
            // detached (no item object) and in the same state as the item's own module, and it
            // replaces that module from here on.
            Require(
                authoritativePerishable!=null&&!authoritativePerishable.WasCollected&&
                authoritativePerishable._isInstantiated&&
                authoritativePerishable._itemObject==null&&
                authoritativePerishable._currentState==perishable._currentState,
                "Perishable consumption needs the exact detached server decay clock.");
            perishable=authoritativePerishable;
            plan.PerishableState=(int)perishable._currentState;
        }
        if(volume!=null)
        {
            float before=volume._CurrentVolume_k__BackingField;
            float max=volume._MaxVolume_k__BackingField;
            // The volume must be positive, at most max, and not within Mathf.Epsilon of empty when
            // measured as max-(max-before). The serving must be positive and no larger than max.
            Require(
                volume._isInstantiated&&float.IsFinite(before)&&float.IsFinite(max)&&
                max>0f&&before>0f&&before<=max&&float.IsFinite(volumeToConsume)&&
                max-(max-before)>=Mathf.Epsilon&&volumeToConsume>0f&&volumeToConsume<=max,
                "Consumption needs an initialized nonempty volume and a server-approved native serving.");
            plan.Volume=volume;
            plan.VolumeMaximum=max;
            plan.VolumeBefore=before;
            // Example: before 0.5 with a serving of 0.25 gives 0.25, while a serving of 0.75
            // clamps to 0. The after value must be strictly smaller, so a serving too small to
            // change the float is refused.
            plan.VolumeAfter=Mathf.Max(before-volumeToConsume,0f);
            Require(plan.VolumeAfter<before,"The selected volume portion is too small to debit native float custody.");
            var recipe=volume._statRecipe;
            Require(recipe==null||!recipe.WasCollected&&recipe,"The volume recipe is unavailable.");
            plan.VolumeRecipeBefore=recipe;
            // The recipe is dropped when the after volume is effectively empty: 0.25 left keeps
            // it, and 0 clears it.
            plan.VolumeRecipeAfter=max-(max-plan.VolumeAfter)<Mathf.Epsilon?null:recipe;
            plan.ReadSourceEffects=
                () => recipe==null?Array.Empty<Effect>():ReadEffects(recipe._statEffects);
            var sourceEffects=plan.SourceEffects=plan.ReadSourceEffects();
            // Cooking-buff recipe: its linked effects must be reversible, and its duration in
            // seconds is the authored duration times CookingBuffDurationToSeconds. The plan
            // returns early with this recipe as the intake cooking recipe.
            if(recipe!=null&&recipe._isACookingBuff)
            {
                ValidateExpiry(sourceEffects);
                var seconds=recipe._cookingBuffDuration*StatRecipe.CookingBuffDurationToSeconds;
                Require(float.IsFinite(seconds)&&seconds>0f,"The cooking duration is unavailable.");
                plan.IntakeCookingRecipe=recipe;
                plan.IntakeCookingSeconds=seconds;
                RebaseEffects(plan);
                return plan;
            }
        }
        else
        {
            // A non-volume intake debits one whole item, so the approved portion must be exactly
            // zero.
            Require(volumeToConsume==0f,"Non-volume consumption debits exactly one item, not a volume.");
            if(perishable!=null)
            {
                // The decay module's current state data must match its state, and its effect list
                // becomes the source.
                var state=perishable._CurrentStateData_k__BackingField;
                Require(
                    state!=null && !state.WasCollected && state.State==perishable._currentState,
                    "The exact perishable state and effects are unavailable.");
                plan.ReadSourceEffects=() => ReadEffects(state.StatEffects);
                plan.SourceEffects=plan.ReadSourceEffects();
            }
            else
            {
                plan.ReadSourceEffects=() => ReadDefinitionEffects(data);
                plan.SourceEffects=plan.ReadSourceEffects();
            }
        }
        RebaseEffects(plan);
        return plan;
    }

    /// <summary>
    /// Recomputes Before and After from current vitals. For a cooking intake, an old buff with time
    /// left first has its linked effects reversed; then all source effects are added, and the new
    /// recipe and its full duration replace the old. Otherwise the source effects are added and the
    /// active cooking recipe and effects carry over unchanged.
    /// </summary>
    private void RebaseEffects(ConsumptionPlan plan)
    {
        plan.Before=ReadVitals();
        plan.After=plan.Before;
        plan.CookingRecipe=_cookingRecipe;
        plan.CookingEffects=_cookingEffects;
        if(plan.IntakeCookingRecipe!=null)
        {
            if(_cookingRecipe!=null&&plan.Before.CookingSeconds>0f)
            {
                plan.After=Apply(plan.After,_cookingEffects,false,true);
            }
            plan.CookingRecipe=plan.IntakeCookingRecipe;
            plan.CookingEffects=plan.SourceEffects;
            plan.After=Apply(plan.After,plan.SourceEffects,true,false) with
            {
                CookingRecipeId=plan.IntakeCookingRecipe.Id,
                CookingSeconds=plan.IntakeCookingSeconds,
            };
            return;
        }
        plan.After=Apply(plan.After,plan.SourceEffects,true,false);
    }

    private static Effect[] ReadDefinitionEffects(ItemData data)
    {
        Require(data!=null&&!data.WasCollected&&data,"The definition is unavailable.");
        var source=data._usedStatEffect;
        Require(source!=null&&!source.WasCollected&&source.Length<=MaximumEffects,
            "The definition effects are unavailable or exceed the bounded effect count.");
        var effects=new Effect[source.Length];
        for(int i=0;i<effects.Length;i++)
        {
            effects[i]=ReadEffect(source[i]);
        }
        return effects;
    }

    /// <summary>
    /// Commit-time recheck. The definition must still be the database entry for its id, and
    /// rereading the source must yield an equal effect list. The item's modules must still
    /// serialize equal to the captured JSON, and the volume recipe must keep the same cooking-buff
    /// kind and duration. The volume module must still hold the planned max, current volume and
    /// recipe.
    /// </summary>
    private static bool SourceCurrent(ConsumptionPlan plan)
    {
        if(plan.Data==null||plan.Data.WasCollected||!plan.Data||
            ItemDatabaseManager.ItemById(plan.Data.Id)?.Pointer!=plan.Data.Pointer||
            !plan.SourceEffects.AsSpan().SequenceEqual(plan.ReadSourceEffects()))
        {
            return false;
        }
        if(plan.Item!=null)
        {
            if(plan.Item.WasCollected||
                plan.Item.Data?.Pointer!=plan.Data.Pointer||
                !PlayerInventoryBaseline.JsonEqual(
                    plan.ModulesBefore,PlayerInventoryBaseline.CaptureModules(plan.Item)))
            {
                return false;
            }
        }
        if(plan.VolumeRecipeBefore!=null&&
            (plan.VolumeRecipeBefore.WasCollected||!plan.VolumeRecipeBefore||
                plan.VolumeRecipeBefore._isACookingBuff!=(plan.IntakeCookingRecipe!=null)||
                plan.IntakeCookingRecipe!=null&&
                plan.VolumeRecipeBefore._cookingBuffDuration*StatRecipe.CookingBuffDurationToSeconds!=
                    plan.IntakeCookingSeconds))
        {
            return false;
        }
        return plan.Volume==null||
            (!plan.Volume.WasCollected&&plan.Volume._MaxVolume_k__BackingField==plan.VolumeMaximum&&
             plan.Volume._CurrentVolume_k__BackingField==plan.VolumeBefore&&
             SameRecipe(plan.VolumeRecipeBefore,plan.Volume._statRecipe));
    }

    /// <summary>
    /// A count of zero is allowed and yields an empty array, so a recipe without effects changes no
    /// vitals.
    /// </summary>
    private static Effect[] ReadEffects(Il2CppSystem.Collections.Generic.List<StatEffect>? source)
    {
        Require(
            source!=null&&!source.WasCollected&&
            source.Count>=0&&source.Count<=MaximumEffects,
            "Recipe effects are unavailable or exceed the bounded effect count.");
        var effects=new Effect[source!.Count];
        for(int i=0;i<effects.Length;i++)
        {
            effects[i]=ReadEffect(source[i]);
        }
        return effects;
    }

    /// <summary>
    /// Only the amount's finiteness is checked here; whether the type is supported is left to
    /// ValidateEffect.
    /// </summary>
    private static Effect ReadEffect(StatEffect? effect)
    {
        Require(
            effect!=null&&!effect.WasCollected&&float.IsFinite(effect._amount),
            "An effect is unavailable or has a nonfinite amount.");
        return new Effect(
            effect!._type,
            effect._amount,
            effect._buff,
            effect._linkedToCookingBuff);
    }

    /// <summary>
    /// Checks that each linked effect would still be accepted once negated, as Apply does on
    /// expiry. A linked HealthBuff always fails, because its negation is never positive.
    /// </summary>
    private static void ValidateExpiry(Effect[] effects)
    {
        foreach(var effect in effects)
        {
            if(effect.Linked)
            {
                ValidateEffect(effect with {Amount=-effect.Amount});
            }
        }
    }

    /// <summary>
    /// Allow-list of the effect types this owner can stage. A HealthBuff must be positive; every
    /// other listed type accepts any finite amount, and unlisted types throw.
    /// </summary>
    private static void ValidateEffect(Effect effect)
    {
        switch(effect.Type)
        {
            case StatEffect.Types.HealthBuff:
                Require(effect.Amount>0f,"Nonpositive health effects require actor-specific Hit/life routing.");
                break;
            case StatEffect.Types.Sickness:
            case StatEffect.Types.StaminaBuff:
            case StatEffect.Types.RestedBuff:
            case StatEffect.Types.HydrationBuff:
            case StatEffect.Types.FullnessBuff:
            case StatEffect.Types.StealthRating:
            case StatEffect.Types.TreeChopDamageModifier:
            case StatEffect.Types.StrengthBuff:
            case StatEffect.Types.ComfortRating:
            case StatEffect.Types.WaterResistanceRating:
            case StatEffect.Types.ThermalRating:
            case StatEffect.Types.SoundRangeDampReduction:
                break;
            default:
                throw new InvalidOperationException(
                    "Consumption effect has no actor-specific implementation: "+effect.Type);
        }
    }

    /// <summary>
    /// Stages effects on a copy of state without touching the actor. When add is false amounts are
    /// negated, which is how effects are reversed; linkedOnly skips effects that are not linked.
    /// Each adjusted effect is validated again, so a reversal that is not allowed throws.
    /// </summary>
    private ConsumptionVitals Apply(
        ConsumptionVitals state,
        Effect[] effects,
        bool add,
        bool linkedOnly)
    {
        // Multipliers apply only when the game's consumable effects setting equals the Hard
        // survival value; otherwise both are 1.
        bool harsh=global::Sons.Gameplay.GameSetup.GameSetupManager.GetConsumableEffectsSetting()._intValue==
            global::Sons.Gameplay.GameSetup.SurvivalSetting.Hard._intValue;
        float negative=harsh?_stats._hardSurvivalConsumableNegativeMultiplier:1f;
        float positive=harsh?_stats._hardSurvivalConsumablePositiveMultiplier:1f;
        Require(
            float.IsFinite(negative)&&negative>=0f&&
            float.IsFinite(positive)&&positive>=0f,
            "The actor's survival multipliers are unavailable.");
        foreach(var effect in effects)
        {
            if(linkedOnly&&!effect.Linked)
            {
                continue;
            }
            float raw=add?effect.Amount:-effect.Amount;
            var adjusted=effect with {Amount=raw};
            ValidateEffect(adjusted);
            // Example on Hard with a negative multiplier of 1.5 and a positive one of 0.5: health
            // +10 becomes +5, sickness +4 becomes +6, stamina -10 becomes -15, and stamina +10
            // stays +10.
            float scaled=raw*(effect.Type==StatEffect.Types.Sickness
                ?(raw>0f?negative:1f)
                :raw>0f
                    ?effect.Type==StatEffect.Types.HealthBuff?positive:1f
                    :negative);
            Require(float.IsFinite(scaled),"A scaled consumption effect is nonfinite.");
            switch(effect.Type)
            {
                case StatEffect.Types.EnemyHit:
                case StatEffect.Types.TreeHit:
                case StatEffect.Types.GolemTreeHit:
                    break;
                case StatEffect.Types.HealthBuff:
                    // Clamped to the range 0..max, then capped at max minus sickness. For example,
                    // with max 100, sickness 20 and a target of 90, a gain of 15 yields 80.
                    state=state with
                    {
                        TargetHealth=Mathf.Min(
                            Mathf.Clamp(state.TargetHealth+scaled,0f,_health._max),
                            _health._max-state.Sickness),
                    };
                    break;
                case StatEffect.Types.Sickness:
                    state=state with {Sickness=Clamp(_sickness,state.Sickness+scaled)};
                    break;
                case StatEffect.Types.StaminaBuff:
                {
                    float stamina=state.Stamina+scaled;
                    // Stamina gains stop at the current vitality value, and the result is then
                    // clamped to the stamina range.
                    if(scaled>0f&&stamina>=_vitality._currentValue)
                    {
                        stamina=_vitality._currentValue;
                    }
                    state=state with {Stamina=Clamp(_stamina,stamina)};
                    break;
                }
                case StatEffect.Types.HydrationBuff:
                    ChangeSurvival(
                        _hydration,
                        state.Hydration,
                        state.HydrationBuff,
                        scaled,
                        effect.Buff,
                        _vitals._hydrationDrainBuffModifier,
                        false,
                        out float hydration,
                        out float hydrationBuff,
                        out float cachedHydration);
                    state=state with
                    {
                        Hydration=hydration,
                        HydrationBuff=hydrationBuff,
                        CachedHydration=cachedHydration,
                    };
                    break;
                case StatEffect.Types.FullnessBuff:
                    ChangeSurvival(
                        _fullness,
                        state.Fullness,
                        state.FullnessBuff,
                        scaled,
                        effect.Buff,
                        _vitals._fullnessDrainBuffModifier,
                        false,
                        out float fullness,
                        out float fullnessBuff,
                        out float cachedFullness);
                    state=state with
                    {
                        Fullness=fullness,
                        FullnessBuff=fullnessBuff,
                        CachedFullness=cachedFullness,
                    };
                    break;
                case StatEffect.Types.RestedBuff:
                    ChangeSurvival(
                        _rested,
                        state.Rest,
                        state.RestBuff,
                        scaled,
                        effect.Buff,
                        _vitals._restedDrainBuffModifier,
                        true,
                        out float rest,
                        out float restBuff,
                        out float cachedRest);
                    state=state with
                    {
                        Rest=rest,
                        RestBuff=restBuff,
                        CachedRest=cachedRest,
                    };
                    break;
                case StatEffect.Types.StealthRating:
                    // Rating fields take the unscaled raw amount and are not clamped.
                    state=state with {Stealth=state.Stealth+raw};
                    break;
                case StatEffect.Types.TreeChopDamageModifier:
                    state=state with {TreeChopBoost=state.TreeChopBoost+raw};
                    break;
                case StatEffect.Types.StrengthBuff:
                    state=state with {StrengthBoost=state.StrengthBoost+raw};
                    break;
                case StatEffect.Types.ComfortRating:
                    state=state with {Comfort=state.Comfort+raw};
                    break;
                case StatEffect.Types.WaterResistanceRating:
                    state=state with {WaterResistance=state.WaterResistance+raw};
                    break;
                case StatEffect.Types.ThermalRating:
                    state=state with {ThermalRating=state.ThermalRating+raw};
                    break;
                case StatEffect.Types.SoundRangeDampReduction:
                    // The current factor is first raised to at least 0.7, and then the raw amount
                    // is added.
                    state=state with
                    {
                        SoundRangeDampFactor=
                            Mathf.Max(0.7f,state.SoundRangeDampFactor)+raw,
                    };
                    break;
            }
        }
        Require(Finite(state),"The staged actor effects are nonfinite.");
        return state;
    }

    /// <summary>
    /// A positive value is added to the stat with clamping, and when addBuff is set the buff factor
    /// also rises by value/max. Otherwise a magnitude, multiplied by the drain modifier while the
    /// buff is positive, is taken from both the stat and the buff, and the buff is clamped to 0..1.
    /// The factor is the result's position in the range. Example: min 0, max 100, current 40, +20
    /// with addBuff gives 60, buff +0.2, factor 0.6.
    /// </summary>
    private static void ChangeSurvival(
        Stat stat,
        float current,
        float buff,
        float value,
        bool addBuff,
        float drainModifier,
        bool rest,
        out float result,
        out float resultBuff,
        out float factor)
    {
        Require(float.IsFinite(drainModifier),"A survival drain modifier is nonfinite.");
        if(value>0f)
        {
            result=Clamp(stat,current+value);
            resultBuff=buff+(addBuff?value/stat._max:0f);
        }
        else
        {
            float magnitude=(rest?Mathf.Max(0f,value):Mathf.Abs(value))*(buff>0f?drainModifier:1f);
            result=Clamp(stat,current-magnitude);
            resultBuff=Mathf.Clamp01(buff-magnitude/stat._max);
        }
        factor=(result-stat._min)/(stat._max-stat._min);
    }

    private static float Clamp(Stat stat,float value) =>
        Mathf.Clamp(value,stat._min,stat._max);

    /// <summary>
    /// Every read starts with ActorCurrent, so stale stat objects throw instead of returning
    /// numbers from another actor.
    /// </summary>
    private ConsumptionVitals ReadVitals(
        bool allowPrepared=false,
        PlayerSurvivalRuntime? cookingRuntime=null)
    {
        Require(
            ActorCurrent(allowPrepared,cookingRuntime),
            "The actor's retained stat objects are no longer current.");
        var vitals=new ConsumptionVitals(
            _vitals._targetHealth,
            _sickness._currentValue,
            _stamina._currentValue,
            _hydration._currentValue,
            _fullness._currentValue,
            _rested._currentValue,
            _vitals._currentHydrationBuffFactor,
            _vitals._currentFullnessBuffFactor,
            _vitals._currentRestedBuffFactor,
            _vitals._lastCachedHydrationFactor,
            _vitals._lastCachedFullnessFactor,
            _vitals._lastCachedRestedFactor,
            _cookingRecipe==null?-1:_cookingRecipe.Id,
            _vitals._remainingCookingBuffTime,
            _stats._stealthRating,
            _stats._treeCutDamageMultiplier,
            _vitals._strengthBoostModifier,
            _stats._comfortRating,
            _stats._waterResistRating,
            _stats._thermalRating,
            _stats.SoundRangeDampFactor);
        Require(Finite(vitals),"The actor's survival state is nonfinite.");
        return vitals;
    }

    private static bool Finite(ConsumptionVitals state)
    {
        return ConsumptionNumbers.From(state).IsFinite;
    }

    /// <summary>
    /// Writes the staged state. The five ranged stats go through the combat hook's consumption
    /// writer; everything else, including target health, is assigned directly. The retained cooking
    /// recipe and effects are updated last, so the next ActorCurrent compares against what was just
    /// written.
    /// </summary>
    private void WriteVitals(
        ConsumptionVitals state,
        StatRecipe? cookingRecipe,
        Effect[] effects)
    {
        _vitals._targetHealth=state.TargetHealth;
        Combat.StrictCombatLifeHooks.WriteConsumptionStat(_sickness,state.Sickness);
        Combat.StrictCombatLifeHooks.WriteConsumptionStat(_stamina,state.Stamina);
        Combat.StrictCombatLifeHooks.WriteConsumptionStat(_hydration,state.Hydration);
        Combat.StrictCombatLifeHooks.WriteConsumptionStat(_fullness,state.Fullness);
        Combat.StrictCombatLifeHooks.WriteConsumptionStat(_rested,state.Rest);
        _vitals._currentHydrationBuffFactor=state.HydrationBuff;
        _vitals._currentFullnessBuffFactor=state.FullnessBuff;
        _vitals._currentRestedBuffFactor=state.RestBuff;
        _vitals._lastCachedHydrationFactor=state.CachedHydration;
        _vitals._lastCachedFullnessFactor=state.CachedFullness;
        _vitals._lastCachedRestedFactor=state.CachedRest;
        _vitals._activeCookingBuffRecipe=cookingRecipe;
        _vitals._remainingCookingBuffTime=state.CookingSeconds;
        _stats._stealthRating=state.Stealth;
        _stats._treeCutDamageMultiplier=state.TreeChopBoost;
        _vitals._strengthBoostModifier=state.StrengthBoost;
        _stats._comfortRating=state.Comfort;
        _stats._waterResistRating=state.WaterResistance;
        _stats._thermalRating=state.ThermalRating;
        _stats.SoundRangeDampFactor=state.SoundRangeDampFactor;
        _cookingRecipe=cookingRecipe;
        _cookingEffects=effects;
    }

    private static void Require(bool condition,string detail)
    {
        if(!condition)
        {
            throw new InvalidOperationException(detail);
        }
    }

    /// <summary>
    /// Mutable staging record passed from Plan through RebaseEffects to a commit. It describes the
    /// effect source, the volume debit and the vitals before and after.
    /// </summary>
    private sealed class ConsumptionPlan
    {
        internal ItemData Data=null!;
        internal ItemInstance? Item;
        internal string? ModulesBefore;
        internal Effect[] SourceEffects=null!;
        /// <summary>
        /// Rereads the same source chosen in Plan; SourceCurrent compares its result with
        /// SourceEffects.
        /// </summary>
        internal Func<Effect[]> ReadSourceEffects=null!;
        internal VolumeContainerItemInstanceModule? Volume;
        internal float VolumeBefore;
        internal float VolumeAfter;
        internal float VolumeMaximum;
        internal StatRecipe? VolumeRecipeBefore;
        internal StatRecipe? VolumeRecipeAfter;
        internal StatRecipe? CookingRecipe;
        /// <summary>
        /// Set only for a cooking-buff volume recipe; it tells RebaseEffects to replace the active
        /// cooking buff.
        /// </summary>
        internal StatRecipe? IntakeCookingRecipe;
        internal float IntakeCookingSeconds;
        internal Effect[] CookingEffects=null!;
        internal ConsumptionVitals Before;
        internal ConsumptionVitals After;
        /// <summary>
        /// Stays -1 unless a perishable module was planned.
        /// </summary>
        internal int PerishableState=-1;
    }

    internal sealed partial class Presentation
    {
        /// <summary>
        /// The fields below are captured once, in the constructor, and ContextCurrent compares each
        /// of them against the live objects the local player exposes.
        /// </summary>
        internal readonly global::TheForest.Items.Inventory.PlayerInventory Inventory;
        internal readonly InventoryEdibleItem Edible;
        internal readonly ItemInstance Item;
        internal readonly global::TheForest.Player.Actions.PlayerConsumeItemAction Action;
        internal readonly FirstPersonCharacter Character;
        internal readonly Animator Animator;
        internal readonly global::TheForest.Player.Actions.PlayerConsumeItemAction.OnConsumeComplete Callback;
        internal readonly bool Animate;
        internal readonly VolumeContainerItemInstanceModule? Volume;
        private readonly GameObject _specialActions;
        private readonly GameObject? _hidden;
        private readonly GameObject _cursor;
        private readonly PlayerAnimatorControl _animControl;
        private readonly global::Sons.Cutscenes.InventoryCutscene _cutscene;
        private readonly global::Sons.Inventory.InventoryCameraController _camera;
        private readonly global::Sons.Player.InventoryProps _props;
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, GameObject> _propInstances;
        private readonly global::Sons.Player.InventoryProps.PropDefinition? _definition;
        private readonly Transform? _propLocator;
        private readonly Il2CppSystem.Action<GameObject,global::Sons.Player.InventoryProps.PropDefinition,ItemInstance> _initialized;
        private readonly int _itemId;
        private readonly int _uses;
        private readonly bool _reusable;
        private GameObject? _prop;
        private bool _observing;
        internal bool PropInitialized {get;private set;}
        internal bool CallbackIdentityFault {get;private set;}

        /// <summary>
        /// Captures the local player's objects and the edible's authored settings. The volume
        /// module is taken from the item's first module only for reusable edibles, and the prop
        /// definition only when the edible animates.
        /// </summary>
        private Presentation(
            global::TheForest.Items.Inventory.PlayerInventory inventory,
            InventoryEdibleItem edible,
            ItemInstance item,
            global::TheForest.Player.Actions.PlayerConsumeItemAction action,
            IntPtr callbackMethod)
        {
            Inventory=inventory;
            Edible=edible;
            Item=item;
            Action=action;
            Character=LocalPlayer.FpCharacter;
            Animator=LocalPlayer.Animator;
            _specialActions=LocalPlayer.SpecialActions;
            _animControl=LocalPlayer.AnimControl;
            _cutscene=inventory._inventoryCutscene;
            _camera=_cutscene._inventoryCameraController;
            _props=inventory.InventoryProps;
            _hidden=edible._objectToHideDuringConsumeAnimation;
            _propInstances=_props._gameObjectInstances;
            _cursor=action._cursorState;
            Animate=edible._shouldAnimate;
            _itemId=item._itemID;
            _uses=edible._numberOfUses;
            _reusable=edible._isReusable;
            Volume=_reusable
                ?item._modules[0].TryCast<VolumeContainerItemInstanceModule>()
                :null;
            _definition=Animate
                ?_props.GetPropDefinitionForItem(_itemId,null)
                :null;
            _propLocator=_definition?._heldLocator;
            // The callback delegate is built from the edible and the native OnConsumeComplete
            // method pointer; NativeIdentityCurrent later compares the action's callback against
            // it.
            Callback=new(edible,callbackMethod);
            _initialized=new System.Action<GameObject,global::Sons.Player.InventoryProps.PropDefinition,ItemInstance>(
                ObserveInitialized);
        }

        /// <summary>
        /// Builds a presentation only for a live inventory, cutscene, camera and props, and an item
        /// with at most one module (exactly one for a reusable edible with positive uses). It also
        /// needs a live consume action, a nonzero native method pointer, and a context that passes
        /// CanStart.
        /// </summary>
        internal static bool TryCapture(
            global::TheForest.Items.Inventory.PlayerInventory inventory,
            InventoryEdibleItem edible,
            ItemInstance item,
            out Presentation? presentation)
        {
            presentation=null;
            if(!Live(inventory)||!Live(edible)||item==null||item.WasCollected||
                !Live(LocalPlayer.SpecialActions)||!Live(inventory._inventoryCutscene)||
                !Live(inventory._inventoryCutscene._inventoryCameraController)||
                !Live(inventory.InventoryProps)||item._modules==null||item._modules.WasCollected||
                item._modules.Count>1||edible._isReusable&&(item._modules.Count!=1||edible._numberOfUses<=0))
            {
                return false;
            }
            var action=LocalPlayer.SpecialActions.GetComponentInChildren<
                global::TheForest.Player.Actions.PlayerConsumeItemAction>();
            if(!Live(action))
            {
                return false;
            }
            // The native method pointer is read from the interop-generated static field for the
            // parameterless OnConsumeComplete.
            var methodInformation=Il2CppInterop.Common.Il2CppInteropUtils.
                GetIl2CppMethodInfoPointerFieldForGeneratedMethod(
                    typeof(InventoryEdibleItem).GetMethod(nameof(InventoryEdibleItem.OnConsumeComplete),
                        Type.EmptyTypes));
            if(!(methodInformation?.GetValue(null) is IntPtr method)||method==IntPtr.Zero)
            {
                return false;
            }
            var capture=new Presentation(inventory,edible,item,action,method);
            if(!capture.CanStart())
            {
                return false;
            }
            presentation=capture;
            return true;
        }

        /// <summary>
        /// Every captured object must still be live and still be the one the local player and
        /// inventory expose. The inventory must be in the item-consumption view with the cutscene
        /// playing locally and idle in other modes, and the edible's settings must be unchanged. An
        /// animated edible also needs its prop definition, locator, animator and cursor usable. A
        /// callback identity fault makes this false permanently.
        /// </summary>
        internal bool ContextCurrent()
        {
            return Live(Inventory)&&Live(Edible)&&Live(Action)&&Live(Character)&&Live(Animator)&&
                Live(_specialActions)&&Live(_animControl)&&Live(_cutscene)&&Live(_camera)&&
                Live(_props)&&LocalPlayer.Inventory?.Pointer==Inventory.Pointer&&
                LocalPlayer.SpecialActions?.Pointer==_specialActions.Pointer&&
                _specialActions.GetComponentInChildren<
                    global::TheForest.Player.Actions.PlayerConsumeItemAction>()?.Pointer==Action.Pointer&&
                LocalPlayer.FpCharacter?.Pointer==Character.Pointer&&
                LocalPlayer.Animator?.Pointer==Animator.Pointer&&
                LocalPlayer.AnimControl?.Pointer==_animControl.Pointer&&
                Inventory.InventoryProps?.Pointer==_props.Pointer&&
                Inventory._inventoryCutscene?.Pointer==_cutscene.Pointer&&
                _cutscene._inventoryCameraController?.Pointer==_camera.Pointer&&
                Inventory._currentView==global::TheForest.Items.Inventory.PlayerInventory.PlayerViews.ItemConsumption&&
                _cutscene.isActiveAndEnabled&&_cutscene._initialized&&
                _cutscene._isPlayingLocally&&!_cutscene._isShuttingDown&&
                !_cutscene._isCleaningUp&&!_cutscene._inQuickSelectMode&&
                !_cutscene._inConstructionMaterialMode&&
                _cutscene._playerAnimator?.Pointer==Animator.Pointer&&
                _propInstances!=null&&!_propInstances.WasCollected&&
                _props._gameObjectInstances?.Pointer==_propInstances.Pointer&&
                Edible._shouldAnimate==Animate&&Edible._numberOfUses==_uses&&
                Edible._isReusable==_reusable&&
                SameOptional(Edible._objectToHideDuringConsumeAnimation,_hidden)&&
                SameOptional(Action._cursorState,_cursor)&&
                Item!=null&&!Item.WasCollected&&Item._itemID==_itemId&&
                (!Animate||
                    _definition!=null&&!_definition.WasCollected&&
                    _definition._itemId==_itemId&&Live(_propLocator)&&
                    _definition._heldLocator?.Pointer==_propLocator!.Pointer&&
                    _props.GetPropDefinitionForItem(_itemId,null)?.Pointer==_definition.Pointer)&&
                (!Animate||(Action.isActiveAndEnabled&&Animator.enabled&&
                    float.IsFinite(Animator.speed)&&Animator.speed>0f&&Animator.layerCount>9&&
                    Live(_cursor)&&!_animControl._isSwimming&&
                    float.IsFinite(Action._inventoryUpperBodyBlendTime)&&
                    Action._inventoryUpperBodyBlendTime>=0f))&&
                !CallbackIdentityFault;
        }

        /// <summary>
        /// Idle precondition: the action is not consuming or holding anything, and the player is
        /// not mid-action. Look-ats and camera following must be off, the cursor hidden when
        /// animating, and the hidden object visible. No prop blend may be running, no prop instance
        /// may exist for this item, and a reusable edible needs an instantiated volume module.
        /// </summary>
        internal bool CanStart()
        {
            return ContextCurrent()&&!Action._isConsuming&&!Action._updateHeldAnimator&&
                !Live(Action._heldInstance)&&!Live(Action._heldAnimator)&&
                !Character._isInMidAction&&!LocalPlayer.IsInMidAction&&
                !Inventory._suppressRightHandFirstLookAts&&
                !Inventory._suppressLeftHandFirstLookAts&&!_camera._followingPlayerCamera&&
                (!Animate||!_cursor.activeSelf)&&(!Live(_hidden)||_hidden.activeSelf)&&
                _props._leftHandWideBlendCoroutine == null &&
                !_propInstances.ContainsKey(_itemId)&&
                (!_reusable||(Volume!=null&&!Volume.WasCollected&&Volume._isInstantiated));
        }

        /// <summary>
        /// Prop-initialization callback. Events for other items are ignored. For this item it
        /// accepts one initialization, only while observing and only with the captured definition.
        /// Anything else, including an exception, sets CallbackIdentityFault.
        /// </summary>
        private void ObserveInitialized(
            GameObject held,
            global::Sons.Player.InventoryProps.PropDefinition definition,
            ItemInstance item)
        {
            try
            {
                if(item?.Pointer!=Item.Pointer)
                {
                    return;
                }
                if(!_observing||PropInitialized||!ContextCurrent()||!Live(held)||
                    definition?.Pointer!=_definition!.Pointer)
                {
                    CallbackIdentityFault=true;
                    return;
                }
                _prop=held;
                PropInitialized=true;
            }
            catch
            {
                CallbackIdentityFault=true;
            }
        }

        /// <summary>
        /// The action must still reference this item and this callback, and the edible's volume
        /// module must be the captured one, or absent when none was captured.
        /// </summary>
        internal bool NativeIdentityCurrent()
        {
            return ContextCurrent()&&Action._itemInstance?.Pointer==Item.Pointer&&
                Action._onConsumeComplete?.Pointer==Callback.Pointer&&
                (Volume==null
                    ?Edible._volumeModule==null
                    :Edible._volumeModule?.Pointer==Volume.Pointer);
        }

        /// <summary>
        /// Finished state: the action is idle again and the hidden object's active flag equals
        /// Animate. For an animated edible, the prop must have been initialized and be gone again,
        /// the cursor hidden, and animator layer 9 at zero weight.
        /// </summary>
        internal bool IsVisuallySettled()
        {
            return NativeIdentityCurrent()&&
                !Action._isConsuming&&!Action._updateHeldAnimator&&
                !Live(Action._heldInstance)&&!Live(Action._heldAnimator)&&
                !Character._isInMidAction&&!_camera._followingPlayerCamera&&
                (!Live(_hidden)||_hidden.activeSelf==Animate)&&
                !Inventory._suppressRightHandFirstLookAts&&
                !Inventory._suppressLeftHandFirstLookAts&&
                (!Animate||(PropInitialized&&!Live(_prop)&&!_cursor.activeSelf&&
                    Animator.GetLayerWeight(9)==0f))&&
                _props._leftHandWideBlendCoroutine == null &&
                !_propInstances.ContainsKey(_itemId);
        }

        /// <summary>
        /// ReleaseObserver runs in finally, so the observer is released even if stopping the
        /// coroutines throws.
        /// </summary>
        internal void Retire(bool stopPending)
        {
            try
            {
                if(stopPending&&Live(Action))
                {
                    Action.StopAllCoroutines();
                }
            }
            finally
            {
                ReleaseObserver();
            }
        }

        private static bool Live(UnityEngine.Object value)=>value!=null&&!value.WasCollected&&value;
        /// <summary>
        /// A null expected value requires a null actual one; otherwise both must be live and share
        /// a native pointer.
        /// </summary>
        private static bool SameOptional(UnityEngine.Object? left,UnityEngine.Object? right)
        {
            return right is null
                ?left is null
                :Live(left)&&Live(right)&&left!.Pointer==right.Pointer;
        }
    }

    /// <summary>
    /// Snapshot of the edible definitions found on inventory prefabs, keyed by item id and tied to
    /// one item database instance. TryRead revalidates an entry before using it.
    /// </summary>
    internal sealed class DefinitionCatalog
    {
        private readonly global::Sons.Items.Core.ItemDatabase _database;
        private readonly Dictionary<int,Definition> _definitions=new();

        private DefinitionCatalog(global::Sons.Items.Core.ItemDatabase database)
        {
            _database=database;
        }

        /// <summary>
        /// Scans every loaded InventoryEdibleItem and keeps those on an inventory prefab group.
        /// Each kept edible must be of the exact base native types, map to a cached definition with
        /// the same id, and be its group's only edible, with one entry per id. Any violation fails
        /// the whole capture, and finding no definitions fails as well.
        /// </summary>
        internal static bool TryCapture(out DefinitionCatalog? catalog,out string detail)
        {
            catalog=null;
            detail="The server native item database and loaded inventory prefab definitions are required.";
            var database=ItemDatabaseManager._instance;
            var cache=ItemDatabaseManager._itemsCache;
            if(!Live(database)||cache==null||cache.WasCollected)
            {
                return false;
            }
            var capture=new DefinitionCatalog(database);
            var edibles=Resources.FindObjectsOfTypeAll<InventoryEdibleItem>();
            if(edibles==null||edibles.WasCollected)
            {
                return false;
            }
            foreach(var edible in edibles)
            {
                if(!Live(edible))
                {
                    continue;
                }
                var group=edible.GetComponent<InventoryLayoutItemGroup>();
                if(!IsInventoryPrefabGroup(group))
                {
                    continue;
                }
                // Subclasses are refused by comparing full native type names with the managed
                // ones.
                if(edible.GetIl2CppType().FullName!=typeof(InventoryEdibleItem).FullName||
                    group.GetIl2CppType().FullName!=typeof(InventoryLayoutItemGroup).FullName)
                {
                    detail="An inventory edible uses an unimplemented native action override.";
                    return false;
                }
                var id=group._itemId;
                if(!cache.TryGetValue(id,out var data)||!Live(data)||data._id!=id)
                {
                    detail="An inventory edible has no matching server item definition: "+id;
                    return false;
                }
                var nativeEdibles=group.GetComponents<InventoryEdibleItem>();
                if(nativeEdibles==null||nativeEdibles.Length!=1||
                    nativeEdibles[0]?.Pointer!=edible.Pointer||
                    !capture._definitions.TryAdd(id,
                        new Definition(group,edible,data)))
                {
                    detail="The server inventory edible definition is ambiguous: "+id;
                    return false;
                }
            }
            if(capture._definitions.Count==0)
            {
                return false;
            }
            catalog=capture;
            detail="Captured "+capture._definitions.Count+
                " native inventory edible definitions without creating a player.";
            return true;
        }

        /// <summary>
        /// Revalidates the definition and selects the route. Without an item, a plain definition
        /// intake is used; an item without volume or perishable data must have no modules;
        /// otherwise it needs exactly one instantiated module for this id. Only the volume route
        /// reports numberOfUses. Perishable items need a detached decay module whose state data is
        /// the single matching entry in the definition's states.
        /// </summary>
        internal bool TryRead(
            int id,
            ItemInstance? item,
            global::Sons.Inventory.PerishableItemInstanceModule? decay,
            out int numberOfUses,
            out string detail)
        {
            numberOfUses=0;
            detail="The exact native inventory edible definition is unavailable or changed.";
            if(!Live(_database)||ItemDatabaseManager._instance?.Pointer!=_database.Pointer||
                !_definitions.TryGetValue(id,out var definition)||!definition.Current())
            {
                return false;
            }
            var data=definition.Data;
            // Reusable must equal Volume, so the only reusable edibles are the volume containers,
            // and the authored uses must be positive.
            if((data._type&ItemData.Types.Edible)==0||data._canNotBeStored||
                definition.Reusable!=definition.Volume||definition.Uses<=0)
            {
                return false;
            }
            if(definition.Volume&&definition.Perishable)
            {
                detail="This native edible has both volume and perishable modules; the existing debit route does not synchronize their custody.";
                return false;
            }
            if(item==null)
            {
                if(!InventoryConsumption.SupportsPlainIntake(data))
                {
                    return false;
                }
                detail="Native nonunique edible and item-definition effects selected.";
                return true;
            }
            if(item.WasCollected||item._itemID!=id||item._data?.Pointer!=data.Pointer||
                item._modules==null||item._modules.WasCollected)
            {
                return false;
            }
            if(!definition.Volume&&!definition.Perishable)
            {
                if(item._modules.Count!=0)
                {
                    return false;
                }
                detail="Native unique edible and item-definition effects selected.";
                return true;
            }
            if(item._modules.Count!=1)
            {
                detail="The native edible has additional or missing modules outside the proven debit route.";
                return false;
            }
            var module=item._modules[0];
            if(module==null||module.WasCollected||module.ItemId!=id||!module._isInstantiated)
            {
                return false;
            }
            if(definition.Volume)
            {
                var volume=module.TryCast<VolumeContainerItemInstanceModule>();
                var volumeData=data._volumeContainerData;
                // The module's capacity must equal the definition's authored total volume, and a
                // serving must be selectable for the authored uses.
                if(volume==null||!Live(volumeData)||volume._data?.Pointer!=volumeData.Pointer||
                    !float.IsFinite(volumeData.TotalVolume)||volumeData.TotalVolume<=0f||
                    volume._MaxVolume_k__BackingField!=volumeData.TotalVolume||
                    !InventoryConsumption.TrySelectVolumePortion(
                        item,definition.Uses,out _))
                {
                    return false;
                }
                var recipe=volume._statRecipe;
                if(recipe is not null&&!IsCatalogRecipe(recipe))
                {
                    detail="The retained volume recipe is not an exact server stat-recipe definition.";
                    return false;
                }
                numberOfUses=definition.Uses;
                detail="Native reusable edible, authored capacity/uses and server volume recipe selected.";
                return true;
            }
            var perishable=module.TryCast<global::Sons.Inventory.PerishableItemInstanceModule>();
            var perishableData=data._perishableData;
            if(perishable==null||!Live(perishableData)||
                perishable._data?.Pointer!=perishableData.Pointer||decay==null||decay.WasCollected||
                !decay._isInstantiated||decay.ItemId!=id||
                decay._data?.Pointer!=perishableData.Pointer||decay._itemObject!=null||
                decay._currentState!=perishable._currentState)
            {
                return false;
            }
            var state=decay._CurrentStateData_k__BackingField;
            var states=perishableData.StatesData;
            if(state==null||state.WasCollected||state.State!=decay._currentState||
                states==null||states.WasCollected)
            {
                return false;
            }
            // Exactly one state entry may carry the current state, and it must be the decay
            // module's own object. A null entry anywhere fails.
            int matches=0;
            foreach(var candidate in states)
            {
                if(candidate==null||candidate.WasCollected)
                {
                    return false;
                }
                if(candidate.State!=state.State)
                {
                    continue;
                }
                if(candidate.Pointer!=state.Pointer||++matches!=1)
                {
                    return false;
                }
            }
            if(matches!=1)
            {
                return false;
            }
            detail="Native perishable edible and exact server decay-state definition selected.";
            return true;
        }

        /// <summary>
        /// Requires exactly one entry in the database's stat recipes with this hash id, and that
        /// entry must be this object.
        /// </summary>
        private bool IsCatalogRecipe(StatRecipe recipe)
        {
            if(!Live(recipe))
            {
                return false;
            }
            var recipes=_database._statRecipesData;
            if(!Live(recipes))
            {
                return false;
            }
            var all=recipes._statRecipes;
            if(all==null||all.WasCollected)
            {
                return false;
            }
            int matches=0;
            foreach(var candidate in all)
            {
                if(!Live(candidate))
                {
                    return false;
                }
                if(candidate._hashId!=recipe._hashId)
                {
                    continue;
                }
                if(candidate.Pointer!=recipe.Pointer||++matches!=1)
                {
                    return false;
                }
            }
            return matches==1;
        }

        /// <summary>
        /// A prefab object has no valid scene. The group must sit at InventoryLayoutGroups, under
        /// InventorySystem, under a root PlayerBase.
        /// </summary>
        private static bool IsInventoryPrefabGroup(InventoryLayoutItemGroup group)
        {
            if(!Live(group)||!Live(group.gameObject)||group.gameObject.scene.IsValid())
            {
                return false;
            }
            var parent=group.transform.parent;
            var inventory=Live(parent)?parent.parent:null;
            var player=Live(inventory)?inventory.parent:null;
            return Live(player)&&!Live(player.parent)&&player.name=="PlayerBase"&&
                inventory.name=="InventorySystem"&&parent.name=="InventoryLayoutGroups";
        }

        private static bool Live(UnityEngine.Object value)=>value!=null&&!value.WasCollected&&value;

        /// <summary>
        /// Records the flags read at capture time, so Current can detect any later change to the
        /// prefab or definition.
        /// </summary>
        private sealed class Definition
        {
            internal readonly InventoryLayoutItemGroup Group;
            internal readonly InventoryEdibleItem Edible;
            internal readonly ItemData Data;
            internal readonly int Id;
            internal readonly int Uses;
            internal readonly bool Reusable;
            internal readonly bool Volume;
            internal readonly bool Perishable;

            public Definition(
                InventoryLayoutItemGroup group,
                InventoryEdibleItem edible,
                ItemData data)
            {
                Group=group;
                Edible=edible;
                Data=data;
                Id=data._id;
                Uses=edible._numberOfUses;
                Reusable=edible._isReusable;
                Volume=data._isVolumeContainer;
                Perishable=data._isPerishable;
            }

            /// <summary>
            /// True only while the prefab group, edible and definition are still the same live
            /// objects with unchanged flags and uses, and the item cache still maps the id to this
            /// definition.
            /// </summary>
            internal bool Current()
            {
                var cache=ItemDatabaseManager._itemsCache;
                return InventoryConsumption.DefinitionCatalog.IsInventoryPrefabGroup(Group)&&
                    InventoryConsumption.DefinitionCatalog.Live(Edible)&&
                    InventoryConsumption.DefinitionCatalog.Live(Data)&&Group._itemId==Id&&
                    Edible.gameObject.Pointer==Group.gameObject.Pointer&&
                    Group.GetComponent<InventoryEdibleItem>()?.Pointer==Edible.Pointer&&
                    Data._id==Id&&Data._isVolumeContainer==Volume&&
                    Data._isPerishable==Perishable&&Edible._numberOfUses==Uses&&
                    Edible._isReusable==Reusable&&cache!=null&&!cache.WasCollected&&
                    cache.TryGetValue(Id,out var current)&&
                    InventoryConsumption.DefinitionCatalog.Live(current)&&
                    current.Pointer==Data.Pointer;
            }
        }
    }
}
