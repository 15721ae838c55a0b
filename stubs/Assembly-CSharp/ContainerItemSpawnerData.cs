// Stand-in for Assembly-CSharp (ContainerItemSpawnerData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ContainerItemSpawnerData : global::UnityEngine.ScriptableObject
{
    public ContainerItemSpawnerData(nint pointer) : base(pointer) { }
    public ContainerItemSpawnerData() : base(global::System.IntPtr.Zero) { }
    public partial class PickupItemAndSpawnWeight : global::Il2CppSystem.Object
    {
        public PickupItemAndSpawnWeight(nint pointer) : base(pointer) { }
        public PickupItemAndSpawnWeight() : base(global::System.IntPtr.Zero) { }
    }
}
