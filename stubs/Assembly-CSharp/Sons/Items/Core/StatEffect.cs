// Stand-in for Assembly-CSharp (Sons.Items.Core.StatEffect): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class StatEffect : global::Il2CppSystem.Object
    {
        public StatEffect(nint pointer) : base(pointer) { }
        public StatEffect() : base(global::System.IntPtr.Zero) { }
        public float _amount;
        public global::Sons.Items.Core.StatEffect.Types _type;
        public bool _buff;
        public bool _linkedToCookingBuff;
        public object _cookingBuffTier;
        public enum Types
        {
            Edible,
            HealthBuff,
            Sickness,
            StaminaBuff,
            RestedBuff,
            HydrationBuff,
            FullnessBuff,
            StealthRating,
            TreeChopDamageModifier,
            StrengthBuff,
            ComfortRating,
            WaterResistanceRating,
            ThermalRating,
            SoundRangeDampReduction,
            EnemyHit,
            TreeHit,
            GolemTreeHit,
        }
    }
}
