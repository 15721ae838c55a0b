// Stand-in for Assembly-CSharp (TreeManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TreeManager : global::Il2CppSystem.Object
{
    public TreeManager(nint pointer) : base(pointer) { }
    public TreeManager() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetClosestTreeInSphere(global::UnityEngine.Vector3 arg0, global::UnityEngine.Vector3 arg1, float arg2) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetTreesInSphere(global::Il2CppSystem.Collections.Generic.List<global::WorldObjectLocator> arg0, global::UnityEngine.Vector3 arg1, float arg2) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetStumpsInSphere(global::Il2CppSystem.Collections.Generic.List<global::WorldObjectLocator> arg0, global::UnityEngine.Vector3 arg1, float arg2) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetTreeCountInSphere(global::UnityEngine.Vector3 arg0, float arg1) {  }
}
