// Stand-in for Assembly-CSharp (Sons.Multiplayer.MultiplayerUtilities): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class MultiplayerUtilities : global::Il2CppSystem.Object
    {
        public MultiplayerUtilities(nint pointer) : base(pointer) { }
        public MultiplayerUtilities() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::BoltEntity GetEntityFromBoltConnectionForServer(global::BoltConnection arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static ulong GetSteamId(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetComponentInEntityChildren(global::BoltEntity arg0, out global::Sons.Gameplay.Robby arg1, bool arg2) { arg1 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetComponentInEntityChildren(object arg0, out global::Sons.Gameplay.Robby arg1) { arg1 = default!; return default!; }
    }
}
