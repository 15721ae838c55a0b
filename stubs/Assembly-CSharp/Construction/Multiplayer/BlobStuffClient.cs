// Stand-in for Assembly-CSharp (Construction.Multiplayer.BlobStuffClient): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction.Multiplayer
{
    public partial class BlobStuffClient : global::Il2CppSystem.Object
    {
        public BlobStuffClient(nint pointer) : base(pointer) { }
        public BlobStuffClient() : base(global::System.IntPtr.Zero) { }
        public static bool IsWaitingForBlob { get; set; }
    }
}
