// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.HDCamera): the HD pipeline's state for a camera.
namespace UnityEngine.Rendering.HighDefinition;

public partial class HDCamera : Il2CppSystem.Object
{
    private static readonly Dictionary<Camera, HDCamera> Cameras = new();

    public HDCamera(IntPtr pointer) : base(pointer)
    {
        camera = null!;
    }

    private HDCamera(Camera camera)
    {
        this.camera = camera;
    }

    public Camera camera { get; }

    public VolumeStack volumeStack { get; } = new();

    /// <summary>The camera's frame settings: its custom ones where it overrides, else the defaults.</summary>
    public FrameSettings frameSettings
    {
        get
        {
            var data = camera.GetComponent<HDAdditionalCameraData>();
            if (data == null || !data.customRenderingSettings) return FrameSettings.NewDefaultCamera();
            var result = FrameSettings.NewDefaultCamera();
            var custom = data.m_RenderingPathCustomFrameSettings;
            var mask = data.renderingPathCustomFrameSettingsOverrideMask;
            foreach (FrameSettingsField setting in Enum.GetValues(typeof(FrameSettingsField)))
            {
                if (mask.mask[(uint)setting]) result.SetEnabled(setting, custom.IsEnabled(setting));
            }

            result.litShaderMode = custom.litShaderMode;
            return result;
        }
    }

    /// <summary>
    /// xrMultipassId is ignored here, so every pass shares one entry; HDRP keys cameras by camera
    /// and pass id.
    /// </summary>
    public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
    {
        lock (Cameras)
        {
            if (!Cameras.TryGetValue(camera, out var hd)) Cameras[camera] = hd = new HDCamera(camera);
            return hd;
        }
    }

    public void Reset()
    {
    }
}
