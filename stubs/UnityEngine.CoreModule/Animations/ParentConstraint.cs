// Stand-in for UnityEngine.AnimationModule (UnityEngine.Animations.ParentConstraint): follows a source as if parented to it.
namespace UnityEngine.Animations;

public sealed partial class ParentConstraint : Behaviour
{
    private readonly List<ConstraintSource> _sources = new();
    private readonly List<Vector3> _translationOffsets = new();
    private readonly List<Vector3> _rotationOffsets = new();

    public ParentConstraint(IntPtr pointer) : base(pointer)
    {
    }

    public ParentConstraint()
    {
    }

    public bool constraintActive { get; set; }
    public bool locked { get; set; }
    public float weight { get; set; } = 1f;
    public Vector3 translationAtRest { get; set; }
    public Vector3 rotationAtRest { get; set; }
    public Axis translationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;
    public Axis rotationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;
    public int sourceCount => _sources.Count;

    public int AddSource(ConstraintSource source)
    {
        _sources.Add(source);
        _translationOffsets.Add(Vector3.zero);
        _rotationOffsets.Add(Vector3.zero);
        return _sources.Count - 1;
    }

    public void RemoveSource(int index)
    {
        _sources.RemoveAt(index);
        _translationOffsets.RemoveAt(index);
        _rotationOffsets.RemoveAt(index);
    }

    public ConstraintSource GetSource(int index) => _sources[index];

    public void SetSource(int index, ConstraintSource source) => _sources[index] = source;

    public Vector3 GetTranslationOffset(int index) => _translationOffsets[index];

    public void SetTranslationOffset(int index, Vector3 value) => _translationOffsets[index] = value;

    public Vector3 GetRotationOffset(int index) => _rotationOffsets[index];

    public void SetRotationOffset(int index, Vector3 value) => _rotationOffsets[index] = value;

    public void ApplyConstraint()
    {
        // Only the first source with a transform and positive weight is followed; weights, axes
        // and rest values are ignored, while Unity blends all sources.
        var index = _sources.FindIndex(s => s.sourceTransform != null && s.weight > 0f);
        if (!constraintActive || index < 0) return;
        var source = _sources[index].sourceTransform!;
        transform.SetPositionAndRotation(source.TransformPoint(_translationOffsets[index]),
            source.rotation * Quaternion.Euler(_rotationOffsets[index]));
    }
}
