// Stand-in for Assembly-CSharp (TimeOfDay): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TimeOfDay : global::Il2CppSystem.Object
{
    public TimeOfDay(nint pointer) : base(pointer) { }
    public TimeOfDay() : base(global::System.IntPtr.Zero) { }
    public long Ticks { get; set; }
    public TimeOfDay(int arg0, int arg1, int arg2, int arg3, int arg4) : base(global::System.IntPtr.Zero) { Ticks = new global::System.TimeSpan(arg0, arg1, arg2, arg3, arg4).Ticks; }
}
