// Stand-in for Assembly-CSharp (RemotelyAnticipatedStructures): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RemotelyAnticipatedStructures : global::Il2CppSystem.Object
{
    public RemotelyAnticipatedStructures(nint pointer) : base(pointer) { }
    public RemotelyAnticipatedStructures() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryFindAnticipatedStructure(int arg0, int arg1, out global::Construction.Structure arg2) { arg2 = default!; return default!; }
}
