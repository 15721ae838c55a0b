// Stand-in for UnityEngine.AnimationModule (UnityEngine.Animations.PositionConstraint): follows its sources' positions (weighted), applied by ApplyConstraint.
namespace UnityEngine.Animations;

public sealed partial class PositionConstraint : Behaviour
{
    private readonly List<ConstraintSource> _sources = new();

    public PositionConstraint(IntPtr pointer) : base(pointer)
    {
    }

    public PositionConstraint()
    {
    }

    public bool constraintActive { get; set; }
    public bool locked { get; set; }
    public float weight { get; set; } = 1f;
    public Vector3 translationAtRest { get; set; }
    public Vector3 translationOffset { get; set; }
    public Axis translationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;
    public int sourceCount => _sources.Count;

    public int AddSource(ConstraintSource source)
    {
        _sources.Add(source);
        return _sources.Count - 1;
    }

    public void RemoveSource(int index) => _sources.RemoveAt(index);

    public ConstraintSource GetSource(int index) => _sources[index];

    public void SetSource(int index, ConstraintSource source) => _sources[index] = source;

    public void SetSources(Il2CppSystem.Collections.Generic.List<ConstraintSource> sources)
    {
        _sources.Clear();
        _sources.AddRange(sources);
    }

    /// <summary>Moves the Transform to its sources' weighted position (what the engine does each frame).</summary>
    public void ApplyConstraint()
    {
        // Ignores translationAxis; Unity moves only the enabled axes.
        var total = _sources.Where(s => s.sourceTransform != null).Sum(s => s.weight);
        if (!constraintActive || total <= 0f) return;
        var target = Vector3.zero;
        foreach (var s in _sources.Where(s => s.sourceTransform != null)) target += s.sourceTransform!.position * (s.weight / total);
        transform.position = Vector3.Lerp(translationAtRest, target + translationOffset, weight);
    }
}
