// Stand-in for Assembly-CSharp (Endnight.Animation.SkinnedMeshBoneRemapCache): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Animation
{
    public partial class SkinnedMeshBoneRemapCache : global::Il2CppSystem.Object
    {
        public SkinnedMeshBoneRemapCache(nint pointer) : base(pointer) { }
        public SkinnedMeshBoneRemapCache() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<string> CachedBonePaths { get; set; }
        public string CachedRootBonePath { get; set; }
        public global::UnityEngine.SkinnedMeshRenderer _skinnedMeshRenderer;
    }
}
