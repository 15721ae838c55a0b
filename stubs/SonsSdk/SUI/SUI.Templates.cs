// Stand-in for SUI (SUI.SUI: the templates SUI builds itself rather than copying from the game): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

public static partial class SUI
{
    /// <summary>A toggle template: a switch with its check mark, inactive and kept across scenes.</summary>
    public static GameObject CreateTogglePrefab()
    {
        var root = NewTemplate("Toggle");
        var toggle = root.AddComponent<Toggle>();
        var check = new GameObject("Checkmark");
        check.transform.SetParent(root.transform, false);
        toggle.graphic = check.AddComponent<Image>();
        return root;
    }

    /// <summary>An image template clipped by a mask on its root.</summary>
    public static GameObject CreateMaskedImagePrefab()
    {
        var root = NewTemplate("MaskedImage");
        root.AddComponent<Image>();
        root.AddComponent<Mask>();
        var image = new GameObject("Image");
        image.transform.SetParent(root.transform, false);
        image.AddComponent<Image>();
        return root;
    }

    /// <summary>A tab controller template: a row of tab buttons over a content area.</summary>
    public static GameObject CreateTabControllerPrefab()
    {
        var root = NewTemplate("TabController");
        root.AddComponent<VerticalLayoutGroup>();
        var tabs = new GameObject("Tabs");
        tabs.transform.SetParent(root.transform, false);
        tabs.AddComponent<HorizontalLayoutGroup>();
        var content = new GameObject("Content");
        content.transform.SetParent(root.transform, false);
        return root;
    }

    private static GameObject NewTemplate(string name)
    {
        var root = new GameObject(name);
        root.AddComponent<RectTransform>();
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.hideFlags = HideFlags.HideAndDontSave;
        return root;
    }
}
