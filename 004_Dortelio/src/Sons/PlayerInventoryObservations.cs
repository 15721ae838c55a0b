#nullable enable
namespace Dortelio.Sons;


/// <summary>
/// Typed read-only instance metadata exposed by the public player inventory API.
/// </summary>
public readonly record struct PlayerInventoryObservation(
	ulong InstanceKey,
	int ItemId,
	int Quantity,
	int EquipmentSlot,
	int ClothingSlots,
	int ArmourSlot,
	float ArmourPoints,
	bool DefinitionOnly,
	string NativeModuleSaveData)
{
	/// <summary>
	/// Init-only, so Deconstruct omits it, yet record equality still compares it by value.
	/// </summary>
	public PlayerInventoryModuleState? ModuleState { get; init; }
}

public sealed record PlayerInventoryModuleState(
	float? ContainerVolume,
	bool? LimbIsFresh,
	uint? LimbBloodReveal);

/// <summary>
/// Receipt for a typed native inventory mutation.
/// </summary>
public readonly record struct PlayerInventoryReceipt(
	ulong Transaction,
	ulong InstanceKey,
	int ItemId,
	int Quantity,
	bool IsGrant,
	bool Applied)
{
	/// <summary>
	/// Kind flags stay false unless set in an initializer; the positional constructor never sets
	/// them.
	/// </summary>
	public bool IsEquipmentStow { get; init; }
	public bool IsEquipmentEquip { get; init; }
	public bool IsPassiveProgression { get; init; }
	public bool IsConsumption { get; init; }
}
