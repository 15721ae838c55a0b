/*
 * Holds what EnvironmentBannerWriter.Write found and logged. It stores loader identity, component
 * versions, expected and running .NET versions, executable facts, platform strings and whether the
 * title and banner lines succeeded. The strings start empty and Write leaves them empty or blank
 * when a probe finds nothing.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dortelio.Bootstrap
{
    internal sealed class EnvironmentBannerState
    {
        internal bool SolmeRelOwned { get; set; }
        internal bool BepInExChainloaderLogHelperUsed { get; set; }
        /// <summary>
        /// True only when every banner line Write attempted reached the logger.
        /// </summary>
        internal bool BannerWritten { get; set; }
        internal bool ConsoleTitleSet { get; set; }
        internal string LoaderName { get; set; } = "";
        internal string LoaderVersion { get; set; } = "";
        internal string BepInExCompatibilityRuntimeVersion { get; set; } = "";
        internal string ConsoleTitle { get; set; } = "";
        internal string Platform { get; set; } = "";
        internal string ProcessBitness { get; set; } = "";
        internal string BuiltFromCommit { get; set; } = "";
        internal string Components { get; set; } = "";
        internal string ExpectedDotnetRuntime { get; set; } = "";
        internal string DotnetRuntime { get; set; } = "";
        internal string ExecutablePath { get; set; } = "";
        internal string ExecutableLastWriteTime { get; set; } = "";
        internal string ManifestPath { get; set; } = "";
        internal string FileManifestPath { get; set; } = "";
        internal string Detail { get; set; } = "";
    }
}
