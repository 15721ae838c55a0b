// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.BaseInputModule): turns input into UI events.
namespace UnityEngine.EventSystems;

public abstract partial class BaseInputModule : UIBehaviour
{
    protected BaseInputModule(IntPtr pointer) : base(pointer)
    {
    }

    protected BaseInputModule()
    {
    }

    public BaseInput? inputOverride { get; set; }

    public BaseInput input => inputOverride ?? GetComponent<BaseInput>() ?? gameObject.AddComponent<BaseInput>();

    /// <summary>
    /// Empty in this stub; abstract in Unity.
    /// </summary>
    public virtual void Process()
    {
    }

    public virtual bool IsModuleSupported() => true;

    public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
}
