/*
 * Registers a console command group that gathers rendering and local-player facts into a text
 * report and runs two preview stage tests. Commands arrive through the nested Provider and pass
 * TryInvoke's checks on command name, game thread and dedicated server. The probe then builds its
 * report synchronously through Build and the section writers. The test paths hand their work to
 * readback callbacks that finish when the image arrives, and the capture test chains Shoot through
 * those callbacks one look at a time. Results land in the shared _lastStatus and _lastDetail
 * fields, which the Provider folds into the command descriptions it returns, and Initialize must
 * run on the game thread before any command.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Sons;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Sons.Inventory;
using Environment = System.Environment;

namespace Dortelio.Loader;

/// <summary>
/// A builtin command group, under <c>stage</c>, that records the facts the
/// character preview stage checks turn on: the layer indices and which
/// cameras draw which, HDRP lit shader mode and the frame settings that move
/// the image, the scene's lights and volumes together with the lights on
/// light layer 7, and the local player's renderers, hierarchy and rig. The
/// description carries the current result.
/// </summary>
/// <remarks>
/// Every value is read at call time on the game thread, and a pipeline or
/// object that is missing is reported in its place rather than failing the
/// report.
/// </remarks>
internal static class PreviewStageProbe
{
    /// <summary>
    /// Serves both as the provider's Id and as the OwnerId of every stage this class creates, so
    /// the stages the tests open carry this provider's identity.
    /// </summary>
    private const string ProviderId = "solmerel.loader.previewStage";
    /// <summary>
    /// Command ids are matched case-insensitively in TryInvoke, so "Probe", "TEST" and "light" all
    /// dispatch.
    /// </summary>
    private const string ProbeCommandId = "probe";
    private const string TestCommandId = "test";
    private const string LightCommandId = "light";
    /// <summary>
    /// Caps the nodes Walk visits for the hierarchy section. The counter is shared across the whole
    /// recursion, so this limits the total and not each branch.
    /// </summary>
    private const int MaxNodes = 600;
    /// <summary>
    /// Walk writes nodes down to this depth but does not descend past it: a node at depth 12 is
    /// printed and its children are not.
    /// </summary>
    private const int MaxDepth = 12;

    /// <summary>Layer names tried against NameToLayer for the report.</summary>
    private static readonly string[] StageLayerCandidates = ["UI", "HUD", "Inventory"];

    /// <summary>Both arms, each as (upper arm bone, forearm bone).</summary>
    private static readonly string[] ArmBones = ["LeftArm", "LeftForeArm", "RightArm", "RightForeArm"];

    /// <summary>
    /// Frame settings that select the lit tier or move the image, written
    /// per camera.
    /// </summary>
    private static readonly FrameSettingsField[] StageFields =
    [
        FrameSettingsField.OpaqueObjects,
        FrameSettingsField.TransparentObjects,
        FrameSettingsField.SubsurfaceScattering,
        FrameSettingsField.Transmission,
        FrameSettingsField.ShadowMaps,
        FrameSettingsField.ContactShadows,
        FrameSettingsField.LightLayers,
        FrameSettingsField.SSAO,
        FrameSettingsField.Postprocess,
        FrameSettingsField.ScreenCoordOverride,
        FrameSettingsField.AtmosphericScattering,
        FrameSettingsField.Volumetrics,
        FrameSettingsField.VolumetricClouds,
        FrameSettingsField.ReflectionProbe,
        FrameSettingsField.PlanarProbe,
        FrameSettingsField.ProbeVolume,
        FrameSettingsField.SSR,
        FrameSettingsField.TransparentSSR,
        FrameSettingsField.SSGI,
        FrameSettingsField.CustomPass,
        FrameSettingsField.CustomPostProcess,
        FrameSettingsField.Water,
        FrameSettingsField.Decals,
        FrameSettingsField.DecalLayers,
        FrameSettingsField.RayTracing,
        FrameSettingsField.MotionVectors,
        FrameSettingsField.ObjectMotionVectors,
        FrameSettingsField.MotionBlur,
        FrameSettingsField.DepthOfField,
        FrameSettingsField.ChromaticAberration,
        FrameSettingsField.LensDistortion,
        FrameSettingsField.PaniniProjection,
        FrameSettingsField.FilmGrain,
        FrameSettingsField.Tonemapping,
        FrameSettingsField.Bloom,
        FrameSettingsField.ExposureControl,
        FrameSettingsField.LensFlareDataDriven,
        FrameSettingsField.SkyReflection,
    ];

    /// <summary>
    /// Thread id recorded by Initialize. TryInvoke refuses every command while it is 0, meaning
    /// Initialize has not run, and whenever a call comes from any other thread.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Status and detail are written by the probe, by the cube test's readback callback and by
    /// Report, and are read by Provider.GetCommands; whichever writer ran last wins.
    /// </summary>
    private static string _lastStatus = "READY";
    private static string _lastDetail = "No probe has run this session.";

    /// <summary>
    /// Must be called on the game thread, because the id captured here becomes the only thread
    /// TryInvoke accepts. A failed registration is only logged, and the thread id stays recorded.
    /// </summary>
    internal static void Initialize()
    {
        _ownerThread = Environment.CurrentManagedThreadId;
        if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Preview stage probe provider could not be registered.");
        }
    }

    /// <summary>
    /// Single entry point for both Provider overloads. An unknown command id fails first, so its
    /// message names the id. The game thread and dedicated server checks come next, and only then
    /// does the command fork into test, light or probe. Every failure returns false with a Failure
    /// snapshot, and every success returns true.
    /// </summary>
    private static bool TryInvoke(string commandId, string arguments, out CommandResultSnapshot result)
    {
        bool test = string.Equals(commandId, TestCommandId, StringComparison.OrdinalIgnoreCase);
        bool light = string.Equals(commandId, LightCommandId, StringComparison.OrdinalIgnoreCase);
        if (!test && !light && !string.Equals(commandId, ProbeCommandId, StringComparison.OrdinalIgnoreCase))
        {
            result = CommandResultSnapshot.Failure("Unknown preview stage command: " + commandId + ".");
            return false;
        }

        if (_ownerThread == 0 || Environment.CurrentManagedThreadId != _ownerThread)
        {
            result = CommandResultSnapshot.Failure("The preview stage probe runs on the game thread only.");
            return false;
        }

        if (GameBuild.IsDedicatedServer)
        {
            result = CommandResultSnapshot.Failure("A dedicated server has no renderer to probe.");
            return false;
        }

        if (test)
        {
            // Test arguments are trimmed, so " red " selects the red light. Null arguments stay
            // null and run the plain test.
            return TryRunTest(arguments?.Trim(), out result);
        }

        if (light)
        {
            // Light arguments are passed through untrimmed, and PreviewStage.TryTuneLights decides
            // both the message and whether the command succeeds.
            bool lightApplied = PreviewStage.TryTuneLights(arguments, out string lightMessage);
            result = lightApplied ? CommandResultSnapshot.Success(lightMessage) : CommandResultSnapshot.Failure(lightMessage);
            return lightApplied;
        }

        // The overload without an invocation passes "", which counts as empty here, so only a
        // non-empty argument string is refused.
        if (!string.IsNullOrEmpty(arguments))
        {
            result = CommandResultSnapshot.Failure("The preview stage probe takes no arguments.");
            return false;
        }

        // One timestamp serves both the report's utc line and the file name, so the two match.
        DateTime utc = DateTime.UtcNow;
        string detail = Build(utc);
        // Digit runs of 15 or more are replaced with <id> before the text leaves the process: a
        // 17-digit number becomes <id>, while a 14-digit one is kept. The log and the file both
        // receive this scrubbed text.
        string core = LongNumber.Replace(detail, "<id>");
        RuntimeEntryPoint.LogSource?.LogMessage("Preview stage probe" + Environment.NewLine + core);

        // The stamp includes milliseconds, so two probes run in the same second still get
        // different files.
        string file = Path.Combine(LoaderPaths.UserDataDirectory, "PreviewStage",
            "probe-" + utc.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".txt");
        try
        {
            // The directory is created each time, which covers a first run or a deleted folder;
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(file, core, new UTF8Encoding(false));
        }
        catch (Exception error)
        {
            // The report has already been logged by now, so after a write failure it is still in
            // the Loader log. The status turns to CHECK and the command fails.
            _lastStatus = "CHECK";
            _lastDetail = "Probe logged; the file could not be written: " + error.Message;
            result = CommandResultSnapshot.Failure(_lastDetail);
            return false;
        }

        _lastStatus = "READY";
        _lastDetail = "Probe written to the Loader log and " + file + ".";
        result = CommandResultSnapshot.Success(_lastDetail);
        return true;
    }

    // ---- test render
    /// <summary>
    /// Stands up a stage with a debug cube and writes the camera's output to
    /// Dortelio/UserData/PreviewStage/stage-*.png. <c>red</c> adds a red local
    /// light that excludes the sun, <c>sun</c> a red directional light
    /// instead, and <c>capture</c> runs the player capture test. The command
    /// returns before the next frame, so the facts that need the render are
    /// appended when the capture lands.
    /// </summary>
    private static bool TryRunTest(string arguments, out CommandResultSnapshot result)
    {
        // "capture" is checked first and hands off entirely, so none of the cube or light handling
        // below applies to it.
        if (string.Equals(arguments, "capture", StringComparison.OrdinalIgnoreCase))
        {
            return TryRunCaptureTest(out result);
        }

        bool red = string.Equals(arguments, "red", StringComparison.OrdinalIgnoreCase);
        bool outsider = string.Equals(arguments, "sun", StringComparison.OrdinalIgnoreCase);
        // Any argument other than empty, red, sun or capture is refused before a material is
        // searched or a stage is created, so nothing needs releasing.
        if (!string.IsNullOrEmpty(arguments) && !red && !outsider)
        {
            result = CommandResultSnapshot.Failure("The preview stage test takes no arguments, \"red\", \"sun\" or \"capture\".");
            return false;
        }

        // The material is found before the stage exists, so a missing material fails with no stage
        // to dispose.
        Material? material = FindTestMaterial();
        if (material == null)
        {
            result = CommandResultSnapshot.Failure("No loaded opaque HDRP lit material was found for the test cube.");
            return false;
        }

        if (!PreviewStage.TryCreate(new PreviewStageOptions { OwnerId = ProviderId, AllowTitleScene = true }, out PreviewStage? stage, out string reason))
        {
            result = CommandResultSnapshot.Failure(reason);
            return false;
        }

        // From here on, every failure path disposes the stage this call created.
        if (!stage!.TryShowDebugCube(material, out reason))
        {
            stage.Dispose();
            result = CommandResultSnapshot.Failure(reason);
            return false;
        }

        // Only one string can match, so red and sun never combine. With neither, lighting is empty
        // and no lighting fact is added to the text.
        string lighting = red ? stage.AddExcludedTestLight() : outsider ? stage.AddExcludedTestSun() : "";
        stage.SetFocus(PreviewFocus.Body, true);
        // This snapshot is taken while the stage is still being set up, so it supplies only size,
        // layer, light layers and frame settings source.
        PreviewStageSnapshot before = stage.Snapshot();
        // The suffix keeps images from the three variants apart, for example stage-<stamp>-red.png
        // beside stage-<stamp>.png.
        string suffix = red ? "-red" : outsider ? "-sun" : "";
        string facts = before.Width + "x" + before.Height
            + " · layer " + LayerName(before.Layer)
            + " · light layers " + before.LightLayers
            + " · frame settings " + before.FrameSource
            + " · material " + material.name + " (" + material.shader.name + ")"
            + (lighting.Length > 0 ? " · " + lighting : "");

        string file = Path.Combine(LoaderPaths.UserDataDirectory, "PreviewStage",
            "stage-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + suffix + ".png");
        // The callback appends the rendered-frame facts to the same captured facts string. It then
        // disposes the stage before looking at the image, so the stage is released on both the
        // failure and the success path.
        stage.RequestReadback((png, error) =>
        {
            facts += Rendered(stage.Snapshot());
            stage.Dispose();

            // A null or empty byte array counts as no image. When error is null, "empty frame" is
            // reported instead.
            if (png == null || png.Length == 0)
            {
                _lastStatus = "CHECK";
                _lastDetail = "The test stage produced no image: " + (error ?? "empty frame") + ".";
                RuntimeEntryPoint.LogSource?.LogWarning(_lastDetail);
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, png);
                _lastStatus = "READY";
                _lastDetail = "Test image written to " + file + " (" + facts + ").";
                RuntimeEntryPoint.LogSource?.LogMessage("Preview stage test: " + _lastDetail);
            }
            catch (Exception exception)
            {
                _lastStatus = "CHECK";
                _lastDetail = "The test image could not be written: " + exception.Message;
                RuntimeEntryPoint.LogSource?.LogWarning(_lastDetail);
            }
        });

        // Success is reported as soon as the readback is requested. Whether an image was actually
        // written shows only in _lastDetail and the log.
        result = CommandResultSnapshot.Success("Test stage rendering (" + facts + "). The image goes to " + file + " after the next frame.");
        return true;
    }

    // ---- player capture test
    /// <summary>
    /// Copies the local player into a stage and, once the build completes,
    /// writes body, face and hands images to Dortelio/UserData/PreviewStage,
    /// one shot per frame, with the built parts, the parts left out and
    /// whether the head and hand bones were found.
    /// </summary>
    private static bool TryRunCaptureTest(out CommandResultSnapshot result)
    {
        // Checked before the stage is created, so a player outside the world leaves nothing to
        // clean up.
        if (!LocalPlayer.IsInWorld)
        {
            result = CommandResultSnapshot.Failure("The capture test needs a local player in the world.");
            return false;
        }

        // Unlike the cube test, AllowTitleScene is not set for the player capture.
        if (!PreviewStage.TryCreate(new PreviewStageOptions { OwnerId = ProviderId }, out PreviewStage? stage, out string reason))
        {
            result = CommandResultSnapshot.Failure(reason);
            return false;
        }

        // One stamp covers all three shots, so the body, face and hands files of a run share a
        // prefix, for example capture-<stamp>-face.png.
        DateTime date = DateTime.UtcNow;
        string stamp = date.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);

        // The handler is attached before TryCaptureLocalPlayer runs, so it is in place however
        // soon the build completes. An empty Parts list ends the test with a CHECK report and a
        // disposed stage. Otherwise the detail lists each part with its renderer count, the failed
        // parts with their reasons, and whether the Head, LeftHand and RightHand bones were found,
        // and then the first shot starts.
        stage!.BuildCompleted += build =>
        {
            if (stage.Parts.Count == 0)
            {
                stage.Dispose();
                Report(false, "The capture test built nothing: " + build.Status + ".");
                return;
            }

            // Two parts "body" with 3 renderers and "hair" with 1, and no failures, give "body x3,
            // hair x1 · bones Head yes, LeftHand yes, RightHand yes".
            string detail = string.Join(", ",
                stage.Parts.Select(part => part.PartId + " x" + part.Renderers.Count))
                + (build.FailedParts.Count > 0
                    ? " · left out " + string.Join("; ", build.FailedParts.Select(entry => entry.Key + ": " + entry.Value))
                    : "")
                + " · bones Head " + (stage.TryFindBone("Head", out _) ? "yes" : "no")
                + ", LeftHand " + (stage.TryFindBone("LeftHand", out _) ? "yes" : "no")
                + ", RightHand " + (stage.TryFindBone("RightHand", out _) ? "yes" : "no");
            Shoot(stage, 0, stamp, detail);
        };

        // If the capture cannot start, the stage is disposed and the command fails with the
        // stage's reason.
        if (!stage.TryCaptureLocalPlayer(new PreviewCaptureOptions(), out long generation, out reason))
        {
            stage.Dispose();
            result = CommandResultSnapshot.Failure("The local player could not be captured: " + reason);
            return false;
        }

        // Success here only means the capture has started. The images and the final status arrive
        // later through BuildCompleted, Shoot and Report.
        result = CommandResultSnapshot.Success("Capturing the local player. Body, face and hands images go to "
            + Path.Combine(LoaderPaths.UserDataDirectory, "PreviewStage") + " over the next frames.");
        return true;
    }

    /// <summary>One look at the captured rig per shot, so no image carries part of another.</summary>
    private static readonly (PreviewFocus Focus, string Name)[] CaptureShots =
    [
        (PreviewFocus.Body, "body"),
        (PreviewFocus.Face, "face"),
        (PreviewFocus.Hands, "hands"),
    ];

    /// <summary>
    /// Renders one look at the captured rig, writes it as
    /// capture-&lt;utc&gt;-&lt;look&gt;.png and moves to the next look; after
    /// the last one the stage is released and the result reported.
    /// </summary>
    private static void Shoot(PreviewStage stage, int index, string stamp, string facts)
    {
        (PreviewFocus focus, string name) = CaptureShots[index];

        // The focus for this look is set before its readback is requested.
        stage.SetFocus(focus, true);
        string file = Path.Combine(LoaderPaths.UserDataDirectory, "PreviewStage",
            "capture-" + stamp + "-" + name + ".png");
        // The next shot is requested only from inside this shot's callback, so readbacks run one
        // at a time in body, face, hands order.
        stage.RequestReadback((png, error) =>
        {
            // A missing image or a failed write disposes the stage and reports CHECK, and the
            // remaining looks are skipped.
            if (png == null || png.Length == 0)
            {
                stage.Dispose();
                Report(false, "The capture test produced no " + name + " image: " + (error ?? "empty frame") + ".");
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, png);
            }
            catch (Exception writeError)
            {
                stage.Dispose();
                Report(false, "The capture image could not be written: " + writeError.Message);
                return;
            }

            // With three looks, indexes 0 and 1 chain onward and index 2 falls through to the
            // final report.
            if (index + 1 < CaptureShots.Length)
            {
                Shoot(stage, index + 1, stamp, facts);
                return;
            }

            // The snapshot is taken before Dispose, so the frame settings source, lit shader mode
            // and exposure describe the last rendered look.
            PreviewStageSnapshot rendered = stage.Snapshot();
            string renderFacts = " · frame settings " + rendered.FrameSource + Rendered(rendered);
            stage.Dispose();
            // Path.GetDirectoryName(file) is the PreviewStage folder, which all three images
            // share.
            Report(true, "Capture images written to " + Path.GetDirectoryName(file)
                + " (" + facts + renderFacts + ").");
        });
    }

    /// <summary>
    /// Formats the two facts that exist only after a frame has rendered. Null or empty values read
    /// "no frame", giving " · renders no frame · exposure no frame" when nothing has rendered yet.
    /// </summary>
    private static string Rendered(PreviewStageSnapshot snapshot)
    {
        return " · renders " + Or(snapshot.LitShaderMode, "no frame")
            + " · exposure " + Or(snapshot.Exposure, "no frame");
    }

    private static string Or(string value, string fallback)
    {
        return !string.IsNullOrEmpty(value) ? value : fallback;
    }

    /// <summary>
    /// Final step of the capture test on every outcome. Before storing the detail it replaces digit
    /// runs of 15 or more with &lt;id&gt;. A READY result is logged as a message and a CHECK result
    /// as a warning.
    /// </summary>
    private static void Report(bool ready, string detail)
    {
        _lastStatus = ready ? "READY" : "CHECK";
        _lastDetail = LongNumber.Replace(detail, "<id>");
        if (ready)
        {
            RuntimeEntryPoint.LogSource?.LogMessage("Preview stage capture test: " + _lastDetail);
        }
        else
        {
            RuntimeEntryPoint.LogSource?.LogWarning(_lastDetail);
        }
    }

    /// <summary>
    /// Any loaded opaque HDRP lit material. Prefers a vanilla HDRP/Lit and
    /// falls back to the game's Sons/HDRPLit.
    /// </summary>
    private static Material? FindTestMaterial()
    {
        // Holds the first Sons/HDRPLit material met. It is returned only if the whole scan finds
        // no HDRP/Lit material.
        Material? sons = null;
        // FindObjectsOfTypeAll also returns materials that are loaded but used by no scene object,
        // so any loaded material can qualify.
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            // Queue 2450, Unity's alpha-test queue, and every later queue, including transparent,
            // are skipped. A material at 2000 passes and one at 3000 does not.
            if (material == null || material.renderQueue >= 2450)
            {
                continue;
            }

            Shader? shader = material.shader;
            if (shader == null)
            {
                continue;
            }

            // The first HDRP/Lit material found ends the scan at once, so the order of the
            // returned array decides which one is used.
            if (shader.name == "HDRP/Lit")
            {
                return material;
            }

            if (sons == null && shader.name == "Sons/HDRPLit")
            {
                sons = material;
            }
        }

        return sons;
    }

    /// <summary>Every fact in the probe.</summary>
    private static string Build(DateTime utc)
    {
        // Starts with room for 65,536 characters, since the renderer and material sections can be
        // long.
        StringBuilder text = new(64 * 1024);
        text.Append("utc ").AppendLine(utc.ToString("O", CultureInfo.InvariantCulture));
        text.Append("scene ").Append(SceneManager.GetActiveScene().name)
            .Append(" · in world ").Append(LocalPlayer.IsInWorld)
            .Append(" · recognized build ").AppendLine(GameBuild.IsRecognized.ToString());

        // The inventory camera is reported in the layer section and on its
        // own; resolved once, guarded, and reused below.
        Camera? inventoryCamera = null;
        // If the lookup throws, its message goes at the top of the report and inventoryCamera
        // stays null. The layer and InventoryCamera sections then report none instead of failing.
        try
        {
            inventoryCamera = FindInventoryCamera();
        }
        catch (Exception error)
        {
            text.Append("InventoryCamera lookup failed: ").AppendLine(error.Message);
        }

        text.AppendLine();
        // Each section runs through Section, so a writer that throws leaves a failed line in its
        // own section and the remaining sections still run. The check numbers in the titles are
        // labels carried into the report.
        Section(text, "Layers (check 1)", body => WriteLayers(body, inventoryCamera));
        Section(text, "Pipeline (checks 2, 8)", WritePipeline);
        Section(text, "Lights (checks 3, 4)", WriteLights);
        Section(text, "Cameras and custom passes (check 5)", WriteCameras);
        Section(text, "InventoryCamera", body => WriteCamera(body, inventoryCamera, detailed: true));
        Section(text, "Main camera frame settings", body => WriteCamera(body, Camera.main, detailed: true));
        Section(text, "Volumes", WriteVolumes);

        // root is null outside the world, and each player section then writes a "no local player
        // in world" line.
        GameObject? root = LocalPlayer.IsInWorld ? LocalPlayer.GameObject : null;
        Section(text, "Local player renderers (check 9)", body => WriteRenderers(body, root));
        Section(text, "Local player hierarchy (check 11)", body => WriteHierarchy(body, root));
        Section(text, "Local player rig and animator (check 12)", body => WriteRig(body, root));
        text.AppendLine("Not covered here: the red-light, day/night and SMAA image checks need the stage camera.");
        return text.ToString();
    }

    /// <summary>
    /// Writes a "## title" heading and runs the writer. On any exception it appends "failed:
    /// &lt;type name&gt;: &lt;message&gt;" after whatever the writer had already written. A blank
    /// line always closes the section.
    /// </summary>
    private static void Section(StringBuilder text, string title, Action<StringBuilder> write)
    {
        text.Append("## ").AppendLine(title);
        try
        {
            write(text);
        }
        catch (Exception error)
        {
            text.Append("  failed: ").Append(error.GetType().Name).Append(": ").AppendLine(error.Message);
        }

        text.AppendLine();
    }

    // ---- check 1
    private static void WriteLayers(StringBuilder text, Camera? inventoryCamera)
    {
        // A missing camera is treated as mask 0, so every layer row reads off for it; the
        // InventoryCamera header line still says none.
        Camera? main = Camera.main;
        int mainMask = main != null ? main.cullingMask : 0;
        int inventoryMask = inventoryCamera != null ? inventoryCamera.cullingMask : 0;
        text.Append("  main camera ").Append(main != null ? main.name : "none").Append(" culling ").AppendLine(Hex(mainMask));
        text.Append("  InventoryCamera culling ").AppendLine(inventoryCamera != null ? Hex(inventoryMask) : "none");

        // All 32 Unity layers are listed, and an unnamed layer shows "-". Each row tests one bit:
        // with mask 0x5, layers 0 and 2 read on and layer 1 reads off.
        for (int layer = 0; layer < 32; layer++)
        {
            string name = LayerMask.LayerToName(layer);
            text.Append("  ").Append(layer.ToString(CultureInfo.InvariantCulture).PadLeft(2))
                .Append(' ').Append(string.IsNullOrEmpty(name) ? "-" : name)
                .Append(" · main ").Append(OnOff(mainMask, layer))
                .Append(" · inventory ").AppendLine(OnOff(inventoryMask, layer));
        }

        foreach (string candidate in StageLayerCandidates)
        {
            // NameToLayer returns -1 for a name that is not defined, which is reported as missing.
            // A found candidate is checked against the main camera only.
            int layer = LayerMask.NameToLayer(candidate);
            text.Append("  candidate ").Append(candidate).Append(' ')
                .AppendLine(layer < 0 ? "missing" : "layer " + layer + ", main " + OnOff(mainMask, layer));
        }
    }

    // ---- checks 2 and 8
    private static void WritePipeline(StringBuilder text)
    {
        RenderPipeline? current = RenderPipelineManager.currentPipeline;
        // Reports the pipeline's runtime IL2CPP type name, or none when no pipeline is active.
        text.Append("  pipeline ").AppendLine(current != null ? current.GetIl2CppType().FullName : "none");

        // Without an HDRP asset, the section ends after the pipeline line.
        HDRenderPipelineAsset? asset = HDRenderPipeline.currentAsset;
        if (asset == null)
        {
            text.AppendLine("  HDRP asset unavailable");
            return;
        }

        // These are the settings of the current platform, which is what the pipeline runs with.
        RenderPipelineSettings settings = asset.currentPlatformRenderPipelineSettings;
        text.Append("  asset ").AppendLine(asset.name);
        text.Append("  supportLightLayers ").AppendLine(settings.supportLightLayers.ToString());
        text.Append("  colorBufferFormat ").AppendLine(settings.colorBufferFormat.ToString());
        text.Append("  supportCustomPass ").AppendLine(settings.supportCustomPass.ToString());
        text.Append("  supportSSAO ").AppendLine(settings.supportSSAO.ToString());
        text.Append("  supportDecals ").AppendLine(settings.supportDecals.ToString());
        text.Append("  supportedLitShaderMode ").AppendLine(settings.supportedLitShaderMode.ToString());
        // Lists every name in the antialiasing enum, not the mode any camera uses; per-camera
        // modes appear in the camera lines.
        text.Append("  antialiasing modes ").AppendLine(string.Join(", ",
            Enum.GetNames(typeof(HDAdditionalCameraData.AntialiasingMode))));
    }

    // ---- checks 3 and 4
    private static void WriteLights(StringBuilder text)
    {
        // Non-directional lights are only counted, keyed by GameObject layer, and the sorted
        // dictionary prints them in ascending layer order.
        SortedDictionary<int, int> others = [];
        int dropShadow = 0;
        int scene = 0;
        foreach (Light light in Resources.FindObjectsOfTypeAll<Light>())
        {
            // FindObjectsOfTypeAll also returns lights on prefabs and assets outside any loaded
            // scene. The scene validity test drops those, so only scene lights are counted.
            if (light == null || !light.gameObject.scene.IsValid())
            {
                continue;
            }

            scene++;
            HDAdditionalLightData? data = light.GetComponent<HDAdditionalLightData>();
            // 128 is bit 7 of the light layers mask, so a mask of 0x81 counts here and 0x7F does
            // not. Lights without HDAdditionalLightData never count.
            if (data != null && ((int)data.lightlayersMask & 128) != 0)
            {
                dropShadow++;
            }

            if (light.type == LightType.Directional)
            {
                text.Append("  directional ").Append(PathOf(light.transform, null)).Append(light.isActiveAndEnabled ? "" : " (inactive)")
                    .Append(" · layer ").Append(LayerName(light.gameObject.layer))
                    .Append(" · renderingLayerMask ").Append(Hex((int)light.renderingLayerMask))
                    .Append(" · cullingMask ").Append(Hex(light.cullingMask))
                    .Append(" · intensity ").Append(F(light.intensity))
                    .Append(" · shadows ").Append(light.shadows);
                if (data != null)
                {
                    text.Append(" · lightlayersMask ").Append(Hex((int)data.lightlayersMask))
                        .Append(" · unit ").Append(data.lightUnit);
                }

                text.AppendLine();
            }
            else
            {
                // TryGetValue leaves had at 0 for a layer not yet seen, so the first light on a
                // layer stores 1.
                others.TryGetValue(light.gameObject.layer, out int had);
                others[light.gameObject.layer] = had + 1;
            }
        }

        text.Append("  scene lights ").Append(scene).Append(" · with LightLayer7 ")
            .AppendLine(dropShadow.ToString(CultureInfo.InvariantCulture));
        foreach (KeyValuePair<int, int> entry in others)
        {
            text.Append("  other lights on ").Append(LayerName(entry.Key)).Append(": ")
                .AppendLine(entry.Value.ToString(CultureInfo.InvariantCulture));
        }
    }

    // ---- check 5
    private static void WriteCameras(StringBuilder text)
    {
        // Every scene camera gets the short form of WriteCamera, which lists its extra components
        // instead of frame settings.
        foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
        {
            if (camera == null || !camera.gameObject.scene.IsValid())
            {
                continue;
            }

            WriteCamera(text, camera, detailed: false);
        }

        // Custom pass volumes follow, each with its non-null passes listed beneath it. A volume
        // with no target camera reads "any".
        foreach (CustomPassVolume volume in Resources.FindObjectsOfTypeAll<CustomPassVolume>())
        {
            if (volume == null || !volume.gameObject.scene.IsValid())
            {
                continue;
            }

            text.Append("  custom pass volume ").Append(PathOf(volume.transform, null))
                .Append(volume.isActiveAndEnabled ? "" : " (inactive)")
                .Append(" · global ").Append(volume.isGlobal)
                .Append(" · injection ").Append(volume.injectionPoint)
                .Append(" · target ").AppendLine(volume.targetCamera != null ? volume.targetCamera.name : "any");
            Il2CppSystem.Collections.Generic.List<CustomPass>? passes = volume.customPasses;
            // The null test on passes is part of the loop condition, so a volume without a pass
            // list writes only its header line.
            for (int i = 0; passes != null && i < passes.Count; i++)
            {
                CustomPass? pass = passes[i];
                if (pass != null)
                {
                    text.Append("    ").Append(pass.GetIl2CppType().Name)
                        .Append(" \"").Append(pass.name).Append('"').AppendLine(pass.enabled ? "" : " (disabled)");
                }
            }
        }
    }

    /// <summary>
    /// Writes one summary line per camera. After it comes either the camera's extra components
    /// (detailed false) or its field of view, clear settings and frame settings tables (detailed
    /// true). A null camera writes a single none line.
    /// </summary>
    private static void WriteCamera(StringBuilder text, Camera? camera, bool detailed)
    {
        if (camera == null)
        {
            text.AppendLine("  none");
            return;
        }

        text.Append("  camera ").Append(PathOf(camera.transform, null))
            .Append(camera.isActiveAndEnabled ? "" : " (inactive)")
            .Append(" · depth ").Append(F(camera.depth))
            .Append(" · culling ").Append(Hex(camera.cullingMask))
            .Append(" · target ")
            .Append(camera.targetTexture != null
                ? camera.targetTexture.width + "x" + camera.targetTexture.height + " " + camera.targetTexture.format
                : "screen");

        HDAdditionalCameraData? data = camera.GetComponent<HDAdditionalCameraData>();
        if (data != null)
        {
            text.Append(" · aa ").Append(data.antialiasing)
                .Append(" · volumes ").Append(Hex(data.volumeLayerMask.value))
                .Append(" · custom frame ").Append(data.customRenderingSettings)
                .Append(" · dlss ").Append(data.allowDeepLearningSuperSampling);
        }

        text.AppendLine();

        if (!detailed)
        {
            // Transform, Camera and HDAdditionalCameraData are left out here, since the summary
            // line already covers them.
            IEnumerable<string> others = camera.GetComponents<Component>()
                .Where(component => component != null)
                .Select(component => component.GetIl2CppType().Name)
                .Where(name => name != "Transform" && name != "Camera" && name != "HDAdditionalCameraData");
            text.Append("    components ").AppendLine(string.Join(", ", others));
            return;
        }

        text.Append("  fov ").Append(F(camera.fieldOfView))
            .Append(" · clip ").Append(F(camera.nearClipPlane)).Append('-').Append(F(camera.farClipPlane))
            .Append(" · hdr ").Append(camera.allowHDR)
            .Append(" · msaa ").AppendLine(camera.allowMSAA.ToString());

        if (data == null)
        {
            text.AppendLine("  no HDAdditionalCameraData");
            return;
        }

        text.Append("  clear ").Append(data.clearColorMode).Append(' ').Append(C(data.backgroundColorHDR))
            .Append(" · clearDepth ").Append(data.clearDepth)
            .Append(" · probes ").Append(Hex(data.probeLayerMask.value))
            .Append(" · history ").Append(data.hasPersistentHistory)
            .Append(" · dynamic resolution ").AppendLine(data.allowDynamicResolution.ToString());

        // Reads the camera's stored custom frame settings together with the mask of fields it
        // overrides.
        FrameSettings custom = data.m_RenderingPathCustomFrameSettings;
        FrameSettingsOverrideMask mask = data.renderingPathCustomFrameSettingsOverrideMask;
        // Bit 0 of the override mask is read as the lit shader mode flag. Each listed field prints
        // on or off, plus * when its mask bit, indexed by the field's enum value, is set.
        // SSAO=off* means SSAO is stored off and overridden.
        StringBuilder line = new StringBuilder("  frame LitShaderMode=").Append(custom.litShaderMode).Append(mask.mask[0] ? "*" : "");
        foreach (FrameSettingsField field in StageFields)
        {
            line.Append(' ').Append(field).Append('=').Append(custom.IsEnabled(field) ? "on" : "off").Append(mask.mask[(uint)field] ? "*" : "");
        }

        text.AppendLine(line.ToString());
        text.AppendLine("  (* = overridden; values apply only while custom frame settings are on)");

        // Effective values are resolved only for active and enabled cameras, so
        // HDCamera.GetOrCreate is never called for a camera that is not rendering.
        if (camera.isActiveAndEnabled)
        {
            WriteEffective(text, camera);
        }
    }

    /// <summary>The values the frame will actually use, resolved through the volume stack.</summary>
    private static void WriteEffective(StringBuilder text, Camera camera)
    {
        // Reads the frame settings HDRP resolved for this camera, which can differ from the stored
        // custom settings. They are printed in the same field order but without override marks, so
        // the two lines can be compared column by column.
        HDCamera hdCamera = HDCamera.GetOrCreate(camera, 0);
        FrameSettings effective = hdCamera.frameSettings;
        StringBuilder line = new StringBuilder("  effective LitShaderMode=").Append(effective.litShaderMode);
        foreach (FrameSettingsField field in StageFields)
        {
            line.Append(' ').Append(field).Append('=').Append(effective.IsEnabled(field) ? "on" : "off");
        }

        text.AppendLine(line.ToString());

        // Exposure and indirect lighting come from the camera's volume stack, after volume
        // blending. A component missing from the stack reads none.
        VolumeStack? volumes = hdCamera.volumeStack;
        Exposure? exposure = volumes.GetComponent<Exposure>();
        IndirectLightingController? indirect = volumes.GetComponent<IndirectLightingController>();
        text.Append("  effective exposure ")
            .Append(exposure != null
                ? exposure.mode.value + " fixed " + F(exposure.fixedExposure.value)
                    + " compensation " + F(exposure.compensation.value)
                    + " limits " + F(exposure.limitMin.value) + ".." + F(exposure.limitMax.value)
                : "none")
            .Append(" · indirect diffuse ").Append(indirect != null ? F(indirect.indirectDiffuseLightingMultiplier.value) : "none")
            .Append(" · reflections ").AppendLine(indirect != null ? F(indirect.reflectionLightingMultiplier.value) : "none");
    }

    private static void WriteVolumes(StringBuilder text)
    {
        foreach (Volume volume in Resources.FindObjectsOfTypeAll<Volume>())
        {
            if (volume == null || !volume.gameObject.scene.IsValid())
            {
                continue;
            }

            // Reads sharedProfile rather than profile, since in Unity the profile property can
            // instantiate a per-volume copy.
            VolumeProfile? profile = volume.sharedProfile;
            text.Append("  volume ").Append(PathOf(volume.transform, null))
                .Append(volume.isActiveAndEnabled ? "" : " (inactive)")
                .Append(" · layer ").Append(LayerName(volume.gameObject.layer))
                .Append(" · global ").Append(volume.isGlobal)
                .Append(" · priority ").Append(F(volume.priority))
                .Append(" · weight ").Append(F(volume.weight))
                .Append(" · profile ").AppendLine(profile != null ? profile.name : "none");
            // A volume without a profile gets only its header line.
            if (profile == null)
            {
                continue;
            }

            Il2CppSystem.Collections.Generic.List<UnityEngine.Rendering.VolumeComponent> list = profile.components;
            List<string> names = [];
            for (int i = 0; i < list.Count; i++)
            {
                UnityEngine.Rendering.VolumeComponent component = list[i];
                if (component != null)
                {
                    // Components that are inactive in the profile are still listed, marked (off).
                    names.Add(component.GetIl2CppType().Name + (component.active ? "" : " (off)"));
                }
            }

            text.Append("    ").AppendLine(string.Join(", ", names));
        }
    }

    // ---- check 9
    private static void WriteRenderers(StringBuilder text, GameObject? root)
    {
        if (root == null)
        {
            text.AppendLine("  no local player in world");
            return;
        }

        // Shaders are gathered by name in ordinal order for the property listings at the end. A
        // later shader with the same name replaces the earlier entry.
        SortedDictionary<string, Shader> shaders = new(StringComparer.Ordinal);
        // Holds the native pointers of materials already dumped, so a material used in several
        // slots or renderers is dumped only once.
        HashSet<IntPtr> materials = [];
        // true includes renderers on inactive objects. Those are listed with a leading - and get
        // no mesh or material detail.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
            {
                continue;
            }

            // A renderer counts as active only when it is enabled and its object is active in the
            // hierarchy; if either is off, the line starts with -.
            bool active = renderer.enabled && renderer.gameObject.activeInHierarchy;
            text.Append(active ? "  + " : "  - ")
                .Append(PathOf(renderer.transform, root.transform))
                .Append(" · ").Append(renderer.GetIl2CppType().Name)
                .Append(" · layer ").Append(LayerName(renderer.gameObject.layer))
                .Append(" · shadows ").Append(renderer.shadowCastingMode)
                .Append(" · renderingLayerMask ").Append(Hex((int)renderer.renderingLayerMask));
            if (!active)
            {
                text.AppendLine();
                continue;
            }

            // TryCast yields null for renderers that are not skinned, which then get no mesh or
            // bone facts.
            SkinnedMeshRenderer? skinned = renderer.TryCast<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                Mesh? mesh = skinned.sharedMesh;
                text.Append(" · mesh ")
                    .Append(mesh != null ? mesh.name + " v" + mesh.vertexCount + " sub" + mesh.subMeshCount + " blend" + mesh.blendShapeCount : "none")
                    .Append(" · bones ").Append(skinned.bones.Length)
                    .Append(" · root ").Append(skinned.rootBone != null ? skinned.rootBone.name : "none");
            }

            text.AppendLine();
            Il2CppReferenceArray<Material> slots = renderer.sharedMaterials;
            for (int slot = 0; slot < slots.Length; slot++)
            {
                Material material = slots[slot];
                if (material == null)
                {
                    text.Append("      [").Append(slot).AppendLine("] none");
                    continue;
                }

                Shader? shader = material.shader;
                text.Append("      [").Append(slot).Append("] ").Append(material.name)
                    .Append(" · ").Append(shader != null ? shader.name : "no shader")
                    .Append(" · queue ").AppendLine(material.renderQueue.ToString(CultureInfo.InvariantCulture));
                if (shader != null)
                {
                    shaders[shader.name] = shader;
                }

                // HashSet.Add returns false for a pointer already seen, which skips the repeated
                // dump.
                if (materials.Add(material.Pointer))
                {
                    WriteMaterial(text, material, shader);
                }
            }
        }

        // Each collected shader's properties are listed once, as name/type pairs in the shader's
        // own order.
        foreach (KeyValuePair<string, Shader> entry in shaders)
        {
            text.Append("  shader ").Append(entry.Key).Append(':');
            int count = entry.Value.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                text.Append(' ').Append(entry.Value.GetPropertyName(i)).Append('/').Append(entry.Value.GetPropertyType(i));
            }

            text.AppendLine();
        }
    }

    private static void WriteMaterial(StringBuilder text, Material material, Shader? shader)
    {
        // Keywords are listed even without a shader; the property values need the shader's
        // property list.
        text.Append("        keywords ").AppendLine(string.Join(" ", material.shaderKeywords));
        if (shader == null)
        {
            return;
        }

        StringBuilder values = new("        values");
        int count = shader.GetPropertyCount();
        for (int i = 0; i < count; i++)
        {
            string property = shader.GetPropertyName(i);
            values.Append(' ').Append(property).Append('=');
            // Each property is read with the getter that matches its declared type. Float, Range
            // and Int properties fall to the default branch and are read with GetFloat.
            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Texture:
                    Texture? texture = material.GetTexture(property);
                    values.Append(texture != null ? texture.name + "(" + texture.width + "x" + texture.height + ")" : "-");
                    break;
                case ShaderPropertyType.Color:
                    values.Append(C(material.GetColor(property)));
                    break;
                case ShaderPropertyType.Vector:
                    Vector4 vector = material.GetVector(property);
                    values.Append('(').Append(F(vector.x)).Append(',').Append(F(vector.y)).Append(',').Append(F(vector.z)).Append(',').Append(F(vector.w)).Append(')');
                    break;
                default:
                    float value = material.GetFloat(property);
                    // Properties whose name contains DiffusionProfile are written as their raw
                    // 32-bit pattern instead of a rounded decimal, so 1.0f prints as 0x3F800000.
                    values.Append(property.Contains("DiffusionProfile", StringComparison.Ordinal)
                        ? "0x" + BitConverter.SingleToUInt32Bits(value).ToString("X8", CultureInfo.InvariantCulture)
                        : F(value));
                    break;
            }
        }

        text.AppendLine(values.ToString());
    }

    // ---- check 11
    private static void WriteHierarchy(StringBuilder text, GameObject? root)
    {
        if (root == null)
        {
            text.AppendLine("  no local player in world");
            return;
        }

        // Hips is found anywhere under the root. Walk stops at that node and writes only its
        // descendant count.
        Transform? hips = FindChild(root.transform, "Hips");
        int nodes = 0;
        // nodes is passed by reference, so a single count is shared across all recursion levels.
        Walk(text, root.transform, hips, 0, ref nodes);
        // Walk increments the counter even on the call it refuses, so once the cap has been
        // reached, nodes is at least MaxNodes.
        if (nodes >= MaxNodes)
        {
            text.Append("  truncated at ").Append(MaxNodes).AppendLine(" nodes");
        }

        // LODGroups are counted over the whole subtree, including inactive ones.
        text.Append("  LODGroups ").AppendLine(root.GetComponentsInChildren<LODGroup>(true).Length.ToString(CultureInfo.InvariantCulture));
    }

    private static void Walk(StringBuilder text, Transform node, Transform? hips, int depth, ref int nodes)
    {
        // The increment comes after the comparison, so the first 600 calls pass with nodes at 0 to
        // 599, and the 601st and every later call return without writing.
        if (nodes++ >= MaxNodes)
        {
            return;
        }

        // Indentation is two spaces plus two per level: the root at depth 0 gets 2 spaces and
        // depth 3 gets 8.
        text.Append(' ', 2 + depth * 2).Append(node.name);
        if (!node.gameObject.activeSelf)
        {
            text.Append(" (inactive)");
        }

        // Every component except Transform is listed in brackets; a node with only a Transform
        // gets no brackets.
        string[] others = node.GetComponents<Component>()
            .Where(component => component != null)
            .Select(component => component.GetIl2CppType().Name)
            .Where(name => name != "Transform")
            .ToArray();
        if (others.Length > 0)
        {
            text.Append(" [").Append(string.Join(", ", others)).Append(']');
        }

        // GetComponentsInChildren includes the node itself, hence the minus one: a Hips with three
        // descendants prints "3 bones below". Its children are not walked.
        if (node == hips)
        {
            text.Append(" · ").Append(node.GetComponentsInChildren<Transform>(true).Length - 1).AppendLine(" bones below");
            return;
        }

        text.AppendLine();
        // A node at MaxDepth is written, but its children are not.
        if (depth >= MaxDepth)
        {
            return;
        }

        for (int i = 0; i < node.childCount; i++)
        {
            Walk(text, node.GetChild(i), hips, depth + 1, ref nodes);
        }
    }

    /// <summary>
    /// Matches runs of fifteen or more consecutive digits. The probe and Report replace each run
    /// with &lt;id&gt;, while shorter numbers such as counts and sizes stay readable.
    /// </summary>
    private static readonly Regex LongNumber = new(@"\d{15,}", RegexOptions.CultureInvariant);

    // ---- checks 9, 10 and 12
    private static void WriteRig(StringBuilder text, GameObject? root)
    {
        if (root == null)
        {
            text.AppendLine("  no local player in world");
            return;
        }

        // Hips is searched for anywhere under the root, and Head only under Hips.
        Transform? hips = FindChild(root.transform, "Hips");
        if (hips != null)
        {
            Transform? head = FindChild(hips, "Head");
            // The hips-to-head value is the world-space distance between the two bone positions.
            text.Append("  hips ").Append(PathOf(hips, root.transform))
                .Append(" · localScale ").Append(V(hips.localScale))
                .Append(" · lossyScale ").Append(V(hips.lossyScale))
                .Append(" · hips to head ").Append(head != null ? F(Vector3.Distance(hips.position, head.position)) + " m" : "no Head")
                .AppendLine();
            List<string> bones = [];
            // The search includes Hips itself and is case-sensitive. A name qualifies if it
            // contains Head or Eye or ends in Hand, so LeftHand matches and LeftHandIndex1 does
            // not.
            foreach (Transform node in hips.GetComponentsInChildren<Transform>(true))
            {
                string name = node.name;
                if (name.Contains("Head", StringComparison.Ordinal) || name.Contains("Eye", StringComparison.Ordinal) || name.EndsWith("Hand", StringComparison.Ordinal))
                {
                    bones.Add(name);
                }
            }

            text.Append("  head, hand and eye bones ").AppendLine(string.Join(", ", bones));
        }
        else
        {
            text.AppendLine("  no Hips under the local player");
        }

        // The animator comes from LocalPlayer rather than from root, but its path is written
        // relative to root.
        Animator? animator = LocalPlayer.Animator;
        if (animator != null)
        {
            Avatar? avatar = animator.avatar;
            text.Append("  animator ").Append(PathOf(animator.transform, root.transform))
                .Append(" · avatar ").Append(avatar != null ? avatar.name + (avatar.isHuman ? " humanoid" : " generic") + (avatar.isValid ? "" : " invalid") : "none")
                .Append(" · culling ").Append(animator.cullingMode)
                .Append(" · root motion ").AppendLine(animator.applyRootMotion.ToString());

            RuntimeAnimatorController? controller = animator.runtimeAnimatorController;
            if (controller != null)
            {
                Il2CppReferenceArray<AnimationClip> clips = controller.animationClips;
                // Clip names containing idle in any case are collected, sorted and de-duplicated.
                // At most the first 40 sorted names are written, while the clips figure reports
                // the full count.
                SortedSet<string> idle = new(StringComparer.Ordinal);
                for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] != null && clips[i].name.Contains("idle", StringComparison.OrdinalIgnoreCase))
                    {
                        idle.Add(clips[i].name);
                    }
                }

                text.Append("  controller ").Append(controller.name)
                    .Append(" · clips ").Append(clips.Length)
                    .Append(" · idle ").AppendLine(string.Join(", ", idle.Take(40)));
            }

            // Humanoid bone lookups are made only for human avatars.
            if (avatar != null && avatar.isHuman)
            {
                text.Append("  humanoid head ").Append(BoneName(animator, HumanBodyBones.Head))
                    .Append(" · left hand ").Append(BoneName(animator, HumanBodyBones.LeftHand))
                    .Append(" · right hand ").AppendLine(BoneName(animator, HumanBodyBones.RightHand));
            }
        }
        else
        {
            text.AppendLine("  no local player animator");
        }

        // The rest pose is written whether or not Hips or an animator was found.
        WriteRestPose(text, root);
    }

    /// <summary>
    /// The elevation of each arm against the player root's up axis, at the
    /// bind pose of the first enabled skinned renderer that binds both arms
    /// and live: 0 is level, positive is raised, negative is hanging.
    /// </summary>
    private static void WriteRestPose(StringBuilder text, GameObject root)
    {
        SkinnedMeshRenderer? source = null;
        int[]? indices = null;
        // true includes inactive objects, but each renderer must itself be enabled and have a
        // mesh. The first renderer whose bones include all four arm names and whose bind pose
        // count equals its bone count is chosen, so the indexes found in bones are also valid in
        // bindposes.
        foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (renderer == null || !renderer.enabled || renderer.sharedMesh == null)
            {
                continue;
            }

            Il2CppReferenceArray<Transform> bones = renderer.bones;
            // Indexes follow ArmBones order: 0 LeftArm, 1 LeftForeArm, 2 RightArm, 3 RightForeArm.
            // Any missing name gives -1 and rules the renderer out.
            int[] arms = ArmBones.Select(name => IndexOf(bones, name)).ToArray();
            if (arms.All(index => index >= 0) && renderer.sharedMesh.bindposes.Length == bones.Length)
            {
                source = renderer;
                indices = arms;
                break;
            }
        }

        if (source == null)
        {
            text.AppendLine("  rest pose: no enabled skinned renderer binds both arms");
            return;
        }

        Il2CppStructArray<Matrix4x4> binds = source.sharedMesh.bindposes;
        Matrix4x4 transform = source.transform.localToWorldMatrix;
        // The root's up axis is the reference for both the rest angle and the live angle.
        Vector3 down = root.transform.up;
        Il2CppReferenceArray<Transform> live = source.bones;

        // The bind pose is inverse(object-to-bone-space), so a row point's
        // world position is object-to-world times the inverse's translation.
        text.Append("  rest pose from ").Append(source.name);
        // Side 0 reads indexes 0 and 1 (left) and side 1 reads indexes 2 and 3 (right).
        for (int side = 0; side < 2; side++)
        {
            int hand = indices![side * 2];
            int forearm = indices[side * 2 + 1];
            Vector3 handRest = transform.MultiplyPoint3x4(binds[forearm].inverse.GetColumn(3));
            // The arm vector runs from the upper arm bone's origin to the forearm bone's origin.
            // It is taken first at the bind pose and then from the live bone positions.
            Vector3 armRest = handRest - transform.MultiplyPoint3x4(binds[hand].inverse.GetColumn(3));
            Vector3 armLive = live[forearm].position - live[hand].position;
            // Elevation is 90 minus the angle to the up axis: an arm pointing straight up reads
            // 90, a level arm 0, and one hanging straight down -90.
            text.Append(side == 0 ? " · left " : " · right ")
                .Append(F(90f - Vector3.Angle(armRest, down))).Append("° rest, ")
                .Append(F(90f - Vector3.Angle(armLive, down))).Append("° live");
        }

        text.AppendLine();
    }

    /// <summary>
    /// Linear search by exact name that skips null slots and returns the first match, or -1 when
    /// there is none.
    /// </summary>
    private static int IndexOf(Il2CppReferenceArray<Transform> bones, string name)
    {
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] != null && bones[i].name == name)
            {
                return i;
            }
        }

        return -1;
    }

    // ---- shared
    /// <summary>
    /// The inventory camera, through the player's own inventory camera
    /// controller and then by the name the game uses.
    /// </summary>
    internal static Camera? FindInventoryCamera()
    {
        // The controller path needs the player to be in the world.
        PlayerInventory? inventory = LocalPlayer.IsInWorld ? LocalPlayer.Inventory : null;
        InventoryCameraController? controller = inventory != null ? inventory.CameraController : null;
        if (controller != null && controller.Camera != null)
        {
            return controller.Camera;
        }

        // Used when that path yields no camera: the first scene camera named InventoryCamera is
        // returned, or null when there is none.
        return Resources.FindObjectsOfTypeAll<Camera>()
            .FirstOrDefault(camera => camera != null && camera.gameObject.scene.IsValid() && camera.name == "InventoryCamera");
    }

    /// <summary>
    /// Depth-first search below parent, not counting parent itself. Each child is compared, then
    /// its whole subtree is searched before the next sibling, so the first match in that order
    /// wins. Returns null when nothing matches.
    /// </summary>
    private static Transform? FindChild(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name)
            {
                return child;
            }

            Transform? nested = FindChild(child, name);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Joins names from node up to, but not including, root; with root null, the path runs to the
    /// top of the scene. For Mesh under Body under Player with root Player, the result is
    /// Body/Mesh, and a node equal to root gives an empty string.
    /// </summary>
    private static string PathOf(Transform? node, Transform? root)
    {
        List<string> parts = [];
        for (Transform? current = node; current != null && current != root; current = current.parent)
        {
            parts.Add(current.name);
        }

        parts.Reverse();
        return string.Join("/", parts);
    }

    private static string BoneName(Animator animator, HumanBodyBones bone)
    {
        Transform? transform = animator.GetBoneTransform(bone);
        return transform != null ? transform.name : "none";
    }

    /// <summary>
    /// Layer 5 named UI gives "5 UI"; an unnamed layer gives just its number.
    /// </summary>
    private static string LayerName(int layer)
    {
        string name = LayerMask.LayerToName(layer);
        return layer.ToString() + (string.IsNullOrEmpty(name) ? "" : " " + name);
    }

    private static string OnOff(int mask, int layer)
    {
        return (mask & (1 << layer)) != 0 ? "on" : "off";
    }

    /// <summary>
    /// Negative masks print in two's complement, so an all-layers mask of -1 reads 0xFFFFFFFF.
    /// </summary>
    private static string Hex(int value)
    {
        return "0x" + value.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prints up to three decimals in the invariant culture: 1.23456 gives 1.235 and 2 gives 2.
    /// </summary>
    private static string F(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string V(Vector3 value)
    {
        return "(" + F(value.x) + "," + F(value.y) + "," + F(value.z) + ")";
    }

    private static string C(Color value)
    {
        return "(" + F(value.r) + "," + F(value.g) + "," + F(value.b) + "," + F(value.a) + ")";
    }

    /// <summary>
    /// Adapter the menu registry uses to list and run the stage commands. Every call forwards to
    /// the outer class's static methods and state.
    /// </summary>
    private sealed class Provider : IConsoleCommandProvider
    {
        public string Id => ProviderId;

        public string DisplayName => "Preview Stage";

        public string Kind => "command-group";

        public int Priority => 340;

        public string Source => "Dortelio Loader";

        public string Description => "Rendering and player rig facts for the character preview stage, and live light tuning.";

        public bool RequiresAuthorization => false;

        public bool Enabled => true;

        public string ConsolePrefix => "stage";

        /// <summary>
        /// Rebuilt on each call, so descriptions and statuses show the latest _lastDetail,
        /// _lastStatus and whether a stage is open. The test command is offered only while no stage
        /// is open, and light reports READY only while one is.
        /// </summary>
        public IReadOnlyList<CommandSnapshot> GetCommands()
        {
            return
            [
                new CommandSnapshot(ProbeCommandId, "Probe", "Write layers, pipeline, lights, cameras and the local player's renderers and rig to the Loader log and Dortelio/UserData/PreviewStage. " + _lastDetail, _lastStatus, !GameBuild.IsDedicatedServer, false),
                new CommandSnapshot(TestCommandId, "Test render", "Render a throwaway stage with a test cube once and write the image to Dortelio/UserData/PreviewStage. Pass \"red\" to add a red local light with the sun's light layers, or \"sun\" a red directional light, that must not reach the cube, or \"capture\" to copy the local player and write body, face and hands images.", _lastStatus, !GameBuild.IsDedicatedServer && PreviewStage.Current == null, false),
                new CommandSnapshot(LightCommandId, "Light", "Tune the open stage live: ev <EV100>, key, fill and rim <lux at the subject> and ambient <lux>, in any order and any subset. With no arguments it prints the current values. Changes last until the stage closes and touch nothing else.", PreviewStage.Current != null ? "READY" : "CHECK", !GameBuild.IsDedicatedServer, false),
            ];
        }

        /// <summary>
        /// Invocations without arguments pass an empty string, which the probe accepts.
        /// </summary>
        public bool TryInvokeCommand(string commandId, out CommandResultSnapshot result) => TryInvoke(commandId, "", out result);

        /// <summary>
        /// A null invocation or null Arguments passes null; the probe and the test handle it like
        /// an empty argument string.
        /// </summary>
        public bool TryInvokeCommand(string commandId, CommandInvocation? invocation, out CommandResultSnapshot result) => TryInvoke(commandId, invocation?.Arguments, out result);
    }
}
