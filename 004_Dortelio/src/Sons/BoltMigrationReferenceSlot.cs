/*
 * Immutable key of holder network id, state type id and property index, with value equality from
 * the record struct.
 */
namespace Dortelio.Sons;

public readonly record struct BoltMigrationReferenceSlot(
    ulong HolderNetworkId,
    int StateTypeId,
    int PropertyIndex);
