// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.VolumeStack): the blended settings a camera sees (the highest-priority global volume's components).
namespace UnityEngine.Rendering;

public sealed partial class VolumeStack : Il2CppSystem.Object
{
    public VolumeStack(IntPtr pointer) : base(pointer)
    {
    }

    public VolumeStack()
    {
    }

    public T? GetComponent<T>() where T : VolumeComponent =>
        LiveOf<Volume>().Where(v => v.isActiveAndEnabled && v.isGlobal).OrderByDescending(v => v.priority)
            .Select(v => v.profile).Where(p => p != null).SelectMany(p => p!.components).OfType<T>().FirstOrDefault();

    public VolumeComponent? GetComponent(Il2CppSystem.Type type) =>
        LiveOf<Volume>().Where(v => v.isActiveAndEnabled && v.isGlobal).OrderByDescending(v => v.priority)
            .Select(v => v.profile).Where(p => p != null).SelectMany(p => p!.components)
            .FirstOrDefault(c => type.ManagedType?.IsInstanceOfType(c) == true);

    private static IEnumerable<T> LiveOf<T>() where T : Object => Object.FindObjectsOfType<T>();
}
