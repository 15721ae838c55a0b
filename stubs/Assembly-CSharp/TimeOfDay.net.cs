// Stand-in for Assembly-CSharp (TimeOfDay): the span the game time keeps.
#nullable disable
public partial class TimeOfDay
{
    public global::Il2CppSystem.TimeSpan _timeSpan;
}
