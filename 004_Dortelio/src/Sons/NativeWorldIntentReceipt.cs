namespace Dortelio.Sons;

/// <summary>A native-inventory intent outcome.</summary>
/// <param name="Request">The local request ID.</param>
/// <param name="State">The intent outcome state.</param>
/// <param name="Transaction">The native transaction ID, when one is known.</param>
/// <param name="WorldNetworkId">The contained-world network ID, when known.</param>
/// <param name="Detail">Diagnostic text.</param>
public readonly record struct NativeWorldIntentReceipt(ulong Request, NativeWorldIntentState State, ulong Transaction,
    ulong WorldNetworkId, string Detail);
