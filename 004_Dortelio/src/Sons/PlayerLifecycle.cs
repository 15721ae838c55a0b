using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using LogicWrapperSystem = Il2CppSystem;
using TheForest.UI.Multiplayer;
using UnityEngine;
using Dortelio.Loader;
namespace Dortelio.Sons;
public sealed class PlayerLifecycle
{
    /// <summary>
    /// Construction fixes these references, and every identity check compares the live objects
    /// against them by native pointer. _attachment is the inner Bolt entity; after retirement
    /// RetiredIdentity expects it to be detached and absent from BoltCore lookup.
    /// </summary>
    private readonly BoltEntity _original;
    private readonly Bolt.Entity _attachment;
    private readonly IPlayerState _state;
    private readonly BoltConnection _server;
    private readonly BoltPlayerSetup _setup;
    /// <summary>
    /// Records the thread that created the capture. OnThread compares against it, so any call from
    /// another managed thread is rejected before it touches state.
    /// </summary>
    private readonly int _thread=Environment.CurrentManagedThreadId;
    /// <summary>
    /// Phase flags. _busy guards against reentry while one step runs; _retired and _restored record
    /// completed migration steps; _restoreAttempted makes chat repair a one-shot; _cancelled ends
    /// the handle's usefulness.
    /// </summary>
    private bool _retired,_restoreAttempted,_restored,_busy,_cancelled;
    /// <summary>
    /// Set only by the session overload of TryObserveRetirement. Later steps re-run
    /// SourceSessionProvesRetirement against this exact object instead of accepting another
    /// session.
    /// </summary>
    private BoltMigrationSession _sourceSession;
    /// <summary>
    /// Process-wide single slot. TryArmSourceInputHold refuses while it is set, and the static
    /// hooks read it on each patched call.
    /// </summary>
    private static SourceInputHold _sourceInputHold;
    /// <summary>
    /// The source-hold hooks are attempted at most once. After a failed attempt
    /// _sourceHoldHooksReady stays false and later arming calls fail without trying again.
    /// </summary>
    private static bool _sourceHoldHooksAttempted,_sourceHoldHooksReady;
    private ChatBox _chat;
    /// <summary>
    /// The exact chat dictionary seen at capture. ChatOwnerCurrent requires the chat box still to
    /// hold this same table, so the restore writes into the table that was read.
    /// </summary>
    private Il2CppSystem.Collections.Generic.Dictionary<Bolt.NetworkId,ChatBox.Player> _chatTable;
    private ChatBox.Player _chatPlayer;
    private string _chatName;
    private Color _chatColor;
    /// <summary>
    /// _routineTrackingFailed is sticky: once any coroutine cannot be attributed,
    /// ActionObservationAvailable and ReadReplicaActionBoundary reject until tracking is released
    /// after stop. _actionInstallFailed blocks reselection after a partial install that could not
    /// be removed.
    /// </summary>
    private static bool _routineTrackingFailed,_actionInstallFailed;
    private static Harmony _actionHarmony;
    /// <summary>
    /// The one lifecycle whose fence the static hooks enforce. BeforeCoreWriter, BeforePublisher
    /// and AdmitProtectedIngress block its actors only after _freezeStarted, and ResumeWriters
    /// clears it.
    /// </summary>
    private static PlayerLifecycle _actionFence;
    /// <summary>
    /// Per-thread nesting depths. While _maskedInputDepth is above zero, the patched input reads
    /// return false or zero. _nativeActionDepth counts patched native calls still on this thread's
    /// stack, and admission waits for zero. _routineStart is the top of a stack of coroutine starts
    /// in progress, linked through RoutineStart.Previous.
    /// </summary>
    [ThreadStatic]private static int _maskedInputDepth;
    [ThreadStatic]private static RoutineStart _routineStart;
    [ThreadStatic]private static int _nativeActionDepth;
    /// <summary>
    /// Returns false unless the inventory is the live local inventory under Root and no held-only
    /// work has been observed. The first detail string stays in place on failure; the second is set
    /// only on success.
    /// </summary>
    public bool CanFreezeHeldOnlyWriters(TheForest.Items.Inventory.PlayerInventory inventory,out string detail)
    {detail="Exact native held-only calls, delayed renderers and outgoing custody must drain before freeze.";if(!Alive(Root)||!Alive(inventory)||!Same(inventory,TheForest.Utils.LocalPlayer.Inventory)||!inventory.transform.IsChildOf(Root.transform)||PlayerInventoryEnforcement.HasObservedHeldOnlyWork(inventory,true))return false;
        detail="Observed native held-only work is drained; source capture still requires the final lifecycle pause.";return true;}
    /// <summary>
    /// Passes this lifecycle to PlayerInventoryEnforcement, which does the capture; nothing here
    /// checks phase or thread first.
    /// </summary>
    public bool TryCaptureHeldOnlySource(BoltMigrationPlan plan,TheForest.Items.Inventory.PlayerInventory inventory,out PlayerInventoryEnforcement.HeldOnlySource source,out string detail)=>PlayerInventoryEnforcement.TryCaptureHeldOnlySource(plan,this,inventory,out source,out detail);
    public GameObject Root{get;}
    public BoltEntity OriginalEntity=>_original;
    /// <summary>
    /// The packed network id is read once at construction. CallbacksRestored becomes true only when
    /// TryRestoreAfterRebind returns Applied.
    /// </summary>
    public ulong OriginalNetworkId{get;}public bool CallbacksRestored=>_restored;
    /// <summary>
    /// Each Identity remembers an object and the getter that found it. IdentitiesMatch fails as
    /// soon as any getter returns a different native object or the object dies.
    /// </summary>
    private readonly List<Identity> _identities=new();
    private readonly List<CoopMecanimReplicator> _animations=new();
    /// <summary>
    /// Action actors own coroutines and invokes that must drain. Core writers are the per-frame
    /// updaters that BeforeCoreWriter can skip. _actionIdentities holds a pointer-and-instance-id
    /// snapshot of both, without duplicates, so a recycled pointer is not taken for the captured
    /// component.
    /// </summary>
    private readonly List<Component> _actionActors=new();
    private readonly List<Component> _coreWriters=new();
    private readonly List<RetainedPublisher> _actionIdentities=new();private readonly List<global::Sons.Gameplay.GenericInteraction> _interactions=new();
    /// <summary>
    /// Copy-on-write array of gated publishers. Writers build a new array and publish it with
    /// Volatile.Write; BeforePublisher reads it with Volatile.Read and never sees a partially built
    /// list.
    /// </summary>
    private static RetainedPublisher[] _publishers=Array.Empty<RetainedPublisher>();
    private RetainedPublisher _inventoryIdentity;
    private FirstPersonCharacter _character;
    private PlayerAnimatorControl _animationControl;
    private playerHitReactions _hitReactions;
    private Animator _animator;
    private Rigidbody _body;
    /// <summary>
    /// Pause and resume phases. _pauseAttempted is set before the first write so the pause is never
    /// retried. _writersReleased and _restorationFailed make a broken resume permanent rather than
    /// retryable.
    /// </summary>
    private bool _pauseAttempted,_freezeStarted,_paused,_writersReleased,_resumeComplete,_restorationFailed;
    /// <summary>
    /// Per-target write state. Acquiring and Releasing mark a write whose readback has not been
    /// confirmed yet, and the ownership checks accept either the held or the saved value in those
    /// states.
    /// </summary>
    private OwnedWrite _bodyWrite,_animatorWrite,_collisionWrite;
    /// <summary>
    /// Set by hooks when a frozen actor runs a continuation or an unqualified coroutine start. A
    /// non-null value makes ReadActionAdmission reject and FrozenValuesMatch false.
    /// </summary>
    private string _fenceViolation;
    private bool _wasSleeping;
    private float _savedAnimatorSpeed;
    /// <summary>
    /// Time.time at the moment the pause was confirmed. PausedGameTime exposes it only while
    /// IsPaused holds and returns NaN otherwise.
    /// </summary>
    private float _pausedGameTime;
    private Vector3 _savedVelocity,_savedAngularVelocity,_frozenPosition;
    private Quaternion _frozenRotation;
    private RigidbodyConstraints _savedConstraints;private CollisionDetectionMode _savedCollisionMode;
    private RigidbodyInterpolation _savedInterpolation;private PlayerStats _stats;
    private PlayerEventRouting.ProtectionLease _protectionEvents;
    /// <summary>
    /// Win32 module lookup used by QualifyNative to get the loaded GameAssembly.dll base address.
    /// </summary>
    [DllImport("kernel32.dll",EntryPoint="GetModuleHandleW",CharSet=CharSet.Unicode)]private static extern IntPtr GetModuleHandle(string name);
    /// <summary>
    /// Only TryCapture calls this, after it has checked that the entity is the attached, owned
    /// local player. Root is taken from the local player rather than from the entity, and
    /// OriginalIntact later requires the two to be the same object.
    /// </summary>
    private PlayerLifecycle(BoltEntity original)
    {_original=original;_attachment=original._entity;_state=original.GetState<IPlayerState>();_server=BoltNetwork.server;_setup=original.GetComponent<BoltPlayerSetup>();
        Root=TheForest.Utils.LocalPlayer.GameObject;OriginalNetworkId=original.networkId.PackedValue;}
    /// <summary>
    /// Builds a capture only when the static hooks exist and are owned by this thread, and the
    /// entity is the attached, owned Bolt entity that LocalPlayer currently uses. The capture makes
    /// no writes; any exception while reading becomes a false result with the exception type in
    /// detail.
    /// </summary>
    public static bool TryCapture(BoltEntity original,out PlayerLifecycle participant,out string detail)
    {participant=null;detail="Retained lifecycle hooks and the player-role game thread are required.";
        if(!HooksAvailable||!PlayerRoles.IsAvailable)
            return false;
        try{if(!Alive(original)||!original.isAttached||!original.isOwner||!Same(original,TheForest.Utils.LocalPlayer.Entity)||!Same(original.gameObject,TheForest.Utils.LocalPlayer.GameObject))return false;
        // Identities are captured before the action actors because CaptureActionActors adds more
        // Identity entries. Any Identity constructor throws on a dead object, and the catch below
        // turns that into a refusal.
        PlayerLifecycle result=new(original);result.CaptureIdentities();result.CaptureActionActors();
        // Verifies the whole original again after capture, so a change during capture is caught.
        // CaptureChat sets its own detail when it refuses.
        if(!result.OriginalIntact()||!result.CaptureChat(out detail))return false;
        participant=result;detail="Retained identities and chat captured for lifecycle repair; no player writers were paused.";return true;}
        catch(Exception error){detail="Retained lifecycle capture rejected ("+error.GetType().Name+").";return false;}}
    /// <summary>
    /// Marks this capture retired only if the paused rig, the detached original and the session's
    /// recorded result all agree. Retirement registers setup and replicator publishers as
    /// permanently gated, and a failed registration throws before _retired is set.
    /// </summary>
    public bool TryObserveRetirement(BoltMigrationSession sourceSession,out string detail)
    {detail="The exact current Source session must prove retirement of this captured player.";
        // Refuses a second observation, a reentrant call and a cancelled handle. The _busy flag is
        // cleared in finally on every path.
        if(!OnThread||_busy||_retired||_cancelled)return false;_busy=true;
        try{if(!IsPaused||!SourceSessionProvesRetirement(sourceSession)||!RetiredIdentity()||!IdentitiesMatch())return false;
            // Decides whether LocalPlayer still points at the original entity. Only a Retired
            // session may leave it unchanged; otherwise the rig must already be rebound to the
            // session's new network id, which must be nonzero.
            bool stillOriginal=sourceSession.Status==BoltMigrationStatus.Retired&&Same(TheForest.Utils.LocalPlayer.Entity,_original)
                &&Same(TheForest.Utils.LocalPlayer.State,_state)&&Same(_setup._entity,_original);
            if(!stillOriginal&&(sourceSession.NewNetworkId==0||!ReboundIdentity(BoltNetwork.FindEntity(new Bolt.NetworkId(sourceSession.NewNetworkId)),sourceSession.NewNetworkId)))return false;
            if(!NativeEquipmentPublishersAbsent()||!ChatRetired())return false;
            // Registration happens before the fields are set. A duplicate publisher throws into
            // the catch, leaving _retired false and _sourceSession unset.
            RegisterRetainedPublishers(this);_sourceSession=sourceSession;_retired=true;
            detail="Source-session native retirement confirmed; retained setup/Mecanim publishers are persistently gated.";return true;}
        catch(Exception error){detail="Source-session retirement observation rejected ("+error.GetType().Name+").";return false;}
        finally{_busy=false;}}
    /// <summary>
    /// Accepts a session only if its snapshot, peer and last result all name this player and this
    /// client connection. Once a session has been stored, any other session object is rejected even
    /// if its contents match.
    /// </summary>
    private bool SourceSessionProvesRetirement(BoltMigrationSession session)
    {if(session==null||session.Role!=default||_sourceSession!=null&&!ReferenceEquals(session,_sourceSession))return false;
        BoltMigrationSnapshot snapshot=session.Snapshot;ControlPeer peer=session.Peer;BoltMigrationResult result=session.LastResult;
        // The plan must be valid, must name the captured old network id and the PlayerNetwork
        // prefab, and must go over the same live server connection by pointer, connection id and
        // resolved transport.
        if(snapshot==null||!snapshot.Plan.IsValid||snapshot.Plan.OldNetworkId!=OriginalNetworkId||snapshot.Plan.PrefabId!=BoltPrefabs.PlayerNetwork.Value
            ||peer==null||!peer.IsCurrent||peer.ServerSession!=null||!Live(_server)||peer.ConnectionPointer!=_server.Pointer||peer.ConnectionId!=_server.ConnectionId
            ||!Same(ControlTransport.Resolve(peer),_server)||result?.MutationAttempted!=true||result.Receipt==null||!result.Receipt.Matches(snapshot))return false;
        // Maps the result status to its required receipt. For example, Retired needs a Retired
        // receipt with new id 0, and Completed with session id 7 needs a Repaired receipt carrying
        // 7; any other status rejects.
        return result.Status switch
        {
            BoltMigrationStatus.Retired=>result.Receipt.Kind==BoltMigrationReceiptKind.Retired&&result.Receipt.NewNetworkId==0,
            BoltMigrationStatus.ReferencesRepaired or BoltMigrationStatus.Completed=>result.Receipt.Kind==BoltMigrationReceiptKind.Repaired&&session.NewNetworkId!=0
                &&result.Receipt.NewNetworkId==session.NewNetworkId,
            _=>false
        };}
    /// <summary>
    /// Same observation without a Bolt session. LocalPlayer must still reference the original
    /// entity and state, and because _sourceSession stays null, TryRestoreAfterRebind later skips
    /// its session check.
    /// </summary>
    internal bool TryObserveRetirement(PlayerRoles.Retirement retirement,out string detail)
    {detail="Exact completed native retirement and unchanged retained identities are required.";
        if(!OnThread||_busy||_retired||_cancelled||retirement==null)return false;_busy=true;
        try{if(!IsPaused||!retirement.IsComplete||!RetiredIdentity()||!IdentitiesMatch()||!Same(TheForest.Utils.LocalPlayer.Entity,_original)
                ||!Same(TheForest.Utils.LocalPlayer.State,_state)||!NativeEquipmentPublishersAbsent()||!ChatRetired())return false;
            RegisterRetainedPublishers(this);_retired=true;
            detail="Native retirement observed; retained setup/Mecanim publishers are persistently gated.";return true;}
        catch(Exception error){detail="Retirement observation rejected ("+error.GetType().Name+").";return false;}
        finally{_busy=false;}}
    /// <summary>
    /// Repairs the chat entry for the rebound rig, once. Applied means readback confirmed the
    /// entry; Unconfirmed means a write may have happened and cannot be retried; Rejected means
    /// nothing was written.
    /// </summary>
    public BoltMigrationMutationResult TryRestoreAfterRebind(BoltEntity replacement,ulong expectedNewNetworkId,out string detail)
    {detail="Callback restoration requires observed retirement and an exact rebound rig.";
        if(!OnThread||_busy||!_retired||_restoreAttempted||_cancelled)return BoltMigrationMutationResult.Rejected;_busy=true;
        bool wrote=false;
        // When retirement was observed through a session, the session must still prove it and must
        // name the same new id the caller passes in.
        try{if(_sourceSession!=null&&(!SourceSessionProvesRetirement(_sourceSession)||_sourceSession.NewNetworkId!=expectedNewNetworkId))
            {detail="The observed source session no longer proves this exact replacement.";return BoltMigrationMutationResult.Rejected;}
            if(!IsPaused||!ReboundIdentity(replacement,expectedNewNetworkId)||!NativeEquipmentPublishersAbsent())return BoltMigrationMutationResult.Rejected;
            // A non-null knockback callback on the state means it would have to be rebuilt, so the
            // repair refuses before writing anything.
            if(_state.OnknockBackTrigger!=null)
            {detail="Original knockback handler reconstruction remains unqualified; existing carrier callbacks were untouched.";return BoltMigrationMutationResult.Rejected;}
            if(!CanRestoreChat(expectedNewNetworkId))return BoltMigrationMutationResult.Rejected;
            // The attempt flag is set before RestoreChat, so a throw or bad readback leaves the
            // handle unable to try again.
            _restoreAttempted=true;RestoreChat(expectedNewNetworkId,ref wrote);
            // Checks the rebind and chat table again after the write. The write is not undone
            // here, so the result is Unconfirmed rather than Rejected.
            if(!ReboundIdentity(replacement,expectedNewNetworkId)||!ChatRestored(expectedNewNetworkId))
            {detail="Chat repair attempted but the retained identities/readback changed; publisher gates remain held.";return BoltMigrationMutationResult.Unconfirmed;}
            _restored=true;detail="Chat repaired without lifecycle replay; native publishers stay gated. Equipment forwarding remains caller-owned.";
            return BoltMigrationMutationResult.Applied;}
        catch(Exception error){detail="Callback repair failed ("+error.GetType().Name+"); unexpected values were not overwritten or rolled back.";
            // wrote is set inside RestoreChat just before Add. The result tells the caller whether
            // the table may have changed.
            return wrote?BoltMigrationMutationResult.Unconfirmed:BoltMigrationMutationResult.Rejected;}
        finally{_busy=false;}}
    /// <summary>
    /// Cancels only a capture that has made no writes: not retired, no restore or pause attempted,
    /// not the active fence, and the original still intact. Anything else is Rejected, and the
    /// handle keeps its state.
    /// </summary>
    public BoltMigrationMutationResult TryCancelCapture(out string detail)
    {detail="Capture cancellation requires its original intact attachment and game thread.";
        if(!OnThread||_busy)return BoltMigrationMutationResult.Rejected;_busy=true;
        try{if(!_retired&&!_restoreAttempted&&!_pauseAttempted&&!ReferenceEquals(_actionFence,this)&&OriginalIntact())
            {_cancelled=true;detail="Unused lifecycle capture cancelled; no native/input writes were made or undone.";return BoltMigrationMutationResult.Unchanged;}
            return BoltMigrationMutationResult.Rejected;}
        catch(Exception error){detail="Capture cancellation rejected ("+error.GetType().Name+").";return BoltMigrationMutationResult.Rejected;}
        finally{_busy=false;}}
    /// <summary>
    /// Requires both the capturing thread and the thread that installed the publisher hooks.
    /// Because HooksAvailable is also false when Install never succeeded, every instance step
    /// refuses in that case.
    /// </summary>
    private bool OnThread=>Environment.CurrentManagedThreadId==_thread&&HooksAvailable;
    /// <summary>
    /// The process must be a running Bolt client (not a server) whose server connection is still
    /// the captured one.
    /// </summary>
    private bool ClientRun()=>OnThread&&BoltNetwork.isRunning&&BoltNetwork.isClient&&!BoltNetwork.isServer&&Live(_server)&&Same(BoltNetwork.server,_server);
    /// <summary>
    /// Holds only while nothing about the original has moved: the identities match; the entity and
    /// its inner entity are attached and owned under the same id and prefab; the state serializer,
    /// setup and LocalPlayer all point at them; and both Bolt lookup tables return them for the
    /// captured id.
    /// </summary>
    private bool OriginalIntact()
        =>ClientRun()&&IdentitiesMatch()&&Alive(_original)&&Alive(_setup)&&OriginalNetworkId!=0&&Live(_attachment)&&Live(_state)&&_original.isAttached&&_original.isOwner
            &&_original.prefabId==BoltPrefabs.PlayerNetwork&&Same(_original.gameObject,Root)&&_attachment.IsAttached&&_attachment.IsOwner
            &&_original.networkId.PackedValue==OriginalNetworkId&&Same(_original._entity,_attachment)
            &&Same(_attachment?.Serializer,_state)&&Same(_setup._entity,_original)&&Same(TheForest.Utils.LocalPlayer.Entity,_original)
            &&Same(TheForest.Utils.LocalPlayer.State,_state)&&Same(BoltNetwork.FindEntity(new Bolt.NetworkId(OriginalNetworkId)),_original)
            &&Same(BoltCore.FindEntity(new Bolt.NetworkId(OriginalNetworkId)),_attachment);
    /// <summary>
    /// The retired shape: the outer entity is still alive on Root, but it and the inner entity are
    /// detached, unlinked, and missing from both lookup tables under the old id.
    /// </summary>
    private bool RetiredIdentity()
        =>ClientRun()&&Alive(_original)&&Live(_attachment)&&!_original.isAttached&&_original._entity==null&&!_attachment.IsAttached&&Same(_original.gameObject,Root)
            &&BoltNetwork.FindEntity(new Bolt.NetworkId(OriginalNetworkId))==null&&BoltCore.FindEntity(new Bolt.NetworkId(OriginalNetworkId))==null;
    /// <summary>
    /// The replacement must be a different, attached, non-owned entity with control, coming from
    /// the captured server under the new nonzero id. It must not sit on Root, and LocalPlayer, the
    /// setup, both lookups and every captured replicator must already point at it.
    /// </summary>
    private bool ReboundIdentity(BoltEntity replacement,ulong id)
    {
        if(!RetiredIdentity()||!IdentitiesMatch()||!Alive(replacement)||id==0||id==OriginalNetworkId||Same(replacement,_original)||Same(replacement.gameObject,Root)
            ||!replacement.isAttached||replacement.isOwner||!replacement.hasControl||replacement.prefabId!=BoltPrefabs.PlayerNetwork||replacement.networkId.PackedValue!=id
            ||!Same(replacement.source,_server)||!Same(TheForest.Utils.LocalPlayer.Entity,replacement)||!Same(_setup._entity,replacement)
            ||!Same(TheForest.Utils.LocalPlayer.State,replacement.GetState<IPlayerState>())||!Same(BoltNetwork.FindEntity(new Bolt.NetworkId(id)),replacement)
            ||!Same(BoltCore.FindEntity(new Bolt.NetworkId(id)),replacement._entity))return false;
        foreach(CoopMecanimReplicator animation in _animations)if(!Same(animation._entity,replacement))return false;
        return true;
    }
    /// <summary>
    /// Each entry stores a getter and its current result. A missing object makes the Identity
    /// constructor throw, which TryCapture's catch turns into a refusal.
    /// </summary>
    private void CaptureIdentities()
    {
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.GameObject));_identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer._instance));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.MainCam));_identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.MainCamTr));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.FpCharacter));_identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.Rigidbody));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.Inventory));_identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.Inventory.InventoryProps));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.Stats));_identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.Stats.ArmourSystem));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.ClothingSystem));_identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.AnimControl));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.Animator));_identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.RaceSystem));
        _identities.Add(new Identity(()=>_setup));_identities.Add(new Identity(()=>_setup._inventory));_identities.Add(new Identity(()=>_setup._inventoryProps));
        _identities.Add(new Identity(()=>_setup._clothingSystem));_identities.Add(new Identity(()=>_setup._armourSystem));_identities.Add(new Identity(()=>_setup._raceSystem));
        // Inactive children are included. Only replicators whose nearest parent BoltEntity is the
        // original are kept, so replicators under another entity are neither gated nor compared.
        foreach(CoopMecanimReplicator animation in Root.GetComponentsInChildren<CoopMecanimReplicator>(true))
            if(Alive(animation)&&Same(animation.GetComponentInParent<BoltEntity>(true),_original)){_animations.Add(animation);_identities.Add(new Identity(()=>animation));}}
    /// <summary>
    /// Besides each stored identity, the setup's equipment references must still be the same
    /// objects LocalPlayer exposes, and the character's rigidbody must be LocalPlayer's rigidbody.
    /// </summary>
    private bool IdentitiesMatch()
    {
        foreach(Identity item in _identities)if(!item.Matches())return false;
        return Same(TheForest.Utils.LocalPlayer.FpCharacter._rigidbody,TheForest.Utils.LocalPlayer.Rigidbody)
            &&Same(_setup._inventory,TheForest.Utils.LocalPlayer.Inventory)&&Same(_setup._inventoryProps,TheForest.Utils.LocalPlayer.Inventory.InventoryProps)
            &&Same(_setup._clothingSystem,TheForest.Utils.LocalPlayer.ClothingSystem)&&Same(_setup._armourSystem,TheForest.Utils.LocalPlayer.Stats.ArmourSystem)
            &&Same(_setup._raceSystem,TheForest.Utils.LocalPlayer.RaceSystem);
    }
    /// <summary>
    /// An interop wrapper counts as live only if it is non-null, not collected, and has a non-zero
    /// native pointer. Alive also applies Unity's destroyed-object check.
    /// </summary>
    private static bool Live(Il2CppObjectBase value)=>value is not null&&!value.WasCollected&&value.Pointer!=IntPtr.Zero;
    /// <summary>
    /// Same compares native pointers. Two nulls match; a null and a non-null never match; a dead
    /// wrapper never matches anything.
    /// </summary>
    private static bool Alive(UnityEngine.Object value)=>Live(value)&&value;private static bool Same(Il2CppObjectBase left,Il2CppObjectBase right)=>left is null?right is null:Live(left)&&Live(right)&&left.Pointer==right.Pointer;
    /// <summary>
    /// Inventory ingress is fenced only while the hold's FencesInventory rule holds for this exact
    /// inventory.
    /// </summary>
    internal static bool IsSourceInputFenced(TheForest.Items.Inventory.PlayerInventory inventory)=>_sourceInputHold?.FencesInventory(inventory)==true;
    /// <summary>
    /// Arms the live source hold on a retired, restored rig that is still paused and not yet
    /// resumed, outside a physics step and with no native call on the stack. The hold starts
    /// unacknowledged, so the migration pause keeps ownership of all writes until
    /// TryAcknowledgeRelease.
    /// </summary>
    internal bool TryArmSourceInputHold(PlayerBridge bridge,SourceHoldAdmission acceptedWork,out SourceInputHold hold,out string detail)
    {hold=null;detail="Arm the live hold on the exact repaired source while its initial lifecycle pause is owned.";
        if(!OnThread||_busy||_sourceInputHold!=null||acceptedWork is null||bridge is null||bridge.IsDisposed||bridge.IsServer||bridge.IsGameplayActive||!_retired||!_restored
            ||!IsPaused||_resumeComplete||_restorationFailed||Time.inFixedTimeStep||HasActiveNativeCall()||!ActionObservationAvailable(out detail))
            return false;
        // The hold checks the session, bridge plan and rebound target before the hooks are
        // installed. The slot is filled only after both succeed.
        try{SourceInputHold result=new(this,bridge,acceptedWork);if(!result.IdentityCurrent())return false;if(!TryInstallSourceHoldHooks(out detail))return false;
        // The bridge's Retired event calls OnBridgeRetired, which marks the hold retired and
        // unsubscribes.
        _sourceInputHold=hold=result;bridge.Retired+=result.OnBridgeRetired;detail="Live input/body owner armed; the initial migration pause still owns all native writes.";return true;}
        catch(Exception error){detail="Source hold preparation refused: "+error.Message;return false;}}
    /// <summary>
    /// Returns true when no hold exists or the hold belongs to another bridge. Otherwise it asks
    /// the hold to restore any held physics so accepted work can run.
    /// </summary>
    internal static bool TryYieldSourceInputHoldForAcceptedWork(PlayerBridge bridge,out string detail)
    {detail="No source freshness hold owns this bridge.";SourceInputHold hold=_sourceInputHold;return hold==null||!ReferenceEquals(hold.Bridge,bridge)||hold.TryYield(out detail);}
    /// <summary>
    /// Installs motor, collision and delayed-invoke hooks once per process. Every target is
    /// qualified against its expected native entry before any patch, so a mismatch patches nothing.
    /// </summary>
    private static bool TryInstallSourceHoldHooks(out string detail)
    {detail="Exact source motor/collision hold hooks are unavailable.";if(_sourceHoldHooksAttempted)return _sourceHoldHooksReady;_sourceHoldHooksAttempted=true;Harmony harmony=null;
        try{MethodInfo character=Qualify(typeof(FirstPersonCharacter),"LateUpdate",0x2F7E530),animation=Qualify(typeof(PlayerAnimatorControl),"UpdateInWaterControl",0x35B9DB0),
            delayed=QualifyNative(typeof(MonoBehaviour),"InvokeDelayed",0x44F1700,true,typeof(void),typeof(MonoBehaviour),typeof(string),typeof(float),typeof(float));
        MethodInfo[] writers={Qualify(typeof(FirstPersonCharacter),"OnCollisionEnterProxied",0x2F819B0,typeof(Collision)),Qualify(typeof(FirstPersonCharacter),"OnCollisionStayProxied",0x2F81E20,typeof(Collision)),
            Qualify(typeof(FirstPersonCharacter),"RbAddForce",0x2F86F90,typeof(Vector3),typeof(ForceMode)),Qualify(typeof(FirstPersonCharacter),"OnJumpInput",0x2F7F450,typeof(bool))};
        harmony=new Harmony("com.solmerel.sotf.endnightloader.sons-live-source-hold");
        // Character LateUpdate and the in-water animator update use the motor prefix, which can
        // skip the call while the hold owns physics.
        harmony.Patch(character,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeSourceMotorWriter))
            {priority=Priority.First},finalizer:new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishSourceWriter))
            {priority=Priority.First});
        harmony.Patch(animation,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeSourceMotorWriter)){priority=Priority.First},
            finalizer:new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishSourceWriter)){priority=Priority.First});
        // Collision, force and jump entry points use the accepted-writer prefix, which never
        // skips. It first yields the hold so accepted work runs on restored physics.
        foreach(MethodInfo writer in writers)harmony.Patch(writer,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeSourceAcceptedWriter))
            {priority=Priority.First},finalizer:new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishSourceWriter))
            {priority=Priority.First});
        // InvokeDelayed is static, so the target behaviour arrives as the first argument and is
        // passed through to the accepted-writer prefix.
        harmony.Patch(delayed,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeSourceInvoke)){priority=Priority.First},
            finalizer:new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishSourceWriter)){priority=Priority.First});
        // On failure every patch made so far is removed. The attempt flag stays set, so later
        // arming calls keep refusing.
        _sourceHoldHooksReady=true;return true;}catch(Exception error){try{harmony?.UnpatchSelf();}catch(Exception){}detail="Source motor hold hooks refused: "+error.Message;return false;}}
    /// <summary>
    /// Skips the motor update while the hold owns physics for this actor, so the held rig is not
    /// moved. Otherwise, for an owned actor, it counts a native action for the finalizer to undo.
    /// </summary>
    private static bool BeforeSourceMotorWriter(Component __instance,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;if(_sourceInputHold?.HoldsWriter(__instance)==true)return false;
        if(ActionHooksAvailable&&_sourceInputHold?.Owns(__instance)==true){__state=new NativeActionCall(maskedInput:false);_nativeActionDepth++;}return true;}
    private static void BeforeSourceInvoke(MonoBehaviour __0,bool __runOriginal,out NativeActionCall __state)=>BeforeSourceAcceptedWriter(__0,__runOriginal,out __state);
    /// <summary>
    /// Void prefix, so the call always runs. For an owned actor it yields the hold first and then
    /// counts the call.
    /// </summary>
    private static void BeforeSourceAcceptedWriter(Component __instance,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal||!ActionHooksAvailable||_sourceInputHold?.Owns(__instance)!=true)return;YieldSourceHoldForActor(__instance);
        __state=new NativeActionCall(maskedInput:false);_nativeActionDepth++;}
    /// <summary>
    /// An exception from a counted call fails the hold, because the held state can no longer be
    /// trusted. The depth counters are always unwound.
    /// </summary>
    private static void FinishSourceWriter(NativeActionCall __state,Exception __exception)
    {if(__state.Entered&&__exception!=null)_sourceInputHold?.Fail("An accepted source motor callback failed: "+__exception.Message);FinishCoreWriter(__state);}
    /// <summary>
    /// Yielding restores held physics. A throw while yielding records a failure on the hold and is
    /// not passed to the game.
    /// </summary>
    private static void YieldSourceHoldForActor(Component actor)
    {SourceInputHold hold=_sourceInputHold;if(hold==null||!hold.Owns(actor))return;try{hold.TryYield(out _);}catch(Exception error){hold.Fail("Accepted source writer yield failed: "+error.Message);}}
    /// <summary>
    /// Captures the chat owner, its table and the entry for the original id if there is one.
    /// Without an entry, _chatPlayer stays null and restoration writes nothing.
    /// </summary>
    private bool CaptureChat(out string detail)
    {detail="The original chat owner/table must be available and stable.";HudGui hud=HudGui.Instance;if(!Alive(hud)||!Alive(hud.Chatbox))return false;
        _chat=hud.Chatbox;_chatTable=_chat._players;if(!Live(_chatTable))return false;
        if(_chatTable.TryGetValue(new Bolt.NetworkId(OriginalNetworkId),out ChatBox.Player currentPlayer))
        {if(!Live(currentPlayer))return false;_chatPlayer=currentPlayer;_chatName=currentPlayer._name;_chatColor=currentPlayer._color;}
        return ChatOwnerCurrent();}
    private bool ChatOwnerCurrent()=>Alive(HudGui.Instance)&&Alive(_chat)&&Same(HudGui.Instance.Chatbox,_chat)&&Live(_chatTable)&&Same(_chat._players,_chatTable);
    private bool ChatRetired()=>ChatOwnerCurrent()&&!_chatTable.ContainsKey(new Bolt.NetworkId(OriginalNetworkId));
    private bool SameChatValues(ChatBox.Player player)=>Live(player)&&string.Equals(player._name,_chatName,StringComparison.Ordinal)&&player._color.Equals(_chatColor);
    /// <summary>
    /// Restoration needs the old id gone from the table and the captured entry unchanged. If the
    /// new id already has an entry, it must carry the captured name and colour; otherwise the new
    /// id must be absent.
    /// </summary>
    private bool CanRestoreChat(ulong id)
    {if(!ChatRetired()||_chatPlayer!=null&&!SameChatValues(_chatPlayer))return false;
        return _chatPlayer==null||!_chatTable.TryGetValue(new Bolt.NetworkId(id),out ChatBox.Player currentPlayer)||SameChatValues(currentPlayer);}
    /// <summary>
    /// Adds the captured entry under the new id only when one was captured and the new id is still
    /// free. An existing matching entry means nothing to write.
    /// </summary>
    private void RestoreChat(ulong id,ref bool wrote)
    {if(!CanRestoreChat(id))throw new InvalidOperationException("Chat identity changed.");if(_chatPlayer==null||_chatTable.ContainsKey(new Bolt.NetworkId(id)))return;
        wrote=true;_chatTable.Add(new Bolt.NetworkId(id),_chatPlayer);}
    private bool ChatRestored(ulong id)=>ChatRetired()&&(_chatPlayer==null||_chatTable.TryGetValue(new Bolt.NetworkId(id),out ChatBox.Player currentPlayer)&&SameChatValues(currentPlayer));
    /// <summary>
    /// All five setup equipment components must be alive, and none of the ten listed events may
    /// still target the setup. This confirms the retired setup has no equipment publishers left.
    /// </summary>
    private bool NativeEquipmentPublishersAbsent()
    {if(!Alive(_setup)||!Alive(_setup._inventory)||!Alive(_setup._inventoryProps)||!Alive(_setup._clothingSystem)||!Alive(_setup._armourSystem)
            ||!Alive(_setup._raceSystem))return false;
        return NoSetupTarget(_setup._inventory.OnRightHandItemLit)&&NoSetupTarget(_setup._inventory.OnItemTransferredToSlot)
            &&NoSetupTarget(_setup._inventoryProps.OnHeldItemInitialized)&&NoSetupTarget(_setup._inventoryProps.OnHeldItemRemoved)
            &&NoSetupTarget(_setup._clothingSystem.OnClothingEquipped)&&NoSetupTarget(_setup._clothingSystem.OnClothingUnequipped)
            &&NoSetupTarget(_setup._armourSystem.OnArmourEquipped)&&NoSetupTarget(_setup._armourSystem.OnArmourUnequipped)
            &&NoSetupTarget(_setup._armourSystem.OnArmourBroken)&&NoSetupTarget(_setup._raceSystem.OnRaceChanged);
    }
    /// <summary>
    /// A null delegate passes. A single delegate passes unless it targets the setup. A multicast
    /// list must have 1 to 256 live, flat entries, none targeting the setup; nested multicasts are
    /// rejected rather than walked.
    /// </summary>
    private bool NoSetupTarget(Il2CppSystem.Delegate root)
    {if(root==null)return true;if(!Live(root))return false;Il2CppReferenceArray<Il2CppSystem.Delegate> list=root.TryCast<Il2CppSystem.MulticastDelegate>()?.delegates;
        if(list is null)return !Same(root.Target,_setup);if(!Live(list)||list.Length==0||list.Length>256)return false;
        foreach(Il2CppSystem.Delegate target in list){if(!Live(target)||Same(target.Target,_setup))return false;if(target.TryCast<Il2CppSystem.MulticastDelegate>()?.delegates!=null)return false;}
        return true;
    }
    /// <summary>
    /// Install runs once per process. _ownerThread records the thread that installed, and
    /// HooksAvailable is true only on it.
    /// </summary>
    private static bool _installAttempted,_installed;private static int _ownerThread;
    private static bool HooksAvailable=>_installed&&Environment.CurrentManagedThreadId==_ownerThread;
    /// <summary>
    /// Patches setup and replicator publishers only on a recognised game build, Windows x64, and
    /// with Harmony support reported usable. An early return leaves _installed false for good,
    /// because the attempt flag is already set.
    /// </summary>
    internal static void Install(HarmonySupportSnapshot support,Action<string> warning)
    {if(_installAttempted)return;_installAttempted=true;Harmony harmony=null;
        try{if(support?.SafeForHarmonyPatches!=true||!GameBuild.IsRecognized||!OperatingSystem.IsWindows()||RuntimeInformation.ProcessArchitecture!=Architecture.X64)return;_ownerThread=Environment.CurrentManagedThreadId;
            MethodInfo[] publishers={Qualify(typeof(BoltPlayerSetup),"Update",0x32BB9A0),Qualify(typeof(BoltPlayerSetup),"UpdateState",0x32C3CF0),
                Qualify(typeof(CoopMecanimReplicator),"LateUpdate",0x30FB190),Qualify(typeof(CoopMecanimReplicator),"UpdateOwner",0x30FB4E0),
                Qualify(typeof(CoopMecanimReplicator),"UpdateOwnerEventSync",0x30FB8F0),Qualify(typeof(CoopMecanimReplicator),"UpdateRemote",0x30FD6B0,typeof(bool)),
                Qualify(typeof(CoopMecanimReplicator),"UpdateMecanimPropertiesFromState",0x30FAD30),Qualify(typeof(CoopMecanimReplicator),"ApplyTransitionRemote",0x30FC850,typeof(int),typeof(int),typeof(bool),typeof(float),typeof(bool),typeof(float)),
                Qualify(typeof(CoopMecanimReplicator),"ApplyHashToRemote",0x30FC6F0,typeof(int),typeof(int),typeof(bool),typeof(float),typeof(bool)),
                Qualify(typeof(CoopMecanimReplicator),"DoCrossFade",0x30FD090,typeof(int),typeof(int),typeof(float),typeof(float),typeof(bool)),
                Qualify(typeof(CoopMecanimReplicator),"SendStateEventsForCurrentState",0x30FAAE0,typeof(int))};
            // SendTransitionEvent gets both a first-running prefix and a last-running postfix, so
            // PlayerPreservation can route the call and also observe whether it ran.
            MethodInfo transition=Qualify(typeof(CoopMecanimReplicator),"SendTransitionEvent",0x30FC110,typeof(int),typeof(int),typeof(float),typeof(BoltEntity),typeof(bool));
            harmony=new Harmony("com.solmerel.sotf.endnightloader.sons-retained-player-lifecycle");
            foreach(MethodInfo publisher in publishers)harmony.Patch(publisher,
                new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforePublisher)){priority=Priority.First});
            harmony.Patch(transition,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeSendTransition))
                {priority=Priority.First},new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterSendTransition))
                {priority=Priority.Last});
            // Any qualification or patch failure removes this instance's patches and reports the
            // exception type through the warning callback.
            _installed=true;}catch(Exception error){try{harmony?.UnpatchSelf();}catch(Exception){}warning?.Invoke("Retained player publisher gates unavailable ("+error.GetType().Name+").");}}
    /// <summary>
    /// Shortcut for an instance method returning void.
    /// </summary>
    private static MethodInfo Qualify(Type type,string name,int rva,params Type[] arguments)=>QualifyNative(type,name,rva,false,typeof(void),arguments);
    /// <summary>
    /// Finds the declared method with the exact argument list, static flag and return type. It then
    /// reads the method's native entry from the interop method-info field and requires it to equal
    /// GameAssembly.dll's base plus the given offset, so a different game binary throws instead of
    /// being patched.
    /// </summary>
    internal static MethodInfo QualifyNative(Type type,string name,int rva,bool isStatic,Type returnType,params Type[] arguments)
    {MethodInfo method=AccessTools.DeclaredMethod(type,name,arguments);if(method==null||method.IsStatic!=isStatic||method.ReturnType!=returnType)throw new MissingMethodException(type.FullName,name);
        object info=Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method)?.GetValue(null);
        if(info is not nint method_info||method_info==IntPtr.Zero)throw new InvalidOperationException("Native method information missing: "+name);
        IntPtr expected=GetModuleHandle("GameAssembly.dll");if(expected==IntPtr.Zero||Marshal.ReadIntPtr(method_info)!=expected+rva)
            throw new InvalidOperationException("Native retained publisher entry changed: "+name);
        return method;}
    /// <summary>
    /// Builds a fresh list from the live publishers, adds this owner's setup and replicators, and
    /// publishes it as a new array. A pointer already present throws before publication, so a
    /// duplicate leaves the old array in place.
    /// </summary>
    private static void RegisterRetainedPublishers(PlayerLifecycle owner)
    {if(!HooksAvailable)throw new InvalidOperationException("Retained publisher thread changed.");var next=new List<RetainedPublisher>();foreach(RetainedPublisher item in _publishers)if(item.IsAlive)next.Add(item);
        AddUnique(owner._setup);foreach(CoopMecanimReplicator item in owner._animations)AddUnique(item);
        Volatile.Write(ref _publishers,next.ToArray());return;
        void AddUnique(Component component){foreach(RetainedPublisher item in next)if(item.Pointer==component.Pointer)throw new InvalidOperationException("Retained publisher already registered.");next.Add(new RetainedPublisher(component));}}
    /// <summary>
    /// Skips a publisher when the active fence has begun freezing and owns it, or when it is a
    /// registered retained publisher whose instance id still matches. A reused pointer with a
    /// different instance id runs normally, and an exception in the match check skips the call.
    /// </summary>
    private static bool BeforePublisher(Component __instance,bool __runOriginal)
    {if(!__runOriginal)return false;if(!_installed||__instance==null)return true;
        PlayerLifecycle fence=_actionFence;if(fence!=null&&fence._freezeStarted&&fence.OwnsPublisher(__instance))return false;
        foreach(RetainedPublisher publisher in Volatile.Read(ref _publishers)){if(publisher.Pointer==__instance.Pointer){try{return !publisher.Matches(__instance);}catch(Exception){return false;}}}
        return true;}
    /// <summary>
    /// Applies the publisher gate first. A call that PlayerPreservation routes as a delayed
    /// transition is skipped here because that route handles it.
    /// </summary>
    private static bool BeforeSendTransition(CoopMecanimReplicator __instance,int __0,int __1,float __2,BoltEntity __3,bool __4,bool __runOriginal)
    {if(!__runOriginal||!BeforePublisher(__instance,true))return false;return !PlayerPreservation.TryRouteDelayedAnimationTransition(__instance,__0,__1,__2,__3,__4);}
    /// <summary>
    /// Reports the outcome to PlayerPreservation, including whether an earlier prefix skipped the
    /// call.
    /// </summary>
    private static void AfterSendTransition(CoopMecanimReplicator __instance,int __0,int __1,float __2,BoltEntity __3,bool __4,bool __runOriginal)
        =>PlayerPreservation.ObserveNativeAnimationTransition(__instance,__0,__1,__2,__3,__4,__runOriginal);
    /// <summary>
    /// Allocates only when a dead entry is found. For example, with [A, deadB, C], the list is
    /// created at index 1 holding A, then C is added, and [A, C] is published; if all are alive
    /// nothing is written.
    /// </summary>
    private static void PruneRetainedPublishers()
    {var old=_publishers;List<RetainedPublisher> alive=null;
        for(int i=0;i<old.Length;i++){RetainedPublisher item=old[i];if(item.IsAlive)alive?.Add(item);else if(alive==null){alive=new List<RetainedPublisher>(old.Length-1);for(int j=0;j<i;j++)alive.Add(old[j]);}}
        if(alive!=null)Volatile.Write(ref _publishers,alive.ToArray());}
    /// <summary>
    /// Pairs a getter with the object and instance id it returned at capture.
    /// </summary>
    private sealed class Identity
    {
        private readonly Func<UnityEngine.Object> _read;
        private readonly UnityEngine.Object _value;
        private readonly int _id;
        internal Identity(Func<UnityEngine.Object> read)
        {_read=read;_value=read();if(!Alive(_value))throw new InvalidOperationException("Missing retained identity.");_id=_value.GetInstanceID();}
        /// <summary>
        /// Needs the captured object alive with its instance id unchanged, and the getter to return
        /// that same native object now.
        /// </summary>
        internal bool Matches()=>Alive(_value)&&_value.GetInstanceID()==_id&&Same(_read(),_value);
    }
    /// <summary>
    /// Static routine tables. RoutineMethods maps each patched MoveNext to its spec; RoutineClasses
    /// maps native iterator classes to specs; Routines holds live iterators by pointer.
    /// ObservedActors lists components seen through Awake or Attached, and UnqualifiedActors lists
    /// components with an unattributable coroutine start or stop.
    /// </summary>
    private static readonly Dictionary<MethodBase,RoutineSpec> RoutineMethods=new();
    private static readonly Dictionary<IntPtr,RoutineSpec> RoutineClasses=new();
    private static readonly Dictionary<IntPtr,ObservedRoutine> Routines=new();
    private static readonly Dictionary<IntPtr,RetainedPublisher> ObservedActors=new();
    private static readonly Dictionary<IntPtr,RetainedPublisher> UnqualifiedActors=new();
    /// <summary>
    /// Action hooks count only when the publisher hooks are usable on this thread and a selected
    /// action install succeeded.
    /// </summary>
    private static bool ActionHooksAvailable=>HooksAvailable&&_actionHarmony!=null&&!_actionInstallFailed;
    /// <summary>
    /// Returns true only for the fence's exact inventory, with frozen showing whether the freeze
    /// has begun. An unreadable identity records a fence violation and is treated as frozen.
    /// </summary>
    public static bool IsInventoryIngressFenced(TheForest.Items.Inventory.PlayerInventory inventory,out bool frozen)
    {frozen=false;PlayerLifecycle fence=_actionFence;
        if(fence==null||inventory==null||fence._inventoryIdentity==null||inventory.Pointer!=fence._inventoryIdentity.Pointer)return false;
        try{if(!fence._inventoryIdentity.Matches(inventory))return false;frozen=fence._freezeStarted;return true;}
        catch(Exception){fence._fenceViolation="The captured inventory ingress identity became unreadable.";frozen=true;return true;}}
    /// <summary>
    /// Must run before Bolt starts and before a local player exists, so the Awake and Attached
    /// postfixes see every actor being created. A second call while selected returns true without
    /// patching.
    /// </summary>
    public static bool SelectActionTrackingForNextStart(out string detail)
    {detail="Select native action tracking before Bolt start and local-player creation.";
        if(!HooksAvailable||BoltNetwork.isRunning||Alive(TheForest.Utils.LocalPlayer.GameObject)||_actionFence!=null||_sourceInputHold!=null)return false;
        if(_actionInstallFailed){detail="A partial action-hook install was not removed; release it after stop before selecting again.";return false;}
        if(_actionHarmony!=null){detail="Native action tracking is already selected for the next run.";return true;}
        Harmony harmony=new("com.solmerel.sotf.endnightloader.sons-retained-player-actions");
        try{VehiclePreservation.QualifyCartPassengerExitHooks();
            InstallActionHooks(harmony);InstallIngressHooks(harmony);
            // The harmony instance is kept only after all installers succeed, and a new selection
            // clears the routine-failure flag.
            PlayerEventRouting.Install(harmony,QualifyNative);PlayerMigrationAdapter.InstallHooks(harmony,QualifyNative);_routineTrackingFailed=false;_actionHarmony=harmony;
            detail="Native action tracking selected before player initialization; ordinary SDK startup remains inert.";return true;}
        catch(Exception error)
        {try{harmony.UnpatchSelf();PlayerEventRouting.ReleaseAfterStop();PlayerMigrationAdapter.ReleaseHooksAfterStop();RoutineMethods.Clear();RoutineClasses.Clear();}catch(Exception){_actionHarmony=harmony;_actionInstallFailed=true;}
            detail="Native action tracking could not be installed ("+error.GetType().Name+").";return false;}}
    /// <summary>
    /// Drops entries for destroyed actors and replica tracking. A failure marks routine tracking as
    /// failed instead of throwing into the caller.
    /// </summary>
    public static void PruneActionTracking()
    {if(!ActionHooksAvailable)return;try{PruneDeadActors();PlayerMigrationAdapter.PruneReplicaTracking();}catch(Exception){_routineTrackingFailed=true;}}
    /// <summary>
    /// Releases the action patches only after Bolt has stopped, the local player is gone, and
    /// pruning leaves no fence, hold, routine, observed actor or unqualified actor.
    /// </summary>
    public static bool TryReleaseActionTrackingAfterStop(out string detail)
    {detail="Action tracking still owns a live player, Bolt run or pause.";
        if(!HooksAvailable||BoltNetwork.isRunning||Alive(TheForest.Utils.LocalPlayer.GameObject))return false;
        try{PruneDeadActors();if(_actionFence!=null||_sourceInputHold!=null||ObservedActors.Count!=0||Routines.Count!=0||UnqualifiedActors.Count!=0)return false;
            PlayerEventRouting.ReleaseAfterStop();PlayerMigrationAdapter.ReleaseHooksAfterStop();_actionHarmony?.UnpatchSelf();_actionHarmony=null;RoutineMethods.Clear();RoutineClasses.Clear();UnqualifiedActors.Clear();
            _actionInstallFailed=false;_routineTrackingFailed=false;detail="Selected action tracking released after player teardown.";return true;}
        catch(Exception error){detail="Action tracking teardown is unconfirmed ("+error.GetType().Name+").";return false;}}
    /// <summary>
    /// Qualifies every target, including all routine MoveNext and factory methods, before the first
    /// patch, so a mismatched binary throws with nothing installed. The routine tables are filled
    /// while patching.
    /// </summary>
    private static void InstallActionHooks(Harmony harmony)
    {
        // Postfixes on these initializers record each new component in ObservedActors, which
        // ActionObservationAvailable later requires for every captured actor.
        MethodInfo[] captures={Qualify(typeof(FirstPersonCharacter),"Awake",0x2F7D990),Qualify(typeof(PlayerAnimatorControl),"Awake",0x35A2170),
            Qualify(typeof(playerHitReactions),"Awake",0x35C1780),Qualify(typeof(CoopMecanimReplicator),"Awake",0x30F9C80),
            Qualify(typeof(BoltPlayerSetup),"Attached",0x32BD390)};
        // Per-frame updaters that BeforeCoreWriter can skip during a freeze and count as native
        // calls.
        MethodInfo[] cores={Qualify(typeof(FirstPersonCharacter),"Update",0x2F7E640),Qualify(typeof(FirstPersonCharacter),"FixedUpdate",0x2F7FF20),
            Qualify(typeof(PlayerAnimatorControl),"Update",0x35A2D90),Qualify(typeof(PlayerAnimatorControl),"FixedUpdate",0x35A44D0),
            Qualify(typeof(PlayerAnimatorControl),"LateUpdate",0x35A4CF0),Qualify(typeof(PlayerAnimatorControl),"OnAnimatorMove",0x35A5B50),Qualify(typeof(PlayerStats),"Update",0x3111330),
            Qualify(typeof(SimpleMouseRotator),"Update",0x2F911A0)};
        // Input queries whose prefix returns false without calling the game while masked input
        // depth is above zero.
        MethodInfo[] reads={QualifyNative(typeof(global::Sons.Input.InputSystem),"IsPressed",0x2DCFBD0,true,typeof(bool),typeof(global::Sons.Input.InputSystem.Action)),
            QualifyNative(typeof(global::Sons.Input.InputSystem),"GetButtonDown",0x2DCFCC0,true,typeof(bool),typeof(global::Sons.Input.InputSystem.Action)),
            QualifyNative(typeof(global::Sons.Input.InputSystem),"GetButtonPress",0x2DCFFD0,true,typeof(bool),typeof(global::Sons.Input.InputSystem.Action)),
            QualifyNative(typeof(global::Sons.Input.InputSystem),"IsPastButtonPress",0x2DD0010,true,typeof(bool),typeof(global::Sons.Input.InputSystem.Action)),
            QualifyNative(typeof(global::Sons.Input.InputSystem),"GetButton",0x2DD0230,true,typeof(bool),typeof(global::Sons.Input.InputSystem.Action)),
            QualifyNative(typeof(global::Sons.Input.InputSystem),"GetNewInputAction",0x2DD3430,true,typeof(bool),typeof(global::Sons.Input.InputSystem.Action)),
            QualifyNative(typeof(global::Sons.Input.InputSystem),"GetNewInputAction",0x2DD3370,true,typeof(bool),typeof(TheForest.Utils.InputState),typeof(global::Sons.Input.InputSystem.Action))};
        MethodInfo axis=QualifyNative(typeof(global::Sons.Input.InputSystem),"GetAxis",0x2DD0CD0,true,typeof(float),typeof(global::Sons.Input.InputSystem.Action));
        // Managed coroutine start and stop entry points. Their hooks keep Routines in step with
        // iterators the game schedules or cancels.
        MethodInfo start=QualifyNative(typeof(MonoBehaviour),"StartCoroutineManaged2",0x44F1840,false,typeof(Coroutine),typeof(LogicWrapperSystem.Collections.IEnumerator));
        MethodInfo namedStart=QualifyNative(typeof(MonoBehaviour),"StartCoroutineManaged",0x44F17D0,false,typeof(Coroutine),typeof(string),typeof(LogicWrapperSystem.Object));
        MethodInfo stopEnumerator=Qualify(typeof(MonoBehaviour),"StopCoroutineFromEnumeratorManaged",0x44F1900,typeof(LogicWrapperSystem.Collections.IEnumerator));
        MethodInfo stopHandle=Qualify(typeof(MonoBehaviour),"StopCoroutineManaged",0x44F18A0,typeof(Coroutine));
        MethodInfo stopNamed=Qualify(typeof(MonoBehaviour),"StopCoroutine",0x44F15A0,typeof(string));
        // The replicator's Detached postfix drops every routine it scheduled.
        MethodInfo stopAll=Qualify(typeof(CoopMecanimReplicator),"Detached",0x30FA5A0);
        // Each entry pairs a compiler-generated iterator class and its MoveNext with the method
        // that creates it.
        RoutineSpec[] routines=
        {
            R(typeof(FirstPersonCharacter._DisableCrouch_d__350),0x2F8B930,typeof(FirstPersonCharacter),"DisableCrouch",0x2F87DC0),
            R(typeof(FirstPersonCharacter._DisconnectedSledRoutine_d__369),0x2F8BD80,typeof(FirstPersonCharacter),"DisconnectedSledRoutine",0x2F88F50),
            R(typeof(FirstPersonCharacter._DoForceStopRun_d__368),0x2F8BEC0,typeof(FirstPersonCharacter),"DoForceStopRun",0x2F88EC0),
            R(typeof(FirstPersonCharacter._EnableCrouch_d__349),0x2F8C040,typeof(FirstPersonCharacter),"EnableCrouch",0x2F87D30),
            R(typeof(FirstPersonCharacter._clampInput_d__372),0x2F8C3F0,typeof(FirstPersonCharacter),"clampInput",0x2F89110),
            R(typeof(FirstPersonCharacter._smoothEnableSpine_d__365),0x2F8C570,typeof(FirstPersonCharacter),"smoothEnableSpine",0x2F88C50),
            R(typeof(FirstPersonCharacter._startJumpTimer_d__371),0x2F8C890,typeof(FirstPersonCharacter),"startJumpTimer",0x2F89080),
            R(typeof(PlayerAnimatorControl._FinalizeSledding_d__393),0x35BD990,typeof(PlayerAnimatorControl),"FinalizeSledding",0x35B6930),
            R(typeof(PlayerAnimatorControl._ScaleCapsuleForSledding_d__399),0x35BE080,typeof(PlayerAnimatorControl),"ScaleCapsuleForSledding",0x35B8850,typeof(bool)),
            R(typeof(PlayerAnimatorControl._SmoothResetCameraYPositionRoutine_d__222),0x35BE480,typeof(PlayerAnimatorControl),"SmoothResetCameraYPositionRoutine",0x35A67C0),
            R(typeof(PlayerAnimatorControl._StandUpFromCrashRoutine_d__329),0x35BE820,typeof(PlayerAnimatorControl),"StandUpFromCrashRoutine",0x35B3F10,typeof(int)),
            R(typeof(PlayerAnimatorControl._fixExitClimbPosition_d__262),0x35C0160,typeof(PlayerAnimatorControl),"fixExitClimbPosition",0x35AF3E0,typeof(Vector3)),
            R(typeof(PlayerAnimatorControl._smoothDisableLayer_d__285),0x35C0540,typeof(PlayerAnimatorControl),"smoothDisableLayer",0x35B05B0,typeof(int),typeof(float)),
            R(typeof(PlayerAnimatorControl._smoothDisableLayerNew_d__297),0x35C0830,typeof(PlayerAnimatorControl),"smoothDisableLayerNew",0x35B07D0,typeof(int)),
            R(typeof(PlayerAnimatorControl._smoothDisableLayerNew_d__298),0x35C0B50,typeof(PlayerAnimatorControl),"smoothDisableLayerNew",0x35B0890,typeof(int),typeof(float)),
            R(typeof(PlayerAnimatorControl._smoothEnableLayer_d__284),0x35C0E70,typeof(PlayerAnimatorControl),"smoothEnableLayer",0x35B0500,typeof(int),typeof(float)),
            R(typeof(PlayerAnimatorControl._smoothEnableLayerNew_d__286),0x35C1160,typeof(PlayerAnimatorControl),"smoothEnableLayerNew",0x35B0660,typeof(int)),
            R(typeof(PlayerAnimatorControl._smoothEnableLayerNew_d__287),0x35C1470,typeof(PlayerAnimatorControl),"smoothEnableLayerNew",0x35B0720,typeof(int),typeof(float)),
            R(typeof(playerHitReactions._doHardfallRoutine_d__19),0x35C2640,typeof(playerHitReactions),"doHardfallRoutine",0x35C1FB0),
            R(typeof(playerHitReactions._enableExplodeCamera_d__11),0x35C28E0,typeof(playerHitReactions),"enableExplodeCamera",0x35C1B00),
            R(typeof(playerHitReactions._enablePushBack_d__22),0x35C3AD0,typeof(playerHitReactions),"enablePushBack",0x35C2160,typeof(float)),
            R(typeof(BoltPlayerSetup._WaitForInv_d__28),0x344EA30,typeof(BoltPlayerSetup),"WaitForInv",0x32BBD90,typeof(LogicWrapperSystem.Action)),
            R(typeof(CoopMecanimReplicator._SendTransitionEventDelayed_d__38),0x30FE550,typeof(CoopMecanimReplicator),"SendTransitionEventDelayed",0x30FBFD0,typeof(int),typeof(int),typeof(float),typeof(BoltEntity),typeof(bool),typeof(int))};
        // Runs last so the component is recorded only after its own initializer and other
        // postfixes have finished.
        foreach(MethodInfo method in captures)harmony.Patch(method,postfix:Hook(nameof(AfterActorInitialized),Priority.Last));
        foreach(MethodInfo method in cores)harmony.Patch(method,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeCoreWriter)){priority=Priority.First},
            finalizer:new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishCoreWriter)){priority=Priority.First});
        // No finalizer here; these prefixes only substitute a result and do not change the depth
        // counters.
        foreach(MethodInfo method in reads)harmony.Patch(method,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeActionRead)){priority=Priority.First});
        harmony.Patch(axis,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeAxisRead)){priority=Priority.First});
        // The prefix pushes a RoutineStart and binds the iterator, the postfix records the
        // returned Coroutine handle, and the finalizer pops the start and marks failure on an
        // exception.
        harmony.Patch(start,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeStartEnumerator)){priority=Priority.First},
            new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterStartRoutine)){priority=Priority.First},finalizer:
            new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishStartRoutine)){priority=Priority.First});
        harmony.Patch(namedStart,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeStartNamed)){priority=Priority.First},
            new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterStartRoutine)){priority=Priority.First},finalizer:
            new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishStartRoutine)){priority=Priority.First});
        harmony.Patch(stopEnumerator,postfix:new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterStopEnumerator)){priority=Priority.First});
        harmony.Patch(stopHandle,postfix:new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterStopHandle)){priority=Priority.First});
        harmony.Patch(stopNamed,postfix:new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterStopNamed)){priority=Priority.First});
        harmony.Patch(stopAll,postfix:new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterStopAll)){priority=Priority.First});
        // Registration is per spec. A duplicate MoveNext or native class throws from
        // Dictionary.Add and aborts the selection.
        foreach(RoutineSpec item in routines){RoutineMethods.Add(item.MoveNext,item);RoutineClasses.Add(item.NativeClass,item);
            harmony.Patch(item.MoveNext,new HarmonyMethod(typeof(PlayerLifecycle),nameof(BeforeRoutineMove)){priority=Priority.First},
                new HarmonyMethod(typeof(PlayerLifecycle),nameof(AfterRoutineMove)){priority=Priority.First},finalizer:
                new HarmonyMethod(typeof(PlayerLifecycle),nameof(FinishRoutineMove)){priority=Priority.First});
            // Only SendTransitionEventDelayed's factory is hooked, so its iterator is linked to an
            // animation continuation as soon as it is created.
            if(item.IsAnimationTransition)harmony.Patch(item.Factory,postfix:Hook(nameof(AfterAnimationContinuationCreated),Priority.Last));}
    }
    /// <summary>
    /// Links a newly created delayed-transition iterator to the continuation PlayerPreservation
    /// captures. If the factory was skipped, the replicator's native invocation is failed instead.
    /// </summary>
    private static void AfterAnimationContinuationCreated(CoopMecanimReplicator __instance,int __0,int __1,float __2,BoltEntity __3,bool __4,int __5,LogicWrapperSystem.Collections.IEnumerator __result,bool __runOriginal)
    {
        if(!ActionHooksAvailable)return;
        if(!__runOriginal)
        {
            PlayerPreservation.FailNativeAnimationInvocation(__instance);
            return;
        }
        PlayerPreservation.AnimationContinuation continuation=PlayerPreservation.CaptureNativeAnimationContinuation(__instance,__result,__0,__1,__2,__3,__4,__5);
        if(continuation==null)
            return;
        try
        {
            // The dictionary indexer throws for an unregistered class, and the catch then fails
            // the continuation.
            RoutineSpec spec=RoutineClasses[IL2CPP.il2cpp_object_get_class(__result.Pointer)];
            if(Routines.ContainsKey(__result.Pointer))
                throw new InvalidOperationException("Native animation factory reused an observed iterator.");
            // The scheduler is left null until the owner starts the iterator; RememberRoutine then
            // fills it in.
            RememberRoutine(__result,__instance,spec,null).Animation=continuation;
        }
        catch(Exception)
        {
            // The failure is rethrown into Harmony after the continuation is failed and the
            // replicator is marked unqualified.
            continuation.Fail();
            UnqualifyActor(__instance);
            throw;
        }
    }
    private static HarmonyMethod Hook(string name,int priority=Priority.First)=>new(typeof(PlayerLifecycle),name) {priority=priority};
    /// <summary>
    /// Builds a spec whose MoveNext must be an instance method returning bool and whose factory
    /// must return an IEnumerator.
    /// </summary>
    private static RoutineSpec R(Type iterator,int moveRva,Type owner,string factory,int factoryRva,params Type[] args)
        =>new(iterator,QualifyNative(iterator,"MoveNext",moveRva,false,typeof(bool)),QualifyNative(owner,factory,factoryRva,false,typeof(LogicWrapperSystem.Collections.IEnumerator),args));
    /// <summary>
    /// Reads the rig components from LocalPlayer. Any missing one fails in a RetainedPublisher or
    /// Identity constructor, which throws into TryCapture's catch.
    /// </summary>
    private void CaptureActionActors()
    {
        _character=TheForest.Utils.LocalPlayer.FpCharacter;_animationControl=TheForest.Utils.LocalPlayer.AnimControl;_hitReactions=TheForest.Utils.LocalPlayer.HitReactions;
        _animator=TheForest.Utils.LocalPlayer.Animator;_body=TheForest.Utils.LocalPlayer.Rigidbody;
        _stats=TheForest.Utils.LocalPlayer.Stats;
        // Action actors are the character, animator control, hit reactions, setup and every
        // captured replicator.
        _actionActors.AddRange(new Component[]{_character,_animationControl,_hitReactions,_setup});_actionActors.AddRange(_animations);
        _coreWriters.AddRange(new Component[]{_character,_animationControl,TheForest.Utils.LocalPlayer.CamRotator,TheForest.Utils.LocalPlayer.MainRotator,_stats});
        foreach(Component actor in _actionActors)_actionIdentities.Add(new RetainedPublisher(actor));
        // The character and animator control are in both lists; skipping them here avoids two
        // identities with one pointer.
        foreach(Component writer in _coreWriters)if(!_actionActors.Contains(writer))_actionIdentities.Add(new RetainedPublisher(writer));
        _inventoryIdentity=new RetainedPublisher(TheForest.Utils.LocalPlayer.Inventory);
        // Takes an initial snapshot of the interaction components; it is taken again before pause
        // and before each drain.
        CaptureInteractionBoundaries();
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.HitReactions));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.CamRotator));
        _identities.Add(new Identity(()=>TheForest.Utils.LocalPlayer.MainRotator));
    }
    /// <summary>
    /// Ownership needs both membership in the captured actor list and an unchanged instance id.
    /// </summary>
    private bool OwnsActor(Component component){foreach(Component actor in _actionActors)if(Same(actor,component))return OwnsActionIdentity(component);return false;}
    /// <summary>
    /// Only the first identity with the pointer decides; a pointer reused by a new component fails
    /// the instance-id match.
    /// </summary>
    private bool OwnsActionIdentity(Component component)
    {
        if(component==null)return false;
        foreach(RetainedPublisher identity in _actionIdentities)
            if(identity.Pointer==component.Pointer)
                return identity.Matches(component);
        return false;
    }
    /// <summary>
    /// Counts calls on the current thread only, because the counter is thread-static.
    /// </summary>
    private static bool HasActiveNativeCall()=>_nativeActionDepth!=0;
    /// <summary>
    /// Tells whether a replica's setup and replicator may be migrated. Ready requires both to have
    /// been observed from initialization, neither to be unqualified, no native or replica call in
    /// progress, no live routine owned or scheduled by them, and no pending Invoke.
    /// </summary>
    internal static BoltMigrationAdmission ReadReplicaActionBoundary(BoltPlayerSetup setup,CoopMecanimReplicator replicator,out string detail)
    {
        static bool Observed(Component actor)=>ObservedActors.TryGetValue(actor.Pointer,out RetainedPublisher identity)&&identity.Matches(actor);
        static bool Unqualified(Component actor)=>UnqualifiedActors.TryGetValue(actor.Pointer,out RetainedPublisher identity)&&identity.Matches(actor);
        detail="Replica action observation was not selected before native initialization.";
        if(!ActionHooksAvailable||_routineTrackingFailed||!Alive(setup)||!Alive(replicator))
            return BoltMigrationAdmission.Rejected;
        if(!Observed(setup)||!Observed(replicator))
            return BoltMigrationAdmission.Rejected;
        if(Unqualified(setup)||Unqualified(replicator))
        {
            detail="Replica coroutine ownership or cancellation could not be qualified.";
            return BoltMigrationAdmission.Rejected;
        }
        // A pending routine start also means Pending, because its iterator may not have been bound
        // yet.
        if(HasActiveNativeCall()||_routineStart!=null||PlayerMigrationAdapter.HasActiveReplicaCall)
        {
            detail="Wait for the active native replica call to return.";
            return BoltMigrationAdmission.Pending;
        }
        foreach(ObservedRoutine routine in Routines.Values)
        {
            bool ownerLive=(Same(routine.Owner,setup)||Same(routine.Owner,replicator))
                &&Alive(routine.Owner)&&routine.Owner.GetInstanceID()==routine.Instance;
            bool schedulerLive=(Same(routine.Scheduler,setup)||Same(routine.Scheduler,replicator))&&Alive(routine.Scheduler)
                &&routine.Scheduler.GetInstanceID()==routine.SchedulerInstance;
            if(ownerLive||schedulerLive)
            {
                detail="Replica continuation has not terminated: "+routine.Spec.Factory.Name+".";
                // A failed or suspended continuation cannot drain by waiting, so it is Rejected; a
                // still-running one is Pending.
                return routine.Failed||routine.Suspended?BoltMigrationAdmission.Rejected:BoltMigrationAdmission.Pending;
            }
        }
        if(setup.IsInvoking()||replicator.IsInvoking())
        {
            detail="A native replica Invoke remains scheduled.";
            return BoltMigrationAdmission.Pending;
        }
        detail="Observed replica actions have no live continuations, invokes or native reentry.";
        return BoltMigrationAdmission.Ready;
    }
    /// <summary>
    /// OwnsPublisher limits the fence's publisher gate to the captured setup and replicators with
    /// unchanged identity. AfterActorInitialized records each initialized component so later
    /// captures can prove it was watched from creation; a failure marks routine tracking as failed.
    /// </summary>
    private bool OwnsPublisher(Component component){if(Same(_setup,component))return OwnsActionIdentity(component);foreach(CoopMecanimReplicator replicator in _animations)if(Same(replicator,component))return OwnsActionIdentity(component);return false;}private static void AfterActorInitialized(Component __instance,bool __runOriginal){if(!ActionHooksAvailable||!__runOriginal)return;try{if(Alive(__instance))ObservedActors[__instance.Pointer]=new RetainedPublisher(__instance);}catch(Exception){_routineTrackingFailed=true;}}
    /// <summary>
    /// Skips a fenced core writer once the freeze has begun, and skips any writer the source hold
    /// currently holds. Otherwise it counts the call and masks input when the writer is the fenced
    /// or held character.
    /// </summary>
    private static bool BeforeCoreWriter(Component __instance,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;
        if(!ActionHooksAvailable)return true;
        PlayerLifecycle fence=_actionFence;
        if(__instance==null)return true;
        bool maskedInput=false;
        // The fence only applies to components whose captured identity still matches; a recycled
        // pointer is treated as unrelated.
        if(fence!=null&&fence.OwnsActionIdentity(__instance))
            foreach(Component writer in fence._coreWriters)
                if(Same(writer,__instance))
                {
                    if(fence._freezeStarted)return false;
                    maskedInput=Same(fence._character,__instance);
                    break;
                }
        // The hold can add input masking to a call the fence did not mask, but never removes it.
        var sourceHold=_sourceInputHold;
        if(sourceHold?.HoldsWriter(__instance)==true)return false;
        maskedInput|=sourceHold?.MasksInput(__instance)==true;
        __state=new NativeActionCall(maskedInput);
        _nativeActionDepth++;
        if(maskedInput)_maskedInputDepth++;
        return true;}
    /// <summary>
    /// Undoes exactly what the prefix counted. A default state has Entered false and changes
    /// nothing, which covers skipped calls.
    /// </summary>
    private static void FinishCoreWriter(NativeActionCall __state)
    {if(!__state.Entered)return;if(__state.MaskedInput)_maskedInputDepth--;_nativeActionDepth--;}
    /// <summary>
    /// When masked, the input query reports not pressed and the game method is skipped.
    /// </summary>
    private static bool BeforeActionRead(bool __runOriginal,ref bool __result)
    {if(!__runOriginal)return false;if(_maskedInputDepth==0)return true;__result=false;return false;}
    /// <summary>
    /// When masked, the axis reads zero and the game method is skipped.
    /// </summary>
    private static bool BeforeAxisRead(bool __runOriginal,ref float __result)
    {if(!__runOriginal)return false;if(_maskedInputDepth==0)return true;__result=0;return false;}
    /// <summary>
    /// Only these five component types are treated as tracked routine actors.
    /// </summary>
    private static bool TrackedActor(Component actor)=>Alive(actor)&&(actor.TryCast<FirstPersonCharacter>()!=null||actor.TryCast<PlayerAnimatorControl>()!=null
        ||actor.TryCast<playerHitReactions>()!=null||actor.TryCast<BoltPlayerSetup>()!=null||actor.TryCast<CoopMecanimReplicator>()!=null);
    /// <summary>
    /// Binds an enumerator being started to its spec, owner and scheduler, and pushes a
    /// RoutineStart for the postfix and finalizer. An enumerator of an unknown class started by a
    /// tracked actor marks that actor unqualified.
    /// </summary>
    private static void BeforeStartEnumerator(MonoBehaviour __instance,LogicWrapperSystem.Collections.IEnumerator __0,bool __runOriginal,out RoutineStart __state)
    {
        __state=null;if(!ActionHooksAvailable)return;
        // When an earlier prefix skipped the start, a tracked animation continuation for this
        // iterator can no longer be delivered and is failed.
        if(!__runOriginal){if(Live(__0)&&Routines.TryGetValue(__0.Pointer,out ObservedRoutine replacing)&&replacing.Animation!=null){replacing.Failed=true;replacing.Animation.Fail();}return;}
        try{YieldSourceHoldForActor(__instance);
            if(!Live(__0)||!RoutineClasses.TryGetValue(IL2CPP.il2cpp_object_get_class(__0.Pointer),out RoutineSpec spec)){if(TrackedActor(__instance))UnqualifyActor(__instance);return;}
            // The owner comes from the iterator's captured owner field. If there is none, the
            // scheduler is used, but only when it is a tracked type.
            Component owner=spec.ReadOwner(__0)??(TrackedActor(__instance)?__instance:null);
            if(!Alive(owner)){_routineTrackingFailed=true;return;}YieldSourceHoldForActor(owner);
            // The stack is pushed before binding, so the finalizer can pop it whatever happens
            // below.
            __state=_routineStart=new RoutineStart(__instance,owner,null,_routineStart);
            // Starting an iterator already tracked is accepted only for an animation continuation
            // not yet scheduled. Any other restart makes the owner unqualified, and an animation
            // continuation involved is failed.
            if(Routines.TryGetValue(__0.Pointer,out ObservedRoutine existing)&&(existing.Animation==null
                ||existing.Scheduler!=null)){UnqualifyActor(owner);existing.Animation?.Fail();if(existing.Animation!=null)existing.Failed=true;}
            __state.Routine=RememberRoutine(__0,owner,spec,__instance);}
        catch(Exception){if(__state!=null)UnqualifyActor(__state.Owner);else _routineTrackingFailed=true;}
    }
    /// <summary>
    /// Named starts cannot be matched to an iterator here. The RoutineStart carries the name so
    /// BeforeRoutineMove can bind the first MoveNext Unity runs inside the start call.
    /// </summary>
    private static void BeforeStartNamed(MonoBehaviour __instance,string __0,bool __runOriginal,out RoutineStart __state)
    {__state=null;if(!ActionHooksAvailable||!__runOriginal)return;try{YieldSourceHoldForActor(__instance);if(TrackedActor(__instance))__state=_routineStart=new RoutineStart(__instance,__instance,__0,_routineStart);}catch(Exception){UnqualifyActor(__instance);}}
    /// <summary>
    /// Stores the returned Coroutine handle for stop-by-handle matching. A named start that
    /// returned a live handle but bound no routine marks the owner unqualified; a bound routine
    /// without a handle that is still tracked is marked failed.
    /// </summary>
    private static void AfterStartRoutine(RoutineStart __state,Coroutine __result)
    {if(__state==null)return;try{if(__state.Routine==null){if(Live(__result))UnqualifyActor(__state.Owner);return;}if(Live(__result))__state.Routine.Handle=__result.Pointer;else if(Routines.ContainsKey(__state.Routine.Pointer)){__state.Routine.Failed=true;__state.Routine.Animation?.Fail();}}catch(Exception){UnqualifyActor(__state.Owner);}}
    /// <summary>
    /// Pops this start, restoring the previous top of the stack. A start that threw leaves the
    /// owner unqualified and its routine failed.
    /// </summary>
    private static void FinishStartRoutine(RoutineStart __state,Exception __exception)
    {if(__state==null)return;_routineStart=__state.Previous;if(__exception!=null){UnqualifyActor(__state.Owner);if(__state.Routine!=null){__state.Routine.Failed=true;__state.Routine.Animation?.Fail();}}}
    /// <summary>
    /// Each stop postfix removes the matching routines the stopping component scheduled; a failure
    /// marks that component unqualified.
    /// </summary>
    private static void AfterStopEnumerator(MonoBehaviour __instance,LogicWrapperSystem.Collections.IEnumerator __0,bool __runOriginal){if(!ActionHooksAvailable||!__runOriginal||Routines.Count==0)return;try{if(Live(__0))RemoveRoutines(__instance,__0.Pointer,static(r,pointer)=>r.Pointer==pointer);}catch(Exception){UnqualifyActor(__instance);}}
    private static void AfterStopHandle(MonoBehaviour __instance,Coroutine __0,bool __runOriginal){if(!ActionHooksAvailable||!__runOriginal||Routines.Count==0)return;try{if(Live(__0))RemoveRoutines(__instance,__0.Pointer,static(r,handle)=>r.Handle==handle);}catch(Exception){UnqualifyActor(__instance);}}
    private static void AfterStopNamed(MonoBehaviour __instance,string __0,bool __runOriginal){if(!ActionHooksAvailable||!__runOriginal||Routines.Count==0)return;try{RemoveRoutines(__instance,__0,static(r,name)=>r.StartedByName!=null&&r.StartedByName==name);}catch(Exception){UnqualifyActor(__instance);}}
    private static void AfterStopAll(Component __instance,bool __runOriginal){if(!ActionHooksAvailable||!__runOriginal||Routines.Count==0)return;try{RemoveRoutines(__instance,true,static(r,all)=>true);}catch(Exception){UnqualifyActor(__instance);}}
    /// <summary>
    /// Only routines scheduled by this exact live component are considered. An animation
    /// continuation not yet sent is failed and kept, not removed, so admission sees the failure;
    /// other matches are removed after the loop to avoid changing the dictionary while walking it.
    /// </summary>
    private static void RemoveRoutines<T>(Component owner,T key,Func<ObservedRoutine,T,bool> match){if(!Alive(owner))return;int instance=owner.GetInstanceID();List<nint> stale=null;foreach(KeyValuePair<nint,ObservedRoutine> item in Routines)if(Same(item.Value.Scheduler,owner)&&item.Value.SchedulerInstance==instance&&match(item.Value,key))
    {if(item.Value.Animation!=null&&!item.Value.Animation.Sent){item.Value.Animation.Fail();item.Value.Failed=true;}else(stale??=new List<nint>()).Add(item.Key);}if(stale!=null)foreach(nint pointer in stale)Routines.Remove(pointer);}
    /// <summary>
    /// Drops routines whose owner or scheduler died or was replaced, dead observed and unqualified
    /// actors, and dead publishers. It releases the source hold when all its targets are gone, and
    /// clears the fence once none of its objects remain.
    /// </summary>
    private static void PruneDeadActors()
    {
        List<nint> stale=null;
        foreach(KeyValuePair<nint,ObservedRoutine> item in Routines)if(!Alive(item.Value.Owner)||item.Value.Owner.GetInstanceID()!=item.Value.Instance
            ||item.Value.Scheduler!=null&&(!Alive(item.Value.Scheduler)||item.Value.Scheduler.GetInstanceID()!=item.Value.SchedulerInstance))(stale??=new List<nint>()).Add(item.Key);
        if(stale!=null){foreach(nint key in stale)Routines.Remove(key);stale.Clear();}
        foreach(KeyValuePair<nint,RetainedPublisher> item in ObservedActors)if(!item.Value.IsAlive)(stale??=new List<nint>()).Add(item.Key);
        if(stale!=null){foreach(nint key in stale)ObservedActors.Remove(key);stale.Clear();}
        foreach(KeyValuePair<nint,RetainedPublisher> item in UnqualifiedActors)if(!item.Value.IsAlive)(stale??=new List<nint>()).Add(item.Key);
        if(stale!=null)foreach(nint key in stale)UnqualifiedActors.Remove(key);
        PruneRetainedPublishers();
        // The bridge event is unsubscribed before the slot is cleared, so a later bridge
        // retirement does not reach the discarded hold.
        if(_sourceInputHold?.TargetsGone()==true){_sourceInputHold.Bridge.Retired-=_sourceInputHold.OnBridgeRetired;_sourceInputHold=null;}
        PlayerLifecycle fence=_actionFence;
        // The fence is kept while any of its root, body, animator, actors, writers or inventory is
        // still alive.
        if(fence!=null&&!Alive(fence.Root)&&!Alive(fence._body)&&!Alive(fence._animator)){foreach(Component actor in fence._actionActors)if(Alive(actor))return;
            foreach(Component writer in fence._coreWriters)if(Alive(writer))return;
            if(fence._inventoryIdentity?.IsAlive==true)return;
            _actionFence=null;}
    }
    /// <summary>
    /// Records the owner as unqualified, reusing a matching entry. The owner's fence or hold is
    /// tainted too: the fence gets a violation and the hold fails. Any failure, including a dead
    /// owner, marks routine tracking as failed.
    /// </summary>
    private static void UnqualifyActor(Component owner)
    {
        try{
        if(!Alive(owner)){_routineTrackingFailed=true;return;}
        if(!UnqualifiedActors.TryGetValue(owner.Pointer,out RetainedPublisher identity)||!identity.Matches(owner))
            UnqualifiedActors[owner.Pointer]=new RetainedPublisher(owner);
        if(_actionFence!=null&&_actionFence.OwnsActor(owner))
            _actionFence._fenceViolation="A retained native coroutine start or cancellation could not be qualified.";
        if(_sourceInputHold?.Owns(owner)==true)
            _sourceInputHold.Fail("A rebound source coroutine start or cancellation could not be qualified.");
        }catch(Exception){_routineTrackingFailed=true;}
    }
    /// <summary>
    /// Returns the tracked routine for this iterator, adding one if needed. An animation
    /// continuation created without a scheduler gets its scheduler when its owner starts it; any
    /// other mismatch in owner, instance, spec or scheduler marks both owners unqualified.
    /// </summary>
    private static ObservedRoutine RememberRoutine(Il2CppObjectBase value,Component owner,RoutineSpec spec,Component scheduler)
    {if(Routines.TryGetValue(value.Pointer,out ObservedRoutine existing))
        {if(existing.Animation!=null&&existing.Scheduler==null&&Same(existing.Owner,owner)&&existing.Instance==owner.GetInstanceID()
                &&ReferenceEquals(existing.Spec,spec)&&Same(scheduler,owner))
            {
                existing.Scheduler=scheduler;existing.SchedulerInstance=scheduler.GetInstanceID();return existing;
            }
            if(!Same(existing.Owner,owner)||existing.Instance!=owner.GetInstanceID()||!ReferenceEquals(existing.Spec,spec)||!Same(existing.Scheduler,scheduler))
            {UnqualifyActor(existing.Owner);UnqualifyActor(owner);}
            return existing;}
        ObservedRoutine routine=new(value,owner,spec,scheduler);Routines.Add(value.Pointer,routine);return routine;}
    /// <summary>
    /// Decides for each step of a tracked iterator whether the game's MoveNext runs. Skipped steps
    /// report true so Unity keeps the iterator alive while it is suspended.
    /// </summary>
    private static bool BeforeRoutineMove(Il2CppObjectBase __instance,MethodBase __originalMethod,bool __runOriginal,out RoutineMove __state,ref bool __result)
    {__state=default;if(!ActionHooksAvailable)return __runOriginal;
        // Another prefix skipped this step, so an animation continuation tied to it can never
        // complete and is failed.
        if(!__runOriginal)
        {if(Routines.TryGetValue(__instance.Pointer,out ObservedRoutine exhausted)&&exhausted.Animation!=null)
            {exhausted.Failed=true;exhausted.Animation.Fail();__state=new RoutineMove(exhausted,false);}return false;}
        ObservedRoutine routine=null;bool animationEntered=false;
        // An untracked iterator is adopted only when it comes from a pending named start with the
        // same factory name. Otherwise its owner becomes unqualified and it runs unless a vehicle
        // or replica writer hold covers it.
        try{if(!Routines.TryGetValue(__instance.Pointer,out routine))
            {RoutineSpec spec=RoutineMethods[__originalMethod];RoutineStart start=_routineStart;
                // Named starts are the only ones with Name set; enumerator starts already bound
                // their routine in BeforeStartEnumerator.
                bool fromRegisteredStart=start!=null&&start.Name!=null&&start.Routine==null&&spec.Factory.Name==start.Name;
                Component owner=spec.ReadOwner(__instance)??(fromRegisteredStart?start.Owner:null);
                if(!Alive(owner)){_routineTrackingFailed=true;return true;}YieldSourceHoldForActor(owner);
                if(!fromRegisteredStart)
                {
                    UnqualifyActor(owner);
                    if(VehiclePreservation.IsOccupiedPlayerWriterHeld(owner)
                        ||VehiclePreservation.IsOccupiedPlayerWriterHeld(start?.Scheduler)
                        ||spec.IsAnimationTransition&&PlayerMigrationAdapter.IsReplicaWriterHeld(owner)){__result=true;return false;}return true;
                }routine=RememberRoutine(__instance,owner,spec,start.Scheduler);
                start.Routine=routine;routine.StartedByName=start.Name;}
            YieldSourceHoldForActor(routine.Owner);
            // A vehicle hold on owner or scheduler suspends the step and keeps the iterator.
            if(VehiclePreservation.IsOccupiedPlayerWriterHeld(routine.Owner)
                ||VehiclePreservation.IsOccupiedPlayerWriterHeld(routine.Scheduler))
                {routine.Suspended=true;__result=true;return false;}
            // An animation continuation first takes the scheduler from a pending self-start, then
            // asks the continuation to admit this step. An admitted step counts as a native call
            // until the finalizer exits it.
            if(routine.Animation!=null)
            {
                RoutineStart pending=_routineStart;
                if(routine.Scheduler==null&&pending?.Name==routine.Spec.Factory.Name&&pending.Routine==null
                    &&Same(pending.Owner,routine.Owner)&&Same(pending.Scheduler,routine.Owner))
                {
                    routine.Scheduler=pending.Scheduler;
                    routine.SchedulerInstance=pending.Scheduler.GetInstanceID();
                    routine.StartedByName=pending.Name;pending.Routine=routine;
                }
                if(routine.Failed||!routine.Animation.TryEnter(__instance.Pointer,routine.Owner,routine.Scheduler))
                    {routine.Suspended=true;__result=true;return false;}
                routine.Suspended=false;animationEntered=true;_nativeActionDepth++;return true;
            }
            // A delayed-transition iterator without a linked continuation fails the replicator's
            // native invocation, but its step is still allowed to run.
            if(routine.Spec.IsAnimationTransition)
                PlayerPreservation.FailNativeAnimationInvocation(routine.Owner.TryCast<CoopMecanimReplicator>());
            PlayerLifecycle fence=_actionFence;
            if(PlayerMigrationAdapter.IsReplicaWriterHeld(routine.Owner)
                ||PlayerMigrationAdapter.IsReplicaWriterHeld(routine.Scheduler))
            {
                routine.Suspended=true;__result=true;return false;
            }
            // After the freeze begins, a fenced actor's continuation is held back and recorded as
            // a fence violation, which makes admission reject.
            if(fence!=null&&fence._freezeStarted&&fence.OwnsActor(routine.Owner))
            {
                fence._fenceViolation="A retained native continuation arrived after the freeze.";
                routine.Suspended=true;__result=true;return false;
            }
            routine.Suspended=false;
            return true;}
        catch(Exception){UnqualifyActor(routine?.Owner);if(routine?.Animation!=null){routine.Animation.Fail();routine.Suspended=true;__result=true;return false;}return true;}
        finally{__state=new RoutineMove(routine,animationEntered);}}
    /// <summary>
    /// Removes an iterator that finished normally. An animation continuation that finished without
    /// sending, or whose step was skipped, is failed instead, and suspended steps change nothing.
    /// </summary>
    private static void AfterRoutineMove(RoutineMove __state,bool __result,bool __runOriginal)
    {ObservedRoutine routine=__state.Routine;if(routine==null||routine.Suspended)return;
        if(routine.Animation!=null)
        {
            if(!__runOriginal||!__result&&!routine.Animation.Sent){routine.Failed=true;routine.Animation.Fail();return;}
        }
        if(__runOriginal&&!__result)Routines.Remove(routine.Pointer);
        else if(!__runOriginal)routine.Failed=true;}
    /// <summary>
    /// Exits an admitted animation step and unwinds its depth count. On an exception the routine is
    /// marked failed and written back into Routines in case the postfix removed it.
    /// </summary>
    private static void FinishRoutineMove(RoutineMove __state,Exception __exception)
    {ObservedRoutine routine=__state.Routine;if(routine==null)return;
        if(__state.AnimationEntered){routine.Animation.Exit();_nativeActionDepth--;}
        if(__exception!=null){routine.Failed=true;routine.Animation?.Fail();Routines[routine.Pointer]=routine;}}
    /// <summary>
    /// Carries the routine and whether an animation step was entered from prefix to postfix and
    /// finalizer.
    /// </summary>
    private readonly struct RoutineMove(ObservedRoutine routine,bool animationEntered)
    {
        internal readonly ObservedRoutine Routine=routine;internal readonly bool AnimationEntered=animationEntered;
    }
    /// <summary>
    /// Describes one tracked coroutine type: its MoveNext, its factory, its native class pointer,
    /// and how to read the owner from an iterator.
    /// </summary>
    private sealed class RoutineSpec
    {
        internal readonly MethodInfo MoveNext,Factory;internal readonly IntPtr NativeClass;
        private readonly Func<IntPtr,Component> _owner;
        internal bool IsAnimationTransition=>Factory.DeclaringType==typeof(CoopMecanimReplicator)&&Factory.Name=="SendTransitionEventDelayed";
        internal RoutineSpec(Type type,MethodInfo moveNext,MethodInfo factory)
        {MoveNext=moveNext;Factory=factory;
            // Reads the interop class pointer cached for the iterator type. A zero pointer means
            // the class was not resolved, and the spec is refused.
            NativeClass=(IntPtr)typeof(Il2CppClassPointerStore<>).MakeGenericType(type).GetField("NativeClassPtr").GetValue(null);
            if(NativeClass==IntPtr.Zero)throw new InvalidOperationException("Missing native coroutine class.");
            ConstructorInfo start=type.GetConstructor(new[]{typeof(IntPtr)})??throw new MissingMethodException(type.FullName,".ctor(IntPtr)");
            var property=type.GetProperty("__4__this");
            // Compiles a reader that wraps the native pointer in the interop iterator type and
            // reads its owner property. The result is null when the value is not a Component.
            if(property!=null)
            {var pointer=Expression.Parameter(typeof(IntPtr),"pointer");_owner=Expression.Lambda<Func<IntPtr,Component>>(Expression.TypeAs(Expression.Convert(Expression.Property(Expression.New(start,pointer),property),typeof(object)),typeof(Component)),pointer).Compile();}
        }
        /// <summary>
        /// Two iterator types have no owner property; for them the current local player's
        /// components are used. Any other type without the property yields null.
        /// </summary>
        internal Component ReadOwner(Il2CppObjectBase value)
        {
            if(_owner!=null)return _owner(value.Pointer);
            if(Factory.DeclaringType==typeof(PlayerAnimatorControl)&&Factory.Name=="SmoothResetCameraYPositionRoutine")
                return TheForest.Utils.LocalPlayer.AnimControl;
            if(Factory.DeclaringType==typeof(playerHitReactions)&&Factory.Name=="doHardfallRoutine")
                return TheForest.Utils.LocalPlayer.HitReactions;
            return null;
        }
    }
    /// <summary>
    /// Captures a component's pointer and instance id, so a destroyed component whose pointer is
    /// reused does not match.
    /// </summary>
    private sealed class RetainedPublisher
    {
        private readonly Component _component;private readonly int _instance;
        internal readonly nint Pointer;
        internal RetainedPublisher(Component component){_component=component;Pointer=component.Pointer;_instance=component.GetInstanceID();}
        internal bool IsAlive=>Alive(_component)&&_component.GetInstanceID()==_instance;
        /// <summary>
        /// Requires the same pointer, the captured component still alive, and the given component
        /// reporting the captured instance id.
        /// </summary>
        internal bool Matches(Component component)=>component!=null&&component.Pointer==Pointer&&IsAlive&&component.GetInstanceID()==_instance;
    }
    /// <summary>
    /// Tracking record for one live iterator. Owner is who the code belongs to and Scheduler is who
    /// started it, each with its instance id. Suspended and Failed drive admission, and Handle and
    /// StartedByName drive stop matching.
    /// </summary>
    private sealed class ObservedRoutine
    {
        internal readonly IntPtr Pointer;internal readonly Component Owner;internal readonly int Instance;
        internal Component Scheduler;internal int SchedulerInstance;
        internal readonly RoutineSpec Spec;internal PlayerPreservation.AnimationContinuation Animation;
        internal bool Suspended,Failed;internal IntPtr Handle;internal string StartedByName;
        internal ObservedRoutine(Il2CppObjectBase value,Component owner,RoutineSpec spec,Component scheduler)
        {Pointer=value.Pointer;Owner=owner;Instance=owner.GetInstanceID();Spec=spec;Scheduler=scheduler;SchedulerInstance=scheduler==null?0:scheduler.GetInstanceID();}
    }
    /// <summary>
    /// One frame of the per-thread stack of coroutine starts in progress. Routine is filled when
    /// the iterator is bound.
    /// </summary>
    private sealed class RoutineStart
    {
        internal readonly Component Scheduler,Owner;internal readonly string Name;
        internal readonly RoutineStart Previous;internal ObservedRoutine Routine;
        internal RoutineStart(Component scheduler,Component owner,string name,RoutineStart previous)
            {Scheduler=scheduler;Owner=owner;Name=name;Previous=previous;}
    }
    /// <summary>
    /// Default value means the prefix did not count the call. The constructor is the only way to
    /// set Entered.
    /// </summary>
    private struct NativeActionCall
    {
        internal readonly bool Entered,MaskedInput;
        public NativeActionCall(bool maskedInput)
        {
            Entered=true;
            MaskedInput=maskedInput;
        }
    }
    /// <summary>
    /// Write state for the rig values a pause owns.
    /// </summary>
    private enum OwnedWrite
    {
        None,
        Acquiring,
        Held,
        Releasing
    }
    public int DeferredIngressCount=>0;
    /// <summary>
    /// Protection may be released only on the owner thread, with no native action on the stack and
    /// the event lease, if any, able to release.
    /// </summary>
    internal bool CanReleaseProtection=>OnThread&&!HasActiveNativeCall()&&(_protectionEvents?.CanRelease??true);
    /// <summary>
    /// After migration, holds the rebound rig still during stale water intervals and releases it on
    /// fresh ones. Accepted native work can make it yield held physics early. A failure is
    /// permanent, and the first reason is kept.
    /// </summary>
    internal sealed class SourceInputHold
    {
        private readonly PlayerLifecycle _owner;internal readonly PlayerBridge Bridge;
        private readonly SourceHoldAdmission _acceptedWork;
        /// <summary>
        /// _writing blocks reentry while held values are being written. _fenced marks a stale
        /// interval, so input stays masked until fresh data arrives.
        /// </summary>
        private bool _acknowledged,_fenced,_writing,_retired;
        private bool _animatorOwned,_bodyOwned,_collisionOwned;
        private SourceHoldSnapshot _snapshot;internal string FailureReason{get;private set;}
        internal bool IsAcknowledged=>_acknowledged&&!_retired&&FailureReason==null;
        internal bool OwnsPhysics=>_bodyOwned||_animatorOwned||_collisionOwned;
        /// <summary>
        /// True only while owned writes are in place, the identity is current, and the readback
        /// matches the held snapshot; any read error gives false.
        /// </summary>
        internal bool IsPhysicsHeld{get{try{return OwnsPhysics&&IdentityCurrent()&&_snapshot is not null&&_snapshot.MatchesHeld(_owner);}catch(Exception){return false;}}}
        /// <summary>
        /// Before acknowledgement nothing is fenced. Afterwards input is masked during stale
        /// intervals, while physics is held, and permanently after failure or retirement.
        /// </summary>
        internal bool FencesInput=>_acknowledged&&(_fenced||OwnsPhysics||FailureReason!=null||_retired);
        internal SourceInputHold(PlayerLifecycle owner,PlayerBridge bridge,SourceHoldAdmission acceptedWork){_owner=owner;Bridge=bridge;_acceptedWork=acceptedWork;}
        /// <summary>
        /// The session must still prove retirement and must match the bridge's plan id, generation,
        /// network id and peer. The bridge's current target must pass ReboundIdentity.
        /// </summary>
        internal bool IdentityCurrent()
        {if(!_owner.OnThread||_retired||Bridge.IsDisposed||!_owner._retired||!_owner._restored||_owner._cancelled||_owner._restorationFailed||!_owner.SourceSessionProvesRetirement(_owner._sourceSession))return false;
            if(_owner._sourceSession.Snapshot.Plan.Id!=Bridge.Plan.Id||_owner._sourceSession.Snapshot.Plan.Generation!=Bridge.Plan.Generation||
                _owner._sourceSession.NewNetworkId!=Bridge.NetworkId||!ReferenceEquals(_owner._sourceSession.Peer,Bridge.Peer)||
                !Bridge.TryReadCurrentTarget(out BoltEntity replacement))return false;
            return _owner.ReboundIdentity(replacement,Bridge.NetworkId);
        }
        /// <summary>
        /// Acknowledges only after the lifecycle's own resume completed with Unchanged or Applied:
        /// writers released, protection disposed, no fence left, the body dynamic again and the
        /// animator back at its saved speed.
        /// </summary>
        internal bool TryAcknowledgeRelease(PlayerLifecycle lifecycle,BoltMigrationMutationResult result,out string detail)
        {detail=FailureReason??"Acknowledge the exact confirmed lifecycle release before allowing a native consumer.";
            if(!_owner.OnThread||!ReferenceEquals(lifecycle,_owner)||_writing||_retired||FailureReason!=null||Time.inFixedTimeStep||HasActiveNativeCall()
                ||result!=BoltMigrationMutationResult.Unchanged&&result!=BoltMigrationMutationResult.Applied)return false;
            try{if(!IdentityCurrent()||!Bridge.IsGameplayActive||!_owner._resumeComplete||!_owner._writersReleased||_owner._freezeStarted||_owner._paused
                    ||_owner._protectionEvents!=null||_actionFence!=null||_owner._body.isKinematic||_owner._animator.speed!=_owner._savedAnimatorSpeed)return false;
                _acknowledged=true;detail="Initial migration writes/protection released; repeatable live hold owns subsequent freshness intervals.";return true;}
            catch(Exception error){Fail("Source release acknowledgement failed: "+error.Message);detail=FailureReason;return false;}}
        /// <summary>
        /// One freshness step. Before acknowledgement it returns Pending. A fresh step restores
        /// held physics and unmasks input; a stale step masks input, runs the accepted-work check,
        /// and holds physics once native work and forces have drained.
        /// </summary>
        internal BoltMigrationAdmission Pump(bool fresh,out string detail)
        {detail=FailureReason??"Source input hold awaits the initial lifecycle release acknowledgement.";if(!_owner.OnThread||_writing||FailureReason!=null||_retired)return BoltMigrationAdmission.Rejected;
            if(!_acknowledged)return BoltMigrationAdmission.Pending;
            // The accepted-work delegate runs on every acknowledged step, and its Rejected result
            // fails the hold permanently.
            try{RequireLive();if(!fresh)_fenced=true;BoltMigrationAdmission decision=_acceptedWork(out detail);if(decision==BoltMigrationAdmission.Rejected){Fail(detail);return decision;}
                if(fresh)
                {
                    // Release waits until no native call or fixed step is in progress, so the
                    // restore lands between frames.
                    if(HasActiveNativeCall()||Time.inFixedTimeStep){detail="Fresh water retained; release waits for the outer render boundary.";return BoltMigrationAdmission.Pending;}
                    if(OwnsPhysics&&!Restore(out detail))return BoltMigrationAdmission.Rejected;_fenced=false;
                    detail="Fresh water applied; original native writers/input and exact owned physics state restored.";return BoltMigrationAdmission.Ready;
                }
                // While holding, an accepted-work Pending result yields the held physics so that
                // work can run, and the next stale step can acquire it again.
                if(OwnsPhysics)
                {
                    if(!_snapshot.MatchesHeld(_owner))throw new InvalidOperationException("A competing writer changed the held source rig.");
                    if(decision==BoltMigrationAdmission.Pending)return TryYield(out detail)?BoltMigrationAdmission.Pending:BoltMigrationAdmission.Rejected;
                    detail="Stale water: exact body and settled motor writers held; accepted work remains separately owned.";return BoltMigrationAdmission.Pending;
                }
                if(decision!=BoltMigrationAdmission.Ready)return decision;
                BoltMigrationAdmission drain=ReadDrain(out detail);if(drain==BoltMigrationAdmission.Rejected)Fail(detail);if(drain!=BoltMigrationAdmission.Ready)return drain;
                // Acquire is reached only when the accepted work is Ready and the drain is Ready.
                Acquire();detail="Stale water: accepted native/physics work drained; exact body, Animator and motor/input writers held.";
                return BoltMigrationAdmission.Pending;
            }catch(Exception error){Fail("Source freshness quarantine failed: "+error.Message);detail=FailureReason;return BoltMigrationAdmission.Rejected;}
        }
        /// <summary>
        /// Throws when the session, bridge or action observation no longer proves this hold;
        /// callers turn the throw into a permanent failure.
        /// </summary>
        private void RequireLive()
        {if(!IdentityCurrent()||!Bridge.IsGameplayActive||!_owner._resumeComplete||_actionFence!=null||!_owner.ActionObservationAvailable(out _))throw new InvalidOperationException("Source hold lost its exact completed session or action observation.");}
        /// <summary>
        /// Checks that a sensor-only water projection left held motor and body values untouched. A
        /// change fails the hold and throws.
        /// </summary>
        internal void ValidateWaterProjection()
        {if(!_owner.OnThread||_writing||_retired||FailureReason!=null||!IdentityCurrent())throw new InvalidOperationException(FailureReason??"Water projection lost its retained source hold lifetime.");
            if(!_acknowledged)return;RequireLive();
            if(OwnsPhysics&&(_snapshot==null||!_snapshot.MatchesHeld(_owner)))
            {Fail("A writer changed held motor/body values across sensor-only water projection.");throw new InvalidOperationException(FailureReason);}
        }
        /// <summary>
        /// Ready only when no native call, pending start or physics step is in progress and the rig
        /// is an enabled, unparented ground or settled swimming motor. No suspended owned
        /// continuation, no swimming-exit timer, and no accumulated force, torque or jump may
        /// remain.
        /// </summary>
        private BoltMigrationAdmission ReadDrain(out string detail)
        {detail="Finish the accepted native call and physics step before acquiring a live body hold.";
            if(HasActiveNativeCall()||_routineStart!=null||Time.inFixedTimeStep)return BoltMigrationAdmission.Pending;
            FirstPersonCharacter character=_owner._character;PlayerAnimatorControl animation=_owner._animationControl;
            // Swimming counts only when character and animator agree. A disagreement means a water
            // transition is still in progress, and the step waits.
            bool swimming=character._isAnimControllerSwimming&&animation.IsSwimming;
            if(character._isAnimControllerSwimming!=animation.IsSwimming){detail="Native water entry/exit has not settled.";return BoltMigrationAdmission.Pending;}
            if(!character.enabled||!animation.enabled||!_owner._animator.enabled||_owner._body.isKinematic||!_owner._body.detectCollisions
                ||!_owner.Root.activeInHierarchy||_owner.Root.transform.parent!=null||character.standingOnRaft||character.StandingOnDynamicObject||character.onSlipperySlope
                ||animation.onRope||animation.cliffClimb||animation.onRaft||animation.IsSledding||animation.fullyAttachedToSled||animation.IsConnectedToLogSled())
            {detail="Live freshness hold does not own this disabled, parented, vehicle, climb or dynamic-support motor.";return BoltMigrationAdmission.Rejected;}
            foreach(ObservedRoutine routine in PlayerLifecycle.Routines.Values)if(_owner.OwnsActor(routine.Owner)&&routine.Suspended)
            {detail="An accepted source continuation has an unconfirmed suspended lifetime.";return BoltMigrationAdmission.Rejected;}
            // The settled swim flag lets the continuation check accept a non-grounded,
            // gravity-disabled swimmer.
            BoltMigrationAdmission continuations=_owner.ReadContinuationAdmission(out detail,stableSwimming:swimming);if(continuations!=BoltMigrationAdmission.Ready)return continuations;
            if(!float.IsFinite(animation._disableSwimmingTimer)){detail="The native swimming-exit timer is not finite.";return BoltMigrationAdmission.Rejected;}
            if(animation._disableSwimmingTimer>0){detail="The accepted native swimming-exit timer is still draining.";return BoltMigrationAdmission.Pending;}
            float step=Time.fixedDeltaTime;
            if(!float.IsFinite(step)||step<=0f){detail="Source physics step duration is invalid.";return BoltMigrationAdmission.Rejected;}
            // Force and torque accumulated for the next physics step are read with the current
            // fixed step length; any nonzero component means the step waits.
            Vector3 force=_owner._body.GetAccumulatedForce(step),torque=_owner._body.GetAccumulatedTorque(step);
            if(!PlayerLifecycle.Finite(force)||!PlayerLifecycle.Finite(torque)){detail="Source force accumulators are not finite.";return BoltMigrationAdmission.Rejected;}
            if(!force.Equals(Vector3.zero)||!torque.Equals(Vector3.zero)||character._isJumping){detail="Accepted force, torque or jump is still draining.";return BoltMigrationAdmission.Pending;}
            // The interaction snapshot is taken again so components created since pause are
            // included.
            _owner.CaptureInteractionBoundaries();BoltMigrationAdmission interactions=_owner.ReadInteractionAdmission(out detail);
            if(interactions!=BoltMigrationAdmission.Ready)return interactions;detail="Exact rebound native actions and body forces are settled.";return BoltMigrationAdmission.Ready;
        }
        /// <summary>
        /// Snapshots first, then writes animator speed 0, discrete collisions and a kinematic body,
        /// setting each owned flag just before its write. The velocities after the switch are
        /// stored as the held values the readback expects.
        /// </summary>
        private void Acquire()
        {SourceHoldSnapshot before=new(_owner);_snapshot=before;_writing=true;try{_animatorOwned=true;_owner._animator.speed=0f;
            _collisionOwned=true;_owner._body.collisionDetectionMode=CollisionDetectionMode.Discrete;_bodyOwned=true;_owner._body.isKinematic=true;
            before.HeldVelocity=_owner._body.velocity;before.HeldAngularVelocity=_owner._body.angularVelocity;
            if(!before.MatchesHeld(_owner))throw new InvalidOperationException("Source body hold readback changed.");}catch(Exception error){Fail("Source hold acquisition unconfirmed: "+error.Message);ReholdOwnedWrites();throw;}finally{_writing=false;}}
        /// <summary>
        /// With no physics owned it returns true at once; otherwise it restores the snapshot. A
        /// failure is recorded permanently on the hold.
        /// </summary>
        internal bool TryYield(out string detail)
        {detail=FailureReason??"Accepted work can continue on the retained source.";if(!_owner.OnThread||_writing||FailureReason!=null||_retired)return false;if(!OwnsPhysics)return true;
            try{RequireLive();return Restore(out detail);}catch(Exception error){Fail("Accepted-work source yield failed: "+error.Message);detail=FailureReason;return false;}}
        /// <summary>
        /// Refuses when any held value changed, so nothing foreign is overwritten. It then restores
        /// the dynamic body, velocities, collision mode, sleep state and animator speed, and clears
        /// ownership only after the restored readback matches.
        /// </summary>
        private bool Restore(out string detail)
        {detail="Source hold restoration is unconfirmed; retain ownership without retry.";RequireLive();if(_snapshot==null||!_snapshot.MatchesHeld(_owner))throw new InvalidOperationException("Held source values changed; no foreign state was overwritten.");
            _writing=true;try{Rigidbody body=_owner._body;body.isKinematic=false;body.velocity=_snapshot.Velocity;body.angularVelocity=_snapshot.AngularVelocity;
                // The sleep state is applied after the velocities so a body captured asleep, which
                // the snapshot guarantees has zero velocity, goes back to sleep.
                body.collisionDetectionMode=_snapshot.CollisionMode;if(_snapshot.Sleeping)body.Sleep();else body.WakeUp();
                _owner._animator.speed=_snapshot.AnimatorSpeed;
                if(!_snapshot.MatchesRestored(_owner)||!IdentityCurrent())throw new InvalidOperationException("Source hold restoration readback changed.");
                _collisionOwned=_bodyOwned=_animatorOwned=false;_snapshot=null;detail="Exact body/Animator state restored; new input remains fenced until water is fresh.";return true;}
            catch(Exception error){Fail("Source hold restoration unconfirmed: "+error.Message);ReholdOwnedWrites();detail=FailureReason;return false;}finally{_writing=false;}}
        /// <summary>
        /// After a failed write, puts back only the held values still owned, and only while the rig
        /// matches either the held or the restored shape. Errors are swallowed because the hold has
        /// already failed.
        /// </summary>
        private void ReholdOwnedWrites()
        {try{if(!IdentityCurrent()||_snapshot==null||!_snapshot.MatchesOwnedTransition(_owner))return;
            if(_animatorOwned)_owner._animator.speed=0f;
            if(_collisionOwned)_owner._body.collisionDetectionMode=CollisionDetectionMode.Discrete;
            if(_bodyOwned){_owner._body.isKinematic=true;_snapshot.HeldVelocity=_owner._body.velocity;_snapshot.HeldAngularVelocity=_owner._body.angularVelocity;}
            }catch(Exception){}}
        internal bool Owns(Component actor)=>_owner.OwnsActionIdentity(actor);
        /// <summary>
        /// Stats keep running while physics is held; other owned writers are skipped.
        /// </summary>
        internal bool HoldsWriter(Component actor)=>OwnsPhysics&&Owns(actor)&&!PlayerLifecycle.Same(actor,_owner._stats);
        internal bool MasksInput(Component actor)=>FencesInput&&PlayerLifecycle.Same(actor,_owner._character)&&Owns(actor);
        internal bool FencesInventory(TheForest.Items.Inventory.PlayerInventory inventory)=>FencesInput&&inventory!=null&&_owner._inventoryIdentity?.Matches(inventory)==true;
        internal bool IsInputPlayer=>FencesInput&&_owner.IsCapturedInputPlayer();
        /// <summary>
        /// Only the first reason is kept, and later failures do not overwrite it.
        /// </summary>
        internal void Fail(string reason){if(FailureReason==null)FailureReason=reason??"Source freshness hold became unconfirmed.";}
        internal void OnBridgeRetired(){Retire("The exact source hold bridge retired.");}
        /// <summary>
        /// Retirement always records a failure and unsubscribes. The slot is cleared only if the
        /// hold was never acknowledged and owns no physics; otherwise PruneDeadActors clears it
        /// once its targets are gone.
        /// </summary>
        internal void Retire(string reason)
        {if(!_owner.OnThread)throw new InvalidOperationException("Retire source hold on its game thread.");_retired=true;Fail(reason);Bridge.Retired-=OnBridgeRetired;if(!_acknowledged&&!OwnsPhysics&&ReferenceEquals(PlayerLifecycle._sourceInputHold,this))PlayerLifecycle._sourceInputHold=null;}
        /// <summary>
        /// True only when the root, body, animator, every actor and writer, and the inventory are
        /// all destroyed.
        /// </summary>
        internal bool TargetsGone()
        {
            if(PlayerLifecycle.Alive(_owner.Root)||PlayerLifecycle.Alive(_owner._body)||PlayerLifecycle.Alive(_owner._animator))return false;
            foreach(Component actor in _owner._actionActors)if(PlayerLifecycle.Alive(actor))return false;
            foreach(Component writer in _owner._coreWriters)if(PlayerLifecycle.Alive(writer))return false;
            return _owner._inventoryIdentity?.IsAlive!=true;
        }
    }
    /// <summary>
    /// Values captured at acquisition. The restore writes back velocities, collision mode, sleep
    /// and animator speed, and the other fields must simply stay unchanged while held.
    /// </summary>
    private sealed class SourceHoldSnapshot
    {
        internal readonly Vector3 Velocity,AngularVelocity,Position,Input;internal Vector3 HeldVelocity,HeldAngularVelocity;internal readonly Quaternion Rotation;
        internal readonly bool Sleeping,Gravity,Run,CanRun,Grounded,Swimming,DisableGravity;internal readonly float AnimatorSpeed,Drag,AngularDrag,Mass;
        internal readonly int FixedFrame;internal readonly RigidbodyConstraints Constraints;internal readonly RigidbodyInterpolation Interpolation;
        internal readonly CollisionDetectionMode CollisionMode;
        internal SourceHoldSnapshot(PlayerLifecycle owner)
        {Rigidbody body=owner._body;FirstPersonCharacter character=owner._character;Velocity=body.velocity;AngularVelocity=body.angularVelocity;
            Position=body.position;Rotation=body.rotation;Sleeping=body.IsSleeping();Gravity=body.useGravity;Drag=body.drag;
            AngularDrag=body.angularDrag;Mass=body.mass;Constraints=body.constraints;Interpolation=body.interpolation;CollisionMode=body.collisionDetectionMode;
            AnimatorSpeed=owner._animator.speed;Input=character.inputVelocity;FixedFrame=character._currentFixedFrame;Run=character._runInputActive;
            CanRun=character._canRun;Grounded=character._isGrounded;Swimming=character._isAnimControllerSwimming;DisableGravity=character._disableGravity;
            // A non-finite value or a sleeping body with velocity has no exact restore, so the
            // snapshot refuses it.
            if(!PlayerLifecycle.Finite(Velocity)||!PlayerLifecycle.Finite(AngularVelocity)||!PlayerLifecycle.Finite(Position)||!PlayerLifecycle.Finite(Rotation)
                ||!PlayerLifecycle.Finite(Input)||!float.IsFinite(AnimatorSpeed)||AnimatorSpeed<0||!float.IsFinite(Drag)||!float.IsFinite(AngularDrag)||
                !float.IsFinite(Mass)||(Sleeping&&(!Velocity.Equals(Vector3.zero)||!AngularVelocity.Equals(Vector3.zero))))throw new InvalidOperationException("Source hold cannot retain this non-finite or sleeping-with-velocity state.");}
        /// <summary>
        /// Pose, body settings, enabled components and the motor flags that no owned write touches
        /// must equal the snapshot exactly.
        /// </summary>
        private bool Unchanged(PlayerLifecycle owner)
        {return owner._body.position.Equals(Position)&&owner._body.rotation.Equals(Rotation)&&owner._body.constraints==Constraints&&
                owner._body.interpolation==Interpolation&&owner._body.useGravity==Gravity&&owner._body.detectCollisions&&owner._body.drag==Drag&&
                owner._body.angularDrag==AngularDrag&&owner._body.mass==Mass&&owner._character.enabled&&owner._animationControl.enabled&&owner._animator.enabled&&
                owner._character.inputVelocity.Equals(Input)&&owner._character._currentFixedFrame==FixedFrame&&owner._character._runInputActive==Run&&
                owner._character._canRun==CanRun&&owner._character._isGrounded==Grounded&&owner._character._isAnimControllerSwimming==Swimming&&
                owner._animationControl.IsSwimming==Swimming&&owner._character._disableGravity==DisableGravity;}
        /// <summary>
        /// The held shape is kinematic, discrete collisions, animator speed 0 and the recorded held
        /// velocities.
        /// </summary>
        internal bool MatchesHeld(PlayerLifecycle owner)=>Unchanged(owner)&&owner._body.isKinematic&&owner._body.collisionDetectionMode==CollisionDetectionMode.Discrete&&owner._animator.speed==0f
            &&owner._body.velocity.Equals(HeldVelocity)&&owner._body.angularVelocity.Equals(HeldAngularVelocity);
        internal bool MatchesRestored(PlayerLifecycle owner)=>Unchanged(owner)&&!owner._body.isKinematic&&owner._body.collisionDetectionMode==CollisionMode
            &&owner._animator.speed==AnimatorSpeed&&owner._body.IsSleeping()==Sleeping&&owner._body.velocity.Equals(Velocity)&&owner._body.angularVelocity.Equals(AngularVelocity);
        /// <summary>
        /// Accepts any mix of held and restored values for each owned field, for use after a
        /// partial write.
        /// </summary>
        internal bool MatchesOwnedTransition(PlayerLifecycle owner)=>Unchanged(owner)
            &&(owner._body.collisionDetectionMode==CollisionMode||owner._body.collisionDetectionMode==CollisionDetectionMode.Discrete)
            &&(owner._animator.speed==0f||owner._animator.speed==AnimatorSpeed)
            &&(owner._body.velocity.Equals(Velocity)||owner._body.velocity.Equals(HeldVelocity))
            &&(owner._body.angularVelocity.Equals(AngularVelocity)||owner._body.angularVelocity.Equals(HeldAngularVelocity));
    }
    internal delegate BoltMigrationAdmission SourceHoldAdmission(out string detail);
    /// <summary>
    /// Reads the knockback trigger's native storage slot directly. Ready means its callback pointer
    /// is null and its pending delivery value is zero. Each layout assumption, from field offsets
    /// to property offsets to frame count, is checked first, and a mismatch rejects.
    /// </summary>
    private BoltMigrationAdmission ReadKnockbackAdmission(out string detail)
    {detail="The retained knockback trigger storage layout is not qualified.";
        PlayerState concrete=_state.TryCast<PlayerState>();if(!Live(concrete))return BoltMigrationAdmission.Rejected;
        // Runs the interop class constructors so the native class pointers used below are
        // resolved.
        BoltProperties.RequireLayout();RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Trigger).TypeHandle);RuntimeHelpers.RunClassConstructor(typeof(NetworkValue).TypeHandle);
        IntPtr value=Il2CppClassPointerStore<NetworkValue>.NativeClassPtr;
        IntPtr localField=IL2CPP.il2cpp_class_get_field_from_name(value,"TriggerLocal"),sendField=IL2CPP.il2cpp_class_get_field_from_name(value,"TriggerSend"),objectField=IL2CPP.il2cpp_class_get_field_from_name(value,"Object");
        // The NetworkValue field offsets must equal the constants the raw reads below depend on.
        if(localField==IntPtr.Zero||sendField==IntPtr.Zero||objectField==IntPtr.Zero||IL2CPP.il2cpp_field_get_offset(localField)!=16
            ||IL2CPP.il2cpp_field_get_offset(sendField)!=24||IL2CPP.il2cpp_field_get_offset(objectField)!=32)return BoltMigrationAdmission.Rejected;
        // The returned instance offset indexes the meta property array, and the check below keeps
        // it within bounds.
        concrete.GetDynamicInternal("knockBackTrigger",out int instanceOffset);
        Il2CppReferenceArray<NetworkPropertyInfo> metaProperties=((NetworkObj_Meta)concrete.Meta)?.Properties;
        Il2CppSystem.Collections.Generic.List<NetworkObj> roots=concrete.RootObjects;
        if(metaProperties is null||metaProperties.WasCollected||instanceOffset<0||instanceOffset>=metaProperties.Length||metaProperties.Length>4096
            ||roots is null||roots.WasCollected)return BoltMigrationAdmission.Rejected;
        // Computes the property entry's address from the array pointer with the fixed header and
        // stride shown, then reads its root index and property object from it.
        IntPtr propertyAddress=metaProperties.Pointer+32+32*(nint)instanceOffset;
        int rootIndex=Marshal.ReadInt32(propertyAddress,16);
        IntPtr propertyObject=Marshal.ReadIntPtr(propertyAddress,24);
        // The property object must belong to a root of this same state and must be of the trigger
        // property class.
        if(propertyObject==IntPtr.Zero||rootIndex<0||rootIndex>=roots.Count||!Same(roots[rootIndex],concrete)||!Same(concrete.RootState,concrete)
            ||IL2CPP.il2cpp_object_get_class(propertyObject)!=Il2CppClassPointerStore<NetworkProperty_Trigger>.NativeClassPtr)return BoltMigrationAdmission.Rejected;
        NetworkProperty_Trigger property=Il2CppObjectPool.Get<NetworkProperty_Trigger>(propertyObject);
        // Property name and offsets must equal the expected values, and the state offset plus
        // property offset must give back the instance offset.
        if(property.PropertyName!="knockBackTrigger"||property.OffsetProperties!=97
            ||property.OffsetStorage!=114||concrete.OffsetProperties+property.OffsetProperties!=instanceOffset)
            return BoltMigrationAdmission.Rejected;
        // Only a single storage frame owned by this state is accepted, and the storage index must
        // fall within the values array.
        var frames=concrete.Frames;var storage=concrete.Storage;Il2CppReferenceArray<NetworkValue> values=storage?.Values;
        long index=concrete.OffsetStorage+(long)property.OffsetStorage;
        if(frames is null||frames.WasCollected||frames.count!=1||!Same(frames.first,storage)||!Same(storage?.Root,concrete)||values is null||values.WasCollected||
            concrete.OffsetStorage<0||index<0||index>=values.Length)
        {detail="Knockback drain requires the original owner's single current native storage frame.";return BoltMigrationAdmission.Rejected;}
        IntPtr valueData=values.Pointer+32+24*(nint)index;
        // The pointer read here is the callback slot; a non-null value is rejected, matching the
        // callback check in ReadActionAdmission.
        if(Marshal.ReadIntPtr(valueData,16)!=IntPtr.Zero)
        {detail="A native knockback callback is present; callback reconstruction remains unqualified.";return BoltMigrationAdmission.Rejected;}
        // A nonzero int at this offset means delivery is still pending, so the step waits.
        if(Marshal.ReadInt32(valueData,4)!=0)
        {detail="Native knockBackTrigger delivery has not drained.";return BoltMigrationAdmission.Pending;}
        detail="Native knockback delivery queue is empty and the original callback is null.";return BoltMigrationAdmission.Ready;}
    /// <summary>
    /// Read-only admission probe for the captured rig; any exception while reading becomes
    /// Rejected.
    /// </summary>
    public BoltMigrationAdmission ReadAdmission(out string detail)
    {detail="Retained native action admission requires the intact captured source on its game thread.";
        if(!OnThread||_busy||_retired||_cancelled||_freezeStarted)return BoltMigrationAdmission.Rejected;
        if(!CanFenceProtectedIngress(out detail))return BoltMigrationAdmission.Rejected;
        try{return ReadActionAdmission(out detail);}
        catch(Exception error){detail="Native action admission is unreadable ("+error.GetType().Name+").";return BoltMigrationAdmission.Rejected;}}
    /// <summary>
    /// Takes the global fence and an event-protection lease for this capture before any freeze.
    /// Calling it again on the same capture while it already holds the lease returns true without a
    /// new lease.
    /// </summary>
    public bool TryBeginActionFence(out string detail)
    {detail="The retained movement fence requires an intact source and no competing fence.";
        if(!OnThread||_busy||_retired||_cancelled||_pauseAttempted||_actionFence!=null&&!ReferenceEquals(_actionFence,this))return false;
        if(!CanFenceProtectedIngress(out detail))return false;
        try{if(HasActiveNativeCall()){detail="Wait for the current native action call to finish before acquiring its ingress fence.";return false;}
            if(!OriginalIntact()||!ActionObservationAvailable(out detail))return false;
            if(ReferenceEquals(_actionFence,this)&&_protectionEvents!=null){detail="This exact preparation already owns input protection and its event cutoff.";return true;}
            // The lease comes from PlayerEventRouting; on refusal the fence slot is left
            // untouched.
            if(!PlayerEventRouting.TryBeginProtection(_original,out _protectionEvents,out detail))return false;
            _actionFence=this;detail="Retained input fenced; the native event cohort and accepted actions remain runnable before protected freeze.";return true;}
        catch(Exception error){detail="Movement fence rejected ("+error.GetType().Name+").";return false;}}
    /// <summary>
    /// Freezes the rig once action admission reads Ready. It saves body and animator values, then
    /// writes animator speed 0, discrete collisions if needed, and a kinematic body, confirming
    /// each by readback. A failure after the first write leaves _pauseAttempted and the owned-write
    /// states set for ResumeWriters to undo.
    /// </summary>
    public bool TryPause(out string detail)
    {detail="Native pause requires a settled original and an uncontended action fence.";
        if(!OnThread||_busy||_pauseAttempted||_retired||_cancelled||_actionFence!=null&&!ReferenceEquals(_actionFence,this))return false;
        if(!CanFenceProtectedIngress(out detail))return false;
        _busy=true;
        try{CaptureInteractionBoundaries();if(ReadActionAdmission(out detail)!=BoltMigrationAdmission.Ready)return false;
            // From here on the fence belongs to this handle and the pause can never be retried.
            _pauseAttempted=true;_actionFence=this;
            _savedVelocity=_body.velocity;_savedAngularVelocity=_body.angularVelocity;_wasSleeping=_body.IsSleeping();
            _frozenPosition=_body.position;_frozenRotation=_body.rotation;_savedAnimatorSpeed=_animator.speed;
            _savedConstraints=_body.constraints;_savedCollisionMode=_body.collisionDetectionMode;_savedInterpolation=_body.interpolation;
            if(!Finite(_savedVelocity)||!Finite(_savedAngularVelocity)||!Finite(_frozenPosition)||!Finite(_frozenRotation)||!float.IsFinite(_savedAnimatorSpeed)||_savedAnimatorSpeed<0f)
            {detail="The retained rig has unsupported non-finite motion/animation state.";return false;}
            // A sleeping body with residual velocity cannot be put back exactly by Sleep or
            // WakeUp, so it is refused before any write.
            if(_wasSleeping&&(!_savedVelocity.Equals(Vector3.zero)||!_savedAngularVelocity.Equals(Vector3.zero)))
            {detail="A sleeping body with residual velocity has no exact sleep/velocity restoration boundary.";return false;}
            // Setting _freezeStarted makes the hooks start skipping fenced writers before the
            // values are written.
            _freezeStarted=true;
            _animatorWrite=OwnedWrite.Acquiring;_animator.speed=0f;
            if(_animator.speed!=0f)throw new InvalidOperationException("Animator pause readback changed.");
            _animatorWrite=OwnedWrite.Held;
            _bodyWrite=OwnedWrite.Acquiring;
            // Collision mode is owned only when it differs from discrete; otherwise
            // _collisionWrite stays None and resume leaves it alone.
            if(_savedCollisionMode!=CollisionDetectionMode.Discrete)
            {_collisionWrite=OwnedWrite.Acquiring;_body.collisionDetectionMode=CollisionDetectionMode.Discrete;
                if(_body.collisionDetectionMode!=CollisionDetectionMode.Discrete)throw new InvalidOperationException("Collision-mode pause readback changed.");
                _collisionWrite=OwnedWrite.Held;}
            _body.isKinematic=true;
            if(!_body.isKinematic)throw new InvalidOperationException("Rigidbody pause readback changed.");
            _bodyWrite=OwnedWrite.Held;
            // Checks the full frozen state again, including continuations, interactions and
            // knockback, before the pause counts as complete.
            if(!FrozenValuesMatch()){detail="Native pause readback failed; restore this handle before abandoning preparation.";return false;}
            _pausedGameTime=Time.time;_paused=true;
            detail="Retained core writers and physics frozen at the verified action boundary; original objects retained.";return true;}
        catch(Exception error){detail="Native pause incomplete ("+error.GetType().Name+"); this handle still owns any attempted writes.";return false;}
        finally{_busy=false;}}
    /// <summary>
    /// Every captured action actor must have been observed from initialization with its identity
    /// unchanged, and none may be unqualified.
    /// </summary>
    private bool ActionObservationAvailable(out string detail)
    {detail="Native action observation was not installed before this player's initialization.";
        if(!ActionHooksAvailable){detail="Native action tracking was not explicitly selected before player initialization.";return false;}
        if(_routineTrackingFailed){detail="A native coroutine could not be attributed; action admission is unqualified.";return false;}
        foreach(Component actor in _actionActors)
        {if(!Alive(actor)||!ObservedActors.TryGetValue(actor.Pointer,out RetainedPublisher observed)||!observed.Matches(actor))return false;
            if(UnqualifiedActors.TryGetValue(actor.Pointer,out RetainedPublisher unqualified)&&unqualified.Matches(actor))
            {detail="A retained actor has an unqualified coroutine start or cancellation history.";return false;}}
        return true;}
    /// <summary>
    /// Ordered gate for pausing. Identity and observation failures reject; the fence and event
    /// cutoff must be held; then the native stack, fence violations, knockback callback, water and
    /// ground profile, physics step, forces, continuations, interactions and knockback queue are
    /// checked in turn.
    /// </summary>
    private BoltMigrationAdmission ReadActionAdmission(out string detail)
    {
        detail="Captured local rig or original attachment changed.";
        if(!OriginalIntact()||!ActionObservationAvailable(out detail))return BoltMigrationAdmission.Rejected;
        // Without this handle's lease and fence, admission is only Pending, because
        // TryBeginActionFence can still supply them.
        if(_protectionEvents==null||!ReferenceEquals(_actionFence,this))
        {detail="The authenticated coordinator must acquire this player's protection cutoff before admission.";return BoltMigrationAdmission.Pending;}
        BoltMigrationAdmission controlAdmission=_protectionEvents.ReadAdmission(out detail);
        if(controlAdmission!=BoltMigrationAdmission.Ready)return controlAdmission;
        if(HasActiveNativeCall()){detail="A retained native action is still on the call stack.";return BoltMigrationAdmission.Pending;}
        if(_fenceViolation!=null){detail=_fenceViolation;return BoltMigrationAdmission.Rejected;}
        if(_state.OnknockBackTrigger!=null)
        {detail="The original knockback callback is non-null and its reconstruction is not qualified; this is not a draining action.";return BoltMigrationAdmission.Rejected;}
        if(_character._isAnimControllerSwimming||_animationControl.IsSwimming)
        {
            detail="Water handoff is not qualified: FirstPersonCharacter._isAnimControllerSwimming or PlayerAnimatorControl.IsSwimming is set.";
            return BoltMigrationAdmission.Rejected;
        }
        if(!GroundProfileMatches(false))
        {
            detail="This lifecycle fence supports the active retained ground rig, not a special motor, disabled rig or parented body.";
            return BoltMigrationAdmission.Rejected;
        }
        // Inside a fixed step the accumulators are still changing, so the probe waits for the step
        // to end.
        if(Time.inFixedTimeStep){detail="Wait for the current native physics step to finish.";return BoltMigrationAdmission.Pending;}
        float step=Time.fixedDeltaTime;
        if(!float.IsFinite(step)||step<=0f){detail="The native physics step is unavailable.";return BoltMigrationAdmission.Rejected;}
        Vector3 force=_body.GetAccumulatedForce(step),torque=_body.GetAccumulatedTorque(step);
        if(!Finite(force)||!Finite(torque)){detail="The native force accumulators are unreadable.";return BoltMigrationAdmission.Rejected;}
        if(!force.Equals(Vector3.zero)||!torque.Equals(Vector3.zero)){detail="A retained body force or torque is awaiting native physics integration.";return BoltMigrationAdmission.Pending;}
        var admission=ReadContinuationAdmission(out detail);if(admission!=BoltMigrationAdmission.Ready)return admission;
        var interactions=ReadInteractionAdmission(out detail);if(interactions!=BoltMigrationAdmission.Ready)return interactions;
        admission=ReadKnockbackAdmission(out detail);if(admission!=BoltMigrationAdmission.Ready)return admission;
        detail="Retained core actions/invokes/iterators/triggers are drained; external action owners must also be fenced.";return BoltMigrationAdmission.Ready;
    }
    /// <summary>
    /// Pending while any owned continuation or Invoke is live, a ground or action transition is
    /// running, an Animator layer is in transition, or a trigger is still set. Failed continuations
    /// and unsupported Animator setups reject.
    /// </summary>
    private BoltMigrationAdmission ReadContinuationAdmission(out string detail,bool stableSwimming=false)
    {
        // The swimming probe waives ONLY the transient motor fields its own surface
        // legitimately drives; every other settle condition still applies.
        foreach(ObservedRoutine routine in Routines.Values)
            if(OwnsActor(routine.Owner)&&routine.Instance==routine.Owner.GetInstanceID())
            {
                // The first live owned routine decides: a failed one rejects, and anything else
                // waits.
                detail="Native continuation has not terminated: "+routine.Spec.Factory.DeclaringType.Name+"."+routine.Spec.Factory.Name+".";
                return routine.Failed?BoltMigrationAdmission.Rejected:BoltMigrationAdmission.Pending;
            }
        foreach(Component actor in _actionActors)if(actor.TryCast<MonoBehaviour>()?.IsInvoking()==true)
        {detail="A retained native Invoke is still scheduled on "+((Il2CppSystem.Object)actor).GetIl2CppType().Name+".";return BoltMigrationAdmission.Pending;}
        // With stableSwimming set, only the grounded and gravity checks are waived; every other
        // motor and animation flag must be clear.
        if(!stableSwimming&&!_character._isGrounded||_character.Locked||_character._movementLocked||_character._sitting
            ||!stableSwimming&&_character._disableGravity||_character._hasOverrideMovement||_character._isInMidAction
            ||_character._blockFullBodyInteraction||_character._doingExitVelocity||_animationControl.IsMidKnockdown()
            ||_animationControl.IsMidHitReact()||_animationControl.IsMidSlideDown()||_animationControl.doingFullBodyAction
            ||_animationControl._settingFullBodyWeightFromTransition||_animationControl.enteringACave
            ||_animationControl.introCutScene||_animationControl.endGameCutScene||_animationControl.useRootMotion
            ||_animationControl.useRootRotation||_animationControl.sitting||_animationControl.injured
            ||_animationControl._doingGroundChop||_animationControl._doingJumpCrouch||_animationControl._playerUpperBodyInTransition
            ||_animationControl._playerInventoryUpperBodyInTransition||_hitReactions.doingExplodeShake)
        {detail="A native ground/action/knockback transition is still active.";return BoltMigrationAdmission.Pending;}
        // Layer counts outside 1..32, bound playables, recorder use and target matching are
        // refused rather than waited out.
        if(!_animator.isInitialized||!Alive(_animator.runtimeAnimatorController)||_animator.hasBoundPlayables||_animator.recorderMode!=AnimatorRecorderMode.Offline
            ||_animator.isMatchingTarget||_animator.layerCount<1||_animator.layerCount>32)
        {detail="The retained Animator has an unsupported controller/playable/recorder state.";return BoltMigrationAdmission.Rejected;}
        for(int layer=0;layer<_animator.layerCount;layer++)if(_animator.IsInTransition(layer))
        {detail="An Animator layer transition is still active.";return BoltMigrationAdmission.Pending;}
        var parameters=_animator.parameters;
        if(!Live(parameters)||parameters.Length!=_animator.parameterCount||parameters.Length>4096)
        {detail="The retained Animator parameter layout is unreadable or changed.";return BoltMigrationAdmission.Rejected;}
        foreach(AnimatorControllerParameter parameter in parameters)
        {
            if(!Live(parameter)){detail="A retained Animator parameter is unavailable.";return BoltMigrationAdmission.Rejected;}
            // A trigger parameter that still reads true has not been consumed, so the step waits.
            if(parameter.type==AnimatorControllerParameterType.Trigger&&_animator.GetBool(parameter.name))
            {detail="An Animator trigger has not been consumed: "+parameter.name+".";return BoltMigrationAdmission.Pending;}
        }
        detail="Retained native continuations and Animator triggers are settled.";return BoltMigrationAdmission.Ready;
    }
    /// <summary>
    /// The frozen pose and the unowned body settings must be unchanged, and each owned value must
    /// be in a state its OwnedWrite allows.
    /// </summary>
    private bool FreezeOwnershipMatches()=>IdentitiesMatch()&&Alive(_body)&&Alive(_animator)
        &&_body.position.Equals(_frozenPosition)&&_body.rotation.Equals(_frozenRotation)&&_body.constraints==_savedConstraints
        &&CollisionOwnershipMatches()&&_body.interpolation==_savedInterpolation&&(_bodyWrite!=OwnedWrite.Held||_body.isKinematic)&&AnimatorOwnershipMatches();
    /// <summary>
    /// While owned, discrete is always accepted, and the saved mode is accepted only mid-write.
    /// When not owned, the saved mode must be unchanged.
    /// </summary>
    private bool CollisionOwnershipMatches()=>_collisionWrite!=OwnedWrite.None
        ? (_body.collisionDetectionMode==CollisionDetectionMode.Discrete
            ||_collisionWrite!=OwnedWrite.Held&&_body.collisionDetectionMode==_savedCollisionMode)
        : _body.collisionDetectionMode==_savedCollisionMode;
    /// <summary>
    /// When not owned, any speed passes. When owned, speed 0 passes, and the saved speed passes
    /// only mid-write.
    /// </summary>
    private bool AnimatorOwnershipMatches()=>_animatorWrite==OwnedWrite.None||_animator.speed==0f
        ||(_animatorWrite!=OwnedWrite.Held&&_animator.speed==_savedAnimatorSpeed);
    /// <summary>
    /// The supported rig: enabled motor, animator control and Animator; colliding; active;
    /// unparented; kinematic as requested; and on none of the listed special surfaces or vehicles.
    /// </summary>
    private bool GroundProfileMatches(bool kinematic)
    {
        return _character.enabled&&_animationControl.enabled&&_animator.enabled&&_body.isKinematic==kinematic&&_body.detectCollisions
            &&Root.activeInHierarchy&&Root.transform.parent==null&&!_character._isAnimControllerSwimming
            &&!_animationControl.IsSwimming&&!_animationControl.IsSledding&&!_character.standingOnRaft
            &&!_character.StandingOnDynamicObject&&!_character.onSlipperySlope&&!_animationControl.onRope
            &&!_animationControl.cliffClimb&&!_animationControl.onRaft&&!_animationControl.fullyAttachedToSled&&!_animationControl.IsConnectedToLogSled();
    }
    /// <summary>
    /// Full frozen-state check used by IsPaused. Knockback is checked again only while the original
    /// entity is still attached and not retired, because the state storage it reads belongs to that
    /// entity.
    /// </summary>
    private bool FrozenValuesMatch()=>ReferenceEquals(_actionFence,this)&&_freezeStarted&&_fenceViolation==null&&FreezeOwnershipMatches()
        &&_body.isKinematic&&_animator.speed==0f&&_body.collisionDetectionMode==CollisionDetectionMode.Discrete
        &&GroundProfileMatches(true)&&ActionObservationAvailable(out _)
        &&ReadContinuationAdmission(out _)==BoltMigrationAdmission.Ready
        &&ReadInteractionAdmission(out _)==BoltMigrationAdmission.Ready
        &&(_retired||!_original.isAttached||ReadKnockbackAdmission(out _)==BoltMigrationAdmission.Ready);
    private static bool Finite(Vector3 value)=>float.IsFinite(value.x)&&float.IsFinite(value.y)&&float.IsFinite(value.z);
    private static bool Finite(Quaternion value)=>float.IsFinite(value.x)&&float.IsFinite(value.y)&&float.IsFinite(value.z)&&float.IsFinite(value.w);
    /// <summary>
    /// Any exception during the check reads as not paused.
    /// </summary>
    public bool IsPaused{get{try{return OnThread&&_paused&&FrozenValuesMatch();}catch(Exception){return false;}}}
    internal float PausedGameTime=>IsPaused?_pausedGameTime:float.NaN;
    /// <summary>
    /// Lets a caller read the speed the resume will restore, only while paused.
    /// </summary>
    public bool TryReadResumeAnimatorSpeed(out float speed){speed=0f;if(!IsPaused)return false;speed=_savedAnimatorSpeed;return true;}
    public BoltMigrationMutationResult TryResumeOriginal(out string detail)=>ResumeWriters(null,0,false,out detail);
    public BoltMigrationMutationResult TryResumeRebound(BoltEntity replacement,ulong newId,out string detail)=>ResumeWriters(replacement,newId,true,out detail);
    /// <summary>
    /// Restores the owned animator speed, dynamic body, velocities, collision mode and sleep state,
    /// then releases event protection and the fence. A resume that already completed returns
    /// Unchanged; a partial one can never be retried.
    /// </summary>
    private BoltMigrationMutationResult ResumeWriters(BoltEntity replacement,ulong id,bool rebound,out string detail)
    {detail="Writer restoration requires this handle's unchanged original rig and exact lifecycle phase.";
        if(!OnThread||_busy||_actionFence!=null&&!ReferenceEquals(_actionFence,this))return BoltMigrationMutationResult.Rejected;_busy=true;
        // Repeat call after success: Unchanged only if the rig is still rebound to the given id,
        // or for the original path still intact and not retired.
        bool wrote=false;try{if(_resumeComplete&&(rebound?ReboundIdentity(replacement,id):!_retired&&OriginalIntact())){detail="This handle already restored its native writers and released protection.";return BoltMigrationMutationResult.Unchanged;}
            if(_writersReleased||_restorationFailed){detail="Writer restoration is unconfirmed and cannot be retried or rolled back.";return BoltMigrationMutationResult.Unconfirmed;}
            // The rebound path needs a retired, restored, paused capture rebound to the given id.
            // The original path needs an unretired, intact original.
            if(rebound?!_retired||!_restored||!_paused||!ReboundIdentity(replacement,id):_retired||!OriginalIntact())return BoltMigrationMutationResult.Rejected;
            if(HasActiveNativeCall()){detail="Wait for the retained native action call stack before restoring writers.";return BoltMigrationMutationResult.Rejected;}
            if(!CanReleaseProtection){detail="Wait for the native event callback stack before restoring writers or releasing protection.";return BoltMigrationMutationResult.Rejected;}
            // Refuses when any owned value was changed by another writer, so no foreign value is
            // overwritten.
            if(_bodyWrite!=OwnedWrite.None||_animatorWrite!=OwnedWrite.None||_collisionWrite!=OwnedWrite.None)
            {if(!FreezeOwnershipMatches()){detail="A foreign writer changed the paused rig; no foreign value was overwritten.";return BoltMigrationMutationResult.Rejected;}}
            if(rebound&&!FrozenValuesMatch()){detail=_fenceViolation??"The repaired rig is no longer at its frozen action boundary.";return BoltMigrationMutationResult.Rejected;}
            if(rebound&&(!PlayerEventRouting.IsProtectionSelected||_protectionEvents==null||_protectionEvents.Failure!=null))
            {detail="Native event protection became unconfirmed during the ownership swap.";return BoltMigrationMutationResult.Rejected;}
            // Writes are made animator first, then body, then collision mode. The body must be
            // dynamic before a continuous collision mode is set back, which the guard below
            // enforces.
            if(_animatorWrite!=OwnedWrite.None){wrote=true;_animatorWrite=OwnedWrite.Releasing;_animator.speed=_savedAnimatorSpeed;}
            if(_bodyWrite!=OwnedWrite.None)
            {wrote=true;_bodyWrite=OwnedWrite.Releasing;_body.isKinematic=false;_body.velocity=_savedVelocity;_body.angularVelocity=_savedAngularVelocity;}
            if(_collisionWrite!=OwnedWrite.None)
            {wrote=true;if(_body.isKinematic)throw new InvalidOperationException("Cannot restore a dynamic collision mode while kinematic.");
                _collisionWrite=OwnedWrite.Releasing;_body.collisionDetectionMode=_savedCollisionMode;}
            // Sleep state is applied after the velocities, so the body sleeps or wakes as it was
            // captured.
            if(_bodyWrite!=OwnedWrite.None){if(_wasSleeping)_body.Sleep();else _body.WakeUp();}
            // Every restored value is read back. Any mismatch throws into the catch, which tries
            // to hold the owned writes again.
            if(_animatorWrite!=OwnedWrite.None&&_animator.speed!=_savedAnimatorSpeed
                ||_collisionWrite!=OwnedWrite.None&&_body.collisionDetectionMode!=_savedCollisionMode
                ||_bodyWrite!=OwnedWrite.None&&(_body.isKinematic||_body.IsSleeping()!=_wasSleeping||
                    !_body.velocity.Equals(_savedVelocity)||!_body.angularVelocity.Equals(_savedAngularVelocity))
                ||_freezeStarted&&!FreezeOwnershipMatches())throw new InvalidOperationException("Retained writer restoration readback changed.");
            _bodyWrite=_animatorWrite=OwnedWrite.None;_collisionWrite=OwnedWrite.None;_writersReleased=true;
            _protectionEvents?.Dispose();_protectionEvents=null;
            // The original path also cancels the handle, so later migration steps refuse it.
            _freezeStarted=false;_paused=false;_actionFence=null;_resumeComplete=true;if(!rebound)_cancelled=true;
            detail=rebound?"Retained writers resumed and migration protection ended; old setup/Mecanim publishers remain gated.":"Original rig writers restored and preparation protection ended without a migration snapshot.";
            return wrote?BoltMigrationMutationResult.Applied:BoltMigrationMutationResult.Unchanged;
        }
        catch(Exception error)
        {
            // A throw after writers were marked released can only come from the lease disposal. It
            // is recorded as a permanent restoration failure.
            if(_writersReleased){_restorationFailed=true;detail="Writer restoration is unconfirmed ("+error.GetType().Name+"); do not repeat attempted writes.";return BoltMigrationMutationResult.Unconfirmed;}
            // When writes were made, it tries to hold them again and reports whether that was
            // confirmed; the handle keeps ownership either way.
            bool confirmed=!wrote||TryReholdOwnedWrites();detail="Writer restoration unconfirmed ("+error.GetType().Name+"); "+(confirmed?"owned writes are held again":"owned freeze could not be confirmed")+"; keep this handle and external ingress held.";
            return wrote?BoltMigrationMutationResult.Unconfirmed:BoltMigrationMutationResult.Rejected;}
        finally{_busy=false;}
    }
    /// <summary>
    /// Puts back collision mode, then kinematic, then animator speed, each only if its ownership
    /// state still matches. The body is made kinematic again only when discrete collisions are
    /// confirmed, and the return value is false if any step could not be confirmed.
    /// </summary>
    private bool TryReholdOwnedWrites()
    {
        bool confirmed=true,collisionHeld=false;
        try
        {
            if(_collisionWrite!=OwnedWrite.None)
            {
                if(!CollisionOwnershipMatches())confirmed=false;
                else
                {
                    _collisionWrite=OwnedWrite.Acquiring;_body.collisionDetectionMode=CollisionDetectionMode.Discrete;
                    if(_body.collisionDetectionMode==CollisionDetectionMode.Discrete){_collisionWrite=OwnedWrite.Held;collisionHeld=true;}
                    else confirmed=false;
                }
            }
            else collisionHeld=_body.collisionDetectionMode==CollisionDetectionMode.Discrete;
        }
        catch(Exception){confirmed=false;}
        if(_bodyWrite!=OwnedWrite.None)
        {
            try{if(!collisionHeld)confirmed=false;else{_bodyWrite=OwnedWrite.Acquiring;_body.isKinematic=true;
                if(_body.isKinematic)_bodyWrite=OwnedWrite.Held;else confirmed=false;}}catch(Exception){confirmed=false;}
        }
        if(_animatorWrite!=OwnedWrite.None)
        {
            try{if(!AnimatorOwnershipMatches())confirmed=false;else{_animatorWrite=OwnedWrite.Acquiring;_animator.speed=0f;
                if(_animator.speed==0f)_animatorWrite=OwnedWrite.Held;else confirmed=false;}}catch(Exception){confirmed=false;}
        }
        return confirmed;
    }
    /// <summary>
    /// Protected ingress can be fenced only when event routing selected its protection.
    /// </summary>
    private static bool CanFenceProtectedIngress(out string detail)
    {detail="Player protection requires selected native dispatch-cohort observation before preparation.";return PlayerEventRouting.IsProtectionSelected;}
    /// <summary>
    /// Hit, movement, action, spine and cross-fade entry points run through AdmitProtectedIngress.
    /// Interaction input and checks get their own prefixes, and the check also counts a native
    /// call.
    /// </summary>
    private static void InstallIngressHooks(Harmony harmony)
    {
        (MethodInfo Method,string Prefix)[] ingress=
        {
            (Qualify(typeof(PlayerStats),"OnNetworkHit",0x3112A60,typeof(int),typeof(ImpactType),typeof(float),typeof(Vector3),typeof(float)),nameof(BeforeNetworkHit)),
            (Qualify(typeof(PlayerStats),"Hit",0x3113CF0,typeof(float),typeof(bool),typeof(ImpactType),typeof(float),typeof(bool),typeof(Vector3),typeof(bool),typeof(bool)),nameof(BeforeHit)),
            (Qualify(typeof(PlayerAnimatorControl),"AddMovement",0x35B3C20,typeof(Vector2)),nameof(BeforeAddMovement)),
            (Qualify(typeof(PlayerAnimatorControl),"InterruptAction",0x35B3E40),nameof(BeforeInterruptAction)),
            (Qualify(typeof(PlayerAnimatorControl),"SetSpineEnabledSmoothCoroutines",0x35AA200,typeof(bool)),nameof(BeforeSpineAction)),
            (Qualify(typeof(PlayerAnimatorControl),"cancelAnimatorActions",0x35B0AC0),nameof(BeforeCancelAnimatorActions)),
            (Qualify(typeof(CoopMecanimReplicator),"CrossFade",0x30FE1D0,typeof(string),typeof(float),typeof(int)),nameof(BeforeLocalCrossFade))};
        MethodInfo inputTriggered=QualifyNative(typeof(global::Sons.Gameplay.GenericInteraction),"InputActionTriggered",0x332C880,false,typeof(bool));
        MethodInfo checkInput=Qualify(typeof(global::Sons.Gameplay.GenericInteraction),"CheckInputAction",0x332C530);
        // Every ingress method gets its prefix plus a finalizer that unwinds the counted call.
        foreach((MethodInfo method,string prefix) in ingress)harmony.Patch(method,Hook(prefix),finalizer:Hook(nameof(FinishIngress)));
        harmony.Patch(inputTriggered,Hook(nameof(BeforeInteractionInput)));
        harmony.Patch(checkInput,Hook(nameof(BeforeInteractionCheck)),finalizer:Hook(nameof(FinishCoreWriter)));
    }
    /// <summary>
    /// Snapshots every loaded GenericInteraction, including inactive ones, so
    /// ReadInteractionAdmission checks a fixed set.
    /// </summary>
    private void CaptureInteractionBoundaries()
    {_interactions.Clear();foreach(global::Sons.Gameplay.GenericInteraction interaction in Resources.FindObjectsOfTypeAll<global::Sons.Gameplay.GenericInteraction>())if(Alive(interaction))_interactions.Add(interaction);}
    /// <summary>
    /// Pending while any captured interaction still has a live proxy trigger source or is waiting
    /// for the network.
    /// </summary>
    private BoltMigrationAdmission ReadInteractionAdmission(out string detail)
    {
        foreach(global::Sons.Gameplay.GenericInteraction interaction in _interactions)
            if(Alive(interaction)&&(Alive(interaction._proxyTriggerSource)||interaction._playerNetworkInteractionWaiting))
            {detail="A committed local interaction proxy or network interaction is still pending.";return BoltMigrationAdmission.Pending;}
        detail="Captured local interaction proxy and network waits are drained.";return BoltMigrationAdmission.Ready;
    }
    /// <summary>
    /// True when the local player is still the captured root and stats, and the stats identity is
    /// unchanged.
    /// </summary>
    private bool IsCapturedInputPlayer()=>Same(TheForest.Utils.LocalPlayer.GameObject,Root)&&Same(TheForest.Utils.LocalPlayer.Stats,_stats)&&OwnsActionIdentity(_stats);
    /// <summary>
    /// Skips interaction checks for the frozen captured player. For the held source player, a
    /// pending interaction first yields held physics, then the call is counted.
    /// </summary>
    private static bool BeforeInteractionCheck(global::Sons.Gameplay.GenericInteraction __instance,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;if(!ActionHooksAvailable)return true;
        PlayerLifecycle fence=_actionFence;if(fence!=null&&fence._freezeStarted&&fence.IsCapturedInputPlayer())return false;
        SourceInputHold hold=_sourceInputHold;
        if(hold?.IsInputPlayer==true&&Alive(__instance)&&(Alive(__instance._proxyTriggerSource)||__instance._playerNetworkInteractionWaiting))hold.TryYield(out _);
        __state=new NativeActionCall(maskedInput:false);_nativeActionDepth++;return true;}
    /// <summary>
    /// Reports that no interaction input fired while the fenced player is captured or the hold
    /// masks the input player.
    /// </summary>
    private static bool BeforeInteractionInput(bool __runOriginal,ref bool __result)
    {if(!__runOriginal)return false;PlayerLifecycle fence=_actionFence;
        if((fence==null||!fence.IsCapturedInputPlayer())&&_sourceInputHold?.IsInputPlayer!=true)return true;
        __result=false;return false;}
    /// <summary>
    /// Each of these prefixes forwards to AdmitProtectedIngress, the hook for its ingress method.
    /// </summary>
    private static bool BeforeNetworkHit(PlayerStats __instance,int __0,ImpactType __1,float __2,Vector3 __3,float __4,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;return AdmitProtectedIngress(__instance,out __state);}
    private static bool BeforeHit(PlayerStats __instance,float __0,bool __1,ImpactType __2,float __3,bool __4,Vector3 __5,bool __6,bool __7,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;return AdmitProtectedIngress(__instance,out __state);}
    private static bool BeforeAddMovement(PlayerAnimatorControl __instance,Vector2 __0,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;return AdmitProtectedIngress(__instance,out __state);}
    private static bool BeforeInterruptAction(PlayerAnimatorControl __instance,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;return AdmitProtectedIngress(__instance,out __state);}
    private static bool BeforeSpineAction(PlayerAnimatorControl __instance,bool __0,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;return AdmitProtectedIngress(__instance,out __state);}
    private static bool BeforeCancelAnimatorActions(PlayerAnimatorControl __instance,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;return AdmitProtectedIngress(__instance,out __state);}
    private static bool BeforeLocalCrossFade(CoopMecanimReplicator __instance,string __0,float __1,int __2,bool __runOriginal,out NativeActionCall __state)
    {__state=default;if(!__runOriginal)return false;return AdmitProtectedIngress(__instance,out __state);}
    /// <summary>
    /// Blocks ingress into a fenced actor after the freeze has begun. Otherwise it yields the
    /// source hold and counts the call for the finalizer.
    /// </summary>
    private static bool AdmitProtectedIngress(Component actor,out NativeActionCall state)
    {state=default;if(!ActionHooksAvailable)return true;
        PlayerLifecycle fence=_actionFence;if(fence!=null&&fence._freezeStarted&&fence.OwnsActionIdentity(actor))return false;
        YieldSourceHoldForActor(actor);state=new NativeActionCall(maskedInput:false);_nativeActionDepth++;return true;}
    /// <summary>
    /// Unwinds only calls the prefix counted, whether the method returned or threw.
    /// </summary>
    private static void FinishIngress(NativeActionCall __state,bool __runOriginal,Exception __exception)
    {if(!__state.Entered)return;FinishCoreWriter(__state);}
}
