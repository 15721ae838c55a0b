// Stand-in for UnityEngine.CoreModule (UnityEngine.Behaviour): a component that can be enabled.
namespace UnityEngine;

public partial class Behaviour : Component
{
    private bool _enabled = true;

    public Behaviour(IntPtr pointer) : base(pointer)
    {
    }

    public Behaviour()
    {
    }

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (this is MonoBehaviour behaviour && Owner != null && Owner.activeInHierarchy)
                behaviour.RunEnabledChanged(value);
        }
    }

    public bool isActiveAndEnabled => _enabled && !Destroyed && Owner != null && !Owner.Destroyed && Owner.activeInHierarchy;
}
