/*
 * Loads asset bundles from a mod's data folder and assigns named assets from them to static
 * properties that reference attributes describe. LoadBundle resolves the bundle's full path and
 * reuses a bundle already opened for that path through a weak-reference cache. Otherwise it loads
 * the bundle from disk, then passes each reference to TryMapAsset. TryMapAsset checks the
 * property, loads the asset by name and type, wraps it in the property's interop type and assigns
 * it. The mod's registration is checked again between steps, and failures are logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using RedLoader;
using RedLoader.Utils;
using SonsSdk.Attributes;
using UnityEngine;

namespace Dortelio.Loader
{
    internal static class RedLoaderAssets
    {
        /// <summary>
        /// Compiled wrapper constructors, one per interop type, filled lazily by GetInitializer and
        /// only ever added to.
        /// </summary>
        private static readonly Dictionary<Type, Func<IntPtr, UnityEngine.Object>> Initializers = new();
        /// <summary>
        /// Opened bundles keyed by normalized full path, ignoring case. Entries are weak, so a
        /// collected wrapper or destroyed bundle fails the lookup and the file is reloaded.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<AssetBundle>> Bundles =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false when the mod is set but unregistered, the file is missing, or loading
        /// fails. Failed individual asset mappings are logged but still let the method return true.
        /// </summary>
        internal static bool LoadBundle(AssetBundleAttribute bundle, Assembly assembly)
        {
            ModBase mod = bundle.Mod;
            // A null mod skips every registration check, so such a bundle is never cancelled.
            if (mod != null && !mod.Registered) return false;
            // Unity's implicit bool is false for null or destroyed objects, so only a live bundle
            // short-circuits here, and its references are not mapped again.
            if (bundle.LoadedBundle) return true;

            try
            {
                PathObject bundlePath = LoaderEnvironment.GetModDataPath(assembly) / bundle.AssetBundleName;
                // Normalizing the path makes different spellings of one file share a single cache
                // entry.
                string fullPath = Path.GetFullPath(bundlePath.Path);
                if (Bundles.TryGetValue(fullPath, out WeakReference<AssetBundle> reference) &&
                    reference.TryGetTarget(out AssetBundle loadedBundle) && loadedBundle)
                {
                    bundle.LoadedBundle = loadedBundle;
                }
                else
                {
                    // Drops a dead or absent entry before reloading, so the cache never keeps a
                    // stale reference for this path.
                    Bundles.Remove(fullPath);
                    if (!bundlePath.FileExists())
                    {
                        ReportError("Couldn't find asset bundle " + bundlePath.Path); return false;
                    }
                    bundle.LoadedBundle = AssetBundle.LoadFromFile(fullPath);
                    if (!bundle.LoadedBundle)
                    {
                        ReportError("Couldn't load asset bundle " + bundlePath.Path); return false;
                    }
                    // Caches the new bundle so another attribute naming the same file reuses it
                    // instead of opening it twice.
                    Bundles[fullPath] = new WeakReference<AssetBundle>(bundle.LoadedBundle);
                }
            }
            catch (Exception e)
            {
                ReportError("Couldn't load asset bundle " + bundle.AssetBundleName + ": " + e); return false;
            }

            // Counted only for the summary log line, e.g. "mapped 3/4 assets" when one reference
            // failed.
            int mapped = 0;
            foreach (AssetReferenceAttribute reference in bundle.AssetReferences)
            {
                // Rechecked before each reference so that unregistering the mod mid-pass stops the
                // remaining assignments.
                if (mod != null && !mod.Registered) return false;
                if (TryMapAsset(reference)) mapped++;
            }
            if (mod != null && !mod.Registered) return false;
            // A logging failure is swallowed so it cannot change the result.
            try { RLog.Msg(System.Drawing.Color.Orange, $"Loaded bundle {bundle.AssetBundleName}; mapped {mapped}/{bundle.AssetReferences.Count} assets"); }
            catch { }
            return mod == null || mod.Registered;
        }

        /// <summary>
        /// Returns true only after the property has been assigned. Every failure, thrown or
        /// detected, is logged with the asset, bundle and target property.
        /// </summary>
        private static bool TryMapAsset(AssetReferenceAttribute reference)
        {
            AssetBundleAttribute bundle = reference.AssetBundle;
            PropertyInfo property = reference.Property;

            try
            {
                if (!bundle.LoadedBundle) { ReportError("Asset bundle " + bundle.AssetBundleName + " is not loaded."); return false; }
                // An empty asset name defaults to the property name and is written back, so later
                // error messages show the name that was used.
                if (string.IsNullOrEmpty(reference.AssetName)) reference.AssetName = property.Name;
                // The value is set with a null target, so the setter must be static. An indexed
                // property could not be set this way.
                if (property.SetMethod == null || !property.SetMethod.IsStatic || property.GetIndexParameters().Length != 0)
                {
                    ReportMappingError(reference, "the property must have a static setter and no index parameters.");
                    return false;
                }
                if (!typeof(UnityEngine.Object).IsAssignableFrom(property.PropertyType))
                {
                    ReportMappingError(reference, "the property type must derive from UnityEngine.Object.");
                    return false;
                }

                // Load by the asset name requested by the mod and by the property's declared Unity type.
                UnityEngine.Object loaded = bundle.LoadedBundle.LoadAsset(
                    reference.AssetName, Il2CppType.From(property.PropertyType));
                // The implicit bool rejects both a null result and a destroyed object.
                if (!loaded) { ReportMappingError(reference, "the bundle did not return a usable asset."); return false; }

                // Wrap the loaded object's pointer in the property's interop type through its (IntPtr) constructor.
                UnityEngine.Object typed = property.PropertyType == typeof(UnityEngine.Object)
                    ? loaded : GetInitializer(property.PropertyType).Invoke(loaded.Pointer);
                // HideAndDontSave keeps the asset out of the hierarchy and out of unused-asset
                // unloading while a static property holds it. The old flags are restored only if
                // the assignment throws and the object is still alive, then the outer catch logs
                // the error.
                HideFlags oldFlags = loaded.hideFlags;
                loaded.hideFlags = HideFlags.HideAndDontSave;
                try { property.SetValue(null, typed); }
                catch
                {
                    if (loaded) loaded.hideFlags = oldFlags;
                    throw;
                }
                return true;
            }
            catch (Exception e)
            {
                ReportMappingError(reference, e.ToString()); return false;
            }
        }

        /// <summary>
        /// Builds and caches pointer =&gt; (UnityEngine.Object)new T(pointer) as a compiled
        /// delegate, avoiding reflection on each assignment. A type without a public (IntPtr)
        /// constructor throws, and TryMapAsset reports that as a mapping error.
        /// </summary>
        private static Func<IntPtr, UnityEngine.Object> GetInitializer(Type type)
        {
            if (Initializers.TryGetValue(type, out Func<IntPtr, UnityEngine.Object> initializer)) return initializer;
            ConstructorInfo constructor = type.GetConstructor(new[] { typeof(IntPtr) });
            if (constructor == null) throw new MissingMethodException(type.FullName, ".ctor(IntPtr)");
            ParameterExpression pointer = Expression.Parameter(typeof(IntPtr), "pointer");
            NewExpression create = Expression.New(constructor, pointer);
            initializer = Expression.Lambda<Func<IntPtr, UnityEngine.Object>>(
                Expression.Convert(create, typeof(UnityEngine.Object)), pointer).Compile();
            Initializers.Add(type, initializer);
            return initializer;
        }

        /// <summary>
        /// Produces messages such as "Couldn't map asset Icon from ui.bundle into Mod.Assets.Icon:
        /// reason".
        /// </summary>
        private static void ReportMappingError(AssetReferenceAttribute reference, string reason)
        {
            PropertyInfo property = reference.Property;
            ReportError("Couldn't map asset " + reference.AssetName + " from " + reference.AssetBundle.AssetBundleName +
                " into " + property.DeclaringType?.FullName + "." + property.Name + ": " + reason);
        }

        /// <summary>
        /// Swallows logger failures so error reporting can never throw.
        /// </summary>
        private static void ReportError(string message) { try { RLog.Error(message); } catch { } }
    }
}
