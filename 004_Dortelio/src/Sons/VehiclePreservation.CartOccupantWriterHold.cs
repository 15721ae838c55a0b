/*
 * Blocks native writers to golf-cart occupants while a writer hold is active, and records
 * conflicts on that hold. Harmony prefixes and finalizers are attached to actor, network actor,
 * stimulus, IK and solver methods. The prefixes look up the call's pointers in a copy-on-write
 * table of (pointer, hold) entries that Acquire and Release replace. CartOccupantWriterHold
 * gathers its pointers in its constructor: local cart action, driver ghost, independent writers
 * and player rigs. It later registers them through Acquire and must pass RequireRegistered or
 * RequireHeld before Release. Each check expects the hooks installed, the selected game thread,
 * and no hooked original still running.
 */
using System.Linq;
using System.Threading;
using HarmonyLib;
using PathologicalGames;
using Il2CppInterop.Runtime;
using System;
using Sons.Ai.Vail;
using Sons.Characters;
namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        private static partial class CartOccupantWriterHooks
        {
            /// <summary>
            /// Harmony prefix. The method returns false to skip the original call. state tells
            /// After whether _depth was raised. When another prefix has already cancelled the
            /// original (runOriginal false), the method neither counts nor blocks.
            /// </summary>
            private static bool BeforePointer(IntPtr pointer, IntPtr other, System.Reflection.MethodBase method, bool runOriginal, out bool state)
            {
                state = false;
                if (!_installed || !runOriginal)
                    return true;
                // The receiver's pointer is checked first. other is consulted only when non-zero,
                // so a call is held if either the receiver or the passed object belongs to a hold.
                var hold = Find(pointer) ?? (other == IntPtr.Zero ? null : Find(other));
                // Off the game thread, the global _wrongThread flag is set and the first conflict
                // text is kept. The original is skipped only for held objects; calls on unheld
                // objects still run.
                if (Environment.CurrentManagedThreadId != _thread) { Interlocked.Exchange(ref _wrongThread, 1); if (hold != null) Interlocked.CompareExchange(ref hold.Conflict, "Held occupant writer left the game thread.", null); return hold == null; }
                if (hold != null)
                {
                    // Per-frame ticks in IsSuspendedTick are expected while held and are silently
                    // skipped. Any other method name records a conflict. CompareExchange keeps
                    // only the first message.
                    var name = method.Name; if (!IsSuspendedTick(name)) Interlocked.CompareExchange(ref hold.Conflict, "Native occupant " + name + " arrived while held.", null);
                    // Only OnDestroy and OnDisable are let through while held, because a lifecycle
                    // teardown is not suppressed. They instead mark the hold terminally
                    // conflicted.
                    if (name is not ("OnDestroy" or "OnDisable")) return false;
                    Interlocked.CompareExchange(ref hold.TerminalConflict, "A retained occupant was disabled or destroyed.", null);
                }
                // _depth counts hooked originals running on the game thread. RequireRegistered
                // demands zero, so completion never runs from inside one of these callbacks.
                _depth++;
                state = true;
                return true;
            }
            /// <summary>
            /// Harmony finalizer paired with BeforePointer. Returning the exception unchanged makes
            /// Harmony rethrow it, so a failure is recorded but not swallowed. Only the receiver's
            /// pointer is used here, not the other argument.
            /// </summary>
            private static System.Exception After(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance, bool __state, bool __runOriginal, System.Exception __exception)
            {
                if (__state)
                {
                    _depth--;
                    if (__runOriginal && __exception != null)
                    { var hold = Find(__instance.Pointer); if (hold != null) Interlocked.CompareExchange(ref hold.Conflict, "An occupant lifecycle callback failed.", null); }
                }
                return __exception;
            }
            /// <summary>
            /// Registers every pointer of the hold. It throws before changing anything if any
            /// pointer already belongs to some hold, so a pointer maps to at most one hold.
            /// </summary>
            internal static void Acquire(CartOccupantWriterHold hold)
            {
                RequireReady();
                var pointers = hold.Pointers; for (var i = 0; i < pointers.Length; i++) Require(Find(pointers[i]) == null, "An occupant already has a writer hold.");
                // The table is copied and extended, then published with Volatile.Write. Concurrent
                // Find calls therefore see either the old array or the complete new one, never a
                // partly filled array.
                var old = Volatile.Read(ref _entries); var updated = new Entry[old.Length + hold.Pointers.Length]; Array.Copy(old, updated, old.Length);
                for (var i = 0; i < hold.Pointers.Length; i++) updated[old.Length + i] = new Entry(hold.Pointers[i], hold);
                Volatile.Write(ref _entries, updated);
            }
            internal static void RequireRegistered(CartOccupantWriterHold hold)
            {
                // Valid only on the selected thread, with hooks installed and no hooked original
                // in progress.
                Require(_installed && Environment.CurrentManagedThreadId == _thread && _depth == 0, "Occupant completion must run outside native callbacks on the selected thread.");
                // Find must return this exact hold for each pointer. A release or a different
                // registration makes the check fail.
                var pointers = hold.Pointers; for (var i = 0; i < pointers.Length; i++) Require(Find(pointers[i]) == hold, "Occupant writer barrier changed.");
            }
            /// <summary>
            /// Besides registration, neither conflict may be set. The terminal message is reported
            /// in preference to the ordinary one.
            /// </summary>
            internal static void RequireHeld(CartOccupantWriterHold hold) { RequireRegistered(hold); Require(hold.Conflict == null && hold.TerminalConflict == null, hold.TerminalConflict ?? hold.Conflict); }
            internal static void Release(CartOccupantWriterHold hold)
            {
                // Release also requires registration. It rebuilds the table without this hold's
                // entries, compared by reference, and publishes the result as a fresh array.
                RequireRegistered(hold); var old = Volatile.Read(ref _entries); var retained = new System.Collections.Generic.List<Entry>(old.Length);
                foreach (var entry in old) if (!ReferenceEquals(entry.Hold, hold)) retained.Add(entry);
                Volatile.Write(ref _entries, retained.ToArray());
            }
            /// <summary>
            /// Frame and tick writers that are expected to arrive every frame. While held they are
            /// skipped without recording a conflict. Other held methods still record one, apart
            /// from OnDestroy and OnDisable, which always mark a terminal conflict.
            /// </summary>
            private static bool IsSuspendedTick(string name) => name is "Update" or "Render" or "UpdateInput" or "FixedUpdate" or "ForceUpdate" or "LastUpdate" or "LateUpdate" or "TickClient" or "TickServer" or "Simulate" or "UpdateSolverExternal" or "OwnerUpdateStateVars" or "TickAttachedMovement" or "Tick" or "TickMovementClient" or "UpdateActiveAction" or "TickNetworkActorServer" or "TickNetworkActorClient" or "TickActorMovementServer" or "UpdateTransform" or "PostClientUpdateTransform" or "OnAnimatorMove" or "PushApart" or "PushAwayFromCapsule" or "ClientInCartUpdateTransform";
            /// <summary>
            /// Fills the four lists by where the occupant appears. receivers are instance methods
            /// on the occupant's components. actorFirst methods take a VailActor as their first
            /// parameter and actorSecond as their second. actorPairs holds PushApart, which takes
            /// another VailActor.
            /// </summary>
            private static void QualifyIndependentWriters(System.Collections.Generic.List<System.Reflection.MethodInfo> receivers, System.Collections.Generic.List<System.Reflection.MethodInfo> actorFirst, System.Collections.Generic.List<System.Reflection.MethodInfo> actorSecond, System.Collections.Generic.List<System.Reflection.MethodInfo> actorPairs)
            {
                receivers.AddRange(
                [
                    Actor("Tick",41044064,4912,"067B290AD12B27205F497ED6C0AB4F2B114AA86D046B71ADE8437FCB57ED68F2",typeof(float),typeof(float),typeof(bool),typeof(int)),
                    Actor("TickClient",41050016,1712,"A525A8C20EBD21AA0EF77B9C35AABDBFE74405863057A5068E1B49EC6855024D",typeof(float),typeof(int),typeof(UnityEngine.Vector3),typeof(bool)),
                    Actor("TickNetworkActorServer",41048976,160,"C8B04AF91315D850C243B4EF0CEB0A54E8C50214EDDC6FE0662974CF073CF82A"),
                    Actor("TickNetworkActorClient",41049136,160,"877B8FB82031F6FCCF8C36F0BB822C98AC21F0F5033EF8175CBF806A900A2E7C"),
                    Actor("TickMovementClient",41051728,96,"CA45E47CE85DF01E06ED2BE2D36B24DB981257EA8C57F425ED100742709214CA",typeof(float)),
                    Actor("TickActorMovementServer",41218272,4656,"5A9719A56E2C8DDBDE6E138A51D0650EC0300015C310DA97E36D11F175C03BD7",typeof(float)),
                    Actor("PushAwayFromCapsule",41229440,480,"16DF0F93DA9ECD5591E8F08C0A07CB665C598D02E8A32A54B6D1D4C7C94D2011",typeof(UnityEngine.Vector3),typeof(float),typeof(float),typeof(float)),
                    Actor("UpdateTransform",41229920,1008,"B3E2BE1F52E0FABAE650EB64A73AEA7B4084A6207DFFFC662F28F97EB39D0E0B",typeof(float),typeof(bool)),
                    Actor("ClientInCartUpdateTransform",41222928,160,"3E9ED442EAFBB9AE89655524538D26E45B0A2BBC6BB7B6C29A14792DD1BE41E2",typeof(UnityEngine.Vector3),typeof(UnityEngine.Quaternion)),
                    Actor("PostClientUpdateTransform",41231408,336,"7BEDB17F817F3FA18373DD128FC0437065D8F4A2232833F87883662862E98AD2"),
                    Actor("OnAnimatorMove",41233184,256,"AA7FF3EC12B6E09769F2BAE6C981193E2492713F5CB09196E2180ADF6D75E458"),
                    CartWriterHooks.Qualify(typeof(VailActor),"UpdateActiveAction",typeof(bool),41295632,1488,"F511DE6815B3BE80ED004A129B2F417D13357201894F0530A0690398AADA60C7"),
                    Actor("SetCurrentState",41053424,496,"640272BF592F8B89799334A824C00C7A664FC149E5D7CDC1EF3D878BFF34B29F",typeof(State),typeof(bool)),
                    Actor("SetActiveStimuli",41289888,976,"F2131130CBEE2BF5FEF4744C6DCB891762D217BD925526ED62329DD0851AFE27",typeof(IStimuli)),
                    Actor("AddImmediateStimuli",41273920,256,"54AC2ADCDC6B3B52062680FB498CD807762CE0E739190A1CED779014D1D4FC25",typeof(global::Sons.Ai.Vail.StimuliTypes.ImmediateStimuli)),
                    Actor("InterruptCurrentAction",41293552,1760,"369DD068E93CA986597322AAA20432090F501F6DC39CFB3D75B5F689D61786FE",typeof(InterruptReason)),
                    Actor("OnExitGolfCartState",41302304,416,"708E6BC256B7C1373348805A1744251EC346E945F77663BB0718B43E431BA9DA"),
                    Actor("Deactivate",41038480,1584,"BEA7C533D8D7E4FA16AACA5FD079C94F19F8F03BF313380F8394C2A52CF98279",typeof(bool)),
                    Actor("OnDisable",41018544,272,"FD2C34DE88EFC56D8234563D392D16A6E67C841796FDA905B39430B45E17A937"),
                    Actor("OnDestroy",41018816,656,"2B8167C70D95F8A2190829C33BC280287FF93EA1449DE6C37C4875CFC29C2128"),
                    Q(typeof(global::Sons.Characters.VailActorGolfCartAction),"Sons_Gameplay_IGolfCartAction_Initialize",53008960,272,"D059B1B7F2F73FF3BAE8002FBCE990DBDC0796D7CF7E969FB7BECA3371B2575C",typeof(global::Sons.Gameplay.GolfCartController),typeof(int)),
                    Q(typeof(global::Sons.Characters.VailActorGolfCartAction),"Sons_Gameplay_IGolfCartAction_Disconnect",53009232,16,"7142A15A89818528D3373816863921C29555C736474721E04257BB196275C50C",typeof(global::Sons.Gameplay.GolfCartController),typeof(bool)),
                    Q(typeof(global::Sons.Characters.VailActorGolfCartAction),"OnDisconnect",53009248,448,"2002FF718EDE69FD00206F8B9D727720B90A86E7D6298BE4CB355DE1C1BD9D3E"),
                    NetworkActor("TickClient",41700624,144,"682F79F2B9AA2CEA155CE6592653C65D4C2C05782B6216433BE7ACF2677D9EFD"),
                    NetworkActor("TickServer",41700768,144,"87DD373792C48723F83BCE49D05D8DD90769BF39B97720AD79830D17B5EAD7B2"),
                    NetworkActor("OwnerUpdateStateVars",41700912,3552,"746B969B7D030110583D7D90FD93CADA3DDBFEBFC97198FD5DBE23FB8DA62808"),
                    NetworkActor("TickAttachedMovement",41707184,560,"EEAD8BF25E51B8D92E5DBFD68A9A28B3A653C581176FE3A7D6AC7BE9AB6186BC"),
                    Q(typeof(global::Sons.Animation.IkTargetsController),"LateUpdate",55741872,544,"53DE3A36C6B7E25969A13A139049449E511044F5E70BFF44CC04CD48F00376CB"),
                    Q(typeof(global::Sons.Animation.IkTargetsController),"ForceUpdate",55742416,352,"1DE2A5A3832B745A654EE75B1F22CA62DFA10F4DC13FDFEC039870C7F602D1AC"),
                ]);
                // PushApart involves a VailActor argument as well as the receiver, so it is kept
                // apart from the plain receivers.
                actorPairs.Add(Actor("PushApart",41228048,592,"4E27754E169F5923620A20FFC261A310D3F00C25EF7E0754878E59EF30A28299",typeof(global::Sons.Ai.Vail.VailActor),typeof(float),typeof(float)));
                actorFirst.AddRange(
                [
                    Stimulus("OnActionInterrupted",42298736,144,"90B1993F244048B5D6399AE53BC9DF226FCC681EC091DE93922E660B07E30CD6",typeof(global::Sons.Ai.Vail.VailActor)),
                    Stimulus("ClearActorSeatTarget",42300064,384,"1419A66160844C1FC8739C65AAEBA14917673E496008B944CF28A605C6B5FB56",typeof(global::Sons.Ai.Vail.VailActor)),
                    Stimulus("OnActorExitCart",42300720,144,"8AA3409406F19549BF3BFC73D4EE905BC3B4EF392B1D2E6DDACEF8062EE6D047",typeof(global::Sons.Ai.Vail.VailActor)),
                    Stimulus("UnRegister",42300864,112,"EEE7A3DFEE32C7A6BF3E8037E5385BC6FBBBE183EFBB8FA8A38374DEF3F77D46",typeof(global::Sons.Ai.Vail.VailActor)),
                    Q(typeof(global::Sons.Ai.Vail.VailActorManager),"RemoveActorInternal",41477504,320,"D43BEAC83C3143C7A5C38914C1B94E5ADA7576534499741132FB5D503E403BBE",typeof(global::Sons.Ai.Vail.VailActor)),
                    Q(typeof(global::Sons.Ai.Vail.VailActorManager),"DestroyActor",41478144,272,"92EA1FE63AC77A4F99F3B889F7A02AB7EB9ED19F0A8C6D0A04EED93D99E553B1",typeof(global::Sons.Ai.Vail.VailActor)),
                    Q(typeof(global::Sons.Ai.Vail.VailActorManager),"ClearActorManagedStimuli",41506496,400,"C3E482902DAD31AF2C39E0CF4BEBDF0D28202260D6DEB9A3B8FC6D5E1DA3B911",typeof(global::Sons.Ai.Vail.VailActor)),
                ]);
                actorSecond.AddRange(
                [
                    Stimulus("SetActorTargetSeat",42299920,144,"C246BEA01A854C89983D174D3034495BCED0693D93AA9603A76ACBC0BE9EDD71",typeof(int),typeof(global::Sons.Ai.Vail.VailActor)),
                    Stimulus("SetActorConnectedToCart",42300448,272,"C07E46D3D5523DE5C1FBB7B7484F5FE617466E1834626016410453D30FC9B0B2",typeof(int),typeof(global::Sons.Ai.Vail.VailActor)),
                ]);
                // The RootMotion types are reached through the assembly of the _leftHandLimb
                // property's type. GetType with true throws if either type is missing, and Require
                // throws if the property itself is missing. Qualification therefore fails instead
                // of silently patching nothing.
                var limbs = typeof(global::Sons.Animation.IkTargetsController).GetProperty("_leftHandLimb",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public); Require(limbs != null,"The qualified RootMotion limb API is unavailable."); var manager = limbs.PropertyType.Assembly.GetType("RootMotion.SolverManager",true); var solver = limbs.PropertyType.Assembly.GetType("RootMotion.FinalIK.IKSolver",true);
                receivers.AddRange(
                [
                    Q(manager,"Update",39380768,64,"BF937F690585B17C375A6685F44B1D3A28E674766922CE84DD658CC5B50491D5"),
                    Q(manager,"FixedUpdate",39382128,80,"989F887631F4FA5B9048B5B6101D07A88EB4B5359EF8628F57641EB3761E5869"),
                    Q(manager,"LateUpdate",39382208,80,"0264D367F0BC4F050438D1F635B54A01A1EB4344785ADA324DF007659CDA2781"),
                    Q(manager,"UpdateSolverExternal",39382288,112,"734AFE8F171EBC80753D51EB058578DF5FF4FC9C970ED4C64A5BDE083E8040C7"),
                    Q(solver,"Update",39620256,112,"8D73CBC1243A03552948133F12034998E7E0922F29EBEF5D157910B5E2DCA7A1"),
                ]);
            }
            /// <summary>
            /// These helpers fix the declaring type and forward name, rva, length, hash and
            /// parameters to Q unchanged.
            /// </summary>
            private static System.Reflection.MethodInfo Actor(string name, int rva, int length, string hash, params Type[] parameters) => Q(typeof(global::Sons.Ai.Vail.VailActor), name, rva, length, hash, parameters);
            private static System.Reflection.MethodInfo NetworkActor(string name, int rva, int length, string hash) => Q(typeof(global::Sons.Ai.Vail.VailActorNetworked), name, rva, length, hash);
            private static System.Reflection.MethodInfo Stimulus(string name, int rva, int length, string hash, params Type[] parameters) => Q(typeof(global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli), name, rva, length, hash, parameters);
            /// <summary>
            /// Copy-on-write table read by Find. It is never mutated in place, only replaced whole
            /// by Acquire and Release.
            /// </summary>
            private static Entry[] _entries = [];
            /// <summary>
            /// Every method gets the named prefix and the After finalizer at Priority.Last. Other
            /// prefixes run before this one, so runOriginal already reflects their decisions when
            /// BeforePointer sees it.
            /// </summary>
            internal static void PatchWriters(System.Collections.Generic.List<System.Reflection.MethodInfo> entries, string prefix, ref PatchContext context)
            {
                foreach (var m in entries)
                    context.harmony.Patch(m,
                        prefix: new HarmonyLib.HarmonyMethod(typeof(CartOccupantWriterHooks), prefix) { priority = HarmonyLib.Priority.Last },
                        finalizer: new HarmonyLib.HarmonyMethod(typeof(CartOccupantWriterHooks), nameof(After)) { priority = HarmonyLib.Priority.Last });
            }
            /// <summary>
            /// One row per held pointer. A hold owns as many rows as it has Pointers.
            /// </summary>
            private readonly record struct Entry(IntPtr Pointer, CartOccupantWriterHold Hold);
            /// <summary>
            /// Passed by ref so the callers share one Harmony instance across patch calls.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
            internal struct PatchContext
            {
                public HarmonyLib.Harmony harmony;
            }
        }
        private sealed partial class CartOccupantWriterHold
        {
            private CartPlayerRigHold _playerRig;
            /// <summary>
            /// Re-establishes the hold on a used hold without throwing. TerminalConflict is set
            /// first, so RequireHeld will fail afterwards. Each step sits in its own try: a failed
            /// Acquire, rig rehold or animation pause does not stop the remaining steps.
            /// </summary>
            internal void ReholdForPlayerRuntime()
            {
                if (!_used)
                    return;
                if (TerminalConflict == null) TerminalConflict = "Occupied player runtime is quarantined.";
                if (!_held) { try { CartOccupantWriterHooks.Acquire(this); _held = true; } catch (Exception) { } }
                try { _playerRig?.Rehold(); } catch (Exception) { }
                foreach (var rig in _remotePlayerRigs) try { rig.Rehold(); } catch (Exception) { }
                foreach (var animation in _animations) try { animation.Pause(); } catch (Exception) { }
            }
            /// <summary>
            /// Occupants without a local player action become remote rigs only when PlayerNetworkId
            /// is non-zero; other occupants are skipped. Each captured rig receives the shared
            /// pointer set.
            /// </summary>
            private void CapturePlayerRigWriters(CartOccupants occupants, System.Collections.Generic.HashSet<IntPtr> pointers)
            {
                foreach (var occupant in occupants.RetainedOccupants())
                {
                    if (occupant.LocalPlayerAction is null)
                    {
                        if (occupant.PlayerNetworkId != 0)
                            _remotePlayerRigs.Add(occupants.CaptureRemotePlayerRig(occupant.Slot, pointers));
                        continue;
                    }
                    // A second local seated player throws, as does a missing qualification of the
                    // player frame writers.
                    Require(_playerRig == null, "Only one exact local seated player may be retained.");
                    Require(CartOccupantWriterHooks.PlayerRigWritersQualified, "Original seated player frame writers have not been qualified.");
                    _playerRig = new CartPlayerRigHold(occupants, occupant, pointers);
                }
            }
            private void PausePlayerRig()
            {
                foreach (var rig in _remotePlayerRigs) rig.Pause();
                _playerRig?.Pause();
            }
            /// <summary>
            /// Both checks pass false to RequireCurrent, while RequirePlayerRigHeld passes true.
            /// Rigs are checked in the same order in both: local first, then remote.
            /// </summary>
            private void RequirePlayerRig()
            {
                _playerRig?.RequireCurrent(false);
                foreach (var rig in _remotePlayerRigs) rig.RequireCurrent(false);
            }
            private void RequirePlayerRigHeld()
            {
                _playerRig?.RequireCurrent(true);
                foreach (var rig in _remotePlayerRigs) rig.RequireCurrent(true);
            }
            /// <summary>
            /// All remote rigs are verified as held before any rig is restored. A stale remote rig
            /// therefore fails before the local rig changes.
            /// </summary>
            private void RestorePlayerRig()
            {
                try
                {
                    foreach (var rig in _remotePlayerRigs) rig.RequireCurrent(true);
                    _playerRig?.Restore();
                    foreach (var rig in _remotePlayerRigs) rig.Restore();
                }
                catch
                {
                    // On any failure every rig is re-held and every animation paused, each step
                    // independently. Only the first failing step writes TerminalConflict. The
                    // original exception is then rethrown.
                    try { _playerRig?.Rehold(); } catch (Exception) { if (TerminalConflict == null) TerminalConflict = "Original seated player restoration could not be kept held."; }
                    foreach (var rig in _remotePlayerRigs)
                    {
                        try { rig.Rehold(); }
                        catch (Exception) { if (TerminalConflict == null) TerminalConflict = "Original remote seat restoration could not be kept held."; }
                    }
                    foreach (var animation in _animations)
                    {
                        try { animation.Pause(); }
                        catch (Exception) { if (TerminalConflict == null) TerminalConflict = "Occupied animation restoration could not be kept held."; }
                    }
                    throw;
                }
            }
            /// <summary>
            /// Unlike the catch path above, this rehold is unguarded, so the first failing rig
            /// stops the rest.
            /// </summary>
            private void ReholdPlayerRig()
            {
                _playerRig?.Rehold();
                foreach (var rig in _remotePlayerRigs) rig.Rehold();
            }
            /// <summary>
            /// This returns false once the hold is no longer held, and for a null component.
            /// Otherwise the local rig is checked first, then each remote rig.
            /// </summary>
            internal bool OwnsRetainedPlayerWriter(UnityEngine.Component component)
            {
                if (!_held || component is null) return false;
                if (_playerRig?.Owns(component) == true) return true;
                foreach (var rig in _remotePlayerRigs) if (rig.Owns(component)) return true;
                return false;
            }
            internal bool IsHeld => _held;
            /// <summary>
            /// Distinct values, because they are copied from a HashSet. These are exactly the
            /// pointers registered by Acquire.
            /// </summary>
            internal readonly nint[] Pointers;
            /// <summary>
            /// The hooks write this first-come with CompareExchange, so a later message never
            /// replaces the first one.
            /// </summary>
            internal string Conflict;
            internal string TerminalConflict;
            private readonly CartOccupants _occupants;
            private readonly global::Sons.Gameplay.PlayerGolfCartAction _player;
            private readonly BoltEntity _ghost;
            private readonly global::Sons.Gameplay.GolfCartGhostController _controller;
            private readonly nint _ghostBacking, _ghostState;
            private readonly ulong _ghostId; private readonly bool _ghostOwner, _playerEnabled, _controllerEnabled;
            private readonly System.Collections.Generic.List<CartOccupants.RemotePlayerRig> _remotePlayerRigs = [];
            private readonly System.Collections.Generic.List<Action> _independentChecks = [];
            private readonly System.Collections.Generic.List<ActorAnimationHold> _animations = [];
            private bool _held, _used;
            /// <summary>
            /// Captures the occupants' state and pointers only. Registration happens later through
            /// Acquire, so hooks do not block anything yet.
            /// </summary>
            internal CartOccupantWriterHold(CartOccupants occupants)
            {
                CartOccupantWriterHooks.RequireReady(); _occupants = occupants;
                var pointers = new System.Collections.Generic.HashSet<IntPtr>();
                foreach (var occupant in occupants.RetainedOccupants())
                {
                    if (occupant.LocalPlayerAction is not null)
                    {
                        // At most one local cart action. Its enabled state is saved, and it must
                        // be live with no pending Invoke.
                        Require(_player is null, "Only one exact local cart action may be held.");
                        _player = occupant.LocalPlayerAction; _playerEnabled = _player!.enabled;
                        Require(Live(_player) && !_player!.IsInvoking(), "Local cart action has a pending invoke.");
                        pointers.Add(_player.Pointer);
                    }
                    if (occupant.DriverGhost is not null)
                    {
                        // The ghost controller must have the exact save type and be live with no
                        // pending Invoke. Its network id, entity and serializer pointers, owner
                        // flag and enabled state are recorded for later comparison.
                        _ghost = occupant.DriverGhost; _controller = _ghost!.GetComponent<global::Sons.Gameplay.GolfCartGhostController>();
                        RequireExactSaveType(_controller);
                        Require(Live(_controller) && !_controller!.IsInvoking(), "Ghost writer lifecycle is unavailable.");
                        _ghostId = _ghost.networkId.PackedValue; _ghostBacking = _ghost._entity.Pointer;
                        _ghostState = _ghost._entity.Serializer.Pointer; _ghostOwner = _ghost.isOwner;
                        _controllerEnabled = _controller!.enabled;
                        // Inactive children are included (true). Any non-kinematic Rigidbody
                        // rejects the hold, since its physics would keep writing the ghost.
                        foreach (var rb in _ghost.GetComponentsInChildren<UnityEngine.Rigidbody>(true)) Require(rb.isKinematic, "A retained ghost has independent dynamic physics.");
                        pointers.Add(_controller.Pointer); pointers.Add(_ghostBacking);
                    }
                }
                // Both capture steps receive the same pointer set before it is frozen into
                // Pointers.
                CaptureIndependentWriters(occupants, pointers);
                CapturePlayerRigWriters(occupants, pointers);
                Pointers = new nint[pointers.Count]; pointers.CopyTo(Pointers);
                // The final consistency check runs after Pointers is assigned.
                RequireCurrent();
            }
        }
    }
}
