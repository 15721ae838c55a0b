// Stand-in for Assembly-CSharp (CaveEntrance): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CaveEntrance : global::UnityEngine.MonoBehaviour
{
    public CaveEntrance(nint pointer) : base(pointer) { }
    public CaveEntrance() : base(global::System.IntPtr.Zero) { }
    public object _areaId;
    public global::UnityEngine.Component _trigger;
    public global::Il2CppSystem.Delegate _onCaveEnteredEvent;
    public global::Il2CppSystem.Delegate _onCaveExitedEvent;
}
