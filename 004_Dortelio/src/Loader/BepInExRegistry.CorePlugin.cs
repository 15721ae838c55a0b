using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace Dortelio.Loader
{
    /// <summary>
    /// Registers the loader core itself as the first plugin; the core's start calls it.
    /// </summary>
    internal sealed partial class BepInExRegistry
    {
        /// <summary>
        /// The core's metadata is read by reflection, not through Cecil. Its targeted version is
        /// the BepInEx assembly actually loaded. BeginPlugin throws if the core's GUID is already
        /// registered.
        /// </summary>
        internal PluginInfo BeginCorePlugin()
        {
            Type type = typeof(Plugin);
            PluginInfo info = new()
            {
                Metadata = MetadataHelper.GetMetadata(type),
                Processes = MetadataHelper.GetAttributes<BepInProcess>(type),
                Dependencies = MetadataHelper.GetDependencies(type),
                Incompatibilities = MetadataHelper.GetAttributes<BepInIncompatibility>(type),
                Location = type.Assembly.Location,
                TypeName = type.FullName!,
                TargettedBepInExVersion = typeof(BepInPlugin).Assembly.GetName().Version!
            };
            BeginPlugin(info);
            return info;
        }
    }
}
