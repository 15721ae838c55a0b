// Stand-in for Assembly-CSharp (IScrewStructureWithStorageBase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IScrewStructureWithStorageBase : global::UnityEngine.MonoBehaviour
{
    public IScrewStructureWithStorageBase(nint pointer) : base(pointer) { }
    public IScrewStructureWithStorageBase() : base(global::System.IntPtr.Zero) { }
    public bool isKinematic;
    public bool useGravity;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void WakeUp() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddForce(global::UnityEngine.Vector3 arg0, object arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddTorque(object arg0, object arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetSourceStimuli(global::UnityEngine.Object arg0) {  }
    public global::Il2CppSystem.Object _sourceStimuli;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetItemInstance(global::Sons.Inventory.ItemInstance arg0) {  }
}
