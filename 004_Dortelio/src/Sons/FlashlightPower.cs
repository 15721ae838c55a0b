/*
 * Reads a flashlight's battery values from live game objects into an immutable capture. It accepts
 * them only when the item, its controller and a single volume-container module point at each other
 * and agree exactly. TryCaptureFlashlight calls FindPowerModule, which scans the item's modules by
 * native class and requires exactly one match that passes ValidModule. It then checks the
 * controller's drain rate against capacity and full-charge time with Same, a bit-for-bit
 * comparison, and reports failures as false with a reason in detail rather than throwing.
 */
using System;
using Il2CppInterop.Runtime;
using Sons.Inventory;
using Sons.Weapon;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Minimal flashlight custody and exact predicted-battery values from the host.
/// </summary>
public readonly record struct FlashlightPowerCapture(
    int ItemId,
    float Capacity,
    float Charge,
    float DrainPerSecond,
    float AutoRefillThreshold)
{
    /// <summary>
    /// NaN and infinities are rejected first, so a valid capture holds a positive capacity, a
    /// charge from 0 to capacity inclusive, a positive drain, and a refill threshold from 0 to 1
    /// inclusive.
    /// </summary>
    public bool IsValid =>
        ItemId > 0 && float.IsFinite(Capacity) && Capacity > 0 &&
        float.IsFinite(Charge) && Charge >= 0 && Charge <= Capacity &&
        float.IsFinite(DrainPerSecond) && DrainPerSecond > 0 &&
        float.IsFinite(AutoRefillThreshold) && AutoRefillThreshold >= 0 &&
        AutoRefillThreshold <= 1;
}

public readonly record struct FlashlightPowerState(
    ulong InstanceKey,
    ulong Revision,
    int ItemId,
    float Capacity,
    float Charge,
    bool Active,
    bool NeedsBattery);

public readonly record struct PowerDebit(
    ulong Transaction,
    ulong PoweredInstanceKey,
    ulong SupplyInstanceKey,
    int SupplyItemId);

public static class InventoryPower
{
    public const int BatteryItemId = 527;
    public const int AirCanisterItemId = 469;
    public const int RebreatherItemId = 444;

    /// <summary>
    /// A persistent flashlight binding is one exact item pointer, one exact
    /// controller pointer and one exact module pointer.  Any second module of
    /// the original class is outside the recipe-free contract.
    /// </summary>
    public static bool TryCaptureFlashlight(
        ItemInstance item, FlashlightController? controller,
        out FlashlightPowerCapture capture, out string detail)
    {
        capture = default;
        // Set before the try so every early false return reports this generic requirement; only
        // success and exceptions overwrite it.
        detail = "An initialized exact item/controller binding and recipe-free power module are required.";
        try
        {
            VolumeContainerItemInstanceModule? module = FindPowerModule(item);
            // The pointer checks require the controller to reference this very item and this very
            // module, not merely equivalent ones; a collected or destroyed controller fails the
            // Unity bool test.
            bool exact = module is not null && controller is not null &&
                !controller.WasCollected && (bool)controller &&
                controller._itemInstance?.Pointer == item.Pointer &&
                controller._powerCapacity?.Pointer == module.Pointer;
            if (!exact) return false;
            float minutes = controller!._fullChargeDurationMinutes;
            float capacity = module!._MaxVolume_k__BackingField;
            float drain = controller._powerDrainRate;
            // The drain rate must equal capacity spread over the full charge time to the last bit;
            // capacity 100 and 10 minutes require a drain of exactly 100f / 600f. The product is
            // checked for finiteness separately because a huge minutes value could overflow to
            // infinity.
            if (!float.IsFinite(minutes) || minutes <= 0 ||
                !float.IsFinite(minutes * 60f) || !Same(drain, capacity / (minutes * 60f)))
                return false;
            capture = new FlashlightPowerCapture(item._itemID, capacity,
                module._CurrentVolume_k__BackingField, drain,
                controller._autoRefilThreshold);
            if (!capture.IsValid)
            {
                // Cleared so a caller never receives out-of-range values alongside false.
                capture = default;
                return false;
            }
            detail = "Exact flashlight values observed; actor custody and server approval are still required.";
            return true;
        }
        catch (Exception e)
        {
            detail = "Flashlight capture failed: " + e.Message;
            return false;
        }
    }

    internal static VolumeContainerItemInstanceModule? FindPowerModule(ItemInstance? item)
    {
        if (item is null || item.WasCollected || item._modules is null || item._modules.WasCollected)
            return null;
        VolumeContainerItemInstanceModule? found = null;
        foreach (var candidate in item._modules)
        {
            // A null or collected entry invalidates the whole list instead of being skipped.
            if (candidate is null || candidate.WasCollected) return null;
            // The runtime's concrete class, not the recovered type hierarchy, is
            // the supported-module discriminator.
            if (IL2CPP.il2cpp_object_get_class(candidate.Pointer) !=
                Il2CppClassPointerStore<VolumeContainerItemInstanceModule>.NativeClassPtr)
                continue;
            // A second module of the same native class makes the binding ambiguous, so none is
            // returned.
            if (found is not null) return null;
            found = candidate.Cast<VolumeContainerItemInstanceModule>();
        }
        // No match also yields null, because ValidModule rejects null.
        return ValidModule(found) ? found : null;
    }

    /// <summary>
    /// True only for a live item with neither a world object nor a renderable attached; missing
    /// references count as zero pointers.
    /// </summary>
    internal static bool IsDetached(ItemInstance? item) =>
        item is not null && !item.WasCollected &&
        (item._ItemObject_k__BackingField?.Pointer ?? 0) == 0 &&
        (item._itemRenderable?.Pointer ?? 0) == 0;

    /// <summary>
    /// Only instantiated modules without a stat recipe qualify, and their volumes must be finite
    /// with current between zero and max.
    /// </summary>
    internal static bool ValidModule(VolumeContainerItemInstanceModule? module) =>
        module is not null && !module.WasCollected && module._isInstantiated &&
        (module._statRecipe?.Pointer ?? 0) == 0 &&
        float.IsFinite(module._MaxVolume_k__BackingField) &&
        module._MaxVolume_k__BackingField > 0 &&
        float.IsFinite(module._CurrentVolume_k__BackingField) &&
        module._CurrentVolume_k__BackingField >= 0 &&
        module._CurrentVolume_k__BackingField <= module._MaxVolume_k__BackingField;

    /// <summary>
    /// Compares raw bit patterns, so 0f and -0f count as different, unlike the == operator.
    /// </summary>
    internal static bool Same(float left, float right) =>
        BitConverter.SingleToInt32Bits(left) == BitConverter.SingleToInt32Bits(right);
}
