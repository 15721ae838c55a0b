// Stand-in for Assembly-CSharp (Sons.Items.Core.StatRecipe): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class StatRecipe : global::UnityEngine.MonoBehaviour
    {
        public StatRecipe(nint pointer) : base(pointer) { }
        public StatRecipe() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Items.Core.StatEffect> _statEffects;
        public int Id { get; set; }
        public static float CookingBuffDurationToSeconds { get; set; }
        public bool _isACookingBuff;
        public float _cookingBuffDuration;
        public int _hashId;
    }
}
