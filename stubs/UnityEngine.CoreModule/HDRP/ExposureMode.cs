// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.ExposureMode): how exposure is chosen.
namespace UnityEngine.Rendering.HighDefinition;

public enum ExposureMode
{
    Fixed = 0,
    Automatic = 1,
    AutomaticHistogram = 4,
    CurveMapping = 2,
    UsePhysicalCamera = 3,
}
