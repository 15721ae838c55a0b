// Stand-in for Assembly-CSharp (PlayerSurvivalInterior): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerSurvivalInterior : global::Il2CppSystem.Object
{
    public PlayerSurvivalInterior(nint pointer) : base(pointer) { }
    public PlayerSurvivalInterior() : base(global::System.IntPtr.Zero) { }
    public PlayerSurvivalInterior(int arg0, int arg1, global::UnityEngine.Vector3 arg2, bool arg3, bool arg4) : base(global::System.IntPtr.Zero) {  }
    public int Frame { get; set; }
    public int Scene { get; set; }
    public bool InteriorSpaceWarmth { get; set; }
    public object Position { get; set; }
}
