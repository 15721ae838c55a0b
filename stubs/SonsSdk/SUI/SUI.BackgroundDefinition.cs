// Stand-in for SUI (SUI.SUI.BackgroundDefinition): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

public static partial class SUI
{
    /// <summary>A background: its tint, its sprite and how the sprite is drawn.</summary>
    public partial class BackgroundDefinition
    {
        public BackgroundDefinition(Color color, Sprite? sprite, Image.Type type)
        {
            Color = color;
            Sprite = sprite;
            Type = type;
        }

        public Color Color { get; }

        public Sprite? Sprite { get; }

        public Image.Type Type { get; }

        /// <summary>Draws this background on the image.</summary>
        public void ApplyTo(Image image)
        {
            image.color = Color;
            image.sprite = Sprite;
            image.type = Type;
        }
    }
}
