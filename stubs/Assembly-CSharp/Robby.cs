// Stand-in for Assembly-CSharp (Robby): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Robby : global::Il2CppSystem.Object
{
    public Robby(nint pointer) : base(pointer) { }
    public Robby() : base(global::System.IntPtr.Zero) { }
    public static object FindChopTreeStimuli { get; set; }
    public static object FindClearStumpStimuli { get; set; }
    public object _orderData;
    public partial class RunningRobbyOrder : global::Il2CppSystem.Object
    {
        public RunningRobbyOrder(nint pointer) : base(pointer) { }
        public RunningRobbyOrder() : base(global::System.IntPtr.Zero) { }
    }
}
