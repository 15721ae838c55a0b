// Stand-in for bolt (HeldItemSlotTransfer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HeldItemSlotTransfer : global::Il2CppSystem.Object
{
    public HeldItemSlotTransfer(nint pointer) : base(pointer) { }
    public HeldItemSlotTransfer() : base(global::System.IntPtr.Zero) { }
    public int ItemId { get; set; }
    public int FromSlot { get; set; }
    public int ToSlot { get; set; }
}
