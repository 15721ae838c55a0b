/*
 * Records a snapshot of a seated cart occupant and its network attachments, so that later checks
 * can confirm nothing has changed. It also installs Harmony prefixes on the cart action, ghost,
 * Bolt entity and player rig methods that write to occupants. PlayerIdentity captures the rig,
 * animator, local-player and projection state once, and RequireCurrent compares the live objects
 * against that capture. AttachmentIdentity does the same for a BoltEntity's instance, native
 * pointers, network id and authority. CartOccupantWriterHooks.Arm qualifies every target method
 * and patches it once, then records the arming thread and frame. RequireReady and the prefixes
 * rely on those values, and lookups resolve a native pointer to its hold through Find over the
 * shared _entries snapshot.
 */
using System;


using System.Collections.Generic;



using System.Reflection;

using System.Threading;

using BoltInternal;

using HarmonyLib;

using Il2CppInterop.Runtime;

using Il2CppInterop.Runtime.InteropTypes;

using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Dortelio.Loader;

using Sons.Ai.Vail;

using Sons.Animation;

using Sons.Animation.Mae;

using Sons.Gameplay;

using UnityEngine;

using UnityEngine.SceneManagement;

using UdpKit;

using TheForest.Utils;
using StimuliTypes = Sons.Ai.Vail.StimuliTypes;



namespace Dortelio.Sons;



public static partial class VehiclePreservation

{

    private sealed partial class CartPlayerMigration

    {
        /// <summary>
        /// Fixed record of one seated player, taken at construction and compared against the live
        /// objects on every check. Fields that are not captured keep their defaults. These are the
        /// projection fields when Projection is null, the local-player fields when LocalAction is
        /// null, and _ghost when DriverGhost is null.
        /// </summary>
        private sealed class PlayerIdentity
        {
            /// <summary>
            /// The same player object is kept so that each check re-reads its current Rig,
            /// Animator, LocalAction, Projection and DriverGhost.
            /// </summary>
            private readonly CartMigrationPlayer _player;
            private readonly AttachmentIdentity _entity;
            private readonly AttachmentIdentity _ghost;
            private readonly Transform _parent;
            private readonly Transform _camera;
            private readonly Component _character;
            private readonly GameObject _inputHolder;
            private readonly Il2CppObjectBase _actionState;
            private readonly RuntimeAnimatorController _controller;
            private readonly Vector3 _position;
            private readonly Vector3 _scale;
            private readonly Vector3 _projectionPosition;
            private readonly Quaternion _rotation;
            private readonly Quaternion _projectionRotation;
            private readonly bool _animatorEnabled;
            private readonly bool _rootMotion;
            private readonly bool _inputsSet;
            /// <summary>
            /// Animation speed as it was before any hold, passed through Finite. RequireReleased
            /// compares the live speed against this value.
            /// </summary>
            private readonly float _speed;

            /// <summary>
            /// Captures attachments first, because AttachmentIdentity validates the entity at
            /// construction. Pose, animator settings and local-player references are captured after
            /// that.
            /// </summary>
            internal PlayerIdentity(CartMigrationPlayer player)
            {
                _player = player;
                _entity = new(player.Entity, player.PlayerNetworkId);
                if (player.DriverGhost != null)
                {
                    // The ghost attachment is keyed by the seat network id, while the player
                    // attachment is keyed by the player network id.
                    _ghost = new(player.DriverGhost, player.SeatNetworkId);
                }

                // The parent and world pose are recorded here so that any reparenting or movement
                // during preservation shows up as a mismatch in RequireCurrent.
                _parent = player.Rig.parent;
                _position = player.Rig.position;
                _rotation = player.Rig.rotation;
                _scale = player.Rig.localScale;
                if (player.Projection != null)
                {
                    _projectionPosition = player.Projection.position;
                    _projectionRotation = player.Projection.rotation;
                }

                _controller = player.Animator.runtimeAnimatorController;
                _animatorEnabled = player.Animator.enabled;
                _rootMotion = player.Animator.applyRootMotion;
                _speed = Finite(player.Animator.speed);
                // Only a local seated player has a LocalAction. For that player, the global
                // LocalPlayer camera and first-person character are pinned alongside the action's
                // input holder, setup flag and state object.
                if (player.LocalAction != null)
                {
                    _camera = LocalPlayer.MainCamTr;
                    _character = LocalPlayer.FpCharacter;
                    _inputHolder = player.LocalAction._inputStateHolder;
                    _inputsSet = player.LocalAction._hasSetupInputs;
                    _actionState = player.LocalAction._state;
                }

                // Checks the fresh snapshot against itself with held false, because the animation
                // clock has not been frozen yet at this point.
                RequireCurrent(false);
            }

