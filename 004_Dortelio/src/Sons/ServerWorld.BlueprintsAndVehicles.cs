/*
 * Reads blueprint crafting progress, the blueprint a player is holding for relocation, and golf
 * cart and log sled state from the networked world. Each capture helper walks from a network id or
 * connection to the native objects it needs, checking at every step that the wrapper is non-null,
 * not collected and still alive in Unity, and that pointers and packed network ids found by
 * different routes agree. The public reads capture twice and compare the resulting bindings, so
 * anything that moved between the two captures is reported as BindingChanged instead of a mixed
 * snapshot. Any exception is reported and turned into Failed.
 */
using System;
using System.Collections.Generic;
using Bolt;
using Construction;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Crafting.Structures;
using Sons.Gameplay;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class ServerWorld {
	/// <summary>
	/// Merges recipe-level and node-level ingredient reads into one row per item id. For example,
	/// two recipe entries for item 5 declaring 3 and 2, plus one node link for item 5 with applied
	/// 1, give one row with RecipeEntryCount 2, RecipeDeclaredCount 5, NodeLinkCount 1 and
	/// NodeAppliedCount 1. An item seen on only one side keeps zeros for the other side, and empty
	/// inputs give an empty array.
	/// </summary>
	private static BlueprintItemRequirementSnapshot[] SummarizeBlueprintRequirements(BlueprintRecipeIngredientRead[] recipeEntries, BlueprintIngredientRead[] nodeEntries) {
		Dictionary<int, BlueprintRequirementTotals> totalsByItem = new Dictionary<int, BlueprintRequirementTotals>();
		foreach (BlueprintRecipeIngredientRead entry in recipeEntries) {
			// A missing key leaves totals at its default of all zeros and false, so a new item
			// starts from zero. The totals are worked on as a copy, so the store at the end of the
			// loop body is what keeps the update.
			totalsByItem.TryGetValue(entry.ItemId, out BlueprintRequirementTotals totals);
			totals.RecipeEntryCount += 1;
			totals.RecipeDeclaredCount += entry.DeclaredCount;
			totals.RecipeDisabledCount += entry.DisabledCount;
			// The flag only ever turns on: once any entry for this item has a negative count, the
			// item stays marked even if later entries are non-negative.
			totals.HasNegativeCounts |= entry.DeclaredCount < 0 || entry.DisabledCount < 0;
			totalsByItem[entry.ItemId] = totals;
		}

		foreach (BlueprintIngredientRead entry in nodeEntries) {
			totalsByItem.TryGetValue(entry.ItemId, out BlueprintRequirementTotals totals);
			totals.NodeLinkCount += 1;
			totals.NodeDeclaredCount += entry.DeclaredCount;
			totals.NodeDisabledCount += entry.DisabledCount;
			totals.NodeAppliedCount += entry.AppliedCount;
			totals.NodeTotalCount += entry.TotalCount;
			totals.NodeRemainingCount += entry.RemainingCount;
			// Covers all five node counts, so a negative value in any one of them marks the item.
			totals.HasNegativeCounts |= entry.DeclaredCount < 0 || entry.DisabledCount < 0 ||
				entry.AppliedCount < 0 || entry.TotalCount < 0 || entry.RemainingCount < 0;
			totalsByItem[entry.ItemId] = totals;
		}

		// One slot per distinct item id, filled in dictionary order and then put in order by the
		// sort below.
		BlueprintItemRequirementSnapshot[] snapshots = new BlueprintItemRequirementSnapshot[totalsByItem.Count];
		int snapshotIndex = 0;
		foreach (KeyValuePair<int, BlueprintRequirementTotals> item in totalsByItem) {
			BlueprintRequirementTotals totals = item.Value;
			snapshots[snapshotIndex++] = new BlueprintItemRequirementSnapshot(
				item.Key,
				totals.RecipeEntryCount,
				totals.RecipeDeclaredCount,
				totals.RecipeDisabledCount,
				totals.NodeLinkCount,
				totals.NodeDeclaredCount,
				totals.NodeDisabledCount,
				totals.NodeAppliedCount,
				totals.NodeTotalCount,
				totals.NodeRemainingCount,
				totals.HasNegativeCounts);
		}

		// Dictionary enumeration order is not defined, so sorting ascending by item id gives
		// callers a fixed order. Item ids are dictionary keys, so no two rows tie.
		Array.Sort(snapshots, (BlueprintItemRequirementSnapshot left, BlueprintItemRequirementSnapshot right) => {
			return left.ItemId.CompareTo(right.ItemId);
		});
		return snapshots;
	}

	/// <summary>
	/// Same capture for callers that only need the links and the binding; the recipe output is
	/// dropped.
	/// </summary>
	private static WorldReadStatus CaptureBlueprintProgress(
		ulong networkId,
		out Il2CppSystem.Collections.Generic.List<StructureCraftingNode.CraftingIngredientLink> links,
		out BlueprintProgressBinding binding) {
		StructureRecipe ignoredRecipe;
		return CaptureBlueprintProgress(networkId, out links, out binding, out ignoredRecipe);
	}

	/// <summary>
	/// Resolves a network id to its crafting node and returns the node's recipe, its live
	/// ingredient link list, and a binding of pointers and flags that can be compared across
	/// captures. The outputs are reset first, so every failing return leaves null links and recipe
	/// and a default binding.
	/// </summary>
	private static WorldReadStatus CaptureBlueprintProgress(
		ulong networkId,
		out Il2CppSystem.Collections.Generic.List<StructureCraftingNode.CraftingIngredientLink> links,
		out BlueprintProgressBinding binding,
		out StructureRecipe recipe) {
		links = null;
		binding = default(BlueprintProgressBinding);
		recipe = null;

		BoltEntity entity = BoltNetwork.FindEntity(new NetworkId(networkId));
		// Id zero is rejected outright, and the entity found must carry exactly the packed id that
		// was asked for.
		if (networkId == 0UL || !IsLiveRangeEntity(entity) || entity.networkId.PackedValue != networkId) {
			return WorldReadStatus.EntityUnavailable;
		}

		StructureCraftingNode node;
		// Four checks: the component exists, the wrapper is non-null, the native object is not
		// collected, and Unity has not destroyed it.
		if (!entity.TryGetComponent<StructureCraftingNode>(out node) || node is null ||
			node.WasCollected || !node) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		BoltEntity nodeEntity = node.entity;
		// The node must point back to the very entity found by the lookup, with the same id.
		if (!IsLiveRangeEntity(nodeEntity) || nodeEntity.Pointer != entity.Pointer ||
			nodeEntity.networkId.PackedValue != networkId) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		recipe = node.Recipe;
		links = node._craftingIngredientLinks;
		if (recipe is null || recipe.WasCollected || !recipe || links == null || links.WasCollected) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		// The binding records the list's _version and Count as well as its pointer, so two
		// bindings differ when the same list was changed in between.
		binding = new BlueprintProgressBinding(entity.Pointer, node.Pointer, recipe.Pointer, links.Pointer,
			links._version, links.Count, recipe.Id, node._isActive, node._pendingDestroy, node._hasRuntimeIngredients);
		return WorldReadStatus.Success;
	}

	/// <summary>
	/// Copies one link into a plain record: the declared and disabled counts come from the recipe
	/// ingredient, and the applied, total and remaining counts come from the link. It returns
	/// false, leaving a default result, when the link or its ingredient is null or collected.
	/// </summary>
	private static bool TryReadBlueprintIngredient(
		StructureCraftingNode.CraftingIngredientLink link,
		out BlueprintIngredientRead result) {
		result = default(BlueprintIngredientRead);
		if (link == null || link.WasCollected) {
			return false;
		}

		StructureCraftingRecipeIngredient ingredient = link.Ingredient;
		if (ingredient == null || ingredient.WasCollected) {
			return false;
		}

		result = new BlueprintIngredientRead(
			link.Pointer,
			ingredient.Pointer,
			ingredient.ItemId,
			ingredient.Count,
			ingredient.DisabledCount,
			link.AppliedCount,
			link.TotalCount,
			link.RemainingCount);
		return true;
	}

	/// <summary>
	/// Resolves the player for the given Steam id, captures the relocation binding twice and the
	/// range source twice, and requires each pair to match before reporting a state. A zero Steam
	/// id or negative prefab id is rejected before any world access.
	/// </summary>
	public static bool TryReadBlueprintRelocationState(ServerSession session, ulong expectedSteamId, int requestedPrefabId, out BlueprintRelocationSnapshot snapshot, out WorldReadStatus status) {
		snapshot = null;
		if (expectedSteamId == 0UL || requestedPrefabId < 0) {
			status = WorldReadStatus.InvalidQuery;
			return false;
		}

		try {
			BoltConnection connection;
			// A null status means the source was captured; any other status is mapped to a
			// WorldReadStatus.
			NativeRangeStatus? preflightSourceFailure = CaptureRangeSource(session, expectedSteamId, out RangeBinding source, out connection);
			if (preflightSourceFailure != null) {
				status = BlueprintRelocationSourceStatus(preflightSourceFailure.Value);
				return false;
			}

			status = CaptureBlueprintRelocation(source, connection, requestedPrefabId, out BlueprintRelocationBinding first);
			if (status != WorldReadStatus.Success) {
				return false;
			}

			status = CaptureBlueprintRelocation(source, connection, requestedPrefabId, out BlueprintRelocationBinding second);
			if (status != WorldReadStatus.Success) {
				return false;
			}

			// Two equal captures show that the held structure, proxy, requested prefab and recipe
			// ids did not change between them.
			if (first != second) {
				status = WorldReadStatus.BindingChanged;
				return false;
			}

			// Capturing the source again after the reads confirms the player and connection stayed
			// the same for the whole read. Only the binding is compared; the second connection is
			// discarded.
			NativeRangeStatus? postReadSourceFailure = CaptureRangeSource(session, expectedSteamId, out RangeBinding postRead, out _);
			if (postReadSourceFailure != null) {
				status = BlueprintRelocationSourceStatus(postReadSourceFailure.Value);
				return false;
			}
			if (source != postRead) {
				status = WorldReadStatus.BindingChanged;
				return false;
			}

			// Nothing in the proxy and nothing held gives AuthoritativeIdle, and both set gives RegisteredRecipe. A mix
			// of the two, such as proxy -1 while holding a recipe, gives Inconsistent. When both
			// are set, the capture has already required them to be equal.
			BlueprintRelocationState relocationState = first.ProxyRecipeId == -1 && !first.HeldRecipeId.HasValue
				? BlueprintRelocationState.AuthoritativeIdle
				: first.ProxyRecipeId >= 0 && first.HeldRecipeId.HasValue
					? BlueprintRelocationState.RegisteredRecipe
					: BlueprintRelocationState.Inconsistent;
			// The last value compares native recipe pointers, so it is true only when the held
			// recipe is the same object as the requested prefab's recipe, and null when nothing is
			// held.
			snapshot = new BlueprintRelocationSnapshot(
				relocationState,
				source.PlayerNetworkId,
				first.ProxyNetworkId,
				first.RequestedRecipeId,
				first.ProxyRecipeId,
				first.HeldRecipeId,
				first.HeldRecipeId.HasValue ? first.HeldRecipePointer == first.RequestedRecipePointer : (bool?)null);
			status = WorldReadStatus.Success;
			return true;
		} catch (Exception exception) {
			status = WorldReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
	}

	/// <summary>
	/// Walks from the connection to its player entity, that player's held screw structure and its
	/// proxy, then the requested prefab's recipe and the held recipe. Each link is cross-checked
	/// against the source binding or the previous step. A broken connection gives
	/// SessionUnavailable, a broken player link gives PlayerStateUnavailable, and any later failure
	/// gives BlueprintUnavailable.
	/// </summary>
	private static WorldReadStatus CaptureBlueprintRelocation(RangeBinding source, BoltConnection connection, int requestedPrefabId, out BlueprintRelocationBinding binding) {
		binding = default(BlueprintRelocationBinding);
		// The connection must be the same native object recorded when the source was captured.
		if (connection == null || connection.WasCollected || connection.Pointer != source.ConnectionPointer) {
			return WorldReadStatus.SessionUnavailable;
		}

		Il2CppSystem.Object userData = connection.UserData;
		// User data that is missing, collected or not a BoltEntity leaves the player as null.
		BoltEntity connectionPlayer = userData == null || userData.WasCollected
			? null
			: userData.TryCast<BoltEntity>();
		if (!IsLiveRangeEntity(connectionPlayer) || connectionPlayer.Pointer != source.PlayerPointer ||
			connectionPlayer.networkId.PackedValue != source.PlayerNetworkId) {
			return WorldReadStatus.PlayerStateUnavailable;
		}

		// Looking the player up by network id must lead to the same native entity as the
		// connection's user data.
		BoltEntity playerEntity = BoltNetwork.FindEntity(new NetworkId(source.PlayerNetworkId));
		if (!IsLiveRangeEntity(playerEntity) || playerEntity.Pointer != connectionPlayer.Pointer ||
			playerEntity.networkId.PackedValue != source.PlayerNetworkId) {
			return WorldReadStatus.PlayerStateUnavailable;
		}

		HeldScrewStructure heldScrewStructure;
		if (!connectionPlayer.TryGetComponent<HeldScrewStructure>(out heldScrewStructure) ||
			heldScrewStructure is null || heldScrewStructure.WasCollected || !heldScrewStructure) {
			return WorldReadStatus.PlayerStateUnavailable;
		}

		HeldScrewStructureProxy proxy = heldScrewStructure.Proxy;
		if (proxy is null || proxy.WasCollected || !proxy) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		BoltEntity proxyEntity = proxy.entity;
		// The proxy entity must be owned here, with no source or controller connection.
		if (!IsLiveRangeEntity(proxyEntity) || !proxyEntity.isOwner || proxyEntity.source != null ||
			proxyEntity.controller != null) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		ulong proxyNetworkId = proxyEntity.networkId.PackedValue;
		if (proxyNetworkId == 0UL) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		// The proxy's own network id must resolve back to this same entity, and zero is rejected
		// before the lookup.
		BoltEntity boundProxyEntity = BoltNetwork.FindEntity(new NetworkId(proxyNetworkId));
		if (!IsLiveRangeEntity(boundProxyEntity) || boundProxyEntity.Pointer != proxyEntity.Pointer ||
			boundProxyEntity.networkId.PackedValue != proxyNetworkId) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		IPlayerHeldScrewStructure proxyState = proxy.state;
		if (proxyState == null || proxyState.WasCollected) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		BoltEntity statePlayer = proxyState.Player;
		// The proxy state must name the requesting player, so a proxy belonging to someone else is
		// rejected.
		if (!IsLiveRangeEntity(statePlayer) || statePlayer.Pointer != source.PlayerPointer ||
			statePlayer.networkId.PackedValue != source.PlayerNetworkId) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		// The proxy's back reference must be the held structure found on the player.
		HeldScrewStructure proxyHeldScrewStructure = proxy._heldScrewStructure;
		if (proxyHeldScrewStructure is null || proxyHeldScrewStructure.WasCollected ||
			!proxyHeldScrewStructure || proxyHeldScrewStructure.Pointer != heldScrewStructure.Pointer) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		// The requested prefab must exist and carry a crafting node whose recipe id is
		// non-negative.
		GameObject requestedPrefab = PrefabDatabase.Find(new PrefabId(requestedPrefabId));
		StructureCraftingNode requestedNode;
		StructureRecipe requestedRecipe;
		if (requestedPrefab is null || requestedPrefab.WasCollected || !requestedPrefab ||
			!requestedPrefab.TryGetComponent<StructureCraftingNode>(out requestedNode) ||
			requestedNode is null || requestedNode.WasCollected || !requestedNode) {
			return WorldReadStatus.BlueprintUnavailable;
		}
		requestedRecipe = requestedNode.Recipe;
		if (requestedRecipe is null || requestedRecipe.WasCollected || !requestedRecipe) {
			return WorldReadStatus.BlueprintUnavailable;
		}
		int requestedRecipeId = requestedRecipe.Id;
		if (requestedRecipeId < 0) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		StructureRecipe heldRecipe = heldScrewStructure.HeldStructureRecipe;
		// A null held recipe is allowed and means nothing is held; a held recipe that is collected
		// or destroyed is rejected.
		if (heldRecipe is not null && (heldRecipe.WasCollected || !heldRecipe)) {
			return WorldReadStatus.BlueprintUnavailable;
		}
		int? heldRecipeId = heldRecipe is not null ? heldRecipe.Id : default(int?);
		int proxyRecipeId = proxyState.StructureRecipeID;
		// A null held id makes the lifted comparison false, so only a negative held id is rejected
		// here. With proxy -1 meaning nothing is selected, proxy 12 and held 12 pass, proxy 12 and
		// held 9 fail, and proxy -1 with held 9 passes and becomes Inconsistent later.
		if (proxyRecipeId < -1 || heldRecipeId < 0 ||
			(proxyRecipeId >= 0 && heldRecipeId.HasValue && proxyRecipeId != heldRecipeId.Value)) {
			return WorldReadStatus.BlueprintUnavailable;
		}

		// When nothing is held, the held pointer is IntPtr.Zero and the held id is null, so two
		// empty captures still compare equal.
		binding = new BlueprintRelocationBinding(
			heldScrewStructure.Pointer,
			proxy.Pointer,
			proxyEntity.Pointer,
			proxyNetworkId,
			proxyState.Pointer,
			requestedPrefab.Pointer,
			requestedNode.Pointer,
			requestedRecipe.Pointer,
			requestedRecipeId,
			proxyRecipeId,
			heldRecipe is null ? IntPtr.Zero : heldRecipe.Pointer,
			heldRecipeId);
		return WorldReadStatus.Success;
	}

	/// <summary>
	/// Folds the range-source statuses into fewer read statuses. Transport loss counts as
	/// SessionUnavailable; identity, player, mismatch and non-finite position failures all count as
	/// PlayerStateUnavailable; any status not listed becomes Unavailable.
	/// </summary>
	private static WorldReadStatus BlueprintRelocationSourceStatus(NativeRangeStatus status) {
		switch (status) {
			case NativeRangeStatus.WrongThread: return WorldReadStatus.WrongThread;
			case NativeRangeStatus.NotServer: return WorldReadStatus.NotServer;
			case NativeRangeStatus.SessionUnavailable: return WorldReadStatus.SessionUnavailable;
			case NativeRangeStatus.TransportUnavailable: return WorldReadStatus.SessionUnavailable;
			case NativeRangeStatus.IdentityUnavailable: return WorldReadStatus.PlayerStateUnavailable;
			case NativeRangeStatus.PlayerUnavailable: return WorldReadStatus.PlayerStateUnavailable;
			case NativeRangeStatus.NativePlayerMismatch: return WorldReadStatus.PlayerStateUnavailable;
			case NativeRangeStatus.NonFinitePosition: return WorldReadStatus.PlayerStateUnavailable;
			case NativeRangeStatus.BindingChanged: return WorldReadStatus.BindingChanged;
			case NativeRangeStatus.Failed: return WorldReadStatus.Failed;
			default: return WorldReadStatus.Unavailable;
		}
	}

	public static bool TryGetGolfCartCandidates(out IReadOnlyList<UnityEngine.Behaviour> carts) {
		return VehiclePreservation.TryGetGolfCartCandidates(out carts);
	}

	/// <summary>
	/// Captures the cart, copies its connected slot ids, captures again, and requires an equal
	/// binding and identical slot ids before returning a snapshot.
	/// </summary>
	public static bool TryReadGolfCart(ulong networkId, out GolfCartSnapshot snapshot, out WorldReadStatus status) {
		snapshot = null;
		try {
			status = CheckContext();
			if (status != WorldReadStatus.Success) {
				return false;
			}

			status = CaptureGolfCart(networkId, out EntitySnapshot first, out NetworkArray_Entity firstSlots, out GolfCartBinding binding);
			if (status != WorldReadStatus.Success) {
				return false;
			}

			// The ids are copied out of the live native array, so the copy is what is compared
			// afterwards and returned in the snapshot.
			ulong[] expectedSlots = new ulong[binding.SlotCount];
			for (int index = 0; index < expectedSlots.Length; index++) {
				expectedSlots[index] = firstSlots.GetValueNetworkId(index).PackedValue;
			}
			NetworkArray_Entity secondSlots;
			status = CaptureGolfCart(networkId, out EntitySnapshot second, out secondSlots, out GolfCartBinding secondBinding);
			if (status != WorldReadStatus.Success) {
				return false;
			}
			// The binding includes the slot count, so once the bindings match the second array has
			// the same length and the loop below stays in range.
			if (binding != secondBinding) {
				status = WorldReadStatus.BindingChanged;
				return false;
			}
			for (int index = 0; index < expectedSlots.Length; index++) {
				if (expectedSlots[index] != secondSlots.GetValueNetworkId(index).PackedValue) {
					status = WorldReadStatus.BindingChanged;
					return false;
				}
			}

			// The snapshot uses the first entity capture and the copied slot ids.
			snapshot = new GolfCartSnapshot(first, binding.Kind, expectedSlots);
			return true;
		} catch (Exception exception) {
			status = WorldReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
	}

	/// <summary>
	/// Captures the cart twice and reads its motion values from each state. It requires both reads
	/// to be finite and exactly equal, so a cart whose values change between the two reads reports
	/// BindingChanged.
	/// </summary>
	public static bool TryReadGolfCartDynamics(ulong networkId, out GolfCartDynamicsSnapshot snapshot, out WorldReadStatus status) {
		snapshot = null;
		try {
			status = CheckContext();
			if (status != WorldReadStatus.Success) {
				return false;
			}

			status = CaptureGolfCart(networkId, out EntitySnapshot first, out NetworkArray_Entity ignoredSlots,
				out IGolfCartState firstState, out GolfCartBinding binding);
			if (status != WorldReadStatus.Success) {
				return false;
			}
			GolfCartDynamicsValues expected = ReadGolfCartDynamics(firstState);
			// Non-finite values from the first read stop the read before the second capture.
			if (!expected.IsFinite) {
				status = WorldReadStatus.VehicleStateUnavailable;
				return false;
			}

			status = CaptureGolfCart(networkId, out EntitySnapshot second, out ignoredSlots,
				out IGolfCartState secondState, out GolfCartBinding secondBinding);
			if (status != WorldReadStatus.Success) {
				return false;
			}
			if (binding != secondBinding) {
				status = WorldReadStatus.BindingChanged;
				return false;
			}
			GolfCartDynamicsValues observed = ReadGolfCartDynamics(secondState);
			if (!observed.IsFinite) {
				status = WorldReadStatus.VehicleStateUnavailable;
				return false;
			}
			if (expected != observed) {
				status = WorldReadStatus.BindingChanged;
				return false;
			}
			snapshot = new GolfCartDynamicsSnapshot(first, binding.Kind, expected.Velocity,
				expected.SteeringWheelRotation, expected.Power, expected.FrontLeftWheelRpm,
				expected.FrontRightWheelRpm, expected.BackLeftWheelRpm, expected.BackRightWheelRpm);
			return true;
		} catch (Exception exception) {
			status = WorldReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
	}

	/// <summary>
	/// Captures the sled twice and returns its translation controller network id only when both
	/// bindings match.
	/// </summary>
	public static bool TryReadLogSled(ulong networkId, out LogSledSnapshot snapshot, out WorldReadStatus status) {
		snapshot = null;
		try {
			status = CheckContext();
			if (status != WorldReadStatus.Success) {
				return false;
			}

			status = CaptureLogSled(networkId, out EntitySnapshot first, out LogSledBinding binding);
			if (status != WorldReadStatus.Success) {
				return false;
			}
			status = CaptureLogSled(networkId, out EntitySnapshot second, out LogSledBinding secondBinding);
			if (status != WorldReadStatus.Success) {
				return false;
			}
			if (binding != secondBinding) {
				status = WorldReadStatus.BindingChanged;
				return false;
			}

			snapshot = new LogSledSnapshot(first, binding.TranslationControllerNetworkId);
			return true;
		} catch (Exception exception) {
			status = WorldReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
	}

	/// <summary>
	/// Same capture for callers that do not need the state object.
	/// </summary>
	private static WorldReadStatus CaptureGolfCart(ulong networkId, out EntitySnapshot snapshot, out NetworkArray_Entity slots, out GolfCartBinding binding) {
		return CaptureGolfCart(networkId, out snapshot, out slots, out _, out binding);
	}

	/// <summary>
	/// Accepts the entity only when exactly one live controller belonging to it is found, counting
	/// regular and ghost controllers together. For example, one regular and one ghost controller
	/// give a count of 2 and VehicleUnavailable. A lone ghost controller gives the Ghost kind.
	/// </summary>
	private static WorldReadStatus CaptureGolfCart(ulong networkId, out EntitySnapshot snapshot, out NetworkArray_Entity slots,
			out IGolfCartState state, out GolfCartBinding binding) {
		snapshot = null;
		slots = null;
		state = null;
		binding = default(GolfCartBinding);
		BoltEntity entity = BoltNetwork.FindEntity(new NetworkId(networkId));
		VehicleEntityBinding entityBinding;
		if (!TryCaptureVehicleEntity(entity, networkId, out snapshot, out entityBinding)) {
			return WorldReadStatus.EntityUnavailable;
		}

		IntPtr controllerPointer = IntPtr.Zero;
		GolfCartKind kind = GolfCartKind.Cart;
		int controllerCount = 0;
		// Passing true includes inactive children in the search.
		foreach (GolfCartController controller in entity.GetComponentsInChildren<GolfCartController>(true)) {
			if (IsLiveVehicleComponent(controller) && MatchesVehicleEntity(controller.entity, entity)) {
				controllerPointer = controller.Pointer;
				controllerCount++;
			}
		}

		foreach (GolfCartGhostController controller in entity.GetComponentsInChildren<GolfCartGhostController>(true)) {
			if (IsLiveVehicleComponent(controller) && MatchesVehicleEntity(controller.entity, entity)) {
				controllerPointer = controller.Pointer;
				kind = GolfCartKind.Ghost;
				controllerCount++;
			}
		}
		if (controllerCount != 1) {
			return WorldReadStatus.VehicleUnavailable;
		}

		// StateIs is checked before GetState, so a state of another type becomes
		// VehicleStateUnavailable.
		if (!entity.StateIs<IGolfCartState>()) {
			return WorldReadStatus.VehicleStateUnavailable;
		}
		state = entity.GetState<IGolfCartState>();
		if (state == null || state.WasCollected) {
			return WorldReadStatus.VehicleStateUnavailable;
		}
		slots = state.ConnectedSlots;
		// A negative length is rejected, so the count stored in the binding can size an array.
		if (slots == null || slots.WasCollected || slots.Length < 0) {
			return WorldReadStatus.VehicleStateUnavailable;
		}
		binding = new GolfCartBinding(entityBinding, controllerPointer, state.Pointer, slots.Pointer,
			slots.Length, kind);
		return WorldReadStatus.Success;
	}

	/// <summary>
	/// Converts Unity's vector to System.Numerics and copies seven values out of the state, so
	/// later comparisons do not touch native state.
	/// </summary>
	private static GolfCartDynamicsValues ReadGolfCartDynamics(IGolfCartState state) {
		UnityEngine.Vector3 velocity = state.Velocity;
		return new GolfCartDynamicsValues(new System.Numerics.Vector3(velocity.x, velocity.y, velocity.z),
			state.SteeringWheelRotation, state.Power, state.FrontLeftWheelRpm,
			state.FrontRightWheelRpm, state.BackLeftWheelRpm, state.BackRightRpm);
	}

	/// <summary>
	/// Requires a live screw structure on the entity itself and exactly one live sled controller
	/// whose screw structure is that same object and whose entity matches. Zero or several such
	/// controllers give VehicleUnavailable.
	/// </summary>
	private static WorldReadStatus CaptureLogSled(ulong networkId, out EntitySnapshot snapshot, out LogSledBinding binding) {
		snapshot = null;
		binding = default(LogSledBinding);
		BoltEntity entity = BoltNetwork.FindEntity(new NetworkId(networkId));
		VehicleEntityBinding entityBinding;
		if (!TryCaptureVehicleEntity(entity, networkId, out snapshot, out entityBinding)) {
			return WorldReadStatus.EntityUnavailable;
		}

		ScrewStructureWithStorageMobile screwStructure;
		if (!entity.TryGetComponent<ScrewStructureWithStorageMobile>(out screwStructure) ||
				!IsLiveVehicleComponent(screwStructure) || !MatchesVehicleEntity(screwStructure.entity, entity)) {
			return WorldReadStatus.VehicleUnavailable;
		}

		IntPtr translationPointer = IntPtr.Zero;
		int translationCount = 0;
		foreach (LogSledController translation in entity.GetComponentsInChildren<LogSledController>(true)) {
			if (IsLiveVehicleComponent(translation)) {
				ScrewStructureWithStorageMobile ownerScrew = translation._screwStructure;
				if (IsLiveVehicleComponent(ownerScrew) && ownerScrew.Pointer == screwStructure.Pointer &&
						MatchesVehicleEntity(translation.GetBoltEntity(), entity)) {
					translationPointer = translation.Pointer;
					translationCount++;
				}
			}
		}
		if (translationCount != 1) {
			return WorldReadStatus.VehicleUnavailable;
		}

		if (!entity.StateIs<IScrewStructureWithStorageMobileState>()) {
			return WorldReadStatus.VehicleStateUnavailable;
		}
		IScrewStructureWithStorageMobileState state = entity.GetState<IScrewStructureWithStorageMobileState>();
		if (state == null || state.WasCollected) {
			return WorldReadStatus.VehicleStateUnavailable;
		}
		binding = new LogSledBinding(entityBinding, translationPointer, screwStructure.Pointer, state.Pointer,
			state.GetTranslationControllerNetworkIdValue().PackedValue);
		return WorldReadStatus.Success;
	}

	/// <summary>
	/// Validates the id and entity, then captures an entity snapshot and builds a binding of
	/// pointers plus the snapshot's prefab and ownership fields. A null source or controller
	/// connection is stored as IntPtr.Zero, and a null snapshot makes the capture fail.
	/// </summary>
	private static bool TryCaptureVehicleEntity(BoltEntity entity, ulong networkId, out EntitySnapshot snapshot,
			out VehicleEntityBinding binding) {
		snapshot = null;
		binding = default(VehicleEntityBinding);
		if (networkId == 0UL || !IsLiveRangeEntity(entity) || entity.networkId.PackedValue != networkId) {
			return false;
		}
		snapshot = Capture(entity, networkId, null);
		if (snapshot == null) {
			return false;
		}
		BoltConnection sourceConnection = entity.source;
		BoltConnection controllerConnection = entity.controller;
		binding = new VehicleEntityBinding(entity.Pointer,
			sourceConnection == null ? IntPtr.Zero : sourceConnection.Pointer,
			controllerConnection == null ? IntPtr.Zero : controllerConnection.Pointer,
			snapshot.PrefabId, snapshot.IsServerOwned, snapshot.SourceConnectionId,
			snapshot.ControllerConnectionId, snapshot.SourceSession, snapshot.ControllerSession);
		return true;
	}

	/// <summary>
	/// The last check uses Unity's bool conversion, which is false for a destroyed object even when
	/// the wrapper is still non-null.
	/// </summary>
	private static bool IsLiveVehicleComponent(UnityEngine.Component component) {
		return component is not null && !component.WasCollected && component;
	}
}
