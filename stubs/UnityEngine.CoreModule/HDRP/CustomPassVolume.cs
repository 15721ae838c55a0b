// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.CustomPassVolume): a volume running custom passes.
namespace UnityEngine.Rendering.HighDefinition;

public partial class CustomPassVolume : MonoBehaviour
{
    public CustomPassVolume(IntPtr pointer) : base(pointer)
    {
    }

    public CustomPassVolume()
    {
    }

    public bool isGlobal { get; set; } = true;
    public float fadeRadius { get; set; }
    public float priority { get; set; }
    public CustomPassInjectionPoint injectionPoint { get; set; } = CustomPassInjectionPoint.BeforeTransparent;
    public Camera? targetCamera { get; set; }
    public Il2CppSystem.Collections.Generic.List<CustomPass> customPasses { get; set; } = new();

    public CustomPass AddPassOfType(Il2CppSystem.Type passType)
    {
        // Wrong types throw here; Unity logs and returns null.
        var pass = (CustomPass)Activator.CreateInstance(passType.ManagedType!)!;
        customPasses.Add(pass);
        return pass;
    }

    public T AddPassOfType<T>() where T : CustomPass, new()
    {
        var pass = new T();
        customPasses.Add(pass);
        return pass;
    }
}
