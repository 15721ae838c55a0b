// Stand-in for UnityEngine.CoreModule (UnityEngine.Light): a light's settings.
namespace UnityEngine;

public partial class Light : Behaviour
{
    public Light(IntPtr pointer) : base(pointer)
    {
    }

    public Light()
    {
    }

    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public float innerSpotAngle { get; set; } = 21.8f;
    public float colorTemperature { get; set; } = 6570f;
    public bool useColorTemperature { get; set; }
    public LightShadows shadows { get; set; }
    public float shadowStrength { get; set; } = 1f;
    public float shadowBias { get; set; } = 0.05f;
    public float shadowNormalBias { get; set; } = 0.4f;
    public int cullingMask { get; set; } = -1;
    public int renderingLayerMask { get; set; } = 1;
    public float bounceIntensity { get; set; } = 1f;
    public LightRenderMode renderMode { get; set; }
}
