// Stand-in for Assembly-CSharp (IWeatherState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IWeatherState : global::Il2CppSystem.Object
{
    public IWeatherState(nint pointer) : base(pointer) { }
    public IWeatherState() : base(global::System.IntPtr.Zero) { }
}
