using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Loader;

/// <summary>
/// The builders the native mods menu and the screen host share: plain rects, images, buttons,
/// inputs and sliders laid out by layout groups, and the colours they are drawn in. Sprites and
/// fonts come from MenuTheme when the native templates were captured.
/// </summary>
internal static class MenuWidgets
{
    internal static readonly Color RowColor = new(0.11f, 0.11f, 0.10f, 0.86f);
    internal static readonly Color HeaderColor = new(0.83f, 0.78f, 0.78f, 1f);
    internal static readonly Color ButtonColor = new(0.18f, 0.18f, 0.16f, 0.94f);
    internal static readonly Color TextColor = new(0.94f, 0.92f, 0.88f, 1f);
    internal static readonly Color MutedColor = new(0.62f, 0.60f, 0.56f, 1f);
    private static readonly Color InputColor = new(0.06f, 0.06f, 0.06f, 0.9f);
    private static readonly Color TrackColor = new(1f, 1f, 1f, 0.12f);

    internal static Color ToneColor(MenuTone tone) => tone switch
    {
        MenuTone.Good => new Color(0.45f, 0.82f, 0.47f, 1f),
        MenuTone.Info => new Color(0.48f, 0.70f, 0.95f, 1f),
        MenuTone.Warn => new Color(0.95f, 0.74f, 0.30f, 1f),
        MenuTone.Bad => new Color(0.92f, 0.33f, 0.30f, 1f),
        _ => MutedColor
    };

