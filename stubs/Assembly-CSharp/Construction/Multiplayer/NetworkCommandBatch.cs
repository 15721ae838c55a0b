// Stand-in for Assembly-CSharp (the construction client's command batch): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction.Multiplayer
{
    public partial class NetworkCommandBatch : global::UnityEngine.ScriptableObject
    {
        public NetworkCommandBatch(nint pointer) : base(pointer) { }
        public NetworkCommandBatch() : base(global::System.IntPtr.Zero) { }
        public int _expectedCount;

        public bool IsWaitingForFullBatch(global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> commands) =>
            commands != null && commands.Count < _expectedCount;
    }
}
