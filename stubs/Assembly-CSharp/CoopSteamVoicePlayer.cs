// Stand-in for Assembly-CSharp (CoopSteamVoicePlayer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopSteamVoicePlayer : global::UnityEngine.MonoBehaviour
{
    public CoopSteamVoicePlayer(nint pointer) : base(pointer) { }
    public CoopSteamVoicePlayer() : base(global::System.IntPtr.Zero) { }
    public static object DataReceived { get; set; }
    public global::Il2CppSystem.Collections.Generic.Dictionary<ulong, global::FmodVoiceBuffer> _fmodSoundDictionary2D;
    public global::Il2CppSystem.Collections.Generic.Dictionary<ulong, global::FmodVoiceBuffer> _fmodSoundDictionary3D;
    public static global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _instance;
}
