/*
 * Registers the loader core as a BepInEx IL2CPP plugin, and its Load hands all startup work to
 * RuntimeEntryPoint.LoadPlugin with this instance.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Security.Cryptography;
using UdpKit;
using UdpKit.Platform;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Dortelio.Loader
{
    [BepInPlugin("com.solmerel.sotf.endnightloader", "Dortelio Loader Core", "0.4.2-net11-preview")]
    public sealed class Plugin : BasePlugin
    {
        public Plugin() { }
        /// <summary>
        /// Lets code in the assembly build the plugin with a given log source instead of the one
        /// BepInEx supplies.
        /// </summary>
        internal Plugin(ManualLogSource log) : base(log) { }

        public override void Load()
        {
            RuntimeEntryPoint.LoadPlugin(this);
        }
    }
}
