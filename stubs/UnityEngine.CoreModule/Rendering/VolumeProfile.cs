// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.VolumeProfile): a volume's list of setting components.
namespace UnityEngine.Rendering;

public sealed partial class VolumeProfile : ScriptableObject
{
    public VolumeProfile(IntPtr pointer) : base(pointer)
    {
    }

    public VolumeProfile()
    {
    }

    public Il2CppSystem.Collections.Generic.List<VolumeComponent> components { get; set; } = new();

    public bool isDirty { get; set; }

    public T Add<T>(bool overrides = false) where T : VolumeComponent
    {
        if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
        var component = (T)CreateInstance(typeof(T));
        component.SetAllOverridesTo(overrides);
        components.Add(component);
        isDirty = true;
        return component;
    }

    /// <summary>
    /// This stub has no duplicate check; Unity throws when the type is already present.
    /// </summary>
    public VolumeComponent Add(Il2CppSystem.Type type, bool overrides = false)
    {
        var component = (VolumeComponent)CreateInstance(type);
        component.SetAllOverridesTo(overrides);
        components.Add(component);
        isDirty = true;
        return component;
    }

    public bool Has<T>() where T : VolumeComponent => components.Any(c => c is T);

    public bool TryGet<T>(out T component) where T : VolumeComponent
    {
        component = components.OfType<T>().FirstOrDefault()!;
        return component != null;
    }

    public void Remove<T>() where T : VolumeComponent
    {
        foreach (var component in components.OfType<T>().ToList()) components.Remove(component);
        isDirty = true;
    }
}
