// Stand-in for UnityEngine.CoreModule (UnityEngine.AnimationCurve): keys that the host adds, evaluated by straight lines between them.
namespace UnityEngine;

public partial class AnimationCurve : Il2CppSystem.Object
{
    private readonly List<(float Time, float Value)> _keys = new();

    public AnimationCurve(IntPtr pointer) : base(pointer)
    {
    }

    public AnimationCurve()
    {
    }

    public int AddKey(float time, float value)
    {
        var index = _keys.FindIndex(key => key.Time > time);
        if (index < 0) index = _keys.Count;
        _keys.Insert(index, (time, value));
        return index;
    }

    /// <summary>Before the first key and after the last the curve holds that key's value; no keys give 0.</summary>
    public float Evaluate(float time)
    {
        if (_keys.Count == 0) return 0f;
        if (time <= _keys[0].Time) return _keys[0].Value;
        for (var i = 1; i < _keys.Count; i++)
        {
            if (time > _keys[i].Time) continue;
            var (t0, v0) = _keys[i - 1];
            var (t1, v1) = _keys[i];
            return t1 == t0 ? v1 : v0 + (v1 - v0) * (time - t0) / (t1 - t0);
        }
        return _keys[^1].Value;
    }
}
