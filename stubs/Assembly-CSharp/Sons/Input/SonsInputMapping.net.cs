// Stand-in for Assembly-CSharp (Sons.Input.SonsInputMapping): the default action map and the two actions Dortelio reads.
#nullable disable
namespace Sons.Input
{
    public partial class SonsInputMapping
    {
        public global::UnityEngine.InputSystem.InputActionMap m_default;
        public global::UnityEngine.InputSystem.InputAction m_default_Reload;
        public global::UnityEngine.InputSystem.InputAction m_default_SecondaryAction;
    }
}
