// Stand-in for UnityEngine.CoreModule (UnityEngine.CameraClearFlags): what a camera clears to.
namespace UnityEngine;

public enum CameraClearFlags
{
    Skybox = 1,
    Color = 2,
    SolidColor = 2,
    Depth = 3,
    Nothing = 4,
}
