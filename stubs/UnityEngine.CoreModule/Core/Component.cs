// Stand-in for UnityEngine.CoreModule (UnityEngine.Component): a part of a GameObject.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Component : Object
{
    public Component(IntPtr pointer) : base(pointer)
    {
    }

    public Component()
    {
    }

    /// <summary>The GameObject this is attached to (set by the GameObject when it adds the component).</summary>
    internal GameObject? Owner { get; set; }

    public GameObject gameObject => Owner ?? Adopt();

    public Transform transform => gameObject.transform;

    /// <summary>A component made on its own (not through AddComponent) gets a GameObject of its own, as every
    /// engine component has one.</summary>
    private GameObject Adopt()
    {
        var go = new GameObject(GetType().Name);
        if (this is Transform own)
        {
            var made = go.transform;
            own.Owner = go;
            go.ComponentList[0] = own;
            made.Owner = null;
            made.MarkDestroyed();
        }
        else
        {
            Owner = go;
            go.ComponentList.Add(this);
        }

        return go;
    }

    public string tag
    {
        get => gameObject.tag;
        set => gameObject.tag = value;
    }

    public bool CompareTag(string tag) => gameObject.CompareTag(tag);

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public Component? GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);

    public Component? GetComponent(string type) => gameObject.GetComponent(type);

    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

    public void GetComponentsInChildren<T>(bool includeInactive, Il2CppSystem.Collections.Generic.List<T> result) =>
        gameObject.GetComponentsInChildren(includeInactive, result);

    public void GetComponentsInChildren<T>(Il2CppSystem.Collections.Generic.List<T> results) => gameObject.GetComponentsInChildren(results);

    public void GetComponentsInParent<T>(bool includeInactive, Il2CppSystem.Collections.Generic.List<T> results) =>
        gameObject.GetComponentsInParent(includeInactive, results);

    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();

    public void GetComponents<T>(Il2CppSystem.Collections.Generic.List<T> results) => gameObject.GetComponents(results);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();

    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

    public void SendMessage(string methodName) => gameObject.SendMessage(methodName);

    public void SendMessage(string methodName, Il2CppSystem.Object? value) => gameObject.SendMessage(methodName, value);

    /// <summary>A component is named after its GameObject.</summary>
    internal override string GetName() => Owner?.name ?? base.GetName();

    internal override void SetName(string value)
    {
        if (Owner != null) Owner.name = value;
        else base.SetName(value);
    }

    /// <summary>A GameObject's own Transform goes with it, never on its own.</summary>
    internal void MarkDestroyed() => base.DestroyNow();

    internal override void DestroyNow()
    {
        // A Transform of a live GameObject is kept silently; Unity logs an error instead.
        if (Destroyed || (this is Transform && Owner != null && !Owner.Destroyed)) return;
        if (this is MonoBehaviour behaviour) behaviour.RunDestroy();
        Owner?.ComponentList.Remove(this);
        base.DestroyNow();
    }
}