            /// <summary>
            /// Re-validates every captured fact. With held true, it also demands that the animator
            /// is paused at speed zero. Each group of checks goes through Require with its own
            /// message, so a failure names the part that changed.
            /// </summary>
            internal void RequireCurrent(bool held)
            {
                _entity.RequireCurrent();
                _ghost?.RequireCurrent();
                CartMigrationPlayer player = _player;
                // The animator must sit on the rig itself or on a descendant of it. Comparing
                // Pointer values accepts the case where both wrappers refer to the same native
                // transform.
                Require(
                    Live(player.Rig) && SameObject(player.Rig.parent, _parent) &&
                    player.Rig.gameObject.activeInHierarchy && Live(player.Animator) &&
                    SameObject(player.Animator.runtimeAnimatorController, _controller) &&
                    player.Animator.enabled == _animatorEnabled &&
                    player.Animator.applyRootMotion == _rootMotion &&
                    (player.Animator.transform.Pointer == player.Rig.Pointer ||
                     player.Animator.transform.IsChildOf(player.Rig)),
                    "The retained player rig or animator ownership changed.");
                if (player.LocalAction != null)
                {
                    // For the local player, the LocalPlayer globals must still resolve to this
                    // rig, animator, camera and character. The action state must still be
                    // connected at the player's own Slot, and the action must still live under the
                    // rig.
                    Require(Live(player.LocalAction) && SameEntity(
                        LocalPlayer.Entity, player.Entity) && SameObject(
                        LocalPlayer.Transform, player.Rig) && SameObject(
                        LocalPlayer.Animator, player.Animator) && Live(_camera) &&
                        SameObject(LocalPlayer.MainCamTr, _camera) &&
                        Live(_character) && SameObject(
                        LocalPlayer.FpCharacter, _character) &&
                        SameObject(player.LocalAction._state, _actionState) &&
                        _actionState != null &&
                        player.LocalAction._state.IsConnected &&
                        player.LocalAction._state.ConnectedSlotIndex == player.Slot &&
                        SameObject(player.LocalAction._inputStateHolder, _inputHolder) &&
                        player.LocalAction._hasSetupInputs == _inputsSet &&
                        player.LocalAction.transform.IsChildOf(player.Rig),
                        "The original seated local rig was replaced.");
                }
                else
                {
                    // A remote player has no action to compare, so the rig is identified by
                    // requiring it to remain the entity's own transform.
                    Require(SameObject(player.Entity.transform, player.Rig),
                        "The remote seated player rig was replaced.");
                }

                if (player.Projection != null)
                {
                    // The projection must be the rig itself or one of its children. It is checked
                    // only when it exists now.
                    Require(Live(player.Projection) && (player.Projection.Pointer ==
                        player.Rig.Pointer || player.Projection.IsChildOf(player.Rig)),
                        "The retained remote seat projection changed ownership.");
                }

                if (_ghost != null)
                {
                    // The driver ghost state must expose exactly four connected slots, and slot 0
                    // must still hold this player's packed network id.
                    Require(player.DriverGhost.TryFindState<IGolfCartState>(
                        out IGolfCartState state) &&
                        state.ConnectedSlots.Length == 4 &&
                        state.ConnectedSlots.GetValueNetworkId(0).PackedValue ==
                        player.PlayerNetworkId,
                        "The retained driver ghost no longer names the exact player.");
                    // Slots 1, 2 and 3 must each read packed id 0, so a ghost that is driver-only
                    // stays empty of passengers.
                    for (int index = 1; index < 4; index++)
                    {
                        Require(state.ConnectedSlots.GetValueNetworkId(index)
                            .PackedValue == 0UL,
                            "A retained driver ghost acquired a passenger.");
                    }
                }

                // Unity's == for Vector3 and Quaternion compares within a small tolerance, so
                // float noise passes. Because && binds tighter than ||, the projection pose is
                // compared only when Projection is not null.
                Require(player.Rig.position == _position && player.Rig.rotation ==
                    _rotation && player.Rig.localScale == _scale &&
                    (player.Projection == null || player.Projection.position == _projectionPosition &&
                     player.Projection.rotation == _projectionRotation),
                    "The retained seated player pose moved during preservation.");
                if (held)
                {
                    Require(player.Animator.speed == 0F,
                        "The held seated player animation clock resumed.");
                }
            }

