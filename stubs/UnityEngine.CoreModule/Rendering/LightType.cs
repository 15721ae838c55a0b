// Stand-in for UnityEngine.CoreModule (UnityEngine.LightType): kinds of light.
namespace UnityEngine;

public enum LightType
{
    Spot = 0,
    Directional = 1,
    Point = 2,
    Area = 3,
    Rectangle = 3,
    Disc = 4,
}
