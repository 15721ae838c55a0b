using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Loader;

/// <summary>
/// A small round marker in a tone's colour, shown only while lit.
/// </summary>
internal sealed class MenuDot
{
    private const float Size = 10f;

    private readonly Image _image;
    private MenuTone? _tone;
    private bool? _lit;

    private MenuDot(Image image) => _image = image;

    internal static MenuDot Create(Transform parent)
    {
        var image = MenuWidgets.CreateImage("Dot", parent, Color.clear);
        MenuWidgets.ApplySprite(image, MenuTheme.RowSprite);
        MenuWidgets.Fixed(image.gameObject, Size, Size);
        image.gameObject.SetActive(false);
        return new MenuDot(image);
    }

    /// <summary>
    /// False when the dot already showed this tone and state.
    /// </summary>
    internal bool Set(MenuTone tone, bool lit)
    {
        if (_tone == tone && _lit == lit)
            return false;
        _tone = tone;
        _lit = lit;
        _image.color = MenuWidgets.ToneColor(tone);
        _image.gameObject.SetActive(lit);
        return true;
    }
}