            /// <summary>
            /// After release, the animator speed must equal the captured value exactly. A clock
            /// still at zero, or set to any other speed, fails.
            /// </summary>
            internal void RequireReleased()
            {
                Require(_player.Animator.speed == _speed,
                    "The original seated player animation speed was not restored.");
            }
        }

        /// <summary>
        /// Identity of one BoltEntity attachment, made of its managed instance, native backing
        /// pointers, ids and ownership, so that a re-attached or replaced entity is detected.
        /// </summary>
        private sealed class AttachmentIdentity
        {
            private readonly BoltEntity _entity;
            private readonly ulong _id;
            /// <summary>
            /// Native addresses of the backing entity, its serializer, its source and its
            /// controller. An absent source or controller is stored as IntPtr.Zero, so it compares
            /// equal only while it stays absent.
            /// </summary>
            private readonly IntPtr _backing;
            private readonly IntPtr _state;
            private readonly IntPtr _source;
            private readonly IntPtr _controller;
            private readonly int _instance;
            private readonly int _prefab;
            private readonly bool _owner;

            /// <summary>
            /// Refuses to snapshot an entity that is not live, not attached, or missing a backing
            /// entity or serializer.
            /// </summary>
            internal AttachmentIdentity(BoltEntity entity, ulong id)
            {
                Require(Live(entity) && entity.isAttached &&
                    entity._entity?.Serializer != null,
                    "The retained player/ghost attachment is unavailable.");
                _entity = entity;
                _id = id;
                _instance = entity.GetInstanceID();
                _prefab = entity.prefabId.Value;
                _backing = entity._entity.Pointer;
                _state = entity._entity.Serializer.Pointer;
                _source = entity.source == null ? IntPtr.Zero : entity.source.Pointer;
                _controller = entity.controller == null ? IntPtr.Zero :
                    entity.controller.Pointer;
                _owner = entity.isOwner;
                // The immediate check also confirms that the given id equals the entity's current
                // network id, and that the network lookup for that id returns this entity.
                RequireCurrent();
            }

            internal void RequireCurrent()
            {
                // The final FindEntity lookup makes sure the network registry still maps the
                // stored id to this exact entity, and not just to an entity with matching fields.
                bool same = Live(_entity) && _entity.GetInstanceID() == _instance &&
                    _entity.isAttached && _entity.networkId.PackedValue == _id &&
                    _entity.prefabId.Value == _prefab && _entity.isOwner == _owner &&
                    _entity._entity?.Pointer == _backing &&
                    _entity._entity.Serializer?.Pointer == _state &&
                    (_entity.source == null ? IntPtr.Zero : _entity.source.Pointer) ==
                    _source && (_entity.controller == null ? IntPtr.Zero :
                    _entity.controller.Pointer) == _controller &&
                    SameEntity(BoltNetwork.FindEntity(new Bolt.NetworkId(_id)), _entity);
                Require(same, "The retained player/ghost attachment, state or authority changed.");
            }
        }

    }

