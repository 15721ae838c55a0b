// Stand-in for Assembly-CSharp (WearableSlots): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public enum WearableSlots
{
    Jacket,
    Backpack,
}
