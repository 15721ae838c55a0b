// Stand-in for Assembly-CSharp (CoopConnectToken): the player name a joining client sends; plain property.
#nullable disable
public partial class CoopConnectToken
{
    public string PlayerName { get; set; }
}
