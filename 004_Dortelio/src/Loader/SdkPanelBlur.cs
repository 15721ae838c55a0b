/*
 * Supplies SUI's panel-blur driver. It keeps one blur material per color in
 * SUI.PanelBlur.BlurMaterials, and it clones the game's SlightBlurPass camera object under the
 * local player's main camera. SetupBlur publishes the clone's pass through
 * SUI.PanelBlur.CurrentBlurPass. SetRadius writes through that shared field, so a radius change
 * has no effect until SetupBlur has succeeded. If creation fails, the half-built material or clone
 * is destroyed before the error is rethrown or logged.
 */
using System;
using RedLoader;
using SonsSdk;
using TheForest.Utils;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Dortelio.Loader;

internal sealed class SdkPanelBlur : SUI.ISdkPanelBlurDriver
{
    /// <summary>
    /// Single shared instance, made once through the private constructor, so every caller of Create
    /// works with the same _blurObject.
    /// </summary>
    internal static readonly SdkPanelBlur Instance = new();

    /// <summary>
    /// The installed clone of SlightBlurPass, or null before setup; when SetupBlur runs again for a
    /// different camera, it is replaced rather than reused.
    /// </summary>
    private GameObject? _blurObject;

    private SdkPanelBlur()
    {
    }

    internal static SUI.ISdkPanelBlurDriver Create() => Instance;

    public Material GetForColor(Color color)
    {
        // A cached material whose Unity object was destroyed tests false, so it falls through and
        // is rebuilt under the same color key.
        if (SUI.PanelBlur.BlurMaterials.TryGetValue(color, out var existing) && existing)
        {
            return existing;
        }

        Shader? shader = Shader.Find("Sons/UI/SampleBlurHLSL");
        if (!shader)
        {
            throw new InvalidOperationException("The Sons UI blur shader is unavailable.");
        }

        var material = new Material(shader);
        // If setting the color or caching throws, the new material is destroyed so no unreferenced
        // native object is left, and then the original exception is rethrown.
        try
        {
            material.color = color;
            SUI.PanelBlur.BlurMaterials[color] = material;
            return material;
        }
        catch
        {
            try
            {
                UnityEngine.Object.Destroy(material);
            }
            catch (Exception cleanupFailure)
            {
                ReportCleanupFailure(cleanupFailure);
            }

            throw;
        }
    }

    public void SetRadius(float radius)
    {
        // With no live clone, the shared pass reference is cleared so it does not keep pointing at
        // a pass on a destroyed object.
        if (!_blurObject)
        {
            SUI.PanelBlur.CurrentBlurPass = null;
            return;
        }

        if (SUI.PanelBlur.CurrentBlurPass is null)
        {
            return;
        }

        SUI.PanelBlur.CurrentBlurPass.radius = radius;
    }

    public void SetupBlur()
    {
        if (!LocalPlayer.Inventory)
        {
            return;
        }

        Transform? mainCamTr = LocalPlayer.MainCamTr;
        if (!mainCamTr)
        {
            return;
        }

        // Setup is skipped when the clone exists, still sits under the current main camera and its
        // pass is published; a new camera transform leads to a fresh clone.
        if (_blurObject && _blurObject!.transform.parent == mainCamTr && SUI.PanelBlur.CurrentBlurPass is not null)
        {
            return;
        }

        Transform? originalBlur = LocalPlayer.Inventory.CameraController.Camera.transform.Find("SlightBlurPass");
        if (!originalBlur)
        {
            RLog.Error("Failed to find SlightBlurPass!");
            return;
        }

        // Passing false for worldPositionStays keeps the clone's local transform relative to the
        // main camera.
        GameObject blurObject = UnityEngine.Object.Instantiate(originalBlur!.gameObject, mainCamTr, false);
        try
        {
            CustomPassVolume? customPassVolume = blurObject.GetComponent<CustomPassVolume>();
            if (!customPassVolume ||
                customPassVolume!.customPasses is null ||
                customPassVolume.customPasses.Count == 0)
            {
                throw new InvalidOperationException("The blur volume does not contain a custom pass.");
            }

            // Only the first custom pass is used; it is cast to UIBlurPass and starts at radius 25
            // until SetRadius changes it.
            UIBlurPass uIBlurPass = customPassVolume.customPasses._items[0].Cast<UIBlurPass>();
            uIBlurPass.radius = 25;

            // The new clone and pass are published first; the previous clone, now unreferenced, is
            // then deactivated and destroyed.
            GameObject? previousBlurObject = _blurObject;
            _blurObject = blurObject;
            SUI.PanelBlur.CurrentBlurPass = uIBlurPass;

            if (previousBlurObject)
            {
                DiscardFailedSetup(previousBlurObject!);
            }
        }
        catch (Exception exception)
        {
            // Only the new clone is discarded; _blurObject and CurrentBlurPass keep their earlier
            // values when the failure came before they were reassigned.
            DiscardFailedSetup(blurObject);
            RLog.Error($"Failed to initialize UIBlurPass! {exception}");
        }
    }

    /// <summary>
    /// Each step is guarded on its own, so a failing SetActive still lets Destroy run. Deactivating
    /// first stops the pass at once, because Unity defers Destroy to the end of the frame.
    /// </summary>
    private static void DiscardFailedSetup(GameObject gameObject)
    {
        try
        {
            gameObject.SetActive(false);
        }
        catch (Exception cleanupFailure)
        {
            ReportCleanupFailure(cleanupFailure);
        }

        try
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        catch (Exception cleanupFailure)
        {
            ReportCleanupFailure(cleanupFailure);
        }
    }

    private static void ReportCleanupFailure(Exception exception)
    {
        try
        {
            RLog.Warning("Failed to clean up an incomplete panel blur: " + exception);
        }
        catch
        {
            // Cleanup diagnostics must never hide the original setup failure.
        }
    }
}
