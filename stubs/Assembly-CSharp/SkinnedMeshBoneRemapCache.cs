// Stand-in for Assembly-CSharp (SkinnedMeshBoneRemapCache): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SkinnedMeshBoneRemapCache : global::Il2CppSystem.Object
{
    public SkinnedMeshBoneRemapCache(nint pointer) : base(pointer) { }
    public SkinnedMeshBoneRemapCache() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Collections.Generic.List<string> CachedBonePaths { get; set; }
    public string CachedRootBonePath { get; set; }
    public global::UnityEngine.SkinnedMeshRenderer _skinnedMeshRenderer;
}
