// Stand-in for Assembly-CSharp (Sons.Multiplayer.BlobSync): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class BlobSync : global::Il2CppSystem.Object
    {
        public BlobSync(nint pointer) : base(pointer) { }
        public BlobSync() : base(global::System.IntPtr.Zero) { }
        public static global::Sons.BlobNetworking.BlobTransport Transport { get; set; }
        public static global::Il2CppSystem.Collections.Generic.Dictionary<byte, global::Il2CppSystem.Object> ChannelSerializer { get; set; }
    }
}
