// Stand-in for the HarmonyX additions to HarmonyLib (Harmony.UnpatchSelf, Patches.ILManipulators): only the members Dortelio calls.
using System.Collections.ObjectModel;

namespace HarmonyLib;

public static partial class HarmonyExtensions
{
    extension(Harmony harmony)
    {
        /// <summary>Removes every patch this instance's id applied.</summary>
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }

    extension(Patches patches)
    {
        /// <summary>Lib.Harmony applies no IL manipulators, so the list is always empty.</summary>
        public ReadOnlyCollection<Patch> ILManipulators => new([]);
    }
}
