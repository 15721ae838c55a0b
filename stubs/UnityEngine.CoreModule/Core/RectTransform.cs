// Stand-in for UnityEngine.CoreModule (UnityEngine.RectTransform): a Transform with a rectangle layout (anchors, pivot, size).
namespace UnityEngine;

public partial class RectTransform : Transform
{
    public RectTransform(IntPtr pointer) : base(pointer)
    {
    }

    public RectTransform()
    {
    }

    public enum Edge
    {
        Left = 0,
        Right = 1,
        Top = 2,
        Bottom = 3,
    }

    public enum Axis
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 anchoredPosition
    {
        // This is localPosition itself. Unity measures it from the anchors' reference point, so
        // the two differ unless that point is the parent's pivot.
        get => localPosition;
        set => localPosition = new Vector3(value.x, value.y, localPosition.z);
    }

    public Vector3 anchoredPosition3D
    {
        get => localPosition;
        set => localPosition = value;
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            var delta = value - offsetMin;
            sizeDelta -= delta;
            anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            var delta = value - offsetMax;
            sizeDelta += delta;
            anchoredPosition += Vector2.Scale(delta, pivot);
        }
    }

    /// <summary>The rectangle in local space: the anchored size around the pivot (parent size included for stretched anchors).</summary>
    public Rect rect
    {
        get
        {
            var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
            var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentSize);
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
        var current = sizeDelta;
        var i = (int)axis;
        current[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
        sizeDelta = current;
    }

    public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
    {
        var axis = edge is Edge.Top or Edge.Bottom ? 1 : 0;
        var end = edge is Edge.Top or Edge.Right;
        var anchor = end ? 1f : 0f;
        var min = anchorMin;
        var max = anchorMax;
        min[axis] = anchor;
        max[axis] = anchor;
        anchorMin = min;
        anchorMax = max;
        var sd = sizeDelta;
        sd[axis] = size;
        sizeDelta = sd;
        var position = anchoredPosition;
        position[axis] = end ? -inset - size * (1f - pivot[axis]) : inset + size * pivot[axis];
        anchoredPosition = position;
    }

    public void GetLocalCorners(Vector3[] fourCornersArray)
    {
        var r = rect;
        fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
        fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
        fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
        fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
    }

    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        GetLocalCorners(fourCornersArray);
        for (var i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
    }

    /// <summary>
    /// Empty here, while Unity recomputes the layout.
    /// </summary>
    public void ForceUpdateRectTransforms()
    {
    }
}
