// Stand-in for UnityEngine.IMGUIModule (UnityEngine.FocusType): whether a control takes keyboard focus.
namespace UnityEngine;

public enum FocusType
{
    Passive = 2,
    Keyboard = 1,
}
