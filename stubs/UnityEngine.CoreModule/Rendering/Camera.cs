// Stand-in for UnityEngine.CoreModule (UnityEngine.Camera): a camera's settings; the main one is the enabled camera tagged MainCamera.
namespace UnityEngine;

public partial class Camera : Behaviour
{
    public Camera(IntPtr pointer) : base(pointer)
    {
    }

    public Camera()
    {
    }

    public static Camera? main => Object.LiveOf<Camera>(typeof(Camera)).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

    public static Camera? current { get; set; }

    public static int allCamerasCount => allCameras.Length;

    public static Camera[] allCameras => Object.LiveOf<Camera>(typeof(Camera)).Where(c => c.isActiveAndEnabled).ToArray();

    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public float depth { get; set; }
    public float aspect { get; set; } = 16f / 9f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public int cullingMask { get; set; } = -1;
    public int eventMask { get; set; } = -1;
    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
    public RenderTexture? targetTexture { get; set; }
    public int targetDisplay { get; set; }
    public Rect rect { get; set; } = new(0f, 0f, 1f, 1f);
    public bool allowHDR { get; set; } = true;
    public bool allowMSAA { get; set; } = true;
    public bool useOcclusionCulling { get; set; } = true;
    public bool allowDynamicResolution { get; set; }

    public void ResetAspect() => aspect = (float)pixelWidth / Math.Max(1, pixelHeight);
    public int pixelWidth => targetTexture?.width ?? Screen.width;
    public int pixelHeight => targetTexture?.height ?? Screen.height;
    public Matrix4x4 worldToCameraMatrix => transform.worldToLocalMatrix;
    public Matrix4x4 cameraToWorldMatrix => transform.localToWorldMatrix;

    /// <summary>Renders nothing (no renderer here); counts the calls.</summary>
    public int RenderCount { get; private set; }

    public void Render() => RenderCount++;

    /// <summary>
    /// These projections are always perspective and ignore orthographic and rect here; Unity
    /// honours both.
    /// </summary>
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var local = transform.InverseTransformPoint(position);
        var f = pixelHeight * 0.5f / MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
        var z = local.z == 0f ? 1e-5f : local.z;
        return new Vector3(pixelWidth * 0.5f + local.x * f / z, pixelHeight * 0.5f + local.y * f / z, local.z);
    }

    public Vector3 ScreenToWorldPoint(Vector3 position)
    {
        var f = pixelHeight * 0.5f / MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
        var local = new Vector3((position.x - pixelWidth * 0.5f) * position.z / f, (position.y - pixelHeight * 0.5f) * position.z / f, position.z);
        return transform.TransformPoint(local);
    }

    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var screen = WorldToScreenPoint(position);
        return new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z);
    }

    public Vector3 ViewportToWorldPoint(Vector3 position) => ScreenToWorldPoint(new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z));

    public Ray ScreenPointToRay(Vector3 position) => new(transform.position, ScreenToWorldPoint(new Vector3(position.x, position.y, 1f)) - transform.position);

    public Ray ViewportPointToRay(Vector3 position) => ScreenPointToRay(new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z));
}
