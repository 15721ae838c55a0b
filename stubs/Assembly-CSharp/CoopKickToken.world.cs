// Stand-in for Assembly-CSharp (CoopKickToken): the kick message a disconnect carries; plain property.
#nullable disable
public partial class CoopKickToken
{
    public string KickMessage { get; set; }
}
