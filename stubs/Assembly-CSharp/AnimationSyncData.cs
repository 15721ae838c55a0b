// Stand-in for Assembly-CSharp (AnimationSyncData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class AnimationSyncData : global::Il2CppSystem.Object
{
    public AnimationSyncData(nint pointer) : base(pointer) { }
    public AnimationSyncData() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Validate(global::UnityEngine.Animator arg0, global::UnityEngine.Animator arg1, ref string arg2) {  return default!; }
    public global::Il2CppSystem.Collections.Generic.List<string> _syncParameters;
    public int _driverLayer;
    public int _driverState;
    public int _targetLayer;
    public int _targetState;
    public int _maxEvaluateCount;
    public bool _useParameterToSyncTime;
    public bool _syncToNextState;
    public float _lagMinOffsetThreshold;
    public string _driverStateName;
    public string _targetStateName;
}
