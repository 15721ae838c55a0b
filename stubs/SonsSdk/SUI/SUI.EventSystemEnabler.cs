// Stand-in for SUI (SUI.SUI.EventSystemEnabler): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

public static partial class SUI
{
    /// <summary>The component that keeps a UI event system present while its object is active.</summary>
    public partial class EventSystemEnabler : MonoBehaviour
    {
    }
}
