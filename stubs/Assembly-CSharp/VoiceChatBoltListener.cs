// Stand-in for Assembly-CSharp (VoiceChatBoltListener): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class VoiceChatBoltListener : global::Il2CppSystem.Object
{
    public VoiceChatBoltListener(nint pointer) : base(pointer) { }
    public VoiceChatBoltListener() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SendVoiceData(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arg0, int arg1, global::BoltConnection arg2, ulong arg3, bool arg4) {  }
    public static global::UdpKit.UdpChannelName _voiceChannel;
    public global::TalkingPlayers _talkingPlayers;
    public float _positionalVoiceAreaOfInterest;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Il2CppSystem.Collections.Generic.IEnumerable<global::Endnight.Utilities.PlayerLocation> GetOtherPlayersInAreaOfInterest(global::BoltEntity arg0, float arg1) {  return default!; }
    public global::Il2CppSystem.Object _voicePlayer;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ForwardVoiceData(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arg0, int arg1, global::Bolt.NetworkId arg2, bool arg3) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReceiveVoiceData(global::UdpKit.UdpStreamData arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StreamDataReceived(global::BoltConnection arg0, global::UdpKit.UdpStreamData arg1) {  }
}
