// Stand-in for UnityEngine.CoreModule (UnityEngine.LightShadows): a light's shadow kind.
namespace UnityEngine;

public enum LightShadows
{
    None = 0,
    Hard = 1,
    Soft = 2,
}
