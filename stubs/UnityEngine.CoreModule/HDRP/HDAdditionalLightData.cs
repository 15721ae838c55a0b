// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.HDAdditionalLightData): a light's HD settings (kept in step with its Light).
namespace UnityEngine.Rendering.HighDefinition;

public partial class HDAdditionalLightData : MonoBehaviour
{
    public HDAdditionalLightData(IntPtr pointer) : base(pointer)
    {
    }

    public HDAdditionalLightData()
    {
    }

    private Light? Light => GetComponent<Light>();

    public HDLightType type
    {
        get => Light?.type switch
        {
            LightType.Directional => HDLightType.Directional,
            LightType.Spot => HDLightType.Spot,
            LightType.Area => HDLightType.Area,
            _ => HDLightType.Point,
        };
        set
        {
            if (Light is { } light)
            {
                light.type = value switch
                {
                    HDLightType.Directional => LightType.Directional,
                    HDLightType.Spot => LightType.Spot,
                    HDLightType.Area => LightType.Area,
                    _ => LightType.Point,
                };
            }
        }
    }

    public float intensity
    {
        get => Light?.intensity ?? 0f;
        set
        {
            if (Light is { } light) light.intensity = value;
        }
    }

    public float range
    {
        get => Light?.range ?? 0f;
        set
        {
            if (Light is { } light) light.range = value;
        }
    }

    public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
    public LightLayerEnum lightlayersMask { get; set; } = LightLayerEnum.LightLayerDefault;
    public bool affectsVolumetric { get; set; } = true;
    public float shapeRadius { get; set; }
    public float innerSpotPercent { get; set; }
    public float volumetricDimmer { get; set; } = 1f;
    public bool affectDiffuse { get; set; } = true;
    public bool affectSpecular { get; set; } = true;
    public int ShadowResolution { get; private set; } = 512;
    public bool ShadowsEnabled { get; private set; }

    public void SetIntensity(float intensity) => this.intensity = intensity;

    /// <summary>
    /// The colour temperature is ignored in this stub; HDRP also sets the Light's colorTemperature
    /// when one is given.
    /// </summary>
    public void SetIntensity(float intensity, LightUnit unit)
    {
        lightUnit = unit;
        this.intensity = intensity;
    }

    public void SetLightUnit(LightUnit unit) => lightUnit = unit;

    public void SetColor(Color color, float colorTemperature = -1f)
    {
        if (Light is { } light) light.color = color;
    }

    public void SetRange(float range) => this.range = range;

    public void SetShadowResolution(int resolution) => ShadowResolution = resolution;

    public void EnableShadows(bool enabled) => ShadowsEnabled = enabled;
}
