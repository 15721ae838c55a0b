// Stand-in for bolt (TypeId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial struct TypeId
{
    public int Value;
}
