// Stand-in for Assembly-CSharp (StimuliTypes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StimuliTypes : global::Il2CppSystem.Object
{
    public StimuliTypes(nint pointer) : base(pointer) { }
    public StimuliTypes() : base(global::System.IntPtr.Zero) { }
    public partial class GolfCartStimuli : global::Il2CppSystem.Object
    {
        public GolfCartStimuli(nint pointer) : base(pointer) { }
        public GolfCartStimuli() : base(global::System.IntPtr.Zero) { }
        public partial class SeatInfo : global::Il2CppSystem.Object
        {
            public SeatInfo(nint pointer) : base(pointer) { }
            public SeatInfo() : base(global::System.IntPtr.Zero) { }
            public global::Il2CppSystem.Object _actor;
        }
    }
}