    private static partial class CartOccupantWriterHooks
    {
        /// <summary>
        /// Set on the first Arm call, so installation is tried only once. Later calls report the
        /// stored outcome instead of patching again.
        /// </summary>
        private static bool _attempted;
        /// <summary>
        /// Volatile because the prefixes read it while deciding whether to act.
        /// </summary>
        private static volatile bool _installed;
        /// <summary>
        /// Managed thread id recorded by Arm. RequireReady and BeforeActorSecond compare the
        /// current thread against it.
        /// </summary>
        private static int _thread;
        /// <summary>
        /// Frame count recorded at install. RequireReady rejects any acquisition in that same
        /// frame.
        /// </summary>
        private static int _frame;
        /// <summary>
        /// RequireReady demands that this is zero, meaning no hooked call is in progress on the
        /// stack.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// Read with Volatile.Read. Any nonzero value makes RequireReady fail.
        /// </summary>
        private static int _wrongThread;
        /// <summary>
        /// Message of the exception that stopped installation, reused by every later Arm or
        /// RequireReady failure.
        /// </summary>
        private static string? _failure;

        /// <summary>
        /// Looks up the hold by the same key it was registered under. For a local seat that is the
        /// LocalAction pointer, and for a remote seat it is the entity's backing native pointer. It
        /// then asks the hold to confirm it is still held.
        /// </summary>
        internal static void RequirePlayerRuntimeHeld(CartMigrationPlayer player)
        {
            bool seated = player.LocalAction != null;
            CartOccupantWriterHold? hold = Find(seated ?
                player.LocalAction.Pointer : player.Entity._entity.Pointer);
            Require(hold != null, "The exact existing occupant writer lease is missing.");
            hold.RequireHeld();
        }

        /// <summary>
        /// Becomes true only after all six rig writer methods have been qualified and added to the
        /// patch list.
        /// </summary>
        internal static bool PlayerRigWritersQualified { get; private set; }

        /// <summary>
        /// Null-safe. The "== true" comparison turns a missing hold into false.
        /// </summary>
        internal static bool IsPlayerWriterHeld(Component component)
        {
            return component != null && Find(component.Pointer)
                ?.OwnsRetainedPlayerWriter(component) == true;
        }

        /// <summary>
        /// Returns true when a hold owns the component, and notes the attempted method on that
        /// hold. CompareExchange against null keeps only the first conflict message, and later
        /// attempts leave it unchanged.
        /// </summary>
        internal static bool TryBlockPlayerEffect(Component component, string method)
        {
            CartOccupantWriterHold? hold = component == null ? null :
                Find(component.Pointer);
            if (hold?.OwnsRetainedPlayerWriter(component) != true)
            {
                return false;
            }

            Interlocked.CompareExchange(ref hold.Conflict,
                "Committed seated player effect reached its held writer: " + method,
                null);
            return true;
        }

        /// <summary>
        /// Adds the first-person character and player animator update methods to the list that Arm
        /// patches with Before. The flag is set after AddRange, so a failed qualification leaves it
        /// false.
        /// </summary>
        private static void QualifyPlayerRigWriters(List<MethodInfo> receivers)
        {
            receivers.AddRange(new[]
            {
                Q(typeof(FirstPersonCharacter), "Update", 49800768, 3344,
                    "29B9D5C15EBF9452AAE1A2C0AC92B5EB547C5189104EEA4B15FCA3ECDCBCA034"),
                Q(typeof(FirstPersonCharacter), "FixedUpdate", 49807136, 4048,
                    "408637FA1C258F9BA8B3B0B2595835C4F5A5775FD8E30C42FD6FCA18DF942624"),
                Q(typeof(PlayerAnimatorControl), "Update", 56241552, 5344,
                    "2DD66D243E7313234F8BDC5E85823BCD7AD205F0234BA0187F25C5A471BF1045"),
                Q(typeof(PlayerAnimatorControl), "FixedUpdate", 56247504, 1968,
                    "D1A5F4F7116AB5AD2714FE5D681FCED7592BAD54FE7613D97CA69EF998F3999D"),
                Q(typeof(PlayerAnimatorControl), "LateUpdate", 56249584, 928,
                    "3230AC7DBCFB2C3BAEEC0499D13D3812286947DFD0CB1E9AE192DC1D62693C82"),
                Q(typeof(PlayerAnimatorControl), "OnAnimatorMove", 56253264, 208,
                    "2DAC961613E715D3306A9FE9B9F35351DAC76AD94CD54CF2A0DA4C2D6ED7D672")
            });
            PlayerRigWritersQualified = true;
        }

