// Stand-in for Assembly-CSharp (UIBlurPass): only the members Dortelio calls.
using UnityEngine.Rendering.HighDefinition;

public partial class UIBlurPass : CustomPass
{
    public UIBlurPass(IntPtr pointer) : base(pointer)
    {
    }

    public UIBlurPass()
    {
    }

    public float radius { get; set; }
}
