// Stand-in for Assembly-CSharp (TalkingPlayers): only the members Dortelio calls; keeps the last talker it was told of.
#nullable disable
public partial class TalkingPlayers : global::Il2CppSystem.Object
{
    public TalkingPlayers(nint pointer) : base(pointer) { }
    public TalkingPlayers() : base(global::System.IntPtr.Zero) { }
    public global::Bolt.NetworkId _lastTalker;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateTalkingPlayerInfo(global::Bolt.NetworkId networkId) => _lastTalker = networkId;
}
