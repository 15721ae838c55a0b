// Stand-in for Assembly-CSharp (Sons.Player.PlayerStateData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Player
{
    public partial class PlayerStateData : global::Il2CppSystem.Object
    {
        public PlayerStateData(nint pointer) : base(pointer) { }
        public PlayerStateData() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Settings.PersistentValue> _entries;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase GetEntry(string arg0) {  return default!; }
    }
}
