// Stand-in for Assembly-CSharp (Sons.Input.InputSystem.InputMapping.Use): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input
{
    public partial class InputSystem
    {
        public partial class InputMapping
        {
            /// <summary>The game's "use" (interact) action.</summary>
            public global::UnityEngine.InputSystem.InputAction Use;
        }
    }
}
