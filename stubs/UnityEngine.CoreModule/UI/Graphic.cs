// Stand-in for UnityEngine.UI (UnityEngine.UI.Graphic): a drawn UI element: colour, material, raycast target.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public abstract partial class Graphic : UIBehaviour
{
    protected Graphic(IntPtr pointer) : base(pointer)
    {
    }

    protected Graphic()
    {
    }

    public virtual Color color { get; set; } = Color.white;

    public virtual bool raycastTarget { get; set; } = true;

    public Vector4 raycastPadding { get; set; }

    public virtual Material? material { get; set; }

    public Material? materialForRendering => material;

    public virtual Texture? mainTexture => null;

    public RectTransform rectTransform => (RectTransform)(transform is RectTransform ? transform : gameObject.AddComponent<RectTransform>());

    public Canvas? canvas => GetComponentInParent<Canvas>();

    public int depth => transform.GetSiblingIndex();

    public virtual void SetAllDirty()
    {
    }

    public virtual void SetLayoutDirty()
    {
    }

    public virtual void SetVerticesDirty()
    {
    }

    public virtual void SetMaterialDirty()
    {
    }

    public virtual void SetNativeSize()
    {
    }

    /// <summary>
    /// Sets color at once, ignoring duration; Unity tweens the renderer's tint and leaves color
    /// unchanged.
    /// </summary>
    public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = targetColor;

    public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
    {
        var c = color;
        c.a = alpha;
        color = c;
    }

    public virtual bool Raycast(Vector2 sp, Camera? eventCamera) => raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
}
