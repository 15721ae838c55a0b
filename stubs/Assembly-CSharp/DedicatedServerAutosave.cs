// Stand-in for Assembly-CSharp (DedicatedServerAutosave): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DedicatedServerAutosave : global::UnityEngine.MonoBehaviour
{
    public DedicatedServerAutosave(nint pointer) : base(pointer) { }
    public DedicatedServerAutosave() : base(global::System.IntPtr.Zero) { }
    public bool _autosaveQueued;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void QueueAutosave() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void SaveImmediate() {  }
    public global::Il2CppSystem.Object _timer;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsReadyToSave() {  return default!; }
}
