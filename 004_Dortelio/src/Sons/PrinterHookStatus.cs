/*
 * Printer hook install state, plus printer operations, dispatch origins and device receipt
 * statuses. PrinterDeviceReceiptStatus puts Rejected at 0, which makes it the default.
 */
namespace Dortelio.Sons;

public enum PrinterHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed,
}

public enum PrinterOperation
{
    RecipeSelection,
    PrintStart,
    LocalRecipeCycle,
}

public enum PrinterOrigin
{
    RemoteDispatch,
    ServerLocalDispatch,
    ServerLocalInteraction,
    DeviceCommand
}

public enum PrinterDeviceReceiptStatus
{
    Rejected,
    Queued,
    NativeObserved,
}
