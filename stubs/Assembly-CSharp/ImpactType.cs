// Stand-in for Assembly-CSharp (ImpactType): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public enum ImpactType
{
    DemonicAttack,
    FallDamage,
    Suffocate,
}
