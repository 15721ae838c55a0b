/*
 * Describes which parts of a player's networked state are mirrored: named scalar properties,
 * integer and float arrays, and transforms, each with a getter and, for many scalars, a setter.
 * PoseCapture collects a transform path that CreatePoseData turns into a PoseData snapshot.
 * AnimationParameterWrite packs a float, int or bool animator value into one int tagged with its
 * kind. AnimationContinuation holds a native delayed-transition iterator from
 * CoopMecanimReplicator and checks its class, entity and payload when built. TryEnter checks them
 * again before the continuation marks itself entered and becomes the pending delayed invocation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Sons.Ai.Vail;
using Sons.Animation.Mae;
using Sons.Multiplayer;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class PlayerPreservation {
   /// <summary>
   /// Bindings keyed by a native-sized integer; it is shared static state for the whole partial
   /// class.
   /// </summary>
   private static readonly Dictionary<nint, AnimationRuntimeBinding> RuntimeAnimationBindings = new();
   /// <summary>
   /// No byte-order mark, and throwOnInvalidBytes is true, so malformed UTF-8 raises an exception
   /// instead of being replaced silently.
   /// </summary>
   private static readonly UTF8Encoding Utf8 = new(false, true);

   private static readonly Scalar[] Scalars = [
      F("CharacterScale", s => s.CharacterScale, (s, v) => s.CharacterScale = v), F("MecanimSpeed", s => s.MecanimSpeed, (s, v) => s.MecanimSpeed = v),
      I("PlayerRace", s => s.PlayerRace, (s, v) => s.PlayerRace = v), I("PlayerVariationHair", s => s.PlayerVariationHair, (s, v) => s.PlayerVariationHair = v),
      F("hSpeed", s => s.hSpeed, (s, v) => s.hSpeed = v),
      I("itemAtFeet", s => s.itemAtFeet, (s, v) => s.itemAtFeet = v),
      F("vSpeed", s => s.vSpeed, (s, v) => s.vSpeed = v), F("overallSpeed", s => s.overallSpeed), F("weaponHit", s => s.weaponHit), F("normCamX", s => s.normCamX), F("normCamY", s => s.normCamY), F("spineBlendX", s => s.spineBlendX, (s, v) => s.spineBlendX = v), F("tiredFloat", s => s.tiredFloat), F("aimAtTarget", s => s.aimAtTarget), F("crouch", s => s.crouch), F("groundHeight", s => s.groundHeight), B("logHeld", s => s.logHeld),
      I("HeldOnlyItemId", s => s.HeldOnlyItemId, (s, v) => s.HeldOnlyItemId = v), I("HeldOnlyItemCount", s => s.HeldOnlyItemCount, (s, v) => s.HeldOnlyItemCount = v), F("coldFloat", s => s.coldFloat), F("inWaterBlend", s => s.inWaterBlend), B("bodyHeld", s => s.bodyHeld),
      I("CurrentView", s => s.CurrentView, (s, v) => s.CurrentView = v), B("FX_Fire", s => s.FX_Fire, (s, v) => s.FX_Fire = v), B("Bloody", s => s.Bloody, (s, v) => s.Bloody = v), B("Muddy", s => s.Muddy, (s, v) => s.Muddy = v), B("Cold", s => s.Cold, (s, v) => s.Cold = v), B("ShowLoadedAmmo", s => s.ShowLoadedAmmo, (s, v) => s.ShowLoadedAmmo = v), F("TreeDensity", s => s.TreeDensity, (s, v) => s.TreeDensity = v),
      B("MolotovFire", s => s.MolotovFire, (s, v) => s.MolotovFire = v), B("DynamiteFire", s => s.DynamiteFire, (s, v) => s.DynamiteFire = v), B("isTargetting", s => s.isTargetting, (s, v) => s.isTargetting = v), F("axeBlend1", s => s.axeBlend1), F("terrainAngle", s => s.terrainAngle), F("singleArmBlock", s => s.singleArmBlock), B("inWater", s => s.inWater, (s, v) => s.inWater = v), B("onRaft", s => s.onRaft, (s, v) => s.onRaft = v), B("IsWaitingToSleep", s => s.IsWaitingToSleep, (s, v) => s.IsWaitingToSleep = v), F("climbSpeed", s => s.climbSpeed), I("UnderfootSurface", s => s.UnderfootSurface, (s, v) => s.UnderfootSurface = v), B("UnderfootGore", s => s.UnderfootGore, (s, v) => s.UnderfootGore = v), B("zipLineAttach", s => s.zipLineAttach), I("LoopingEventPath", s => s.LoopingEventPath, (s, v) => s.LoopingEventPath = v), F("shellBlend", s => s.shellBlend), B("arrowFire", s => s.arrowFire, (s, v) => s.arrowFire = v),
      B("clampSpine", s => s.clampSpine), I("SpearedFishType", s => s.SpearedFishType, (s, v) => s.SpearedFishType = v), F("bowSpeed", s => s.bowSpeed), B("RightHandItemIsLit", s => s.RightHandItemIsLit, (s, v) => s.RightHandItemIsLit = v), B("LeftHandItemIsInactive", s => s.LeftHandItemIsInactive, (s, v) => s.LeftHandItemIsInactive = v),
      B("VREnabled", s => s.VREnabled, (s, v) => s.VREnabled = v), I("RightHandHeldItemId", s => s.RightHandHeldItemId), F("RightHandHeldItemIdFloat", s => s.RightHandHeldItemIdFloat), B("rightHandActive", s => s.rightHandActive, (s, v) => s.rightHandActive = v), B("HeadIsUnderwater", s => s.HeadIsUnderwater, (s, v) => s.HeadIsUnderwater = v), I("caveMask", s => s.caveMask, (s, v) => s.caveMask = v), I("Dying", s => s.Dying, (s, v) => s.Dying = v), I("StimuliFlags", s => s.StimuliFlags, (s, v) => s.StimuliFlags = v), F("VisibilityRangeMult", s => s.VisibilityRangeMult, (s, v) => s.VisibilityRangeMult = v), I("TiedUpState", s => s.TiedUpState, (s, v) => s.TiedUpState = v), I("MarkerHash", s => s.MarkerHash, (s, v) => s.MarkerHash = v), B("IsInMidAction", s => s.IsInMidAction, (s, v) => s.IsInMidAction = v), B("HasBackpack", s => s.HasBackpack, (s, v) => s.HasBackpack = v), I("RightHandVisualVariantNum", s => s.RightHandVisualVariantNum, (s, v) => s.RightHandVisualVariantNum = v), I("RightHandItemPlatingState", s => s.RightHandItemPlatingState, (s, v) => s.RightHandItemPlatingState = v), B("IsGoldArmorPlated", s => s.IsGoldArmorPlated, (s, v) => s.IsGoldArmorPlated = v), B("TactiPenHeld", s => s.TactiPenHeld, (s, v) => s.TactiPenHeld = v), B("TactiPadHeld", s => s.TactiPadHeld, (s, v) => s.TactiPadHeld = v), I("Expression", s => s.Expression, (s, v) => s.Expression = v), B("DisableBodyColliders", s => s.DisableBodyColliders, (s, v) => s.DisableBodyColliders = v), I("StandUpProps", s => s.StandUpProps, (s, v) => s.StandUpProps = v), F("treeHeightBlend", s => s.treeHeightBlend), I("HeldScrewStructureID", s => s.HeldScrewStructureID, (s, v) => s.HeldScrewStructureID = v), F("RideLeanRightLeft", s => s.RideLeanRightLeft), F("RideLeanForwardBack", s => s.RideLeanForwardBack), B("DrivingGolfCart", s => s.DrivingGolfCart), B("PassengerGolfCart", s => s.PassengerGolfCart), F("PassengerGolfCartIndex", s => s.PassengerGolfCartIndex), B("RadioIsOn", s => s.RadioIsOn, (s, v) => s.RadioIsOn = v), I("RadioTrackHash", s => s.RadioTrackHash, (s, v) => s.RadioTrackHash = v), B("VirginiaLikesPlayer", s => s.VirginiaLikesPlayer, (s, v) => s.VirginiaLikesPlayer = v), I("LeftGatherItem", s => s.LeftGatherItem, (s, v) => s.LeftGatherItem = v), I("RightGatherItem", s => s.RightGatherItem, (s, v) => s.RightGatherItem = v), B("InMenus", s => s.InMenus, (s, v) => s.InMenus = v), I("SpearedFishCount", s => s.SpearedFishCount, (s, v) => s.SpearedFishCount = v), B("IsRobbyDead", s => s.IsRobbyDead, (s, v) => s.IsRobbyDead = v)
   ];

   /// <summary>
   /// Integer network arrays read from PlayerState, each paired with the name it is stored under.
   /// </summary>
   private static readonly (string Name, Func<PlayerState, NetworkArray_Integer> Get)[] IntegerArrays = [("HeldItems", s => s.HeldItems), ("PlayerClothingIds", s => s.PlayerClothingIds), ("PlayerArmourIds", s => s.PlayerArmourIds), ("MapPieces", s => s.MapPieces), ("ClothWeapons", s => s.ClothWeapons), ("WeaponUpgrades", s => s.WeaponUpgrades), ("QuickSelectItemIds", s => s.QuickSelectItemIds), ("MecanimLayerHashes", s => s.MecanimLayerHashes)];
   /// <summary>
   /// Float network arrays; these only have getters, so writing happens through the returned array
   /// object, not through a setter.
   /// </summary>
   private static readonly (string Name, Func<PlayerState, NetworkArray_Float> Get)[] FloatArrays = [("MecanimLayerWeights", s => s.MecanimLayerWeights), ("MecanimLayerTimes", s => s.MecanimLayerTimes)];
   /// <summary>
   /// Network transforms read from PlayerState, named the same way as the arrays above.
   /// </summary>
   private static readonly (string Name, Func<PlayerState, NetworkTransform> Get)[] Transforms = [("Transform", s => s.Transform), ("RaftTransform", s => s.RaftTransform), ("HeadVR", s => s.HeadVR), ("RightHandVR", s => s.RightHandVR), ("LeftHandVR", s => s.LeftHandVR), ("ConnectedTransform", s => s.ConnectedTransform)];
   /// <summary>
   /// CheckSchema runs on the first read of Value and its result is cached; with Lazy's default
   /// thread-safe mode an exception from CheckSchema is cached and rethrown on each later read.
   /// </summary>
   private static readonly Lazy<string> SchemaError = new(CheckSchema);

   /// <summary>
   /// Steps gathered from leaf to root for target; CreatePoseData reverses them.
   /// </summary>
   private struct PoseCapture { internal List<PathStep> path; internal Transform target; }

   /// <summary>
   /// Reverses capture.path in place before copying it, so the same capture must be turned into
   /// pose data only once; a second call would reverse the list back to leaf-to-root order. World
   /// and local pose values are read from target at the moment of the call.
   /// </summary>
   private static PoseData CreatePoseData(PoseAnchor anchor, ulong entityId, int prefabId, string role, ref PoseCapture capture) { capture.path.Reverse(); return new(capture.path.ToArray(), capture.target.position, capture.target.rotation, capture.target.localScale, capture.target.localPosition, capture.target.localRotation, anchor, entityId, prefabId, role); }

   /// <summary>
   /// Carries one animator parameter value in a single int so float, int and bool writes share one
   /// layout.
   /// </summary>
   internal readonly struct AnimationParameterWrite {
      internal readonly string Name; private readonly ScalarKind _kind; private readonly int _value;
      private AnimationParameterWrite(string name, ScalarKind kind, int value) { Name = name; _kind = kind; _value = value; }
      /// <summary>
      /// The float is stored as its raw bits, e.g. 1.0f becomes 1065353216 (0x3F800000); readers
      /// must convert Value back with Int32BitsToSingle.
      /// </summary>
      internal static AnimationParameterWrite Float(string name, float value) => new(name, ScalarKind.Float, BitConverter.SingleToInt32Bits(value));
      internal static AnimationParameterWrite Integer(string name, int value) => new(name, ScalarKind.Integer, value);
      /// <summary>
      /// True is stored as 1 and false as 0.
      /// </summary>
      internal static AnimationParameterWrite Boolean(string name, bool value) => new(name, ScalarKind.Boolean, value ? 1 : 0);
      /// <summary>
      /// Only Float, Int and Bool parameter types can match; Trigger and any other type always
      /// return false.
      /// </summary>
      internal bool Matches(AnimatorControllerParameterType kind) => kind switch { AnimatorControllerParameterType.Float => _kind == ScalarKind.Float, AnimatorControllerParameterType.Int => _kind == ScalarKind.Integer, AnimatorControllerParameterType.Bool => _kind == ScalarKind.Boolean, _ => false };
      internal int Value => _value;
   }

   internal sealed partial class AnimationContinuation {
      internal readonly AnimationRuntimeBinding Binding;
      /// <summary>
      /// _time keeps the float's bits so later comparisons are exact bit equality, not float
      /// equality.
      /// </summary>
      private readonly CoopMecanimReplicator._SendTransitionEventDelayed_d__38 _iterator; private readonly int _hash, _layer, _time, _delay; private readonly bool _anyState; private bool _ownsPreservationEntry;
      internal bool Routing;
      internal bool Entered { get; private set; }
      internal bool Sent { get; set; }
      internal bool Failed { get; private set; }
      /// <summary>
      /// Accepts only an iterator whose native class is exactly the delayed transition iterator,
      /// then casts it and records the payload it was created with.
      /// </summary>
      internal AnimationContinuation(AnimationRuntimeBinding binding, Il2CppSystem.Collections.IEnumerator value, int hash, int layer, float time, BoltEntity entity, bool anyState, int delay) {
         Binding = binding; Require(value != null && !value.WasCollected && IL2CPP.il2cpp_object_get_class(value.Pointer) == Il2CppClassPointerStore<CoopMecanimReplicator._SendTransitionEventDelayed_d__38>.NativeClassPtr, "The native transition factory returned an unknown iterator.");
         _iterator = value.Cast<CoopMecanimReplicator._SendTransitionEventDelayed_d__38>(); _hash = hash; _layer = layer; _time = BitConverter.SingleToInt32Bits(time); _anyState = anyState; _delay = delay;
         // The entity must be the binding's entity, the state hash non-zero, the layer within 0 to
         // LayerCount minus 1, the time finite, and the iterator's state field zero.
         Require(entity != null && entity.Pointer == binding._entity.Pointer && hash != 0 && layer >= 0 && layer < binding.LayerCount && float.IsFinite(time) && _iterator.__1__state == 0, "Native transition creation identity or payload changed.");
         // Confirms the iterator's own fields already equal what was recorded.
         RequirePayload(value.Pointer);
      }
      /// <summary>
      /// Compares every payload field of the retained iterator to the values captured at
      /// construction, including the replicator and entity pointers. Time is compared by bits, so
      /// 0.0 and -0.0 count as different.
      /// </summary>
      private void RequirePayload(nint pointer) => Require(!_iterator.WasCollected && _iterator.Pointer == pointer && _iterator.__4__this?.Pointer == Binding._replicator.Pointer && _iterator.boltEntity?.Pointer == Binding._entity.Pointer && _iterator.stateHash == _hash && _iterator.layerArrayIdx == _layer && BitConverter.SingleToInt32Bits(_iterator.normalizedTime) == _time && _iterator.anyState == _anyState && _iterator.delay == _delay, "The retained native transition identity or payload changed.");
      /// <summary>
      /// acquired records whether this call itself took the preservation entry through Enter.
      /// </summary>
      internal bool TryEnter(nint pointer, Component owner, Component scheduler) {
         var acquired = false;
         try {
            // An already failed, sent or entered continuation cannot enter again, nor can one
            // start while another delayed invocation is recorded.
            Require(!Failed && !Sent && !Entered && _delayedAnimationInvocation == null, "Native animation continuation reentered or was already dispatched.");
            // Owner and scheduler must both be the binding's replicator object, checked by pointer
            // and by instance ID.
            Require(owner != null && scheduler != null && owner.Pointer == Binding._replicator.Pointer && scheduler.Pointer == owner.Pointer && owner.GetInstanceID() == Binding._replicatorInstance && scheduler.GetInstanceID() == Binding._replicatorInstance, "Native animation continuation lacks its exact observed scheduler.");
            // With no native animation invocation in progress, this continuation takes the entry
            // itself; otherwise it may only nest inside its own binding's invocation.
            if (_nativeAnimationInvocation == null) { acquired = Enter(); Require(acquired, "Animation continuation entered another preservation operation."); }
            else Require(ReferenceEquals(_nativeAnimationInvocation, Binding), "Another animation binding is invoking native code.");
            // Ownership, Entered and the depth count are set only after the binding and payload
            // checks pass. Any exception thrown in these checks calls Fail and returns false. The
            // finally block clears _busy when Enter succeeded but Entered was never reached, so
            // the entry is not left held.
            Binding.Validate(true, false); RequirePayload(pointer); _ownsPreservationEntry = acquired; Entered = true; _delayedAnimationInvocation = this; Binding._continuationDepth++; return true;
         } catch (Exception) { Fail(); return false; } finally { if (acquired && !Entered) _busy = false; }
      }
   }
}
