// Stand-in for UnityEngine.IMGUIModule (UnityEngine.TextClipping): text overflow in a control.
namespace UnityEngine;

public enum TextClipping
{
    Overflow = 0,
    Clip = 1,
}