        /// <summary>
        /// Installs all occupant writer prefixes at most once. Every call, including the first,
        /// ends by requiring that installation succeeded.
        /// </summary>
        internal static void Arm()
        {
            // Cart lifecycle hooks and a recognized game build are preconditions, and arming must
            // happen on the selected thread.
            Require(CartWriterHooks.Installed && GameBuild.IsRecognized &&
                OnSelectedThread(),
                "Qualified cart lifecycle support must already be installed.");
            if (_attempted)
            {
                Require(_installed, _failure ?? "Occupant writer hooks are unavailable.");
                return;
            }

            // Set before the try block, so that a failed install is not retried on the next call.
            _attempted = true;
            Harmony? harmony = null;
            try
            {
                // Each entry is qualified through Q with the values exactly as listed. Any
                // qualification that throws lands in the catch, and nothing is reported as
                // installed. All of these methods get the Before prefix, which keys on the
                // instance pointer.
                List<MethodInfo> indirect =
                [
                    Base("Update", 54384224, 64,
                        "FAAC19A88AA0198FF8B602FBEC9D67B0F741AF584BCF5FAA26919A4DC9FBCC96"),
                    Base("Initialize", 54384320, 800,
                        "4E6590E5C335016446E8E11AF1F420D9CE91C011B790CD33B351138CCBEF7B08",
                        typeof(GolfCartController), typeof(int)),
                    Base("InitializeConnectedTransform", 54385120, 128,
                        "84869EC93929659AE21D3B683A8CF99F8285700BE9E73C155B75CB0B17DA1AF8"),
                    Base("SetupInputs", 54385760, 640,
                        "4FA06FEFAC3FD0C6BF3E587E9591153FBB271CE6A19E8CAD25F1B75266EC5A56"),
                    Base("ClearInputs", 54386400, 496,
                        "AE6DA589AAD7E0D637C323B38EE677D61937512D584001024AAEEBD486BB9E7A"),
                    Base("OnDisconnectAction", 54386896, 544,
                        "D863110BCF408BC43978373F1BA9E4F1F0FF98D4745B5C38935F4C3A408582C3",
                        typeof(UnityEngine.InputSystem.InputAction.CallbackContext)),
                    Base("Disconnect", 54387792, 912,
                        "7FCE9075A8EA2FF906F701813FEA36ADCEC9AD32FC0E455DAD9264000191A4C0",
                        typeof(GolfCartController), typeof(bool)),
                    Base("OnDestroy", 54388704, 96,
                        "AD2195E469C419D1DBFCFCB08367FCC26788BE42028A31059E171B7AB650CD27"),
                    Base("SetNetworkProxyConnectedTransform", 54388800, 128,
                        "B8992310387C85AFD46AD6BE80C9E14F0DA6CF279CBD9005D56879D2419519E6",
                        typeof(Vector3), typeof(Quaternion)),
                    Passenger("LastUpdate", 54399408, 736,
                        "E9B9B9BD73C73027DD02FD27D31CEE1C8D68BDD627D479A899046BF48E9B8495"),
                    Passenger("PostInitialize", 54400144, 2144,
                        "D5EEF93C1651A60232F64843FA572D0F5C08E945A1A79C12982F25C88F23DBA1",
                        typeof(GolfCartController)),
                    Passenger("SetupInputs", 54402288, 688,
                        "028CDCF40C2066E4AA5A1299E42D6214C111155832B791710B96428E01EDBF4E"),
                    Passenger("ClearInputs", 54402976, 336,
                        "5A67BFD383D0FDBA76E08B842AE324B06DB406D70FC628CF2AB4694695105736"),
                    Passenger("DoZoomMapAction", 54403312, 128,
                        "4835683C2E043796174F57E6BA4C10FDD1F63DEFA1BD792A4D36148397FB9162",
                        typeof(UnityEngine.InputSystem.InputAction.CallbackContext)),
                    Passenger("DisconnectPlayerHook", 54403440, 2640,
                        "DE6CD8C1A03CE7B515EEEBA7BD1FF93AA365A7DE5000282D212859E59C2153AA",
                        typeof(GolfCartController), typeof(bool)),
                    Passenger("TriggerDisconnect", 54406080, 96,
                        "2B83FE9C125CBEE2CC67A76A793E7216BBE52D5E3DBEF12DDAF5339B4ECA6086",
                        typeof(bool)),
                    Driver("UpdateInput", 54389168, 784,
                        "F064581288D039083FC724C034FFD708A60EA859790729C3BDFE7B028C1BB814"),
                    Driver("LateUpdate", 54389952, 1152,
                        "A62B6EDE41AF4CCEFC3109B4D7AB9B65E6E3136CBA15A69CCAE91DCDDFE635A5"),
                    Driver("PostInitialize", 54391104, 2240,
                        "C7C791A4EAC8332ECEB4CC0307134141D3D25221AF7F14CA447CBA4B80A315F3",
                        typeof(GolfCartController)),
                    Driver("SetupInputs", 54393344, 688,
                        "F350234B3ACA3350D16F2550759DA629B116ACBA8E6858FF2DDD2D84D6ABABF1"),
                    Driver("DoZoomMapAction", 54394032, 128,
                        "6AA6448A4EC53CB858F0D2D042A88C687CCBC54C31482E7D1354B55EDF3094CE",
                        typeof(UnityEngine.InputSystem.InputAction.CallbackContext)),
                    Driver("ClearInputs", 54394160, 336,
                        "E72ADD715A604D784C7EE3F4047CBD5BFB8D09216F41822468DFC3FB4312411D"),
                    Driver("DisconnectPlayerHook", 54394496, 2704,
                        "26728A10CFF21B4CF60698C06F119635FB2B02916A0B72CEFB031F025D841DCD",
                        typeof(GolfCartController), typeof(bool)),
                    Driver("TriggerDisconnect", 54397200, 80,
                        "7EAEF93B718F908F39BB0CFDEE908D999963AFE9AE04D8907BD5848B397F0249",
                        typeof(bool)),
                    Driver("ConnectIk", 54397280, 224,
                        "3C9098F0C2D5EB959264750FD58327D978BAF4EEE2B5D1DA1DCB01F58F9E18B0",
                        typeof(GolfCartController), typeof(float), typeof(IkTargetsController)),
                    Driver("DisconnectIk", 54397504, 240,
                        "498B1C080B2337B6DB3B8E3F16F9ECE6E7066A0735244DB23DD0FC2F250543F8",
                        typeof(GolfCartController)),
                    Driver("OnTurnPerformed", 54397744, 128,
                        "667F4A5C3D6196A787280CC90AB9AA32C375D3BEA1AA53459B3883BCCF7251AF",
                        typeof(UnityEngine.InputSystem.InputAction.CallbackContext)),
                    Driver("OnReversePerformed", 54397872, 112,
                        "1AF9C05B0D3F6AA41A6B9D6451A57F5CAB73F971414DB26948B08F861F2538A0",
                        typeof(UnityEngine.InputSystem.InputAction.CallbackContext)),
                    Driver("OnThrottleAction", 54397984, 112,
                        "716D6C07C3EC79511F5385D8D50936AF49C3D79B9D15AEF65BC1C75CF8FF33C8",
                        typeof(UnityEngine.InputSystem.InputAction.CallbackContext)),
                    Ghost("Update", 54360192, 96,
                        "166DDA1415D8D1D1AFB60ACFB6A24AE6881FE38C3FD9A489BC8E0F87E6337D9A"),
                    Ghost("Attached", 54360288, 1152,
                        "E98246CC7DF7F4A7B2131AFF4F0298E7CCE7E6BDBA3E9BB635EF8FB06CC92351"),
                    Ghost("NonOwnerOnlyAttach", 54361440, 240,
                        "E37A6C342F98664D424EDA3B5D523853093A96869B1C38FEFC493C316FE90523"),
                    Ghost("OnSteeringWheelRotationChanged", 54361680, 464,
                        "5592D23002F03231D732F96220ABD39DC12C891EECC5B2FA0441E62BE6926181"),
                    Ghost("SetSteeringWheelRotation", 54362144, 336,
                        "57EE97FD7531D639EDC6DA3D27D2E2C070331E628C802BEA9C360A6685943C33",
                        typeof(float)),
                    Ghost("UpdateTransforms", 54362480, MaximumArrayLength,
                        "F9B8737FC4F3F9A3CF5FE191771C1469CC62A256D8EC10AC5F385A4A120CC9EA",
                        typeof(Transform), typeof(Il2CppSystem.Collections.Generic.List<Transform>)),
                    Ghost("SetDriverEntity", 54364016, 320,
                        "762D43A6CD8C0D03F2198927A79A475E4B77D2EDC19BDF0C74462D6CBEE9A558",
                        typeof(BoltEntity)),
                    Ghost("UpdatePower", 54364336, 288,
                        "232E9546DA69281EA258933949EBF5E650F542E325139A68D28E907C52093D49",
                        typeof(float)),
                    Ghost("UpdateVelocity", 54364624, 304,
                        "5747710FAD7E3E89B998F5E250D75183EFA42EDB420D92DAA8BA6B931C4DC3CA",
                        typeof(Vector3)),
                    Q(typeof(Bolt.Entity), "Render", 9730864, 80,
                        "8AF6D857DA27C5BD0BD6CC5978CB5DEC95F1F19BBCBD42F7A9F68E6B93525B9F"),
                    Q(typeof(Bolt.Entity), "Simulate", 9735328, 2208,
                        "C85DF49A3FFB90998C56A3B7265DAEA2866864A9C876BCE1C9F507F1FDC403B0")
                ];
                // These three lists are filled by QualifyIndependentWriters. Each is patched with
                // a prefix that keys on VailActor arguments instead of the instance.
                List<MethodInfo> beforeActorFirst = [];
                List<MethodInfo> beforeActorSecond = [];
                List<MethodInfo> beforeActorPair = [];
                QualifyIndependentWriters(indirect, beforeActorFirst,
                    beforeActorSecond, beforeActorPair);
                // The rig writers join the instance-keyed list and share the Before prefix.
                QualifyPlayerRigWriters(indirect);
                // The arming thread is recorded before any patch is applied.
                _thread = Environment.CurrentManagedThreadId;
                // All patches go through this one Harmony instance, so that UnpatchSelf can remove
                // partial work if a later step fails.
                harmony = new("com.solmerel.sotf.endnightloader.sons-cart-occupant-writers");
                var context = new PatchContext { harmony = harmony };
                PatchWriters(indirect, "Before", ref context);
                PatchWriters(beforeActorFirst, "BeforeActorFirst", ref context);
                PatchWriters(beforeActorSecond, "BeforeActorSecond", ref context);
                PatchWriters(beforeActorPair, "BeforeActorPair", ref context);
                // _frame and _installed are set only after every PatchWriters call succeeds.
                _frame = Time.frameCount;
                _installed = true;
            }
            catch (Exception exception)
            {
                // Only the message is kept. It becomes the failure text for this call and for
                // every later call.
                _failure = exception.Message;
                try
                {
                    // Undoes whatever patches were already applied. Errors from unpatching are
                    // swallowed so the original failure message is preserved.
                    harmony?.UnpatchSelf();
                }
                catch (Exception)
                {
                }
            }

            Require(_installed, _failure ?? "Occupant writer hooks are unavailable.");
        }

