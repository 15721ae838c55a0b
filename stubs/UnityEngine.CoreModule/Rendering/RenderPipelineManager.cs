// Stand-in for UnityEngine.CoreModule (UnityEngine.Rendering.RenderPipelineManager): the pipeline in use and its camera render callbacks, which the host fires.
namespace UnityEngine.Rendering;

public static partial class RenderPipelineManager
{
    public static RenderPipeline? currentPipeline { get; set; }

    public static Il2CppSystem.Action<ScriptableRenderContext, Camera>? beginCameraRendering { get; set; }

    public static Il2CppSystem.Action<ScriptableRenderContext, Camera>? endCameraRendering { get; set; }

    public static Il2CppSystem.Action<ScriptableRenderContext, Il2CppSystem.Collections.Generic.List<Camera>>? beginContextRendering { get; set; }

    public static Il2CppSystem.Action<ScriptableRenderContext, Il2CppSystem.Collections.Generic.List<Camera>>? endContextRendering { get; set; }

    /// <summary>One camera render: begin callbacks, the camera's Render, end callbacks (the host's stand-in for a frame's rendering).</summary>
    public static void RenderCamera(Camera camera)
    {
        var context = default(ScriptableRenderContext);
        beginCameraRendering?.Invoke(context, camera);
        camera.Render();
        endCameraRendering?.Invoke(context, camera);
    }
}
