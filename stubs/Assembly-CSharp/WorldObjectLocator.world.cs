// Stand-in for Assembly-CSharp (WorldObjectLocator): the id, position and state a registered locator reports; plain fields.
#nullable disable
public partial class WorldObjectLocator
{
    public global::Sons.TerrainDetail.WorldLocatorId UniqueId { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::Sons.TerrainDetail.WorldObjectState _state;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.TerrainDetail.WorldObjectState GetState() { return _state; }
}
