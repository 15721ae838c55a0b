/*
 * Identifies the installed game build by the SHA-256 of the native game assembly and of the IL2CPP
 * metadata file, checking both against fixed values for a client build and for a dedicated-server
 * build. Each hash is computed lazily, at most once per process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx;

namespace Dortelio.Loader
{
    internal static class GameBuild
    {
        /// <summary>
        /// Shared by both checks, so the game assembly is read only once.
        /// </summary>
        private static readonly Lazy<string> AssemblyHash = new Lazy<string>(
            () => Hash(Path.Combine(Paths.GameRootPath, "GameAssembly.dll")));
        /// <summary>
        /// Both hashes must match; because &amp;&amp; short-circuits, the metadata file is read
        /// only after the assembly has matched. Recognized and DedicatedServer cannot both be true,
        /// since one assembly hash cannot equal two different values.
        /// </summary>
        private static readonly Lazy<bool> Recognized = new Lazy<bool>(() =>
            AssemblyHash.Value ==
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B" &&
            Hash(MetadataPath("SonsOfTheForest_Data")) ==
                "6A1A92A2E30BD55FCC86C24DFFA95D8AFC58BEC76E6A8729FD8D57B81E4D26C7");
        private static readonly Lazy<bool> DedicatedServer = new Lazy<bool>(() =>
            AssemblyHash.Value ==
                "DEADBEF72344C5D19E2572E607F0C1ECBD0B85200EC9B98D5939753CDE5929A2" &&
            Hash(MetadataPath("SonsOfTheForestDS_Data")) ==
                "D9DF15CE6470003DCFFE1149A2D11625FA6B3FEB7DB509BCD65E3B268BFE448C");

        internal static bool IsRecognized
        {
            get { return Recognized.Value; }
        }

        internal static bool IsDedicatedServer
        {
            get { return DedicatedServer.Value; }
        }

        internal static bool SupportsServerCore
        {
            get { return IsRecognized || IsDedicatedServer; }
        }

        internal static string AssemblySha256
        {
            get { return AssemblyHash.Value; }
        }

        private static string MetadataPath(string dataFolder)
        {
            return Path.Combine(
                Paths.GameRootPath,
                dataFolder,
                "il2cpp_data",
                "Metadata",
                "global-metadata.dat");
        }

        /// <summary>
        /// Returns uppercase hex, which matches the constants above. A missing or unreadable file
        /// gives null, which equals no constant, so the build counts as unrecognized; other
        /// exception types propagate out of the Lazy value.
        /// </summary>
        private static string Hash(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return Convert.ToHexString(SHA256.HashData(stream));
                }
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
