// Stand-in for Assembly-CSharp (SuperStructureManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SuperStructureManager : global::UnityEngine.MonoBehaviour
{
    public SuperStructureManager(nint pointer) : base(pointer) { }
    public SuperStructureManager() : base(global::System.IntPtr.Zero) { }
    public static global::SuperStructureManager _instance;
    public static bool _skipRoomCalculations;
    public global::Il2CppSystem.Collections.Generic.List<global::Construction.SuperStructure> _allSuperStructures;
}
