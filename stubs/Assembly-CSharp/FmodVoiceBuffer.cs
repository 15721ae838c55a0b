// Stand-in for Assembly-CSharp (FmodVoiceBuffer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FmodVoiceBuffer : global::Il2CppSystem.Object
{
    public FmodVoiceBuffer(nint pointer) : base(pointer) { }
    public FmodVoiceBuffer() : base(global::System.IntPtr.Zero) { }
    public global::IPlayerState _PlayerState_k__BackingField;
    public bool _disposed;
    public global::IPlayerState PlayerState { get; set; }
}
