// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.CustomPass): a pass a custom-pass volume runs.
namespace UnityEngine.Rendering.HighDefinition;

public partial class CustomPass : Il2CppSystem.Object
{
    public CustomPass(IntPtr pointer) : base(pointer)
    {
    }

    public CustomPass()
    {
    }

    public string name { get; set; } = "Custom Pass";

    public bool enabled { get; set; } = true;
}
