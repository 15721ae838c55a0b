// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.Volume): a region that applies a volume profile.
namespace UnityEngine.Rendering;

public partial class Volume : MonoBehaviour
{
    private VolumeProfile? _profile;

    public Volume(IntPtr pointer) : base(pointer)
    {
    }

    public Volume()
    {
    }

    public bool isGlobal { get; set; } = true;
    public float priority { get; set; }
    public float weight { get; set; } = 1f;
    public float blendDistance { get; set; }
    public VolumeProfile? sharedProfile { get; set; }

    public VolumeProfile? profile
    {
        get
        {
            if (_profile == null && sharedProfile != null)
            {
                _profile = (VolumeProfile)Instantiate(sharedProfile);
            }

            return _profile ?? sharedProfile;
        }
        set => _profile = value;
    }

    public bool HasInstantiatedProfile() => _profile != null;
}
