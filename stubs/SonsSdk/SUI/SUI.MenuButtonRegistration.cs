// Stand-in for SUI (SUI.SUI.MenuButtonRegistration): only the members Dortelio calls.
using SonsSdk;

namespace SUI;

public static partial class SUI
{
    /// <summary>One mod menu button: what builds it, its id, the scene whose menu holds it and its place.</summary>
    public partial class MenuButtonRegistration
    {
        public MenuButtonRegistration(Func<SUiElement> generator, string id, ESonsScene scene, int index)
        {
            ElementFactory = generator;
            Id = id;
            Scene = scene;
            Index = index;
        }

        public Func<SUiElement> ElementFactory { get; }

        public string Id { get; }

        public ESonsScene Scene { get; }

        public int Index { get; }
    }
}
