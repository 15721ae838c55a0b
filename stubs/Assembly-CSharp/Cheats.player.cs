// Stand-in for Assembly-CSharp (Cheats): the player helper's members; plain fields, no game logic.
#nullable disable
public partial class Cheats
{
    /// <summary>The object Cheats.Setup and Cheats.Overrides hold.</summary>
    public partial class CheatSet : global::Il2CppSystem.Object
    {
        public CheatSet(nint pointer) : base(pointer) { }
        public CheatSet() : base(global::System.IntPtr.Zero) { }
        public bool _InfiniteEnergy_k__BackingField;
    }
}
