// Stand-in for UnityEngine.CoreModule (UnityEngine.Object): engine objects, their names, lifetime and lookup.
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Object : Il2CppSystem.Object
{
    private static readonly object Gate = new();
    private static readonly List<Object> Live = new();
    private static int _nextInstanceId;

    private readonly int _instanceId;
    private bool _destroyed;

    public Object(IntPtr pointer) : base(pointer)
    {
        _instanceId = Interlocked.Increment(ref _nextInstanceId);
        Track(this);
    }

    public Object()
    {
        _instanceId = Interlocked.Increment(ref _nextInstanceId);
        Track(this);
    }

    private string _name = string.Empty;

    public string name
    {
        get => GetName();
        set => SetName(value ?? string.Empty);
    }

    internal virtual string GetName() => _name;

    internal virtual void SetName(string value) => _name = value;

    public HideFlags hideFlags { get; set; }

    /// <summary>True once Destroy ran on it; the engine then compares it equal to null.</summary>
    internal bool Destroyed => _destroyed;

    public int GetInstanceID() => _instanceId;

    public override string ToString() => $"{name} ({GetType().FullName})";

    public override bool Equals(object? other) => other is Object o ? this == o : other == null && !IsAlive(this);

    public override int GetHashCode() => _instanceId;

    public static bool operator ==(Object? a, Object? b)
    {
        var aAlive = IsAlive(a);
        var bAlive = IsAlive(b);
        if (!aAlive || !bAlive) return aAlive == bAlive;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public static implicit operator bool(Object? exists) => IsAlive(exists);

    private static bool IsAlive(Object? o) => o is not null && !o._destroyed;

    private static void Track(Object o)
    {
        lock (Gate) Live.Add(o);
    }

    /// <summary>The live object with an instance id, or null.</summary>
    internal static Object? FindByInstanceId(int id)
    {
        if (id == 0) return null;
        lock (Gate) return Live.FirstOrDefault(o => o._instanceId == id);
    }

    /// <summary>Every live object of a type, in creation order.</summary>
    internal static List<T> LiveOf<T>(System.Type type)
    {
        lock (Gate) return Live.Where(o => !o._destroyed && type.IsInstanceOfType(o)).OfType<T>().ToList();
    }

    /// <summary>Marks the object gone and lets subclasses tear down what hangs on it.</summary>
    internal virtual void DestroyNow()
    {
        if (_destroyed) return;
        _destroyed = true;
        lock (Gate) Live.Remove(this);
    }

    /// <summary>
    /// Destroys at once, unlike Unity, which waits until after the current Update loop.
    /// </summary>
    public static void Destroy(Object? obj) => obj?.DestroyNow();

    /// <summary>
    /// The delay t is ignored, unlike Unity, which destroys the object after t seconds.
    /// </summary>
    public static void Destroy(Object? obj, float t) => obj?.DestroyNow();

    public static void DestroyImmediate(Object? obj) => obj?.DestroyNow();

    public static void DestroyImmediate(Object? obj, bool allowDestroyingAssets) => obj?.DestroyNow();

    public static void DestroyObject(Object? obj) => obj?.DestroyNow();

    public static void DontDestroyOnLoad(Object? target)
    {
        var go = target switch
        {
            GameObject g => g,
            Component c => c.gameObject,
            _ => null,
        };
        // A child object moves its whole root here, unlike Unity, which acts only on root objects
        // and warns otherwise.
        if (go != null) SceneManagement.SceneManager.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
    }

    public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);

    public static T Instantiate<T>(T original, Transform? parent) where T : Object => (T)CloneObject(original, parent);

    public static T Instantiate<T>(T original, Transform? parent, bool worldPositionStays) where T : Object =>
        (T)CloneObject(original, parent, worldPositionStays);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var clone = (T)CloneObject(original, null);
        Place(clone, position, rotation);
        return clone;
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform? parent) where T : Object
    {
        var clone = (T)CloneObject(original, parent);
        Place(clone, position, rotation);
        return clone;
    }

    public static Object Instantiate(Object original) => CloneObject(original, null);

    public static Object Instantiate(Object original, Transform? parent) => CloneObject(original, parent);

    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
    {
        var clone = CloneObject(original, null);
        Place(clone, position, rotation);
        return clone;
    }

    private static void Place(Object clone, Vector3 position, Quaternion rotation)
    {
        var transform = clone switch
        {
            GameObject g => g.transform,
            Component c => c.transform,
            _ => null,
        };
        transform?.SetPositionAndRotation(position, rotation);
    }

    private static Object CloneObject(Object original, Transform? parent, bool worldPositionStays = false)
    {
        if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        switch (original)
        {
            case GameObject go:
                return GameObject.CloneHierarchy(go, parent, worldPositionStays);
            case Component component:
            {
                var clone = GameObject.CloneHierarchy(component.gameObject, parent, worldPositionStays);
                var index = component.gameObject.ComponentList.IndexOf(component);
                return clone.ComponentList[index];
            }
            default:
            {
                var clone = CreateInstance(original.GetType());
                CopyFields(original, clone);
                clone.name = original.name + "(Clone)";
                return clone;
            }
        }
    }

    /// <summary>Makes an engine object of a type: through its parameterless constructor, else through its
    /// pointer constructor (as the engine does for injected types) with a pointer of its own.</summary>
    internal static Object CreateInstance(System.Type type)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        if (type.GetConstructor(flags, System.Type.EmptyTypes) is { } plain)
            return (Object)plain.Invoke(null);
        if (type.GetConstructor(flags, new[] { typeof(IntPtr) }) is { } byPointer)
        {
            var handle = GCHandle.Alloc(null, GCHandleType.Weak);
            var created = (Object)byPointer.Invoke(new object[] { GCHandle.ToIntPtr(handle) });
            handle.Target = created;
            return created;
        }

        throw new MissingMethodException($"{type.FullName} has no constructor the engine can call.");
    }

    /// <summary>Copies the serialized state (the fields of the object's own types, not the engine's bookkeeping in
    /// Object, Component and MonoBehaviour) from one object to another.</summary>
    internal static void CopyFields(object from, object to)
    {
        for (var type = from.GetType(); type != null && type != typeof(Il2CppSystem.Object); type = type.BaseType)
        {
            if (type == typeof(Object) || type == typeof(Component) || type == typeof(MonoBehaviour)) continue;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Every writable field is copied by reference, private ones too, unlike Unity,
                // which copies only serialized fields.
                if (field.IsInitOnly || field.Name is nameof(_instanceId) or nameof(_destroyed)) continue;
                field.SetValue(to, field.GetValue(from));
            }
        }
    }

    public static T? FindObjectOfType<T>() where T : Object => LiveOf<T>(typeof(T)).FirstOrDefault(IsActiveObject);

    public static T? FindObjectOfType<T>(bool includeInactive) where T : Object =>
        LiveOf<T>(typeof(T)).FirstOrDefault(o => includeInactive || IsActiveObject(o));

    public static Object? FindObjectOfType(Il2CppSystem.Type type) =>
        type.ManagedType == null ? null : LiveOf<Object>(type.ManagedType).FirstOrDefault(IsActiveObject);

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new EngineArray<T>(LiveOf<T>(typeof(T)).Where(IsActiveObject));

    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        new EngineArray<T>(LiveOf<T>(typeof(T)).Where(o => includeInactive || IsActiveObject(o)));

    public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
        new(type.ManagedType == null ? System.Array.Empty<Object>() : LiveOf<Object>(type.ManagedType).Where(IsActiveObject).ToArray());

    private static bool IsActiveObject(Object o) => o switch
    {
        GameObject g => g.activeInHierarchy,
        Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
        _ => true,
    };
}
