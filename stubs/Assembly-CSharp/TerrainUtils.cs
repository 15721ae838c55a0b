// Stand-in for Assembly-CSharp (TerrainUtils): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TerrainUtils : global::Il2CppSystem.Object
{
    public TerrainUtils(nint pointer) : base(pointer) { }
    public TerrainUtils() : base(global::System.IntPtr.Zero) { }
    public enum AudioTextureType
    {
    }
}
