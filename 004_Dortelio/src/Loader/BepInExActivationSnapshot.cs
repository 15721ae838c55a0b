/*
 * Immutable record holding one plugin's id and version plus three flags, all set once in the
 * constructor and exposed only through read-only properties.
 */
using System;

namespace Dortelio.Loader
{
    internal sealed record BepInExActivationSnapshot
    {
        internal BepInExActivationSnapshot(string id, string version, bool registered, bool direct, bool versionNormalized)
        {
            Id = id;
            Version = version;
            Registered = registered;
            Direct = direct;
            VersionNormalized = versionNormalized;
        }

        internal string Id { get; }
        internal string Version { get; }
        internal bool Registered { get; }
        internal bool Direct { get; }
        internal bool VersionNormalized { get; }
    }
}