        /// <summary>
        /// Every hooked method is expected to return void. The remaining values pass straight to
        /// CartWriterHooks.Qualify.
        /// </summary>
        private static MethodInfo Q(Type type, string name, int rva, int length,
            string hash, params Type[] parameters)
        {
            return CartWriterHooks.Qualify(type, name, typeof(void), rva, length,
                hash, parameters);
        }

        /// <summary>
        /// Base, Passenger, Driver and Ghost each fix the declaring type and then forward to Q.
        /// </summary>
        private static MethodInfo Base(string name, int rva, int length,
            string hash, params Type[] parameters)
        {
            return Q(typeof(PlayerGolfCartAction), name, rva, length, hash, parameters);
        }

        private static MethodInfo Passenger(string name, int rva, int length,
            string hash, params Type[] parameters)
        {
            return Q(typeof(PlayerGolfCartPassengerAction), name, rva, length,
                hash, parameters);
        }

        private static MethodInfo Driver(string name, int rva, int length,
            string hash, params Type[] parameters)
        {
            return Q(typeof(PlayerGolfCartDriverAction), name, rva, length,
                hash, parameters);
        }

        private static MethodInfo Ghost(string name, int rva, int length,
            string hash, params Type[] parameters)
        {
            return Q(typeof(GolfCartGhostController), name, rva, length,
                hash, parameters);
        }

