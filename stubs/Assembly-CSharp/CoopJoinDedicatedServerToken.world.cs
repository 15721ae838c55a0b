// Stand-in for Assembly-CSharp (CoopJoinDedicatedServerToken): the player name a joining client sends; plain property.
#nullable disable
public partial class CoopJoinDedicatedServerToken
{
    public string PlayerName { get; set; }
}
