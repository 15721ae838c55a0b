// Stand-in for Assembly-CSharp (ChatEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class ChatEvent : global::Bolt.Event
{
    public ChatEvent(nint pointer) : base(pointer) { }
    static ChatEvent() => global::NativeGameClass.Register<ChatEvent>();
    public ChatEvent() : base(global::NativeGameClass.New<ChatEvent>()) { }
    public string Message { get; set; }
    public global::Bolt.NetworkId Sender { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void Send() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::ChatEvent Create(global::Bolt.GlobalTargets targets) {  return new ChatEvent(); }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::ChatEvent Create(global::BoltConnection connection) {  return new ChatEvent(); }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::ChatEvent Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) {  return new ChatEvent(); }
}
