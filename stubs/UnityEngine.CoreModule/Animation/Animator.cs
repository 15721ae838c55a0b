// Stand-in for UnityEngine.AnimationModule (UnityEngine.Animator): parameters, layers and state the game sets and reads; no animation is played.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Animator : Behaviour
{
    private readonly Dictionary<int, float> _floats = new();
    private readonly Dictionary<int, int> _ints = new();
    private readonly Dictionary<int, bool> _bools = new();
    private readonly Dictionary<int, float> _layerWeights = new();
    private readonly Dictionary<int, int> _layerStates = new();

    public Animator(IntPtr pointer) : base(pointer)
    {
    }

    public Animator()
    {
    }

    public float speed { get; set; } = 1f;
    public bool applyRootMotion { get; set; }
    public bool isInitialized { get; set; } = true;
    public bool hasBoundPlayables { get; set; }
    public bool isMatchingTarget { get; set; }
    public bool isHuman => avatar?.isHuman ?? false;
    public bool keepAnimatorStateOnDisable { get; set; }
    public bool fireEvents { get; set; } = true;
    public bool logWarnings { get; set; } = true;
    public bool stabilizeFeet { get; set; }
    public bool linearVelocityBlending { get; set; }
    public bool layersAffectMassCenter { get; set; }
    public AnimatorUpdateMode updateMode { get; set; }
    public AnimatorCullingMode cullingMode { get; set; }
    public AnimatorRecorderMode recorderMode { get; set; }
    public RuntimeAnimatorController? runtimeAnimatorController { get; set; }
    public Avatar? avatar { get; set; }
    public Vector3 deltaPosition { get; set; }
    public Quaternion deltaRotation { get; set; } = Quaternion.identity;
    public Vector3 velocity { get; set; }
    public Vector3 rootPosition { get; set; }
    public Quaternion rootRotation { get; set; } = Quaternion.identity;
    public float playbackTime { get; set; }

    /// <summary>The controller's parameters (the runtime controller's list, else none).</summary>
    public Il2CppReferenceArray<AnimatorControllerParameter> parameters =>
        new(runtimeAnimatorController?.Parameters.ToArray() ?? System.Array.Empty<AnimatorControllerParameter>());

    public int parameterCount => parameters.Length;

    public int layerCount => runtimeAnimatorController?.Layers.Count ?? 0;

    public static int StringToHash(string name)
    {
        unchecked
        {
            // A stable string hash (the engine uses a CRC of the name).
            var hash = 0u;
            foreach (var c in name) hash = (hash ^ c) * 16777619u + 2166136261u;
            return (int)hash;
        }
    }

    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : Default(id)?.defaultFloat ?? 0f;
    public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
    public void SetFloat(int id, float value) => _floats[id] = value;
    /// <summary>
    /// The value applies at once here; Unity damps toward it over dampTime.
    /// </summary>
    public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
    public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
    public int GetInteger(string name) => GetInteger(StringToHash(name));
    public int GetInteger(int id) => _ints.TryGetValue(id, out var v) ? v : Default(id)?.defaultInt ?? 0;
    public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
    public void SetInteger(int id, int value) => _ints[id] = value;
    public bool GetBool(string name) => GetBool(StringToHash(name));
    public bool GetBool(int id) => _bools.TryGetValue(id, out var v) ? v : Default(id)?.defaultBool ?? false;
    public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
    public void SetBool(int id, bool value) => _bools[id] = value;
    /// <summary>
    /// A trigger stays set until reset here; Unity clears it when a transition consumes it.
    /// </summary>
    public void SetTrigger(string name) => SetBool(name, true);
    public void SetTrigger(int id) => SetBool(id, true);
    public void ResetTrigger(string name) => SetBool(name, false);
    public void ResetTrigger(int id) => SetBool(id, false);

    private AnimatorControllerParameter? Default(int id) => runtimeAnimatorController?.Parameters.FirstOrDefault(p => p.nameHash == id);

    public bool IsParameterControlledByCurve(string name) => false;
    public bool IsParameterControlledByCurve(int id) => false;

    public float GetLayerWeight(int layerIndex) => _layerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
    public void SetLayerWeight(int layerIndex, float weight) => _layerWeights[layerIndex] = weight;
    public string GetLayerName(int layerIndex) => runtimeAnimatorController is { } c && layerIndex >= 0 && layerIndex < c.Layers.Count ? c.Layers[layerIndex] : string.Empty;
    public int GetLayerIndex(string layerName) => runtimeAnimatorController?.Layers.IndexOf(layerName) ?? -1;

    public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController?.States.Contains(stateID) ?? false;

    public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
    public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
    public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
    public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);
    public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, 0f);
    /// <summary>
    /// Only the hash is kept; normalizedTime is dropped and layer -1 maps to layer 0.
    /// </summary>
    public void Play(int stateNameHash, int layer, float normalizedTime) => _layerStates[Math.Max(layer, 0)] = stateNameHash;
    public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
    public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateHashName, layer);
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateHashName, layer);

    /// <summary>
    /// Both hashes hold the played hash here; Unity's full path hash includes the layer name.
    /// </summary>
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
        new() { shortNameHash = _layerStates.TryGetValue(layerIndex, out var s) ? s : 0, fullPathHash = _layerStates.TryGetValue(layerIndex, out var f) ? f : 0, speed = speed };

    public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
    public bool IsInTransition(int layerIndex) => false;

    public Transform? GetBoneTransform(HumanBodyBones humanBoneId) => null;

    public void Update(float deltaTime)
    {
    }

    public void Rebind()
    {
        _floats.Clear();
        _ints.Clear();
        _bools.Clear();
        _layerStates.Clear();
    }

    public void WriteDefaultValues()
    {
    }
}
