// Stand-in for SUI (SUI.SUI.EventSystemEnabler): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.EventSystems;

namespace SUI;

public static partial class SUI
{
    /// <summary>The component that keeps a UI event system present while its object is active.</summary>
    public partial class EventSystemEnabler : MonoBehaviour
    {
        /// <summary>With no active event system, one is created on this object, so it lives while the object is active.</summary>
        private void OnEnable()
        {
            if (!EventSystem.current && !GetComponent<EventSystem>()) gameObject.AddComponent<EventSystem>();
        }
    }
}
