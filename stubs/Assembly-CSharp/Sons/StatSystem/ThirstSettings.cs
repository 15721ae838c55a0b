// Stand-in for Assembly-CSharp (Sons.StatSystem.ThirstSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class ThirstSettings : global::Il2CppSystem.Object
    {
        public ThirstSettings(nint pointer) : base(pointer) { }
        public ThirstSettings() : base(global::System.IntPtr.Zero) { }
        public float ThirstyNotificationThreshold { get; set; }
    }
}
