using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace Dortelio.Loader;

/// <summary>
/// Native-first entry point for the mods menu overlay, with the IMGUI menu as fallback.
/// </summary>
internal static class MenuDispatcher
{
    internal const string NativeMode = "native";
    internal const string FallbackMode = "imgui-fallback";
    internal const string RefreshFailedMode = "refresh-failed";
    internal const string NativeShowFailedMode = "native-show-failed";
    internal const string NativeHideFailedMode = "native-hide-failed";
    internal const string HiddenMode = "already-hidden";
    private const string FocusOwnerId = "openacai.loader.mods-menu";
    private static IDisposable _focus;

    internal static void SyncFocus(bool visible)
    {
        // Makes repeated calls with the same visibility a no-op, so focus is acquired or released
        // at most once per change.
        if (visible == (_focus != null))
        {
            return;
        }

        if (visible)
        {
            InputBindings.TryAcquireFocus(FocusOwnerId, out _focus, "openacai.mods.toggle", "openacai.ui.back");
        }
        else
        {
            _focus.Dispose();
            _focus = null;
        }
    }

    internal static bool IsVisible(bool fallbackVisible)
    {
        return fallbackVisible || MenuRenderer.IsVisible;
    }

    internal static void Show(ModInventoryState inventory, Action showFallback, Action hideFallbackForNative, string fallbackMode)
    {
        var stopwatch = Stopwatch.StartNew();
        // If native show throws, this becomes native-show-failed. If native show returns false,
        // the caller's label is kept.
        var resultMode = string.IsNullOrWhiteSpace(fallbackMode) ? FallbackMode : fallbackMode;
        try
        {
            var nativeShown = false;
            try
            {
                nativeShown = MenuRenderer.Show(inventory);
            }
            catch (Exception ex)
            {
                resultMode = NativeShowFailedMode;
                RuntimeEntryPoint.LogSource?.LogWarning("Native Dortelio Mods menu dispatch failed; falling back to IMGUI: " + ex.Message);
            }

            if (nativeShown)
            {
                resultMode = NativeMode;
                // The fallback is hidden only after native succeeds, so the menu is never left
                // with neither shown.
                hideFallbackForNative?.Invoke();
            }
            else
            {
                showFallback?.Invoke();
            }
        }
        finally
        {
            stopwatch.Stop();
            Timings.RecordDuration("ui.mods-menu", "open", stopwatch.Elapsed, resultMode);
            RuntimeEntryPoint.RequestLoaderStateRefresh("mods-menu-open:" + resultMode, false);
        }
    }

    internal static void Hide(bool fallbackVisible, Action hideFallback)
    {
        var stopwatch = Stopwatch.StartNew();
        // Read before hiding, because hiding clears MenuRenderer.IsVisible.
        var resultMode = MenuRenderer.IsVisible ? NativeMode : fallbackVisible ? FallbackMode : HiddenMode;
        try
        {
            try
            {
                MenuRenderer.Hide();
            }
            catch (Exception ex)
            {
                resultMode = NativeHideFailedMode;
                RuntimeEntryPoint.LogSource?.LogWarning("Native Dortelio Mods menu hide dispatch failed: " + ex.Message);
            }

            // Runs even when native hide failed, so the fallback still closes.
            hideFallback?.Invoke();
        }
        finally
        {
            stopwatch.Stop();
            Timings.RecordDuration("ui.mods-menu", "hide", stopwatch.Elapsed, resultMode);
            RuntimeEntryPoint.RequestLoaderStateRefresh("mods-menu-hide:" + resultMode, false);
        }
    }

    internal static void UpdateNative()
    {
        try
        {
            MenuRenderer.Update();
        }
        catch (Exception ex)
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Native Dortelio Mods menu update failed; closing it: " + ex);
            // Closes only the native menu. Passing false means the mode records native or
            // already-hidden.
            Hide(false, null);
        }
    }

    internal static bool ShouldDrawFallback(bool fallbackVisible)
    {
        // The fallback is drawn only while native is not visible, so the two never render
        // together.
        return fallbackVisible && !MenuRenderer.IsVisible;
    }
}
