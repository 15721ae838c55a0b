// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputBinding): a control path bound to an action.
namespace UnityEngine.InputSystem;

public partial struct InputBinding
{
    public InputBinding(string path)
    {
        this.path = path;
        overridePath = null;
        name = string.Empty;
        groups = string.Empty;
    }

    public string path { get; set; }

    public string? overridePath { get; set; }

    public string name { get; set; }

    public string groups { get; set; }

    public string effectivePath => overridePath ?? path;

    /// <summary>
    /// Always false, as no composite bindings exist here.
    /// </summary>
    public bool isComposite => false;

    public bool isPartOfComposite => false;
}
