// Stand-in for Assembly-CSharp (SledGrab): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SledGrab : global::Bolt.Event
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object GetPlayerNetworkIdValue() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object GetSledNetworkIdValue() {  return default!; }
}
