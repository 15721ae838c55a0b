// Stand-in for Assembly-CSharp (FreeFormRequestAllData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormRequestAllData : global::Bolt.Event
{
}
