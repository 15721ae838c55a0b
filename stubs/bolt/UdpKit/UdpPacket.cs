// Stand-in for bolt (UdpKit.UdpPacket): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpPacket : global::Il2CppSystem.Object
    {
        public UdpPacket(nint pointer) : base(pointer) { }
        public UdpPacket() : base(global::System.IntPtr.Zero) { }
        public int Position { get; set; }
        public int Size { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> Data { get; set; }
        public bool IsPooled { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Dispose() {  }
        public int Ptr { get; set; }
        /// <summary>
        /// The buffer is ignored here, so Data stays null; UdpKit wraps it.
        /// </summary>
        public UdpPacket(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arg0) : base(global::System.IntPtr.Zero) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void WriteUShort(ushort arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void WriteByte(byte arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void WriteUInt(object arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void WriteInt(int arg0) {  }
        /// <summary>
        /// Reads return zero and never move the read position here.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public ushort ReadUShort() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public byte ReadByte() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public uint ReadUInt() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int ReadInt() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void WriteByteArray(object arg0, int arg1, int arg2) {  }
    }
}
