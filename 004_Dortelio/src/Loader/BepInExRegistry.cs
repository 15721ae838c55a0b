/*
 * Chainloader subclass that the plugin host uses as BepInEx's live registry. The host adds plugins
 * by GUID, raises load events through it, and withdraws entries again. Initialize and Execute
 * always throw. LoadPlugins and LoadPlugin forward to BepInExPluginHost only after checking that
 * the call comes from the constructing thread, that this object is the current Instance, and that
 * plugin loading is available. Exceptions from PluginLoaded and Finished listeners are turned into
 * startup warnings instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace Dortelio.Loader
{
    internal sealed partial class BepInExRegistry : IL2CPPChainloader
    {
        private readonly Action<string>? _addStartupWarning;
        /// <summary>
        /// Captured when the object is created, so RequireOwnerThread only allows loading on the
        /// thread that constructed the registry.
        /// </summary>
        private readonly int _ownerThreadId = Environment.CurrentManagedThreadId;

        internal BepInExRegistry(Action<string>? addStartupWarning)
        {
            _addStartupWarning = addStartupWarning;
        }

        internal void BeginPlugin(PluginInfo info)
        {
            // The plugin is entered under its GUID; WithdrawPlugin is the counterpart that removes
            // it.
            Plugins.Add(info.Metadata.GUID, info);
        }

        internal void BeforeLoad(PluginInfo info, Assembly assembly, BasePlugin plugin)
        {
            // Unlike the PluginLoaded and Finished events, this event is not routed through
            // Notify, so a throwing listener propagates to the caller.
            OnPluginLoad(info, assembly, plugin);
        }

        internal void WithdrawPlugin(PluginInfo? info)
        {
            // The entry is removed only when it is this exact PluginInfo object, so withdrawing a
            // stale info never removes a different plugin registered later under the same GUID. A
            // null info is ignored.
            if (info is not null && Plugins.TryGetValue(info.Metadata.GUID, out PluginInfo? current) && ReferenceEquals(current, info))
                Plugins.Remove(info.Metadata.GUID);
        }

        internal void NotifyPluginLoaded(PluginInfo info)
        {
            Notify(() => OnPluginLoaded(info), "PluginLoaded (" + info.Metadata.GUID + ")");
        }

        internal void NotifyFinished()
        {
            Notify(OnFinished, "Finished");
        }

        /// <summary>
        /// Any listener exception is reported through the warning callback. The inner try keeps a
        /// throwing callback from escaping as well, and with no callback the failure is simply
        /// dropped.
        /// </summary>
        private void Notify(Action notification, string eventName)
        {
            try
            {
                notification();
            }
            catch (Exception exception)
            {
                try
                {
                    _addStartupWarning?.Invoke("BepInEx " + eventName + " listener failed: " + exception);
                }
                catch
                {
                }
            }
        }

        public override void Initialize(string? gameExePath = null)
        {
            // Startup is driven elsewhere, so reinitializing through the chainloader API is
            // refused.
            throw OwnedStartupException();
        }

        public override void Execute()
        {
            throw OwnedStartupException();
        }

        public override IList<PluginInfo> LoadPlugins(params string[] pluginsPaths)
        {
            RequireOwnerThread();
            // The null-forgiving operator passes through whatever the host returns without any
            // check here.
            return BepInExPluginHost.LoadDynamicPlugins(pluginsPaths, _addStartupWarning)!;
        }

        public override BasePlugin LoadPlugin(PluginInfo pluginInfo, Assembly pluginAssembly)
        {
            RequireOwnerThread();
            return BepInExPluginHost.LoadPlugin(pluginInfo, pluginAssembly, this)!;
        }

        private void RequireOwnerThread()
        {
            // This first check rejects callers on any thread other than the one that created the
            // registry.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
                throw new InvalidOperationException("BepInEx plugin loading must run on the Dortelio startup/Unity thread.");
            // Even on the right thread, loading is refused if another chainloader has replaced
            // this one as Instance or if the runtime reports plugin loading as unavailable.
            if (!ReferenceEquals(Instance, this) || !RuntimeEntryPoint.PluginLoadingAvailable)
                throw new InvalidOperationException("The Dortelio plugin-loading runtime is not active.");
        }

        private static InvalidOperationException OwnedStartupException()
        {
            return new InvalidOperationException("Dortelio owns Core startup. Use LoadPlugins for additional plugin directories; reinitializing or executing a second chainloader is not supported.");
        }
    }
}
