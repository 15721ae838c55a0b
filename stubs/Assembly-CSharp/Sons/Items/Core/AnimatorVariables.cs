// Stand-in for Assembly-CSharp (Sons.Items.Core.AnimatorVariables): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public enum AnimatorVariables
    {
    }
}
