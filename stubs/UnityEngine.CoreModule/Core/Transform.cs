// Stand-in for UnityEngine.CoreModule (UnityEngine.Transform): position, rotation, scale and the parent/child hierarchy.
using System.Collections;

namespace UnityEngine;

public partial class Transform : Component, IEnumerable
{
    private Transform? _parent;
    private Vector3 _localPosition = Vector3.zero;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;

    public Transform(IntPtr pointer) : base(pointer)
    {
    }

    public Transform()
    {
    }

    internal List<Transform> Children { get; } = new();

    public bool hasChanged { get; set; }

    public Transform? parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public Transform root
    {
        get
        {
            var t = this;
            while (t._parent != null) t = t._parent;
            return t;
        }
    }

    public int childCount => Children.Count;

    public Vector3 localPosition
    {
        get => _localPosition;
        set
        {
            _localPosition = value;
            hasChanged = true;
        }
    }

    public Quaternion localRotation
    {
        get => _localRotation;
        set
        {
            _localRotation = Quaternion.Normalize(value);
            hasChanged = true;
        }
    }

    public Vector3 localScale
    {
        get => _localScale;
        set
        {
            _localScale = value;
            hasChanged = true;
        }
    }

    public Vector3 localEulerAngles
    {
        get => _localRotation.eulerAngles;
        set => localRotation = Quaternion.Euler(value);
    }

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 forward
    {
        get => rotation * Vector3.forward;
        set => rotation = Quaternion.LookRotation(value);
    }

    public Vector3 right
    {
        get => rotation * Vector3.right;
        set => rotation = Quaternion.FromToRotation(Vector3.right, value);
    }

    public Vector3 up
    {
        get => rotation * Vector3.up;
        set => rotation = Quaternion.FromToRotation(Vector3.up, value);
    }

    /// <summary>
    /// Built from world position, rotation and lossyScale, so the skew that non-uniform scale under
    /// a rotated parent gives in Unity is lost.
    /// </summary>
    public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetParent(Transform? p) => SetParent(p, true);

    public void SetParent(Transform? p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, _parent)) return;
        for (var t = p; t != null; t = t._parent)
        {
            if (ReferenceEquals(t, this)) return;
        }

        var worldPosition = position;
        var worldRotation = rotation;
        var worldScale = lossyScale;
        Detach();
        _parent = p;
        if (p != null)
        {
            p.Children.Add(this);
            gameObject.SceneHandle = p.gameObject.SceneHandle;
        }

        SceneManagement.SceneManager.Reparented(gameObject);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = p == null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
        }

        hasChanged = true;
    }

    private static float Div(float a, float b) => b == 0f ? a : a / b;

    /// <summary>Leaves the current parent's child list.</summary>
    internal void Detach()
    {
        _parent?.Children.Remove(this);
        _parent = null;
    }

    /// <summary>Takes the place of another Transform on the same GameObject (parent, children, placement).</summary>
    internal void TakeOver(Transform old)
    {
        _parent = old._parent;
        if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
        foreach (var child in old.Children)
        {
            child._parent = this;
            Children.Add(child);
        }

        old.Children.Clear();
        old._parent = null;
        CopyPlacement(old);
        old.Owner = null;
    }

    internal void CopyPlacement(Transform from)
    {
        _localPosition = from._localPosition;
        _localRotation = from._localRotation;
        _localScale = from._localScale;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
    {
        this.localPosition = localPosition;
        this.localRotation = localRotation;
    }

    public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
    {
        position = this.position;
        rotation = this.rotation;
    }

    public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
    {
        localPosition = _localPosition;
        localRotation = _localRotation;
    }

    public Transform GetChild(int index) => Children[index];

    public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? SceneManagement.SceneManager.RootIndex(gameObject);

    public void SetSiblingIndex(int index)
    {
        // A root Transform keeps its place here, while Unity reorders root objects in the scene.
        if (_parent == null) return;
        _parent.Children.Remove(this);
        _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
    }

    public void SetAsFirstSibling() => SetSiblingIndex(0);

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void DetachChildren()
    {
        foreach (var child in Children.ToList()) child.SetParent(null, true);
    }

    public Transform? Find(string n)
    {
        var current = this;
        foreach (var part in n.Split('/'))
        {
            var next = current.Children.FirstOrDefault(c => c.gameObject.name == part);
            if (next == null) return null;
            current = next;
        }

        return current;
    }

    public Transform? FindChild(string n) => Find(n);

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t != null; t = t._parent)
        {
            if (ReferenceEquals(t, parent)) return true;
        }

        return false;
    }

    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(rotation) * (point - position);
        var scale = lossyScale;
        return new Vector3(Div(local.x, scale.x), Div(local.y, scale.y), Div(local.z, scale.z));
    }

    public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

    public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));

    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

    public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);

    public Vector3 InverseTransformVector(Vector3 vector)
    {
        var local = Quaternion.Inverse(rotation) * vector;
        var scale = lossyScale;
        return new Vector3(Div(local.x, scale.x), Div(local.y, scale.y), Div(local.z, scale.z));
    }

    public void Translate(Vector3 translation) => Translate(translation, Space.Self);

    public void Translate(Vector3 translation, Space relativeTo) =>
        position += relativeTo == Space.World ? translation : TransformDirection(translation);

    public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));

    public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

    public void Rotate(Vector3 eulers, Space relativeTo)
    {
        var delta = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = _localRotation * delta;
        else rotation = delta * rotation;
    }

    public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

    public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

    public void Rotate(Vector3 axis, float angle, Space relativeTo)
    {
        if (relativeTo == Space.Self) localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
        else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }

    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        var q = Quaternion.AngleAxis(angle, axis);
        position = point + q * (position - point);
        rotation = q * rotation;
    }

    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

    public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        var direction = worldPosition - position;
        if (direction.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(direction, worldUp);
    }

    public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
}
