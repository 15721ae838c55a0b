// Stand-in for Assembly-CSharp (WorldObjectLocator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorldObjectLocator : global::Il2CppSystem.Object
{
    public WorldObjectLocator(nint pointer) : base(pointer) { }
    public WorldObjectLocator() : base() { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void SetStateNetwork(int arg0, global::Sons.TerrainDetail.WorldLocatorId arg1, global::Bolt.GlobalTargets arg2) {  }
}