        /// <summary>
        /// Example: if Arm installs at frame 100, a call during frame 100 fails. A call at frame
        /// 101 passes, provided it runs on the arming thread with zero depth and no wrong-thread
        /// mark.
        /// </summary>
        internal static void RequireReady()
        {
            Arm();
            Require(Environment.CurrentManagedThreadId == _thread && _depth == 0 &&
                Volatile.Read(ref _wrongThread) == 0 && Time.frameCount != _frame,
                "Acquire occupant holds outside native callbacks on a later game frame.");
        }

        /// <summary>
        /// Linear scan over a snapshot of _entries read with Volatile.Read. The first entry whose
        /// pointer matches wins, and null means no hold.
        /// </summary>
        private static CartOccupantWriterHold? Find(IntPtr pointer)
        {
            foreach (Entry entry in Volatile.Read(ref _entries))
            {
                if (entry.Pointer == pointer)
                {
                    return entry.Hold;
                }
            }

            return null;
        }

        /// <summary>
        /// Harmony prefix. Static targets have no instance, so they pass IntPtr.Zero.
        /// BeforePointer's boolean result is returned to Harmony, which skips the original method
        /// when it is false.
        /// </summary>
        private static bool Before(Il2CppObjectBase? __instance,
            MethodBase __originalMethod, bool __runOriginal, out bool __state)
        {
            return BeforePointer(__instance == null ?
                IntPtr.Zero : __instance.Pointer, IntPtr.Zero, __originalMethod,
                __runOriginal, out __state);
        }

