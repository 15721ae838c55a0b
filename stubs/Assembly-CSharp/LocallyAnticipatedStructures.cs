// Stand-in for Assembly-CSharp (LocallyAnticipatedStructures): the construction client's pending local placements and dismantles; plain fields, no game logic.
#nullable disable
public partial class LocallyAnticipatedStructures : global::UnityEngine.MonoBehaviour
{
    public LocallyAnticipatedStructures(nint pointer) : base(pointer) { }
    public LocallyAnticipatedStructures() : base(global::System.IntPtr.Zero) { }
    public bool _initialized;
    public global::Il2CppSystem.Collections.Generic.List<global::Construction.Structure> _anticipatedStructures;
    public global::Il2CppSystem.Collections.Generic.List<global::Construction.Structure> _anticipatedDismantledStructures;
}
