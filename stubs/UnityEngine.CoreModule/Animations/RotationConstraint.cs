// Stand-in for UnityEngine.AnimationModule (UnityEngine.Animations.RotationConstraint): follows its sources' rotations.
namespace UnityEngine.Animations;

public sealed partial class RotationConstraint : Behaviour
{
    private readonly List<ConstraintSource> _sources = new();

    public RotationConstraint(IntPtr pointer) : base(pointer)
    {
    }

    public RotationConstraint()
    {
    }

    public bool constraintActive { get; set; }
    public bool locked { get; set; }
    public float weight { get; set; } = 1f;
    public Vector3 rotationAtRest { get; set; }
    public Vector3 rotationOffset { get; set; }
    public Axis rotationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;
    public int sourceCount => _sources.Count;

    public int AddSource(ConstraintSource source)
    {
        _sources.Add(source);
        return _sources.Count - 1;
    }

    public void RemoveSource(int index) => _sources.RemoveAt(index);

    public ConstraintSource GetSource(int index) => _sources[index];

    public void SetSource(int index, ConstraintSource source) => _sources[index] = source;

    public void ApplyConstraint()
    {
        // Only the first live source counts; Unity blends all sources by weight.
        var source = _sources.FirstOrDefault(s => s.sourceTransform != null && s.weight > 0f);
        if (!constraintActive || source.sourceTransform == null) return;
        transform.rotation = source.sourceTransform.rotation * Quaternion.Euler(rotationOffset);
    }
}
