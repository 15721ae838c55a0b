// Stand-in for UnityEngine.CoreModule (UnityEngine.GameObject): a named object holding components, with a Transform hierarchy.
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed partial class GameObject : Object
{
    private bool _activeSelf = true;
    private string _tag = "Untagged";

    public GameObject(IntPtr pointer) : base(pointer)
    {
        Attach(new Transform());
        SceneHandle = SceneManagement.SceneManager.AdoptNew(this);
    }

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
        SceneHandle = SceneManagement.SceneManager.AdoptNew(this);
    }

    public GameObject(string name, params Il2CppSystem.Type[] components) : this(name)
    {
        foreach (var type in components) AddComponent(type);
    }

    public GameObject(string name, params System.Type[] components) : this(name)
    {
        foreach (var type in components) AddComponent(type);
    }

    internal List<Component> ComponentList { get; } = new();

    internal int SceneHandle { get; set; }

    public Transform transform => (Transform)ComponentList[0];

    public GameObject gameObject => this;

    public bool activeSelf => _activeSelf;

    public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public bool isStatic { get; set; }

    public int layer { get; set; }

    public string tag
    {
        get => _tag;
        // Any string is kept as the tag, unlike Unity, which rejects a tag not defined in the
        // project.
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _tag = value ?? "Untagged";
    }

    public SceneManagement.Scene scene => new(SceneHandle);

    public bool CompareTag(string tag) => _tag == tag;

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        var was = activeInHierarchy;
        _activeSelf = value;
        var now = activeInHierarchy;
        if (was != now) NotifyActivation(now);
    }

    private void NotifyActivation(bool active)
    {
        foreach (var behaviour in ComponentList.OfType<MonoBehaviour>().ToList())
        {
            // A behaviour that was awoken before gets no OnEnable when reactivated, unlike Unity,
            // which sends OnEnable on each activation.
            if (active) behaviour.RunAwake();
            if (behaviour.enabled && !active) behaviour.SendLifecycle("OnDisable");
        }

        foreach (var child in transform.Children.ToList())
        {
            if (child.gameObject._activeSelf) child.gameObject.NotifyActivation(active);
        }
    }

    private void Attach(Component component)
    {
        component.Owner = this;
        ComponentList.Add(component);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Il2CppSystem.Type componentType) =>
        AddComponent(componentType.ManagedType ?? throw new ArgumentException("Type has no managed type.", nameof(componentType)));

    public Component AddComponent(System.Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType))
        {
            if (componentType.IsInstanceOfType(transform)) return transform;
            return ReplaceTransform(componentType);
        }

        // RequireComponent and DisallowMultipleComponent are not honoured here, unlike Unity,
        // which adds required components and refuses a second copy.
        var component = (Component)CreateInstance(componentType);
        Attach(component);
        if (component is MonoBehaviour behaviour) behaviour.RunAwake();
        return component;
    }

    /// <summary>Swaps the Transform for a subtype (as adding a RectTransform does), keeping place and children.</summary>
    private Component ReplaceTransform(System.Type transformType)
    {
        var old = transform;
        var replacement = (Transform)CreateInstance(transformType);
        replacement.Owner = this;
        replacement.TakeOver(old);
        ComponentList[0] = replacement;
        return replacement;
    }

    public T GetComponent<T>() => ComponentList.OfType<T>().FirstOrDefault()!;

    public Component? GetComponent(Il2CppSystem.Type type) =>
        type.ManagedType == null ? null : ComponentList.FirstOrDefault(type.ManagedType.IsInstanceOfType);

    public Component? GetComponent(System.Type type) => ComponentList.FirstOrDefault(type.IsInstanceOfType);

    public Component? GetComponent(string type) => ComponentList.FirstOrDefault(c => c.GetType().Name == type);

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public Il2CppArrayBase<T> GetComponents<T>() => new EngineArray<T>(ComponentList.OfType<T>());

    /// <summary>Fills a list with the components of a type (the list is cleared first).</summary>
    public void GetComponents<T>(Il2CppSystem.Collections.Generic.List<T> results)
    {
        results.Clear();
        foreach (var component in ComponentList.OfType<T>()) results.Add(component);
    }

    public Il2CppReferenceArray<Component> GetComponents(Il2CppSystem.Type type) =>
        new(type.ManagedType == null ? System.Array.Empty<Component>() : ComponentList.Where(type.ManagedType.IsInstanceOfType).ToArray());

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

    public Component? GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive = false) =>
        SelfAndDescendants(includeInactive).SelectMany(g => g.ComponentList)
            .FirstOrDefault(c => type.ManagedType != null && type.ManagedType.IsInstanceOfType(c));

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) =>
        new EngineArray<T>(SelfAndDescendants(includeInactive).SelectMany(g => g.ComponentList.OfType<T>()));

    /// <summary>Fills a list with the components of a type on this object and its children (the list is cleared first).</summary>
    public void GetComponentsInChildren<T>(bool includeInactive, Il2CppSystem.Collections.Generic.List<T> result)
    {
        result.Clear();
        foreach (var component in GetComponentsInChildren<T>(includeInactive)) result.Add(component);
    }

    public void GetComponentsInChildren<T>(Il2CppSystem.Collections.Generic.List<T> results) => GetComponentsInChildren(false, results);

    public void GetComponentsInParent<T>(bool includeInactive, Il2CppSystem.Collections.Generic.List<T> results)
    {
        results.Clear();
        foreach (var component in GetComponentsInParent<T>(includeInactive)) results.Add(component);
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault()!;

    public Il2CppArrayBase<T> GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive)
    {
        var found = new List<T>();
        for (var t = transform; t != null; t = t.parent)
        {
            if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.ComponentList.OfType<T>());
        }

        return new EngineArray<T>(found);
    }

    private IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.Children.ToList())
        {
            foreach (var go in child.gameObject.SelfAndDescendants(includeInactive)) yield return go;
        }
    }

    public void SendMessage(string methodName) => SendMessage(methodName, null);

    public void SendMessage(string methodName, Il2CppSystem.Object? value)
    {
        foreach (var behaviour in ComponentList.OfType<MonoBehaviour>().ToList())
        {
            // A message that no behaviour receives passes silently, unlike Unity, whose default
            // options log an error.
            var method = MonoBehaviour.FindMessage(behaviour.GetType(), methodName, value == null ? 0 : 1);
            method?.Invoke(behaviour, value == null ? null : new object[] { value });
        }
    }

    public void BroadcastMessage(string methodName)
    {
        foreach (var go in SelfAndDescendants(false).ToList()) go.SendMessage(methodName);
    }

    public static GameObject? Find(string name)
    {
        if (name.Contains('/'))
        {
            var parts = name.Trim('/').Split('/');
            foreach (var root in LiveOf<GameObject>(typeof(GameObject)).Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]))
            {
                var found = parts.Length == 1 ? root.transform : root.transform.Find(string.Join('/', parts.Skip(1)));
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }

            return null;
        }

        return LiveOf<GameObject>(typeof(GameObject)).FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public static GameObject? FindWithTag(string tag) => FindGameObjectWithTag(tag);

    public static GameObject? FindGameObjectWithTag(string tag) =>
        LiveOf<GameObject>(typeof(GameObject)).FirstOrDefault(g => g.activeInHierarchy && g._tag == tag);

    public static Il2CppReferenceArray<GameObject> FindGameObjectsWithTag(string tag) =>
        new(LiveOf<GameObject>(typeof(GameObject)).Where(g => g.activeInHierarchy && g._tag == tag).ToArray());

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        // The filter gets no mesh and the renderer no material, unlike Unity, which fills both.
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            // Cylinder lands here with a MeshCollider, unlike Unity, which gives it a
            // CapsuleCollider.
            default: go.AddComponent<MeshCollider>(); break;
        }

        return go;
    }

    internal override void DestroyNow()
    {
        if (Destroyed) return;
        var own = transform;
        foreach (var child in own.Children.ToList()) child.gameObject.DestroyNow();
        foreach (var component in ComponentList.OfType<MonoBehaviour>().ToList()) component.DestroyNow();
        foreach (var component in ComponentList.Skip(1).ToList()) component.DestroyNow();
        own.Detach();
        base.DestroyNow();
        SceneManagement.SceneManager.Reparented(this);
        own.MarkDestroyed();
    }

    /// <summary>A deep copy of a GameObject, its components and children (Instantiate).</summary>
    internal static GameObject CloneHierarchy(GameObject original, Transform? parent, bool worldPositionStays)
    {
        var map = new Dictionary<Object, Object>();
        var clone = CloneTree(original, map);
        clone.name = original.name + "(Clone)";
        foreach (var component in map.Values.OfType<Component>()) Remap(component, map);
        if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
        if (clone.activeInHierarchy) clone.NotifyActivation(true);
        return clone;
    }

    private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
    {
        var clone = new GameObject(original.name) { _activeSelf = original._activeSelf, _tag = original._tag, layer = original.layer };
        clone.hideFlags = original.hideFlags;
        map[original] = clone;
        if (original.transform.GetType() != typeof(Transform)) clone.ReplaceTransform(original.transform.GetType());
        clone.transform.CopyPlacement(original.transform);
        map[original.transform] = clone.transform;
        foreach (var component in original.ComponentList.Skip(1))
        {
            var copy = (Component)CreateInstance(component.GetType());
            CopyFields(component, copy);
            copy.Owner = clone;
            clone.ComponentList.Add(copy);
            map[component] = copy;
        }

        foreach (var child in original.transform.Children.ToList())
        {
            var childClone = CloneTree(child.gameObject, map);
            childClone.transform.SetParent(clone.transform, false);
            childClone.transform.CopyPlacement(child);
        }

        return clone;
    }

    private static void Remap(Component component, Dictionary<Object, Object> map)
    {
        for (var type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.IsInitOnly) continue;
                if (field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped)) field.SetValue(component, mapped);
            }
        }
    }
}