        /// <summary>
        /// Keys the hold lookup on the first argument's actor, not on the instance.
        /// </summary>
        private static bool BeforeActorFirst(VailActor? __0,
            MethodBase __originalMethod, bool __runOriginal, out bool __state)
        {
            return BeforePointer(__0 == null ? IntPtr.Zero : __0.Pointer,
                IntPtr.Zero, __originalMethod, __runOriginal, out __state);
        }

        /// <summary>
        /// The second argument's actor is the subject. The observer is the actor in the seat that
        /// the first argument indexes, when that seat can be resolved.
        /// </summary>
        private static bool BeforeActorSecond(StimuliTypes.GolfCartStimuli? __instance,
            int __0, VailActor? __1, MethodBase __originalMethod,
            bool __runOriginal, out bool __state)
        {
            IntPtr observer = IntPtr.Zero;
            // The seat is read only when installation is complete, the original will run, the call
            // is on the arming thread, and the index is in range. For example, index 2 needs at
            // least three seats. Otherwise the observer stays IntPtr.Zero.
            if (_installed && __runOriginal && Environment.CurrentManagedThreadId ==
                _thread && Live(__instance) && __instance._seats != null && __0 >= 0 &&
                __0 < __instance._seats.Length && __instance._seats[__0] is
                StimuliTypes.GolfCartStimuli.SeatInfo seat && seat._actor != null)
            {
                observer = seat._actor.Pointer;
            }

            return BeforePointer(__1 == null ? IntPtr.Zero : __1.Pointer, observer,
                __originalMethod, __runOriginal, out __state);
        }

        /// <summary>
        /// Passes both the instance actor and the first argument's actor, so a hold on either one
        /// is found.
        /// </summary>
        private static bool BeforeActorPair(VailActor? __instance, VailActor? __0,
            MethodBase __originalMethod, bool __runOriginal, out bool __state)
        {
            return BeforePointer(__instance == null ? IntPtr.Zero :
                __instance.Pointer, __0 == null ? IntPtr.Zero : __0.Pointer,
                __originalMethod, __runOriginal, out __state);
        }
    }

}
