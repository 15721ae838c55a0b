// Stand-in for Assembly-CSharp (VoiceChatBoltListener): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class VoiceChatBoltListener : global::Il2CppSystem.Object
{
    public VoiceChatBoltListener(nint pointer) : base(pointer) { }
    public VoiceChatBoltListener() : base(global::System.IntPtr.Zero) { }
    public static object ForwardVoiceData { get; set; }
    public static object ReceiveVoiceData { get; set; }
    public static object StreamDataReceived { get; set; }
    public static global::UdpKit.UdpChannelName _voiceChannel;
    public object _talkingPlayers;
    public float _positionalVoiceAreaOfInterest;
    public global::Il2CppSystem.Object _voicePlayer;
}