    internal static RectTransform CreateRect(string name, Transform parent)
    {
        var gameObject = new GameObject(name);
        var rect = gameObject.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// The image only catches the pointer when a caller turns raycastTarget back on.
    /// </summary>
    internal static Image CreateImage(string name, Transform parent, Color color)
    {
        var image = CreateRect(name, parent).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// A null sprite leaves the image flat.
    /// </summary>
    internal static void ApplySprite(Image image, Sprite? sprite)
    {
        if (sprite == null)
            return;
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
    }

    /// <summary>
    /// Makes the image a button that drives its colour; the image then catches the pointer.
    /// </summary>
    internal static Button MakeButton(Image image)
    {
        image.raycastTarget = true;
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        return button;
    }

    /// <summary>
    /// A width of 0 leaves the width to the caller's layout (chips and jump buttons flex).
    /// </summary>
    internal static Button CreateButton(Transform parent, string text, float width, out MenuLabel label)
    {
        var image = CreateImage("Button " + text, parent, ButtonColor);
        ApplySprite(image, MenuTheme.ButtonSprite);
        var button = MakeButton(image);
        label = MenuLabel.Create(image.transform, "Label", 16f, TextColor, true, false, 0);
        label.Text.alignment = TextAlignmentOptions.Center;
        label.Text.raycastTarget = false;
        Stretch(label.Text.rectTransform, 8f, 0f, 8f, 0f);
        label.Text.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        label.Set(text);
        var element = Fixed(image.gameObject, width, 0f);
        element.minHeight = 40f;
        element.preferredHeight = 40f;
        return button;
    }

    /// <summary>
    /// A single-line box, or with multiline a box that grows with its parent and takes new lines.
    /// </summary>
    internal static TMP_InputField CreateInput(Transform parent, bool multiline, string placeholder)
    {
        var image = CreateImage("Input", parent, InputColor);
        ApplySprite(image, MenuTheme.InputSprite);
        image.raycastTarget = true;
        var input = image.gameObject.AddComponent<TMP_InputField>();
        input.targetGraphic = image;

        var viewport = CreateRect("Text Area", image.transform);
        viewport.gameObject.AddComponent<RectMask2D>();
        Stretch(viewport, 10f, 6f, 10f, 6f);
        input.textViewport = viewport;

        var hint = MenuLabel.Create(viewport, "Placeholder", 16f, MutedColor, false, multiline, 0);
        hint.Set(placeholder);
        hint.Text.fontStyle = FontStyles.Italic;
        hint.Text.alignment = multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft;
        Stretch(hint.Text.rectTransform, 0f, 0f, 0f, 0f);
        input.placeholder = hint.Text;

        var text = MenuLabel.Create(viewport, "Text", 16f, TextColor, false, multiline, 0);
        text.Text.alignment = hint.Text.alignment;
        Stretch(text.Text.rectTransform, 0f, 0f, 0f, 0f);
        input.textComponent = text.Text;
        if (MenuTheme.BodyFont is { } font)
            input.fontAsset = font;

        input.lineType = multiline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
        var element = image.gameObject.AddComponent<LayoutElement>();
        element.minHeight = 40f;
        element.preferredHeight = 40f;
        if (multiline)
            element.flexibleHeight = 1f;
        return input;
    }

    /// <summary>
    /// A horizontal track with its fill and a handle; it flexes to the width its strip leaves.
    /// </summary>
    internal static Slider CreateSlider(Transform parent)
    {
        var root = CreateRect("Slider", parent);
        var slider = root.gameObject.AddComponent<Slider>();
        slider.direction = Slider.Direction.LeftToRight;

        var track = CreateImage("Background", root, TrackColor);
        Stretch(track.rectTransform, 0f, 10f, 0f, 10f);

        var fillArea = CreateRect("Fill Area", root);
        Stretch(fillArea, 0f, 10f, 0f, 10f);
        var fill = CreateImage("Fill", fillArea, ToneColor(MenuTone.Info));
        Stretch(fill.rectTransform, 0f, 0f, 0f, 0f);
        slider.fillRect = fill.rectTransform;

        var handleArea = CreateRect("Handle Slide Area", root);
        Stretch(handleArea, 8f, 0f, 8f, 0f);
        var handle = CreateImage("Handle", handleArea, TextColor);
        handle.raycastTarget = true;
        handle.rectTransform.sizeDelta = new Vector2(16f, 0f);
        slider.handleRect = handle.rectTransform;
        slider.targetGraphic = handle;

        var element = root.gameObject.AddComponent<LayoutElement>();
        element.minHeight = 32f;
        element.preferredHeight = 32f;
        element.flexibleWidth = 1f;
        return slider;
    }

    /// <summary>
    /// A vertical stack taking <paramref name="flexibleWidth"/> shares of its row's width.
    /// </summary>
    internal static RectTransform Column(Transform parent, string name, float flexibleWidth)
    {
        var rect = CreateRect(name, parent);
        var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 2f;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        Flexible(rect.gameObject, flexibleWidth);
        return rect;
    }

    /// <summary>
    /// A horizontal strip taking <paramref name="flexibleWidth"/> shares of its row's width; its
    /// children line up from the right.
    /// </summary>
    internal static RectTransform Strip(Transform parent, string name, float flexibleWidth)
    {
        var rect = CreateRect(name, parent);
        var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 8f;
        layout.childAlignment = TextAnchor.MiddleRight;
        layout.childControlWidth = true;
        layout.childForceExpandWidth = false;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        Flexible(rect.gameObject, flexibleWidth);
        return rect;
    }

    /// <summary>
    /// A size of 0 leaves that axis to the layout.
    /// </summary>
    internal static LayoutElement Fixed(GameObject gameObject, float width, float height)
    {
        var element = Element(gameObject);
        if (width > 0f)
        {
            element.minWidth = width;
            element.preferredWidth = width;
            element.flexibleWidth = 0f;
        }
        if (height > 0f)
        {
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleHeight = 0f;
        }
        return element;
    }

    internal static LayoutElement Flexible(GameObject gameObject, float weight)
    {
        var element = Element(gameObject);
        element.flexibleWidth = weight;
        return element;
    }

    /// <summary>
    /// Fills the parent, inset by the given margins.
    /// </summary>
    internal static void Stretch(RectTransform rect, float left, float top, float right, float bottom)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Takes the selectable out of automatic navigation; the menu links its own stops.
    /// </summary>
    internal static void NoNavigation(Selectable selectable) =>
        selectable.navigation = new Navigation { mode = Navigation.Mode.None };

    private static LayoutElement Element(GameObject gameObject) =>
        gameObject.GetComponent<LayoutElement>() ?? gameObject.AddComponent<LayoutElement>();
}
