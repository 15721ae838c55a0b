// Stand-in for Assembly-CSharp (SOUND_FORMAT): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SOUND_FORMAT : global::Il2CppSystem.Object
{
    public SOUND_FORMAT(nint pointer) : base(pointer) { }
    public SOUND_FORMAT() : base(global::System.IntPtr.Zero) { }
    public static global::SOUND_FORMAT PCM8 { get; set; }
    public static global::SOUND_FORMAT PCM16 { get; set; }
    public static global::SOUND_FORMAT PCM24 { get; set; }
    public static global::SOUND_FORMAT PCM32 { get; set; }
    public static global::SOUND_FORMAT PCMFLOAT { get; set; }
}
