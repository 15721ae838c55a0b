// Stand-in for Assembly-CSharp (Sons.Items.RadioPlayer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items
{
    public partial class RadioPlayer : global::UnityEngine.MonoBehaviour
    {
        public RadioPlayer(nint pointer) : base(pointer) { }
        public RadioPlayer() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<string> _orderedEvents;
        public bool _isPlayingAdvert;
        public bool IsOn { get; set; }
        public int GetCurrentTrackHash { get; set; }
        public float _volume;
        public bool _continuousPlayback;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetRadioOn(bool arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetContinuousPlayback(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PlayTrackWithHash(int arg0) {  }
        public int _currentTrackHash;
    }
}
