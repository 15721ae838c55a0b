// Stand-in for bolt (Bolt.Event): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Event : global::Il2CppSystem.Object
    {
        public Event(nint pointer) : base(pointer) { }
        public Event() : base(global::System.IntPtr.Zero) { }
        public global::BoltConnection RaisedBy { get; set; }
        public int Targets { get; set; }
        public global::Bolt.Entity TargetEntity { get; set; }
        public global::BoltConnection TargetConnection { get; set; }
        public global::Il2CppSystem.Object storage;
        public global::Bolt.Event_Meta Meta { get; set; }
        public uint Sequence { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FreeStorage() {  }
        /// <summary>
        /// Empty here; Bolt's Send queues the event for its targets.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Send() {  }
        public global::Bolt.ReliabilityModes Reliability { get; set; }
        public global::BoltConnection SourceConnection { get; set; }
    }
}
