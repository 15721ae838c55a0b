// Stand-in for Assembly-CSharp (CoopSteamVoicePlayer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopSteamVoicePlayer : global::UnityEngine.MonoBehaviour
{
    public CoopSteamVoicePlayer(nint pointer) : base(pointer) { }
    public CoopSteamVoicePlayer() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Collections.Generic.Dictionary<ulong, global::FmodVoiceBuffer> _fmodSoundDictionary2D;
    public global::Il2CppSystem.Collections.Generic.Dictionary<ulong, global::FmodVoiceBuffer> _fmodSoundDictionary3D;
    public static global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _instance;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DataReceived(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arg0, int arg1, ulong arg2, bool arg3, global::UnityEngine.Transform arg4, global::IPlayerState arg5, bool arg6, ref float arg7) {  }
}
