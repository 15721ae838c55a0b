// Stand-in for UnityEngine.CoreModule (UnityEngine.Sprite): a rectangle of a texture.
namespace UnityEngine;

public sealed partial class Sprite : Object
{
    public Sprite(IntPtr pointer) : base(pointer)
    {
    }

    private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
    {
        this.texture = texture;
        this.rect = rect;
        this.pivot = pivot;
        this.pixelsPerUnit = pixelsPerUnit;
    }

    public Texture2D? texture { get; private set; }

    public Rect rect { get; private set; }

    public Vector2 pivot { get; private set; }

    public float pixelsPerUnit { get; private set; } = 100f;

    public Vector4 border { get; set; }

    /// <summary>
    /// Centred on the origin here whatever the pivot, unlike Unity.
    /// </summary>
    public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new(texture, rect, pivot, 100f);

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new(texture, rect, pivot, pixelsPerUnit);
}
