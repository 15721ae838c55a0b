/*
 * Holds the read-only result of a module storage crafting transfer: the collection outcome,
 * whether its receipt and exact instance were confirmed, how far the deposit progressed, the
 * storage operation, and a detail string.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dortelio.Sons;

public sealed class ModuleStorageCraftingReceipt
{
    /// <summary>
    /// Only code in the same assembly can build a receipt; each argument is stored unchanged in the
    /// matching property.
    /// </summary>
    internal ModuleStorageCraftingReceipt(
        CraftingTransferResult collection, bool collectionReceiptAvailable, bool exactInstanceConfirmed,
        bool depositCallEntered, bool depositSubmitted, ModuleStorageOperation operation, string detail)
    {
        Collection = collection;
        CollectionReceiptAvailable = collectionReceiptAvailable;
        ExactInstanceConfirmed = exactInstanceConfirmed;
        DepositCallEntered = depositCallEntered;
        DepositSubmitted = depositSubmitted;
        Operation = operation;
        Detail = detail;
    }

    public CraftingTransferResult Collection { get; }
    public bool CollectionReceiptAvailable { get; }
    /// <summary>
    /// Computed on each read, so it always matches the wrapped collection result's Completed flag.
    /// </summary>
    public bool CollectionConfirmed => Collection.Completed;
    public bool ExactInstanceConfirmed { get; }
    public bool DepositCallEntered { get; }
    public bool DepositSubmitted { get; }
    public ModuleStorageOperation Operation { get; }
    public string Detail { get; }
}
