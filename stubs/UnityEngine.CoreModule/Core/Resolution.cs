// Stand-in for UnityEngine.CoreModule (UnityEngine.Resolution): a screen size.
namespace UnityEngine;

public partial struct Resolution
{
    public int width { get; set; }

    public int height { get; set; }

    public int refreshRate { get; set; }

    public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
}
