// Stand-in for com.rlabrecque.steamworks.net (Steamworks.ArtifactStructureActivateEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public partial class ArtifactStructureActivateEvent : global::Il2CppSystem.Object
    {
        public ArtifactStructureActivateEvent(nint pointer) : base(pointer) { }
        public ArtifactStructureActivateEvent() : base(global::System.IntPtr.Zero) { }
        public object Target { get; set; }
        public bool? Activate { get; set; }
    }
}
