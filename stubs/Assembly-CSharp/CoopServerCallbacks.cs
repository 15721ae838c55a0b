// Stand-in for Assembly-CSharp (CoopServerCallbacks): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopServerCallbacks : global::Il2CppSystem.Object
{
    public CoopServerCallbacks(nint pointer) : base(pointer) { }
    public CoopServerCallbacks() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool ValidateEvent(global::UnityEngine.Vector3 arg0, global::BoltConnection arg1, int arg2) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool ValidateStructureHitEvent(global::BoltEntity arg0, global::BoltConnection arg1, float arg2, out global::BoltEntity arg3) { arg3 = default!; return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::AdminCommand evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::ChatEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::DismemberHitEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.StructureHitEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::DropItem evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::VailHitEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::SpawnCutTree evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Sons.Inventory.ItemStorageAddItemEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Sons.Inventory.ItemStorageRemoveItemEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::AttachItemToZiplineEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::PickupGlider evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.StorageContainerOpened evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.BreakableObjectBroken evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::ItemPlatingStructureActivateEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::ArtifactStructureActivateEvent evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::debugCommand evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::PlayerGiveActorItem evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.PlayerRequestActorItem evnt) {  }
}
