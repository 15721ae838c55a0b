/*
 * Finds Addressables catalog files named catalog*.json in a mod's data folder and loads them in
 * turn as coroutines. LoadCatalogs lists the files up front, then yields a LoadCatalog enumerator
 * for each one. LoadCatalog starts the catalog load and polls once per frame until it completes.
 * It logs any status other than Succeeded and releases the handle in a finally block. Both stop as
 * soon as the mod is no longer registered, and errors are logged rather than thrown.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using RedLoader;
using RedLoader.Utils;
using SonsSdk;
using UnityEngine.AddressableAssets;

namespace Dortelio.Loader
{
    internal static class RedLoaderCatalogs
    {
        internal static IEnumerator LoadCatalogs(SonsMod mod)
        {
            if (!mod.Registered) yield break;
            string[] catalogPaths;
            try
            {
                PathObject modData = LoaderEnvironment.GetModDataPath(mod);
                // A mod without a catalog is valid, but an enumeration failure must not propagate.
                if (!modData.DirectoryExists()) yield break;
                // The list is built inside the try so file-system errors are caught here. C#
                // forbids yield return inside a try that has a catch, so the loop below sits
                // outside it.
                catalogPaths = modData.GetFiles("catalog*.json").ToArray();
            }
            catch (Exception e) { ReportError("Couldn't enumerate addressables catalogs for " + mod.ModAssembly.FullName + ".", e); yield break; }
            foreach (string catalogPath in catalogPaths)
            {
                // Checked before each catalog so that unregistering the mod skips the catalogs not
                // yet started.
                if (!mod.Registered) yield break;
                yield return LoadCatalog(mod, catalogPath);
            }
        }

        private static IEnumerator LoadCatalog(SonsMod mod, string path)
        {
            if (!mod.Registered) yield break;
            try { RLog.Msg(Color.Orange, "Loading addressables catalog " + path); }
            catch { }
            if (!mod.Registered) yield break;
            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator> operation;
            // The false argument turns off automatic release, so the finally block below owns
            // releasing the handle.
            try { operation = Addressables.LoadContentCatalogAsync(path, false, null); }
            catch (Exception e) { ReportError("Couldn't start loading addressables catalog " + path + ".", e); yield break; }

            try
            {
                while (true)
                {
                    // Yields before the first check, so completion is seen no earlier than the
                    // next frame.
                    yield return null;
                    if (!mod.Registered) yield break;
                    bool done;
                    try
                    {
                        if (operation == null || !operation.IsValid())
                        {
                            ReportError("Addressables catalog " + path + " returned an invalid operation handle.");
                            break;
                        }
                        done = operation.IsDone;
                        // A finished load that failed is logged, and the loop still ends because
                        // done is true.
                        if (done && operation.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                            ReportError("Couldn't load addressables catalog " + path + ": " + operation.OperationException);
                    }
                    catch (Exception e) { ReportError("Couldn't observe addressables catalog " + path + ".", e); break; }
                    if (done) break;
                }
            }
            finally
            {
                // Runs on completion, on break, and when the enumerator is disposed after an early
                // yield break, so the handle is released in each of these cases if it is still
                // valid.
                try { if (operation != null && operation.IsValid()) Addressables.Release(operation); }
                catch (Exception e) { ReportError("Couldn't release the operation for addressables catalog " + path + ".", e); }
            }
        }

        /// <summary>
        /// The exception, when given, goes on a new line after the message, and logger failures are
        /// swallowed.
        /// </summary>
        private static void ReportError(string message, Exception error = null)
        {
            try { RLog.Error(error != null ? message + "\n" + error : message); }
            catch { }
        }
    }
}
