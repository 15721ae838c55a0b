/*
 * Holds an immutable record of one item consumption, pairing before and after values for quantity,
 * volume, volume recipe, modules and vitals with migration, generation, network, instance and
 * transaction identifiers.
 */
using System;
using System.Collections.Concurrent;

namespace Dortelio.Sons;

public readonly record struct ConsumptionReceipt(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    string BaselineFingerprint,
    ulong Transaction,
    ulong InstanceKey,
    int ItemId,
    int BeforeQuantity,
    int AfterQuantity,
    bool UsesVolume,
    float BeforeVolume,
    float AfterVolume,
    int BeforeVolumeRecipeId,
    int AfterVolumeRecipeId,
    string BeforeModules,
    string AfterModules,
    ConsumptionVitals BeforeVitals,
    ConsumptionVitals AfterVitals);
