using System;

namespace Dortelio.Loader
{
    /// <summary>
    /// The open panel's per-frame check: it closes when its owner is gone or the back key is
    /// pressed. The panel itself is in ModActions.cs.
    /// </summary>
    sealed partial class ModActions
    {
    /// <summary>
    /// Returns true whenever a panel was open at the start of the call, even if it closed during
    /// it.
    /// </summary>
    internal static bool Update()
    {
        ModActions panel = _current;
        if (panel == null)
        {
            return false;
        }

        if (!panel.IsValid())
        {
            panel.Close(false);
        }
        else if (InputBindings.IsPressed("openacai.ui.back"))
        {
            panel.Close(true);
        }

        return true;
    }
    }
}
