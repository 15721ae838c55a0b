/*
 * Runs one off-screen HDRP preview stage at a time. The stage is a hidden root object with its own
 * camera, render texture, local volume profile and optional spot-light rig, and it renders frames
 * only on demand into that texture. Creation, edits and teardown happen on the game thread
 * recorded by Initialize. On each loader tick, Update retires the last scheduled frame and
 * advances any build job: addressable or prefab loads, or copies of the live player bound to a
 * skeleton. It then hands queued results to BuildCompleted, applies a debounced resize, eases the
 * orbit camera toward its targets and schedules the next frame. Render pipeline callbacks open a
 * gate only while the stage camera renders: stage renderers are force-hidden otherwise, and scene
 * directional lights are switched off for that camera and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using Endnight.Animation;
using System.Text;
using Sons.Wearable.Race;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>
/// Dispose goes through Close, so disposing from another thread only marks the stage, and the next
/// Tick tears it down.
/// </summary>
public sealed class PreviewStage : IDisposable
{
    private const string RootName = "Dortelio.PreviewStage";

    /// <summary>
    /// Set by Initialize to the id of the calling managed thread. While it is zero every
    /// owner-thread check fails, so no stage can be created and no edit is accepted.
    /// </summary>
    private static int _ownerThread;
    private static bool _initialized;
    /// <summary>
    /// The single open stage. TryCreate refuses while it is set, and Close clears it only if it
    /// still points at the closing object.
    /// </summary>
    private static PreviewStage? _instance;
    /// <summary>
    /// Snapshot for readers that must not touch the stage itself. It is volatile so a reader sees
    /// the latest published reference; Publish writes it and Close sets it to null.
    /// </summary>
    private static volatile PreviewStageSnapshot? _current;

    private readonly string _ownerId;
    private readonly bool _allowTitleScene;
    private readonly string _ownerScene;
    private readonly Color _background;
    /// <summary>
    /// Multiplier applied to every requested pixel size in ClampSize, kept within 0.5 to 1.25.
    /// </summary>
    private readonly float _qualityScale;
    /// <summary>
    /// Upper frame rate for continuous rendering and the minimum spacing between scheduled frames,
    /// 1 to 60 per second.
    /// </summary>
    private readonly int _continuousMaxHz;
    private readonly PreviewLightRig _lightRig;
    private readonly bool _volumeOverridesRequested;

    private GameObject? _root;
    private GameObject? _cameraObject;
    private Camera? _camera;
    /// <summary>
    /// Native pointer of the stage camera. The render callbacks fire for every camera the pipeline
    /// draws, and comparing pointers is how they recognise this one.
    /// </summary>
    private nint _cameraPointer;
    private RenderTexture? _target;

    private int _width;
    private int _height;
    private int _requestedWidth;
    private int _requestedHeight;
    /// <summary>
    /// _dirty asks for another frame. _pending means the camera was enabled for a frame that
    /// UpdateFrame has not yet retired. _rendered is set by AfterCamera once that frame actually
    /// rendered.
    /// </summary>
    private bool _dirty;
    private bool _pending;
    private bool _rendered;
    private bool _disposed;
    private bool _disposeRequested;
    /// <summary>
    /// Time.frameCount stamps: the frame a render was scheduled in, and the frame AfterCamera saw
    /// it finish.
    /// </summary>
    private int _scheduledFrame;
    private int _renderedFrame;
    /// <summary>
    /// Consecutive scheduled frames that never rendered; reaching MissedFrameLimit sets the
    /// "render-missed" status.
    /// </summary>
    private int _missedFrames;
    private float _nextFrameAt;
    private DateTimeOffset? _lastRender;
    /// <summary>
    /// First exception caught inside a render callback. The callbacks cannot close the stage
    /// themselves, so Update closes it on the next tick.
    /// </summary>
    private Exception? _renderFailure;
    private Il2CppSystem.Action<ScriptableRenderContext, Camera>? _beforeCamera;
    private Il2CppSystem.Action<ScriptableRenderContext, Camera>? _afterCamera;
    /// <summary>
    /// Tracks which delegates are attached, so Unsubscribe removes only what was added.
    /// </summary>
    private bool _beginSubscribed;
    private bool _endSubscribed;
    /// <summary>
    /// Starts at -1 so the first Update call always runs.
    /// </summary>
    private int _tickedFrame = -1;
    private string _status = "ready";

    private const float FieldOfView = 30f;
    private const int DefaultWidth = 900;
    private const int DefaultHeight = 1000;
    private const int MinimumSize = 16;
    /// <summary>
    /// A new viewport size within 8 pixels of the current target on both axes is ignored.
    /// </summary>
    private const int ResizeThreshold = 8;
    /// <summary>
    /// Seconds a different size must stay requested before the render texture is replaced.
    /// </summary>
    private const float ResizeDelay = 0.2f;
    private const int MissedFrameLimit = 10;
    /// <summary>
    /// Frames a readback may wait for a rendered frame before it fails.
    /// </summary>
    private const int ReadbackFrameLimit = 240;
    /// <summary>
    /// Fixed EV100 written into the stage's Exposure override; TryTune can change it within 2 to
    /// 16.
    /// </summary>
    private const float StageExposure = 10f;
    /// <summary>
    /// Ambient illuminance in lux for the uniform sky. It is stored divided by pi and read back
    /// multiplied by pi.
    /// </summary>
    private const float StageAmbient = 800f;
    /// <summary>
    /// Rendered frames to let the ambient lighting settle after the sky changes before a readback
    /// is served.
    /// </summary>
    private const int AmbientSettleFrames = 6;
    /// <summary>
    /// High priority so the stage's local volume outranks other volumes where several apply.
    /// </summary>
    private const float VolumePriority = 10000f;

    private VolumeProfile? _profile;
    private Exposure? _stageExposure;
    private GradientSky? _stageSky;
    private int _settleFrames;

    /// <summary>
    /// The one pending PNG readback callback, or null. It is invoked exactly once, with bytes or
    /// with a failure message.
    /// </summary>
    private Action<byte[]?, string?>? _readback;
    private int _readbackDeadline;

    /// <summary>
    /// Unscaled time at which a pending resize is applied; -1 means none is pending.
    /// </summary>
    private float _resizeAt = -1f;
    private string _frameSource = "default";
    private string _litShaderMode = "";
    private string _exposure = "";
    /// <summary>
    /// When true, the next frame that renders logs the camera's effective settings. It starts true,
    /// and tuning sets it again.
    /// </summary>
    private bool _reportSettings = true;

    private const float DefaultYaw = 15f;
    private const float DefaultPitch = 5f;
    private const float DefaultRadius = 1f;
    /// <summary>
    /// Each zoom step multiplies the distance by exp(-0.15), about 0.86. The three time constants
    /// below are in seconds and set how fast orbit, zoom and refocus ease toward their targets.
    /// </summary>
    private const float ZoomRate = 0.15f;
    private const float OrbitTime = 0.08f;
    private const float ZoomTime = 0.15f;
    private const float FocusTime = 0.25f;
    /// <summary>
    /// Gap under which every eased value counts as arrived and the rig snaps to its targets.
    /// </summary>
    private const float SettleGap = 0.001f;
    /// <summary>
    /// Stage-space sizes: the face pivot lift, the face and hand framing radii, and the half-size
    /// of the box each bound bone adds to the content bounds.
    /// </summary>
    private const float FaceLift = 0.03f;
    private const float FaceRadius = 0.17f;
    private const float HandRadius = 0.12f;
    private const float BonePad = 0.12f;
    /// <summary>
    /// Bounds for the pivot lift, as a share of the framing radius on either side.
    /// </summary>
    private const float PivotLiftLimit = 0.3f;

    private const string HeadBone = "Head";
    private const string LeftHandBone = "LeftHand";
    private const string RightHandBone = "RightHand";

    /// <summary>
    /// Each camera value has a current and a target copy. Public calls move only the targets,
    /// StepRig eases the currents toward them, and Snap copies targets over at once.
    /// </summary>
    private float _yaw = DefaultYaw;
    private float _yawTarget = DefaultYaw;
    private float _pitch = DefaultPitch;
    private float _pitchTarget = DefaultPitch;
    private Vector3 _pivot = DefaultPivot;
    private Vector3 _pivotTarget = DefaultPivot;
    private float _radius = DefaultRadius;
    private float _radiusTarget = DefaultRadius;
    /// <summary>
    /// Radius of the whole content bounds, refreshed on every Frame call and used for the far clip
    /// plane.
    /// </summary>
    private float _bodyRadius = DefaultRadius;
    private PreviewFocus _focus;
    private string? _focusBone;
    private float _focusBoneRadius;
    private float _distance;
    private float _distanceTarget;
    /// <summary>
    /// Vertical pivot offset as a share of the framing radius, accumulated by LiftPivot and reset
    /// by Refocus and ResetView.
    /// </summary>
    private float _pivotLift;
    /// <summary>
    /// _settling is true while eased values are still moving. _snapped makes the next StepRig
    /// report a change, so a snapped pose still gets applied.
    /// </summary>
    private bool _settling;
    private bool _snapped;

    private const float LightDistance = 2.5f;
    private const float LightRange = 6f;
    private const float InnerSpotPercent = 60f;
    private const float MinExposure = 2f;
    private const float MaxExposure = 16f;
    private const float MaxLux = 120000f;

    private GameObject? _lights;
    /// <summary>
    /// Rendering-layer mask given to stage renderers and stage lights when the pipeline supports
    /// light layers, so those lights touch only stage content.
    /// </summary>
    private const uint StageRenderingLayers = 128u;
    /// <summary>
    /// Unity layer shared by every stage object; the stage camera culls everything else.
    /// </summary>
    private int _layer;
    private bool _lightLayers;
    /// <summary>
    /// True only between the stage camera's begin and end rendering callbacks.
    /// </summary>
    private bool _gateOpen;

    private const int MaxParts = 64;
    /// <summary>
    /// Maximum parts in one build request, and seconds an addressable load may take.
    /// </summary>
    private const float LoadTimeout = 60f;
    private GameObject? _content;
    private GameObject? _partsRoot;
    private PreviewSkeleton? _skeleton;
    /// <summary>
    /// The one in-flight build; starting another supersedes it.
    /// </summary>
    private BuildJob? _job;
    /// <summary>
    /// Pre-incremented on use, so the first build id is 1.
    /// </summary>
    private long _nextBuildId;

    /// <summary>
    /// Minimum seconds between automatic re-captures started by Sync.
    /// </summary>
    private const float RecaptureInterval = 0.5f;
    /// <summary>
    /// Set by Commit from the committed job. It is only non-null after a TryCaptureLocalPlayer
    /// build, which is what Sync needs.
    /// </summary>
    private PlayerAppearanceCapture? _capture;
    private PreviewCaptureOptions? _captureOptions;
    private float _recaptureAt;

    /// <summary>
    /// Every renderer whose forceRenderingOff the gate toggles; also the static-renderer source of
    /// the content bounds.
    /// </summary>
    private readonly List<Renderer> _renderers = new();
    private readonly List<HDAdditionalLightData> _lightData = new();
    /// <summary>
    /// Directional lights collected when the stage was built, plus test suns. Each enabled one is
    /// switched off while the gate is open.
    /// </summary>
    private readonly List<Light> _directionalLights = new();
    /// <summary>
    /// Lights this stage switched off and must switch back on; lights that were already off are
    /// never added.
    /// </summary>
    private readonly List<Light> _heldLights = new();
    private readonly List<PreviewPart> _parts = new();
    /// <summary>
    /// Build results waiting for FlushCompleted to raise BuildCompleted outside the build code.
    /// </summary>
    private readonly List<PreviewBuildResult> _completed = new();

    /// <summary>
    /// Frame-setting fields forced off for the stage camera. ConfigurePipeline also sets each
    /// field's bit in the override mask.
    /// </summary>
    private static readonly FrameSettingsField[] DisabledEffects =
    {
        FrameSettingsField.AtmosphericScattering,
        FrameSettingsField.Volumetrics,
        FrameSettingsField.VolumetricClouds,
        FrameSettingsField.ReflectionProbe,
        FrameSettingsField.PlanarProbe,
        FrameSettingsField.SSR,
        FrameSettingsField.TransparentSSR,
        FrameSettingsField.SSGI,
        FrameSettingsField.RayTracing,
        FrameSettingsField.CustomPass,
        FrameSettingsField.CustomPostProcess,
        (FrameSettingsField)99,
        FrameSettingsField.MotionVectors,
        FrameSettingsField.ObjectMotionVectors,
        FrameSettingsField.MotionBlur,
        FrameSettingsField.DepthOfField,
        FrameSettingsField.ChromaticAberration,
        FrameSettingsField.LensDistortion,
        FrameSettingsField.PaniniProjection,
        FrameSettingsField.FilmGrain,
        FrameSettingsField.Vignette,
        FrameSettingsField.Bloom,
        (FrameSettingsField)97,
    };

    /// <summary>
    /// Frame-setting fields forced on for the stage camera, set the same way as the disabled ones.
    /// </summary>
    private static readonly FrameSettingsField[] EnabledEffects =
    {
        FrameSettingsField.OpaqueObjects,
        FrameSettingsField.TransparentObjects,
        FrameSettingsField.Postprocess,
        FrameSettingsField.Tonemapping,
        FrameSettingsField.ExposureControl,
        FrameSettingsField.SkyReflection,
    };

    /// <summary>
    /// Root-space pivot used when there is no content to frame.
    /// </summary>
    private static readonly Vector3 DefaultPivot = new(0f, 0.9f, 0f);
    private static readonly Vector3 TestLightOffset = new(0.6f, 0.3f, 0.6f);

    /// <summary>
    /// Key, fill and rim spots: name, azimuth, elevation, cone angle, lux at the subject, colour,
    /// shadows. Only the key casts shadows. _lightData is filled in this order, and RigIndex and
    /// DescribeLights depend on it.
    /// </summary>
    private static readonly LightSpec[] NeutralRig =
    {
        new("Key", 40f, 35f, 70f, 4000f, new Color(1f, 0.96f, 0.9f), true),
        new("Fill", -55f, 10f, 90f, 1600f, new Color(0.95f, 0.97f, 1f), false),
        new("Rim", 160f, 40f, 60f, 2000f, new Color(0.9f, 0.95f, 1f), false),
    };

    /// <summary>
    /// World position of the stage root. Pivots, bounds and bone points are all expressed relative
    /// to the root.
    /// </summary>
    internal static readonly Vector3 StageOrigin = new(-3500f, 300f, -3500f);

    /// <summary>
    /// Layers tried in this order by ChooseLayer.
    /// </summary>
    private static readonly string[] LayerCandidates = { "HUD", "Inventory" };

    /// <summary>
    /// Safe to call repeatedly. It must run on the game thread before TryCreate, because it records
    /// the thread every later call is checked against.
    /// </summary>
    internal static void Initialize()
    {
        if (_initialized)
        {
            return;
        }
        _initialized = true;
        _ownerThread = Environment.CurrentManagedThreadId;
        // World exit and scene unload can close the open stage through these handlers.
        GameRuntime.WorldChanged += OnWorldChanged;
        GameRuntime.SceneChanged += OnSceneChanged;
    }

    private PreviewStage(PreviewStageOptions options)
    {
        // TryCreate has already rejected a null or blank owner ID before this constructor runs.
        _ownerId = options.OwnerId.Trim();
        _allowTitleScene = options.AllowTitleScene;
        // Only this scene's unload closes the stage; see OnSceneChanged.
        _ownerScene = SceneManager.GetActiveScene().name;
        _background = options.Background;
        // A NaN or infinite scale falls back to 1 before clamping; 2 becomes 1.25 and 0.1 becomes
        // 0.5.
        _qualityScale = Mathf.Clamp(
            float.IsFinite(options.QualityScale) ? options.QualityScale : 1f,
            0.5f, 1.25f);
        // For example, 0 becomes 1 and 120 becomes 60.
        _continuousMaxHz = Math.Clamp(options.ContinuousMaxHz, 1, 60);
        // A missing rig gives the enum's default value.
        _lightRig = options.LightRig.GetValueOrDefault();
        _volumeOverridesRequested = options.VolumeOverrides;
    }

    public static PreviewStageSnapshot? Current => _current;

    public string OwnerId => _ownerId;

    /// <summary>
    /// Turns false as soon as a close is requested, even before the next tick tears the stage down.
    /// </summary>
    public bool IsAlive => !_disposed && !_disposeRequested && Live(_root);

    /// <summary>
    /// The render texture is replaced on every applied resize, so holders should follow
    /// TextureChanged.
    /// </summary>
    public Texture? Texture => _disposed ? null : _target;

    /// <summary>
    /// Raised by SwapTarget only when a previous texture existed, meaning on resizes and not for
    /// the first target.
    /// </summary>
    public event Action<Texture?>? TextureChanged;

    /// <summary>
    /// Raised from FlushCompleted inside Update, once for each queued result.
    /// </summary>
    public event Action<PreviewBuildResult>? BuildCompleted;

    /// <summary>
    /// Checks run in this order and the first failure sets status: owner thread, owner ID,
    /// dedicated server, an already open stage, world requirement, HDRP active.
    /// </summary>
    public static bool TryCreate(PreviewStageOptions? options, out PreviewStage? stage, out string status)
    {
        stage = null;
        if (!OnOwnerThread(out status))
        {
            return false;
        }
        if (options == null || string.IsNullOrWhiteSpace(options.OwnerId))
        {
            status = "A preview stage needs an owner ID.";
            return false;
        }
        if (GameBuild.IsDedicatedServer)
        {
            status = "A dedicated server has no renderer for a preview stage.";
            return false;
        }
        if (_instance != null)
        {
            status = "A preview stage is already open for " + _instance._ownerId + ".";
            return false;
        }
        if (!options.AllowTitleScene && !GameRuntime.IsInWorld)
        {
            status = "This preview stage is available in the world only.";
            return false;
        }
        // TryCast yields null unless the active pipeline is HDRP.
        if (RenderPipelineManager.currentPipeline?.TryCast<HDRenderPipeline>() == null)
        {
            status = "HDRP is not active.";
            return false;
        }

        // Build can throw partway through. The catch then tears down whatever part of the stage
        // already exists.
        PreviewStage candidate = new(options);
        try
        {
            candidate.Build();
        }
        catch (Exception error)
        {
            // Marked disposed before Release so render callbacks that were already attached ignore
            // it.
            candidate._disposed = true;
            candidate.Release();
            status = "The preview stage could not be created: " + error.Message;
            RuntimeEntryPoint.LogSource?.LogWarning(status);
            return false;
        }
        // Registered before Publish, because Publish writes a snapshot only for the registered
        // instance.
        _instance = candidate;
        candidate.Publish();
        stage = candidate;
        // Either "ready" or the volume-overrides flag set in Build.
        status = candidate._status;
        RuntimeEntryPoint.LogSource?.LogInfo(
            "Preview stage opened for " + candidate._ownerId
            + " · layer " + LayerMask.LayerToName(candidate._layer)
            + " · light layers " + (candidate._lightLayers ? "on" : "off")
            + " · frame settings " + candidate._frameSource + " · "
            + candidate.DescribeDirectionalLights() + ".");
        return true;
    }

    /// <summary>
    /// PreviewStageSnapshot.Create gets the literal "base" as one of its arguments.
    /// </summary>
    public PreviewStageSnapshot Snapshot()
    {
        return PreviewStageSnapshot.Create(
            _ownerId,
            IsAlive,
            _visible,
            _width,
            _height,
            "base",
            _lightLayers,
            _layer,
            _frameSource,
            _litShaderMode,
            _exposure,
            _parts.Count,
            _lastRender,
            _status);
    }

    /// <summary>
    /// Asks for a redraw on the next schedule; ignored off the game thread or after a close
    /// request.
    /// </summary>
    public void MarkDirty()
    {
        if (Usable())
        {
            _dirty = true;
        }
    }

    /// <summary>
    /// Setting Continuous keeps ScheduleFrame producing frames at up to _continuousMaxHz without
    /// MarkDirty. Any change requests a frame.
    /// </summary>
    public PreviewRenderMode RenderMode
    {
        get => _renderMode;
        set
        {
            if (!Usable() || _renderMode == value)
            {
                return;
            }
            _renderMode = value;
            _dirty = true;
        }
    }

    private PreviewRenderMode _renderMode;
    private bool _visible = true;

    /// <summary>
    /// A hidden stage schedules no frames. Changes are published so snapshot readers see them.
    /// </summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            if (!Usable() || _visible == value)
            {
                return;
            }
            _visible = value;
            _dirty = true;
            Publish();
        }
    }

    public void Dispose() => Close("disposed");

    /// <summary>
    /// Loader entry point, called every frame; does nothing while no stage is open.
    /// </summary>
    internal static void Tick() => _instance?.Update();

    internal static void Shutdown() => _instance?.Close("loader shutdown");

    /// <summary>
    /// Shows a half-size cube with the given material at the default pivot, tracked like any stage
    /// renderer so it follows the gate and joins the content bounds.
    /// </summary>
    internal bool TryShowDebugCube(Material material, out string status)
    {
        if (!Usable(out status))
        {
            return false;
        }
        if (!Live(material))
        {
            status = "The debug cube needs a native material.";
            return false;
        }
        try
        {
            // the primitive is only a source of a mesh
            GameObject source = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh mesh;
            // The finally destroys the primitive immediately, even when reading its mesh fails, so
            // no stray cube is left in the scene.
            try { mesh = source.GetComponent<MeshFilter>().sharedMesh; }
            finally { UnityEngine.Object.DestroyImmediate(source); }
            GameObject cube = new("Debug cube");
            cube.transform.SetParent(_root!.transform, false);
            cube.transform.localPosition = DefaultPivot;
            cube.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
            cube.transform.localScale = Vector3.one * 0.5f;
            cube.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = cube.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Puts the cube on the stage layer, hides it until the gate opens, and adds it to
            // _renderers.
            PrepareRenderer(renderer);
            // Reframes so the cube counts in the content bounds.
            RefreshFocus();
        }
        catch (Exception error)
        {
            status = "The debug cube could not be created: " + error.Message;
            return false;
        }
        status = "";
        return true;
    }

    /// <summary>
    /// The order matters. The root stays inactive while it is assembled, and ChooseIsolation runs
    /// first because later steps need the chosen layer and the light-layer flag.
    /// </summary>
    private void Build()
    {
        // Hidden from the hierarchy and not saved with scenes.
        _root = new GameObject(RootName) { hideFlags = HideFlags.HideAndDontSave };
        _root.SetActive(false);
        if (_allowTitleScene)
        {
            // title preview has no guaranteed live scene
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        _root.transform.SetPositionAndRotation(StageOrigin, Quaternion.identity);
        // Sets _layer and _lightLayers and collects the scene's directional lights.
        // ConfigurePipeline and ConfigureRenderer rely on all three.
        ChooseIsolation();
        _root.layer = _layer;
        CreateContent();
        CreateCamera();
        // With any other rig _lightData stays empty, so TryTune rejects the light names and
        // accepts only ev and ambient.
        if (_lightRig == PreviewLightRig.Neutral)
        {
            CreateLights();
        }
        // Only recorded in the status; no other override is applied for it.
        if (_volumeOverridesRequested)
        {
            _status = "volume-overrides-unavailable";
        }
        // The owner thread and the not-yet-disposed state let Usable pass here, so the rig snaps
        // to the body framing before the first frame.
        SetFocus(PreviewFocus.Body, instant: true);
        // Places the camera and lights before the root becomes active.
        ApplyRig();
        _root.SetActive(true);
        _dirty = true;
    }

    private void Update()
    {
        // never more than once a frame even if several hooks drive the stage
        if (_disposed || Time.frameCount == _tickedFrame)
        {
            return;
        }
        _tickedFrame = Time.frameCount;
        // Completes a dispose that was requested from another thread.
        if (_disposeRequested)
        {
            Close("disposed");
            return;
        }
        if (_renderFailure != null)
        {
            Close("render callback failed: " + _renderFailure.Message);
            return;
        }
        // Closes the stage when one of these objects was destroyed by something outside the stage.
        if (!Live(_root) || !Live(_camera) || !Live(_target))
        {
            Close("its root, camera or texture was destroyed");
            return;
        }
        try
        {
            // UpdateFrame can complete a readback whose handler disposes the stage, hence the
            // check right after it.
            UpdateFrame();
            if (_disposed)
            {
                return;
            }
            // FlushCompleted raises BuildCompleted, whose handlers may also close the stage.
            UpdateBuild();
            FlushCompleted();
            if (_disposed)
            {
                return;
            }
            // Resizes are applied after builds, so a swap never happens while a frame is pending.
            UpdateTarget();
            // StepRig returns true when the eased pose moved or was just snapped; only then are
            // the camera and lights moved.
            if (StepRig(Time.unscaledDeltaTime))
            {
                ApplyRig();
                _dirty = true;
            }
            // Runs last so it sees every dirty flag set during this tick.
            ScheduleFrame();
        }
        catch (Exception error)
        {
            Close("update failed: " + error.Message);
        }
    }

    /// <summary>
    /// A resize waits until its delay has passed and no frame is pending, so a scheduled frame
    /// keeps its target.
    /// </summary>
    private void UpdateTarget()
    {
        if (_resizeAt < 0f || _pending || Time.unscaledTime < _resizeAt)
        {
            return;
        }
        _resizeAt = -1f;
        SwapTarget(_requestedWidth, _requestedHeight);
        // Framing distances depend on the aspect ratio, so the new size refreshes the focus before
        // the snapshot is published.
        RefreshFocus();
        Publish();
    }

    /// <summary>
    /// Safe to call more than once. On the owner thread it releases everything, unregisters the
    /// instance and clears the published snapshot, then fails any waiting readback.
    /// </summary>
    private void Close(string reason)
    {
        if (_disposed)
        {
            return;
        }
        // A thread other than the owner thread may only mark the stage; the next tick on the game
        // thread does the work.
        if (_ownerThread == 0 || Environment.CurrentManagedThreadId != _ownerThread)
        {
            // off the game thread the stage is only marked; the next tick closes it,
            // and the warning is logged once
            if (_disposeRequested)
            {
                return;
            }
            _disposeRequested = true;
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Preview stage for " + _ownerId
                + " was disposed off the game thread; it closes on the next"
                + " Loader tick.");
            return;
        }
        // Set first, so calls made from the logging or from readback handlers return at once.
        _disposed = true;
        _status = "closed: " + reason;
        string? failure = Release();
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
        _current = null;
        // Taken after disposal, so it reports IsAlive as false together with the "closed" status.
        PreviewStageSnapshot closed = Snapshot();
        if (failure == null)
        {
            RuntimeEntryPoint.LogSource?.LogInfo(
                "Preview stage for " + _ownerId + " closed (" + reason + ").");
        }
        else
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Preview stage for " + _ownerId + " closed (" + reason + ") with cleanup errors: "
                + failure);
        }
        if (_readback != null)
        {
            // a waiting readback fails with the reason the stage closed
            CompleteReadback("the stage closed (" + closed.Status + ")");
        }
    }

    // the first non-null error is remembered, but every step still runs
    private string? Release()
    {
        // Guard runs each step in its own try block and keeps only the first message, so one
        // failing step never skips the rest.
        string? failure = null;
        void Guard(Action action)
        {
            try { action(); }
            catch (Exception error) { failure ??= error.Message; }
        }
        Guard(Unsubscribe);
        Guard(ReleaseHeldLights);
        // The camera stops rendering into the texture before the root and the texture are
        // destroyed.
        if (Live(_camera))
        {
            Guard(() => _camera!.enabled = false);
            Guard(() => _camera!.targetTexture = null!);
        }
        if (Live(_root))
        {
            // Object.Destroy is deferred to the end of the frame; the references are nulled below
            // right away.
            Guard(() => UnityEngine.Object.Destroy(_root));
        }
        // The volume profile and its components are not children of the root, so they are
        // destroyed separately.
        Guard(ReleaseVolume);
        string? content = null;
        // ReleaseContent reports its own first failure; that message counts only if no earlier
        // step failed.
        Guard(() => content = ReleaseContent());
        failure ??= content;
        if (Live(_target))
        {
            Guard(() => _target!.Release());
            Guard(() => UnityEngine.Object.Destroy(_target));
        }
        // Every cached reference is cleared, so later Live checks fail and the callbacks find
        // nothing to touch.
        _renderers.Clear();
        _lightData.Clear();
        _directionalLights.Clear();
        _root = null;
        _cameraObject = null;
        _camera = null;
        _cameraPointer = nint.Zero;
        _lights = null;
        _target = null;
        _pending = false;
        return failure;
    }

    /// <summary>
    /// Each flag is cleared before its removal is tried, so a failed removal is not tried again.
    /// Both removals are always tried, and the first error is rethrown for Release's guard.
    /// </summary>
    private void Unsubscribe()
    {
        Exception? failure = null;
        if (_beginSubscribed)
        {
            _beginSubscribed = false;
            try { RenderPipelineManager.beginCameraRendering -= _beforeCamera; }
            catch (Exception error) { failure = error; }
        }
        if (_endSubscribed)
        {
            _endSubscribed = false;
            try { RenderPipelineManager.endCameraRendering -= _afterCamera; }
            catch (Exception error) { failure ??= error; }
        }
        if (failure != null)
        {
            throw failure;
        }
    }

    /// <summary>
    /// Only the registered, undisposed instance may replace the published snapshot.
    /// </summary>
    private void Publish()
    {
        if (ReferenceEquals(_instance, this) && !_disposed)
        {
            _current = Snapshot();
        }
    }

    private bool Usable() => Usable(out _);

    /// <summary>
    /// Fails off the owner thread and after a close or a close request; status explains which.
    /// </summary>
    private bool Usable(out string status)
    {
        if (!OnOwnerThread(out status))
        {
            return false;
        }
        if (_disposed || _disposeRequested)
        {
            status = "The preview stage is closed.";
            return false;
        }
        return true;
    }

    private static bool OnOwnerThread(out string status)
    {
        // A zero owner thread means Initialize never ran, and that is treated like a foreign
        // thread.
        if (_ownerThread == 0 || Environment.CurrentManagedThreadId != _ownerThread)
        {
            status = "The preview stage runs on the game thread only.";
            return false;
        }
        status = "";
        return true;
    }

    /// <summary>
    /// Leaving the world closes a world-only stage; a stage that allows the title scene survives.
    /// </summary>
    private static void OnWorldChanged(WorldEvent world)
    {
        PreviewStage? stage = _instance;
        if (stage != null && !stage._allowTitleScene && !world.IsInWorld)
        {
            stage.Close("world exited");
        }
    }

    // only the scene the stage was opened in ends it when it unloads
    private static void OnSceneChanged(SceneEvent scene)
    {
        PreviewStage? stage = _instance;
        if (stage != null
            && string.Equals(scene.Phase, "Unloaded", StringComparison.OrdinalIgnoreCase)
            && string.Equals(scene.SceneName, stage._ownerScene, StringComparison.OrdinalIgnoreCase))
        {
            stage.Close(scene.SceneName + " unloaded");
        }
    }

    /// <summary>
    /// Debounced resize. At scale 1 with a 900x1000 target, 905x995 is within 8 pixels and is
    /// ignored, which also cancels any pending resize. 600x800 is recorded and applied 0.2 s later
    /// by UpdateTarget.
    /// </summary>
    public void SetViewportPixels(int width, int height)
    {
        if (!Usable() || width <= 0 || height <= 0)
        {
            return;
        }
        ClampSize(width, height, out int clampedWidth, out int clampedHeight);
        if (Math.Abs(clampedWidth - _width) <= ResizeThreshold
            && Math.Abs(clampedHeight - _height) <= ResizeThreshold)
        {
            _resizeAt = -1f;
            return;
        }
        // Repeating the size already pending keeps its original deadline instead of pushing it
        // back.
        if (_resizeAt >= 0f && clampedWidth == _requestedWidth && clampedHeight == _requestedHeight)
        {
            return;
        }
        _requestedWidth = clampedWidth;
        _requestedHeight = clampedHeight;
        _resizeAt = Time.unscaledTime + ResizeDelay;
    }

    /// <summary>
    /// Only one readback may wait. Failures are reported synchronously; otherwise the callback runs
    /// from Update once a frame renders, or after 240 frames without one.
    /// </summary>
    internal void RequestReadback(Action<byte[]?, string?> completed)
    {
        if (!Usable(out string status))
        {
            completed(null, status);
            return;
        }
        if (_readback != null)
        {
            completed(null, "A readback is already waiting for a frame.");
            return;
        }
        _readback = completed;
        _readbackDeadline = Time.frameCount + ReadbackFrameLimit;
        // Forces a frame even when nothing else changed.
        _dirty = true;
    }

    /// <summary>
    /// The camera starts disabled and renders only the stage layer. ScheduleFrame enables it for
    /// exactly one frame at a time.
    /// </summary>
    private void CreateCamera()
    {
        _cameraObject = new GameObject("Camera") { layer = _layer };
        _cameraObject.transform.SetParent(_root!.transform, false);
        _camera = _cameraObject.AddComponent<Camera>();
        _cameraPointer = _camera.Pointer;
        _camera.enabled = false;
        _camera.orthographic = false;
        _camera.fieldOfView = FieldOfView;
        _camera.depth = -20f;
        // Only stage-layer objects are drawn, so the rest of the world never shows up in the
        // preview.
        _camera.cullingMask = 1 << _layer;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = _background;
        _camera.allowHDR = false;
        _camera.allowMSAA = false;
        _camera.allowDynamicResolution = false;
        _camera.useOcclusionCulling = false;
        _camera.stereoTargetEye = StereoTargetEyeMask.None;

        // An existing HD camera component is reused; otherwise one is added.
        HDAdditionalCameraData data = _cameraObject.GetComponent<HDAdditionalCameraData>();
        if (data == null)
        {
            data = _cameraObject.AddComponent<HDAdditionalCameraData>();
        }
        ConfigurePipeline(data);
        // Runs after ConfigurePipeline has added the stage layer to the camera's volume mask.
        CreateVolume();

        // On a 1920x1080 screen at scale 1, fit is min(1, 1920/900, 1080/1000) = 1, giving
        // 900x1000.
        ClampSize(DefaultWidth, DefaultHeight, out int width, out int height);
        SwapTarget(width, height);

        // The delegates are kept in fields because removing them later needs the same instances.
        _beforeCamera = new Action<ScriptableRenderContext, Camera>(BeforeCamera);
        _afterCamera = new Action<ScriptableRenderContext, Camera>(AfterCamera);
        // Each flag is set before its subscription, so Release still tries the removal if Build
        // fails later.
        _beginSubscribed = true;
        RenderPipelineManager.beginCameraRendering += _beforeCamera;
        // the gate closes on the stage camera's frame end
        _endSubscribed = true;
        RenderPipelineManager.endCameraRendering += _afterCamera;
    }

    /// <summary>
    /// Starts from the frame settings of a suitable game camera, then forces the stage's own on/off
    /// fields on top.
    /// </summary>
    private void ConfigurePipeline(HDAdditionalCameraData data)
    {
        data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        data.backgroundColorHDR = _background;
        data.clearDepth = true;
        data.antialiasing = HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing;
        data.probeLayerMask = 0;
        // Volumes are evaluated at the stage root, where the stage's local volume box sits,
        // instead of at the camera's position.
        data.volumeAnchorOverride = _root!.transform;
        // HDRP keeps this camera's history buffers between the stage's sparse frames.
        data.hasPersistentHistory = true;
        data.allowDynamicResolution = false;
        data.allowDeepLearningSuperSampling = false;

        HDAdditionalCameraData? source = FindFrameSource();
        // The source camera's volume layers plus the stage layer, so the stage volume is seen
        // together with the game's volumes.
        data.volumeLayerMask = (source != null ? source.volumeLayerMask.value : 0)
            | 1 << _layer;
        if (source != null && source.customRenderingSettings)
        {
            data.m_RenderingPathCustomFrameSettings = source.m_RenderingPathCustomFrameSettings;
            data.renderingPathCustomFrameSettingsOverrideMask =
                source.renderingPathCustomFrameSettingsOverrideMask;
        }
        else
        {
            if (source != null)
            {
                // Records that a source camera was found but had no custom frame settings.
                _frameSource += " (asset defaults)";
            }
            data.m_RenderingPathCustomFrameSettings = FrameSettings.NewDefaultCamera();
            data.renderingPathCustomFrameSettingsOverrideMask = new FrameSettingsOverrideMask();
        }

        FrameSettings frame = data.m_RenderingPathCustomFrameSettings;
        FrameSettingsOverrideMask mask = data.renderingPathCustomFrameSettingsOverrideMask;
        // Each forced field is both set in the frame settings and flagged in the override mask;
        // HDRP uses only the fields whose mask bit is set.
        foreach (FrameSettingsField field in DisabledEffects)
        {
            frame.SetEnabled(field, false);
            mask.mask[(uint)field] = true;
        }
        foreach (FrameSettingsField field in EnabledEffects)
        {
            frame.SetEnabled(field, true);
            mask.mask[(uint)field] = true;
        }
        if (_lightLayers)
        {
            frame.SetEnabled(FrameSettingsField.LightLayers, true);
            mask.mask[(uint)FrameSettingsField.LightLayers] = true;
        }
        // The edited copies are written back, and custom rendering is enabled so they take effect.
        data.m_RenderingPathCustomFrameSettings = frame;
        data.renderingPathCustomFrameSettingsOverrideMask = mask;
        data.customRenderingSettings = true;
    }

    // the inventory camera's settings first, then the main camera's
    private HDAdditionalCameraData? FindFrameSource()
    {
        Camera? inventory = null;
        // A failing inventory-camera probe is swallowed so the main camera can still be tried.
        try { inventory = PreviewStageProbe.FindInventoryCamera(); }
        catch { }
        HDAdditionalCameraData? data = inventory != null
            ? inventory.GetComponent<HDAdditionalCameraData>() : null;
        if (data != null)
        {
            _frameSource = "inventory-camera";
            return data;
        }
        Camera? main = Camera.main;
        data = main != null ? main.GetComponent<HDAdditionalCameraData>() : null;
        _frameSource = data != null ? "main-camera" : "default";
        return data;
    }

    /// <summary>
    /// Builds a local volume at the root. Its profile fixes the exposure, uses neutral tonemapping
    /// and lights the stage with a uniform white gradient sky.
    /// </summary>
    private void CreateVolume()
    {
        GameObject volume = new("Volume") { layer = _layer };
        volume.transform.SetParent(_root!.transform, false);
        // The unit trigger box defines where the local volume applies; with the volume anchor at
        // the root it always covers the evaluation point.
        BoxCollider collider = volume.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = Vector3.one;
        // In-memory profile, hidden and unsaved, destroyed by ReleaseVolume.
        _profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _profile!.name = "Dortelio preview stage";
        _profile.hideFlags = HideFlags.HideAndDontSave;
        _stageExposure = _profile.Add<Exposure>(false);
        _stageExposure!.active = true;
        _stageExposure.mode.Override(ExposureMode.Fixed);
        _stageExposure.fixedExposure.Override(StageExposure);
        _stageExposure.compensation.Override(0f);
        ColorAdjustments postExposure = _profile.Add<ColorAdjustments>(false);
        postExposure.active = true;
        postExposure.postExposure.Override(0f);
        Tonemapping tonemap = _profile.Add<Tonemapping>(false);
        tonemap.active = true;
        tonemap.mode.Override(TonemappingMode.Neutral);
        VisualEnvironment environment = _profile.Add<VisualEnvironment>(false);
        environment.active = true;
        environment.skyType.Override((int)SkyType.Gradient);
        environment.cloudType.Override(0);
        environment.skyAmbientMode.Override(SkyAmbientMode.Dynamic);
        // a uniform white sky is the stage's ambient light
        _stageSky = _profile.Add<GradientSky>(false);
        _stageSky.active = true;
        _stageSky.top.Override(Color.white);
        _stageSky.middle.Override(Color.white);
        _stageSky.bottom.Override(Color.white);
        _stageSky.skyIntensityMode.Override(SkyIntensityMode.Multiplier);
        // The ambient lux is divided by pi here and multiplied by pi in DescribeLights, so tuning
        // reads and writes the same figure: 800 lux becomes 254.65.
        _stageSky.multiplier.Override(StageAmbient / Mathf.PI);
        IndirectLightingController gi = _profile.Add<IndirectLightingController>(false);
        gi.active = true;
        gi.indirectDiffuseLightingMultiplier.Override(1f);
        gi.reflectionLightingMultiplier.Override(1f);
        // After a new sky the next frames re-render before a readback is allowed; see UpdateFrame.
        _settleFrames = AmbientSettleFrames;
        Volume local = volume.AddComponent<Volume>();
        // Local rather than global, so it applies only where the root-anchored evaluation lands.
        local.isGlobal = false;
        local.priority = VolumePriority;
        local.weight = 1f;
        local.blendDistance = 0f;
        local.sharedProfile = _profile;
    }

    /// <summary>
    /// The fields are cleared first so nothing uses a half-destroyed profile. Each component added
    /// to the profile is destroyed before the profile itself.
    /// </summary>
    private void ReleaseVolume()
    {
        VolumeProfile? profile = _profile;
        _profile = null;
        _stageExposure = null;
        _stageSky = null;
        if (!Live(profile))
        {
            return;
        }
        Il2CppSystem.Collections.Generic.List<VolumeComponent> components = profile!.components;
        for (int i = 0; i < components.Count; i++)
        {
            if (Live(components[i]))
            {
                UnityEngine.Object.Destroy(components[i]);
            }
        }
        components.Clear();
        UnityEngine.Object.Destroy(profile);
    }

    /// <summary>
    /// Called from AfterCamera after the first render and after tuning. It reads HDRP's resolved
    /// frame settings and volume stack for the camera and logs them; any error turns every value
    /// into "unknown".
    /// </summary>
    private void ReadEffectiveSettings(Camera camera)
    {
        string subsurface;
        string tonemapping;
        try
        {
            HDCamera hdCamera = HDCamera.GetOrCreate(camera, 0);
            FrameSettings frame = hdCamera.frameSettings;
            _litShaderMode = frame.litShaderMode == LitShaderMode.Deferred ? "deferred" : "forward";
            subsurface = frame.IsEnabled(FrameSettingsField.SubsurfaceScattering) ? "on" : "off";
            Tonemapping? tonemap = hdCamera.volumeStack.GetComponent<Tonemapping>();
            tonemapping = !frame.IsEnabled(FrameSettingsField.Tonemapping)
                ? "off"
                : tonemap != null ? tonemap.mode.value.ToString().ToLowerInvariant() : "unknown";
            Exposure? exposure = hdCamera.volumeStack.GetComponent<Exposure>();
            if (!frame.IsEnabled(FrameSettingsField.ExposureControl))
            {
                _exposure = "off";
            }
            else if (exposure == null)
            {
                _exposure = "unknown";
            }
            else if (exposure.mode.value != ExposureMode.Fixed)
            {
                _exposure = exposure.mode.value.ToString().ToLowerInvariant();
            }
            else
            {
                // For example, a fixed exposure of 10 logs as "fixed 10 EV".
                _exposure = "fixed "
                    + exposure.fixedExposure.value.ToString("0.###", CultureInfo.InvariantCulture) + " EV";
            }
        }
        catch (Exception error)
        {
            _litShaderMode = "unknown";
            _exposure = "unknown";
            tonemapping = "unknown";
            subsurface = "unknown (" + error.Message + ")";
        }
        RuntimeEntryPoint.LogSource?.LogInfo(
            "Preview stage for " + _ownerId + " renders " + _litShaderMode
            + " · exposure " + _exposure + " · tonemapping " + tonemapping
            + " · subsurface " + subsurface + ".");
    }

    /// <summary>
    /// Scales the request, then shrinks it to fit the screen while keeping its aspect. For 900x1000
    /// at scale 1.25 on a 1280x720 screen: 1125x1250, fit = min(1, 1.138, 0.576) = 0.576, giving
    /// 648x720. Neither side ever falls below 16.
    /// </summary>
    private void ClampSize(int width, int height, out int clampedWidth, out int clampedHeight)
    {
        float scaledWidth = width * _qualityScale;
        float scaledHeight = height * _qualityScale;
        float fit = Mathf.Min(
            1f,
            Mathf.Min(Mathf.Max(Screen.width, MinimumSize) / scaledWidth,
                Mathf.Max(Screen.height, MinimumSize) / scaledHeight));
        clampedWidth = Math.Max(MinimumSize, Mathf.RoundToInt(scaledWidth * fit));
        clampedHeight = Math.Max(MinimumSize, Mathf.RoundToInt(scaledHeight * fit));
    }

    /// <summary>
    /// The new texture is created before the old one is released, so the camera always has a
    /// target. If creation fails, the replacement is destroyed and the old target stays in use.
    /// </summary>
    private void SwapTarget(int width, int height)
    {
        RenderTexture replacement = new(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "Dortelio preview stage",
            antiAliasing = 1,
            useMipMap = false,
            autoGenerateMips = false
        };
        if (!replacement.Create())
        {
            UnityEngine.Object.Destroy(replacement);
            throw new InvalidOperationException("The preview stage render target could not be created.");
        }
        RenderTexture? old = _target;
        _camera!.targetTexture = replacement;
        // ResetAspect makes the camera take its aspect from the new texture.
        _camera.ResetAspect();
        _target = replacement;
        _width = width;
        _height = height;
        _dirty = true;
        if (Live(old))
        {
            old!.Release();
            UnityEngine.Object.Destroy(old);
        }
        // The first target raises no TextureChanged event; only later swaps do.
        if (old == null)
        {
            return;
        }
        try
        {
            // A failing handler is logged and does not stop the update.
            TextureChanged?.Invoke(replacement);
        }
        catch (Exception error)
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Preview stage TextureChanged handler failed: " + error.Message);
        }
    }

    /// <summary>
    /// Retires the frame ScheduleFrame started. It handles a frame that never rendered, advances
    /// the ambient settle count, and serves a waiting readback only from a settled, finished frame.
    /// </summary>
    private void UpdateFrame()
    {
        // With no frame pending, this is the only place a waiting readback can time out.
        if (!_pending)
        {
            if (_readback != null && Time.frameCount > _readbackDeadline)
            {
                CompleteReadback("no frame was rendered (is the game window focused?)");
            }
            return;
        }
        // Still the scheduling frame; the render happens later in this same frame.
        if (Time.frameCount <= _scheduledFrame)
        {
            return;
        }
        // exactly one frame per schedule
        _camera!.enabled = false;
        // The camera was enabled but nothing rendered. The frame is requested again and counted,
        // and the status changes once, exactly at the tenth miss in a row.
        if (!_rendered)
        {
            _pending = false;
            _dirty = true;
            if (++_missedFrames == MissedFrameLimit)
            {
                _status = "render-missed";
                Publish();
            }
            return;
        }
        // Waits until a frame after the render, so a readback reads a finished frame.
        if (Time.frameCount <= _renderedFrame)
        {
            return;
        }
        _pending = false;
        _rendered = false;
        // A rendered frame clears the "render-missed" status.
        if (_missedFrames >= MissedFrameLimit)
        {
            _status = "ready";
        }
        _missedFrames = 0;
        Publish();
        // The countdown decrements once per rendered frame and requests another frame until it
        // hits zero. Starting from 6, the sixth rendered frame serves the readback.
        if (_settleFrames > 0 && --_settleFrames > 0)
        {
            _dirty = true;
            return;
        }
        if (_readback != null)
        {
            CompleteReadback(null);
        }
    }

    /// <summary>
    /// Enables the camera for one frame when something asks for it. The rate limit is skipped while
    /// the ambient settles, so settle frames follow each other without gaps.
    /// </summary>
    private void ScheduleFrame()
    {
        if (_pending || !_visible || !Application.isFocused)
        {
            return;
        }
        float now = Time.unscaledTime;
        // Nothing is rendered unless the stage is dirty, a readback waits, or the mode is
        // continuous. At 30 Hz the next frame can come 1/30 s later.
        if (!(_dirty || _readback != null || _renderMode == PreviewRenderMode.Continuous)
            || (now < _nextFrameAt && _settleFrames == 0))
        {
            return;
        }
        _nextFrameAt = now + (1f / _continuousMaxHz);
        _dirty = false;
        _rendered = false;
        _pending = true;
        // Stamped so UpdateFrame does not retire the frame before it has had a chance to render.
        _scheduledFrame = Time.frameCount;
        _camera!.enabled = true;
    }

    /// <summary>
    /// Runs for every camera the pipeline renders; only the stage camera passes the pointer check.
    /// </summary>
    private void AfterCamera(ScriptableRenderContext context, Camera camera)
    {
        if (_disposed || Environment.CurrentManagedThreadId != _ownerThread)
        {
            return;
        }
        try
        {
            if (camera == null || camera.Pointer != _cameraPointer)
            {
                return;
            }
            // Closing the gate hides stage renderers again and restores held lights before any
            // later camera draws.
            SetGate(false);
            _camera!.enabled = false;
            // A render that was not scheduled is not counted as the pending frame.
            if (!_pending)
            {
                return;
            }
            _rendered = true;
            _renderedFrame = Time.frameCount;
            _lastRender = DateTimeOffset.UtcNow;
            if (_reportSettings)
            {
                _reportSettings = false;
                ReadEffectiveSettings(camera);
            }
        }
        catch (Exception error)
        {
            // Only the first error is kept; Update closes the stage on the next tick.
            _renderFailure ??= error;
            try
            {
                if (Live(_camera))
                {
                    _camera!.enabled = false;
                }
            }
            catch
            {
                // closing already follows
            }
        }
    }

    /// <summary>
    /// The field is cleared before the handler runs, so the handler may request another readback.
    /// </summary>
    private void CompleteReadback(string? failure)
    {
        Action<byte[]?, string?>? completed = _readback;
        _readback = null;
        byte[]? png = null;
        if (failure == null)
        {
            // An error while reading or encoding becomes the failure passed to the handler.
            try { png = ReadPng(); }
            catch (Exception error) { failure = error.Message; }
        }
        try
        {
            completed!(png, failure);
        }
        catch (Exception error)
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Preview stage readback handler failed: " + error.Message);
        }
    }

    /// <summary>
    /// Reads the whole current target through RenderTexture.active and encodes it as PNG. The
    /// previous active texture is always restored and the temporary texture always destroyed.
    /// </summary>
    private byte[]? ReadPng()
    {
        Texture2D texture = new(_width, _height, TextureFormat.RGBA32, false, false);
        RenderTexture? previous = RenderTexture.active;
        try
        {
            RenderTexture.active = _target;
            texture.ReadPixels(new Rect(0f, 0f, _width, _height), 0, 0, false);
            texture.Apply(false);
            Il2CppStructArray<byte>? encoded = ImageConversion.EncodeToPNG(texture);
            return encoded?.ToArray();
        }
        finally
        {
            RenderTexture.active = previous;
            UnityEngine.Object.Destroy(texture);
        }
    }

    public PreviewCameraState CameraState
    {
        get
        {
            // Yaw is reported in [-180, 180): a yaw of 370 gives Repeat(550, 360) - 180 = 10. The
            // distance limits come from the target radius.
            DistanceRange(_radiusTarget, out float minimum, out float maximum);
            return new PreviewCameraState(
                _focus,
                Mathf.Repeat(_yaw + 180f, 360f) - 180f,
                _pitch,
                _distance,
                minimum,
                maximum,
                _settling);
        }
    }

    /// <summary>
    /// Static entry that checks the thread and routes to the open stage.
    /// </summary>
    internal static bool TryTuneLights(string? arguments, out string status)
    {
        if (!OnOwnerThread(out status))
        {
            return false;
        }
        PreviewStage? stage = _instance;
        if (stage == null || !stage.IsAlive)
        {
            status = "No preview stage is open.";
            return false;
        }
        return stage.TryTune(arguments, out status);
    }

    private const string TuningUsage =
        "Use stage/light with any of ev <EV100>, key <lux>, fill <lux>, rim <lux> and ambient <lux>,"
        + " or with no arguments for the current values.";

    /// <summary>
    /// Tokens are name/value pairs, and every pair is validated before any is applied. "key 5000 ev
    /// 12" sets the key to 5000 lux, stored as 31250 cd, and the exposure to EV 12. With no
    /// arguments it only reports the current values.
    /// </summary>
    private bool TryTune(string? arguments, out string status)
    {
        string[] tokens = (arguments ?? "").Split(
            (char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        List<(string Name, float Value)> parsed = new();
        for (int i = 0; i < tokens.Length; i += 2)
        {
            string name = tokens[i].ToLowerInvariant();
            // An odd token count, an unknown name, or a value that does not parse or is not finite
            // rejects the whole command.
            if (i + 1 >= tokens.Length
                || (name != "ev" && name != "ambient" && RigIndex(name) < 0)
                || !float.TryParse(
                    tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || !float.IsFinite(value))
            {
                status = TuningUsage;
                return false;
            }
            // the exposure and ambient always exist; only a stage without lights
            // lacks these slots
            if (RigIndex(name) >= _lightData.Count)
            {
                status = "This preview stage has no light rig.";
                return false;
            }
            parsed.Add((name, value));
        }
        foreach ((string name, float value) in parsed)
        {
            int slot = RigIndex(name);
            if (slot >= 0)
            {
                // Lux is clamped to 0 to 120000 and stored as candela.
                _lightData[slot].intensity = Candela(Mathf.Clamp(value, 0f, MaxLux));
            }
            else if (name == "ev")
            {
                // EV is clamped to 2 to 16.
                _stageExposure!.fixedExposure.Override(Mathf.Clamp(value, MinExposure, MaxExposure));
            }
            else
            {
                _stageSky!.multiplier.Override(Mathf.Clamp(value, 0f, MaxLux) / Mathf.PI);
                _settleFrames = AmbientSettleFrames;
                // the settle consumes whatever renders first, so a queued readback
                // gets a fresh deadline
                if (_readback != null)
                {
                    _readbackDeadline = Time.frameCount + ReadbackFrameLimit;
                }
            }
        }
        if (parsed.Count > 0)
        {
            _dirty = true;
            // Any change redraws and logs the effective settings again after the next render.
            _reportSettings = true;
        }
        status = "Preview stage lights for " + _ownerId + ": " + DescribeLights()
            + " (EV100, lux at the subject).";
        RuntimeEntryPoint.LogSource?.LogMessage(status);
        return true;
    }

    /// <summary>
    /// Converts candela back to lux by dividing by Candela(1) = 6.25. Names come from NeutralRig in
    /// _lightData order.
    /// </summary>
    private string DescribeLights()
    {
        StringBuilder description = new StringBuilder("ev ")
            .Append(Number(_stageExposure!.fixedExposure.value));
        for (int i = 0; i < _lightData.Count; i++)
        {
            description.Append(' ').Append(NeutralRig[i].Name.ToLowerInvariant())
                .Append(' ').Append(Number(_lightData[i].intensity / Candela(1f)));
        }
        return description.Append(" ambient ").Append(Number(_stageSky!.multiplier.value * Mathf.PI))
            .ToString();
    }

    /// <summary>
    /// Case-insensitive; ev and ambient give -1.
    /// </summary>
    private static int RigIndex(string name) => Array.FindIndex(
        NeutralRig, spec => string.Equals(spec.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Inverse square law for a light at LightDistance from the subject: 4000 lux becomes 4000 x
    /// 2.5 x 2.5 = 25000 cd.
    /// </summary>
    private static float Candela(float lux) => lux * LightDistance * LightDistance;

    private static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private void ChooseIsolation()
    {
        _layer = ChooseLayer();
        HDRenderPipelineAsset? asset = HDRenderPipeline.currentAsset;
        // Light layers are used only when the active asset supports them on this platform.
        _lightLayers = asset != null && asset.currentPlatformRenderPipelineSettings.supportLightLayers;
        CollectDirectionalLights();
    }

    private void CollectDirectionalLights()
    {
        // every directional light in a loaded scene, active or not
        foreach (Light candidate in Resources.FindObjectsOfTypeAll<Light>())
        {
            // Assets and prefabs not placed in a scene have an invalid scene and are skipped.
            if (candidate == null || candidate.type != LightType.Directional
                || !candidate.gameObject.scene.IsValid())
            {
                continue;
            }
            _directionalLights.Add(candidate);
        }
    }

    /// <summary>
    /// Registers a light for the gate. If the gate is already open and the light is on, it is
    /// switched off at once.
    /// </summary>
    private void HoldOff(Light light)
    {
        _directionalLights.Add(light);
        if (_gateOpen && light.enabled)
        {
            light.enabled = false;
            _heldLights.Add(light);
        }
    }

    /// <summary>
    /// Restores only lights this stage switched off, skipping any that were destroyed meanwhile.
    /// </summary>
    private void ReleaseHeldLights()
    {
        for (int i = 0; i < _heldLights.Count; i++)
        {
            if (Live(_heldLights[i]))
            {
                _heldLights[i].enabled = true;
            }
        }
        _heldLights.Clear();
    }

    /// <summary>
    /// The brightest live, active and enabled light among the collected ones, or null.
    /// </summary>
    private Light? MainDirectionalLight()
    {
        Light? main = null;
        foreach (Light candidate in _directionalLights)
        {
            if (Live(candidate) && candidate.isActiveAndEnabled
                && (main == null || candidate.intensity > main.intensity))
            {
                main = candidate;
            }
        }
        return main;
    }

    private static uint LightLayersOf(Light? light)
    {
        HDAdditionalLightData? data = light != null ? light.GetComponent<HDAdditionalLightData>() : null;
        return data != null ? (uint)data.lightlayersMask : 1;   // layer 0 default
    }

    /// <summary>
    /// For logging: lists each live collected light with its light-layer mask. A light is flagged
    /// as reaching the stage when light layers are off or its mask shares a bit with the stage's.
    /// </summary>
    private string DescribeDirectionalLights()
    {
        StringBuilder description = new StringBuilder("stage light layers ")
            .Append(Hex(StageRenderingLayers))
            .Append(" · directional lights held off for the stage camera:");
        int count = 0;
        foreach (Light light in _directionalLights)
        {
            if (!Live(light))
            {
                continue;
            }
            uint layers = LightLayersOf(light);
            description.Append(count++ == 0 ? " " : ", ").Append(light.name)
                .Append(' ').Append(Hex(layers))
                .Append(light.isActiveAndEnabled ? "" : " (off)")
                .Append(!_lightLayers || (layers & StageRenderingLayers) != 0
                    ? " (reaches the stage layer)" : "");
        }
        return count != 0
            ? description.ToString()
            : description.Append(" none").ToString();
    }

    private static string Hex(uint value) => "0x" + value.ToString("X", CultureInfo.InvariantCulture);

    // the first candidate layer the main camera does not render, else the first that exists
    private static int ChooseLayer()
    {
        Camera? main = Camera.main;
        int culled = main != null ? main.cullingMask : 0;
        int fallback = -1;
        foreach (string name in LayerCandidates)
        {
            int layer = LayerMask.NameToLayer(name);
            if (layer < 0)
            {
                continue;
            }
            // A layer the main camera already draws is remembered as the fallback. For example, if
            // HUD is drawn and Inventory is not, Inventory wins.
            if ((culled & 1 << layer) == 0)
            {
                return layer;
            }
            if (fallback < 0)
            {
                fallback = layer;
            }
        }
        if (fallback < 0)
        {
            // Thrown inside Build, so TryCreate reports it and releases the partial stage.
            throw new InvalidOperationException("Neither the HUD nor the Inventory layer exists.");
        }
        return fallback;
    }

    private void PrepareRenderer(Renderer renderer)
    {
        ConfigureRenderer(renderer);
        renderer.enabled = true;
        Track(renderer);
    }

    /// <summary>
    /// Puts the renderer on the stage layer with shadows on and light probes off, limits its
    /// rendering layers when light layers are on, and keeps skinned renderers updating while
    /// off-screen.
    /// </summary>
    private void ConfigureRenderer(Renderer renderer)
    {
        renderer.gameObject.layer = _layer;
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        if (_lightLayers)
        {
            renderer.renderingLayerMask = StageRenderingLayers;
        }
        SkinnedMeshRenderer? skinned = renderer.TryCast<SkinnedMeshRenderer>();
        if (skinned != null)
        {
            skinned.updateWhenOffscreen = true;
        }
    }

    /// <summary>
    /// New renderers start hidden unless the gate is open right now.
    /// </summary>
    private void Track(Renderer renderer)
    {
        renderer.forceRenderingOff = !_gateOpen;
        _renderers.Add(renderer);
        _dirty = true;
    }

    /// <summary>
    /// Opens the gate for the stage camera and closes it for any other camera, so stage content
    /// never leaks into another camera's frame.
    /// </summary>
    private void BeforeCamera(ScriptableRenderContext context, Camera camera)
    {
        if (_disposed || Environment.CurrentManagedThreadId != _ownerThread)
        {
            return;
        }
        try
        {
            SetGate(camera != null && camera.Pointer == _cameraPointer);
        }
        catch (Exception error)
        {
            _renderFailure ??= error;
        }
    }

    /// <summary>
    /// Opening shows stage renderers and switches off every enabled collected directional light;
    /// closing hides the renderers and restores those lights. Does nothing when the state is
    /// unchanged.
    /// </summary>
    private void SetGate(bool open)
    {
        if (open == _gateOpen)
        {
            return;
        }
        _gateOpen = open;
        for (int i = 0; i < _renderers.Count; i++)
        {
            Renderer renderer = _renderers[i];
            if (Live(renderer))
            {
                renderer.forceRenderingOff = !open;
            }
        }
        if (!open)
        {
            ReleaseHeldLights();
            return;
        }
        // Only lights that are on are held, so a light that was already off stays off afterwards.
        for (int i = 0; i < _directionalLights.Count; i++)
        {
            Light light = _directionalLights[i];
            if (Live(light) && light.enabled)
            {
                light.enabled = false;
                _heldLights.Add(light);
            }
        }
    }

    /// <summary>
    /// Moves only the targets; StepRig eases toward them.
    /// </summary>
    public void Orbit(float yawDeltaDegrees, float pitchDeltaDegrees)
    {
        if (!Usable() || !float.IsFinite(yawDeltaDegrees) || !float.IsFinite(pitchDeltaDegrees))
        {
            return;
        }
        _yawTarget += yawDeltaDegrees;
        // whole turns are dropped from target and current value alike
        if (Mathf.Abs(_yawTarget) > 720f)
        {
            // With a target of 725, turns = round(2.01) x 360 = 720, leaving 5. The current yaw
            // drops by the same 720, so the easing gap stays the same.
            float turns = Mathf.Round(_yawTarget / 360f) * 360f;
            _yawTarget -= turns;
            _yaw -= turns;
        }
        PitchLimits(out float lowest, out float highest);
        // The pitch target is clamped to the current focus's limits.
        _pitchTarget = Mathf.Clamp(_pitchTarget + pitchDeltaDegrees, lowest, highest);
        _dirty = true;
    }

    public void Zoom(float steps)
    {
        if (!Usable() || !float.IsFinite(steps) || steps == 0f)
        {
            return;
        }
        DistanceRange(_radiusTarget, out float minimum, out float maximum);
        // Exponential zoom: one step gives x0.861, minus one step gives x1.162, then the result is
        // clamped to the distance range.
        _distanceTarget = Mathf.Clamp(_distanceTarget * Mathf.Exp(-ZoomRate * steps), minimum, maximum);
        _dirty = true;
    }

    /// <summary>
    /// Selecting a named focus drops any bone focus.
    /// </summary>
    public void SetFocus(PreviewFocus focus, bool instant = false)
    {
        if (!Usable())
        {
            return;
        }
        _focus = focus;
        _focusBone = null;
        Refocus(instant);
    }

    public void SetFocusBone(string boneName, float radius, bool instant = false)
    {
        // A bone whose name is missing from the skeleton falls back to the named focus in Frame.
        if (!Usable() || string.IsNullOrWhiteSpace(boneName) || !float.IsFinite(radius) || radius <= 0f)
        {
            return;
        }
        _focusBone = boneName.Trim();
        // The radius is clamped to 0.02 to 3.
        _focusBoneRadius = Mathf.Clamp(radius, 0.02f, 3f);
        Refocus(instant);
    }

    public void ResetView(bool instant = false)
    {
        if (!Usable())
        {
            return;
        }
        // back to yaw 15, by the short way round
        _yawTarget = _yaw + Mathf.DeltaAngle(_yaw, DefaultYaw);
        PitchLimits(out float lowest, out float highest);
        _pitchTarget = Mathf.Clamp(DefaultPitch, lowest, highest);
        _pivotLift = 0f;
        Frame(_focus, out _pivotTarget, out _radiusTarget);
        // the target radius of the new framing, not the lagging current one
        _distanceTarget = ClampedFramingDistance(_radiusTarget);
        if (instant)
        {
            Snap();
        }
        _dirty = true;
    }

    internal void LiftPivot(float radiusShare)
    {
        if (!Usable() || !float.IsFinite(radiusShare) || radiusShare == 0f)
        {
            return;
        }
        // Cumulative within plus or minus 0.3; with a radius of 0.5 and a lift of 0.2 the pivot
        // sits 0.1 higher.
        _pivotLift = Mathf.Clamp(_pivotLift + radiusShare, -PivotLiftLimit, PivotLiftLimit);
        // the target pose only: the rig eases to the lift
        Frame(_focus, out _pivotTarget, out _radiusTarget);
        _pivotTarget.y += _pivotLift * _radiusTarget;
        _dirty = true;
    }

    // The pitch and the distance window belong to the focus and the built
    // content's size, so both are re-established here.
    private void Refocus(bool instant)
    {
        // Switching focus drops any earlier lift.
        _pivotLift = 0f;
        Frame(_focus, out _pivotTarget, out _radiusTarget);
        PitchLimits(out float lowest, out float highest);
        _pitchTarget = Mathf.Clamp(_pitchTarget, lowest, highest);
        _distanceTarget = ClampedFramingDistance(_radiusTarget);
        if (instant)
        {
            Snap();
        }
        _dirty = true;
    }

    // Content changed underneath the current framing. The distance keeps its
    // share of the framing distance.
    private void RefreshFocus()
    {
        float oldDistance = ClampedFramingDistance(_radiusTarget);
        Frame(_focus, out _pivotTarget, out _radiusTarget);
        _pivotTarget.y += _pivotLift * _radiusTarget;
        float framing = ClampedFramingDistance(_radiusTarget);
        DistanceRange(_radiusTarget, out float minimum, out float maximum);
        // With an old framing distance of 3 and a distance of 1.5 the share is 0.5, so a new
        // framing distance of 4 gives 2, clamped to the new range.
        float share = oldDistance > 0f && _distanceTarget > 0f ? _distanceTarget / oldDistance : 1f;
        _distanceTarget = Mathf.Clamp(framing * share, minimum, maximum);
        _dirty = true;
    }

    /// <summary>
    /// A bone focus wins if its bone exists. Otherwise named focuses use skeleton bones, and
    /// without them the framing falls back to content bounds or to defaults.
    /// </summary>
    private void Frame(PreviewFocus focus, out Vector3 pivot, out float radius)
    {
        bool hasContent = TryGetContentBounds(out Bounds content);
        // Updated on every call and never below 0.05; the far clip plane uses it.
        _bodyRadius = hasContent ? Mathf.Max(content.extents.magnitude, 0.05f) : DefaultRadius;
        if (_focusBone != null && TryBonePoint(_focusBone, out pivot))
        {
            radius = _focusBoneRadius;
            return;
        }
        switch (focus)
        {
            case PreviewFocus.Face:
                if (TryBonePoint(HeadBone, out pivot))
                {
                    pivot.y += FaceLift;
                    radius = FaceRadius;
                    return;
                }
                break;
            case PreviewFocus.Hands:
                if (TryBonePoint(LeftHandBone, out Vector3 left)
                    && TryBonePoint(RightHandBone, out Vector3 right))
                {
                    pivot = (left + right) * 0.5f;
                    // Hands 0.6 apart give a radius of 0.3 + 0.12 = 0.42 around their midpoint.
                    radius = Vector3.Distance(left, right) * 0.5f + HandRadius;
                    return;
                }
                break;
            case PreviewFocus.LeftHand:
                if (TryBonePoint(LeftHandBone, out pivot))
                {
                    radius = HandRadius;
                    return;
                }
                break;
            case PreviewFocus.RightHand:
                if (TryBonePoint(RightHandBone, out pivot))
                {
                    radius = HandRadius;
                    return;
                }
                break;
        }
        // With nothing built or tracked, the default pivot and radius apply.
        if (!hasContent)
        {
            pivot = DefaultPivot;
            radius = DefaultRadius;
            return;
        }
        if (focus == PreviewFocus.Face)
        {
            // the top eighth of the content stands in for a missing head bone
            Vector3 size = content.size;
            // Content 1.8 tall with extents 0.3 x 0.9 x 0.2 gives a head half-height of 0.225, a
            // pivot 1.575 up, and a radius of |(0.3, 0.225, 0.2)|, about 0.425.
            Vector3 head = new(content.extents.x, size.y * 0.125f, content.extents.z);
            pivot = new Vector3(content.center.x, content.max.y - head.y, content.center.z);
            radius = Mathf.Max(head.magnitude, 0.05f);
            return;
        }
        pivot = content.center;
        radius = _bodyRadius;
    }

    /// <summary>
    /// The bone's world position minus the root position gives a point in the same root-relative
    /// space as the pivot. Returns false without a skeleton or the bone.
    /// </summary>
    private bool TryBonePoint(string name, out Vector3 point)
    {
        point = default;
        if (_skeleton == null || !_skeleton.TryFind(name, out Transform? bone))
        {
            return false;
        }
        point = bone!.position - (Live(_root) ? _root!.transform.position : StageOrigin);
        return true;
    }

    // static renderers by their bounds, skinned copies by the bones they bind,
    // all in root space
    private bool TryGetContentBounds(out Bounds bounds)
    {
        Bounds result = default;
        bool any = false;

        void Add(Bounds local)
        {
            if (any)
            {
                result.Encapsulate(local);
            }
            else
            {
                result = local;
            }
            any = true;
        }

        Vector3 origin = Live(_root) ? _root!.transform.position : StageOrigin;
        // Only enabled renderers in active objects count here; skinned renderers are skipped
        // because their bones are counted below.
        for (int i = 0; i < _renderers.Count; i++)
        {
            Renderer? renderer = _renderers[i];
            if (Live(renderer) && renderer!.enabled
                && renderer.gameObject.activeInHierarchy
                && renderer.TryCast<SkinnedMeshRenderer>() == null)
            {
                Bounds world = renderer.bounds;
                Add(new Bounds(world.center - origin, world.size));
            }
        }
        // Marks each skeleton node bound by a visible, enabled skinned copy. Every marked node
        // adds a 0.24 cube, so a posed body is measured from its bones rather than from stale mesh
        // bounds.
        bool[]? touched = _skeleton != null ? new bool[_skeleton.Count] : null;
        foreach (PreviewPart part in _parts)
        {
            if (!part.Visible)
            {
                continue;
            }
            foreach (PartRenderer entry in part.Entries)
            {
                if (entry.Skinned == null || !Live(entry.Clone) || !entry.Clone!.enabled)
                {
                    continue;
                }
                // Without a skeleton or a bone list the copy's own bounds are used.
                if (touched == null || entry.Bones == null || entry.Bones.Length == 0)
                {
                    Bounds world = entry.Clone!.bounds;
                    Add(new Bounds(world.center - origin, world.size));
                    continue;
                }
                foreach (int bone in entry.Bones)
                {
                    if (bone >= 0 && bone < touched.Length)
                    {
                        touched[bone] = true;
                    }
                }
            }
        }
        for (int i = 0; touched != null && i < touched.Length; i++)
        {
            Transform? bone = touched[i] ? _skeleton!.Node(i) : null;
            if (Live(bone))
            {
                Add(new Bounds(bone!.position - origin, Vector3.one * (BonePad * 2f)));
            }
        }
        bounds = result;
        return any;
    }

    /// <summary>
    /// A bone focus uses the widest range. Body allows -15 to 40 degrees, face -25 to 25, and hands
    /// -40 to 60.
    /// </summary>
    private void PitchLimits(out float lowest, out float highest)
    {
        switch (_focusBone != null ? PreviewFocus.Hands : _focus)
        {
            case PreviewFocus.Body:
                lowest = -15f;
                highest = 40f;
                return;
            case PreviewFocus.Face:
                lowest = -25f;
                highest = 25f;
                return;
            default:
                lowest = -40f;
                highest = 60f;
                return;
        }
    }

    // what keeps a radius-r subject inside the narrower field of view with a 1.1 margin
    private float FramingDistance(float radius)
    {
        // For a 900x1000 target and a 30 degree vertical field, the horizontal field is 2 atan(tan
        // 15 x 0.9), about 27.1 degrees. That is narrower, so a radius of 1 needs 1.1 / sin 13.56,
        // about 4.69.
        float aspect = _height > 0 ? (float)_width / _height : 1f;
        float vertical = FieldOfView * Mathf.Deg2Rad;
        float horizontal = 2f * Mathf.Atan(Mathf.Tan(vertical * 0.5f) * aspect);
        return 1.1f * radius / Mathf.Sin(Mathf.Min(vertical, horizontal) * 0.5f);
    }

    private float ClampedFramingDistance(float radius)
    {
        DistanceRange(radius, out float minimum, out float maximum);
        return Mathf.Clamp(FramingDistance(radius), minimum, maximum);
    }

    /// <summary>
    /// With a framing distance of 4.69 the range is 2.82 to 6. For a hand radius of 0.12 (distance
    /// 0.56) it is 0.34 to 1.41. A framing distance of 12 would give a minimum of 7.2 above the
    /// maximum of 6, so both become 6.
    /// </summary>
    private void DistanceRange(float radius, out float minimum, out float maximum)
    {
        float target = FramingDistance(radius);
        minimum = Mathf.Max(0.25f, 0.6f * target);
        maximum = Mathf.Min(6f, LightDistance * target);
        if (minimum > maximum)
        {
            minimum = maximum;
        }
    }

    /// <summary>
    /// Jumps every value to its target. _snapped makes the next StepRig report a change so the pose
    /// is applied.
    /// </summary>
    private void Snap()
    {
        _yaw = _yawTarget;
        _pitch = _pitchTarget;
        _distance = _distanceTarget;
        _pivot = _pivotTarget;
        _radius = _radiusTarget;
        _settling = false;
        _snapped = true;
    }

    private bool StepRig(float deltaTime)
    {
        // At rest it reports a change only once after a snap, so an idle rig stops dirtying
        // frames.
        if (_yaw == _yawTarget && _pitch == _pitchTarget && _distance == _distanceTarget
            && _pivot == _pivotTarget && _radius == _radiusTarget)
        {
            _settling = false;
            bool snapped = _snapped;
            _snapped = false;
            return snapped;
        }
        // clamped so one hitching frame cannot swallow the whole easing step
        float step = Mathf.Clamp(deltaTime, 0f, 0.1f);
        // Frame-rate independent easing. At 60 fps the orbit covers 1 - exp(-0.0167/0.08), about
        // 19 percent of the remaining gap per frame.
        float angle = 1f - Mathf.Exp(-step / OrbitTime);
        float zoom = 1f - Mathf.Exp(-step / ZoomTime);
        float refoc = 1f - Mathf.Exp(-step / FocusTime);
        _yaw += (_yawTarget - _yaw) * angle;
        _pitch += (_pitchTarget - _pitch) * angle;
        _distance += (_distanceTarget - _distance) * zoom;
        _pivot += (_pivotTarget - _pivot) * refoc;
        _radius += (_radiusTarget - _radius) * refoc;
        _settling = Mathf.Abs(_yawTarget - _yaw) > SettleGap
            || Mathf.Abs(_pitchTarget - _pitch) > SettleGap
            || Mathf.Abs(_distanceTarget - _distance) > SettleGap
            || (_pivotTarget - _pivot).magnitude > SettleGap
            || Mathf.Abs(_radiusTarget - _radius) > SettleGap;
        // Once every gap is under 0.001 the rig snaps exactly onto its targets.
        if (!_settling)
        {
            Snap();
        }
        _snapped = false;
        return true;
    }

    private void ApplyRig()
    {
        Vector3 pivot = _root!.transform.position + _pivot;
        // Orbits the pivot: yaw 0 puts the camera on the +z side, and positive pitch raises it
        // above the pivot.
        Vector3 position = pivot + Quaternion.Euler(-_pitch, _yaw, 0) * new Vector3(0, 0, _distance);
        _cameraObject!.transform.SetPositionAndRotation(
            position, Quaternion.LookRotation(pivot - position, Vector3.up));
        // the clip planes follow the distance so a close zoom does not clip the subject
        float near = Mathf.Clamp(0.05f * _distance, 0.01f, 0.1f);
        // Distance 1 gives a near plane of 0.05, and 4 or more gives 0.1. For distance 4.69 and
        // body radius 1 the far plane is 8.69; it is capped at 12 and kept at least 0.5 beyond the
        // near plane.
        _camera!.nearClipPlane = near;
        _camera.farClipPlane = Mathf.Max(
            Mathf.Min(_distance + 3f * _bodyRadius + DefaultRadius, 12f),
            near + 0.5f);
        // The lights holder follows the pivot and the yaw, so the rig turns with the camera.
        FollowLights(pivot);
    }

    private void CreateLights()
    {
        // every light of the rig is aimed at the pivot
        _lights = new GameObject("Lights") { layer = _layer };
        _lights.transform.SetParent(_root!.transform, false);
        foreach (LightSpec spec in NeutralRig)
        {
            AddSpot(spec);
        }
    }

    /// <summary>
    /// Places a spot 2.5 from the holder origin at the given azimuth and elevation, facing the
    /// origin. Its strength is set in candela from the lux wanted at the subject.
    /// </summary>
    private void AddSpot(LightSpec spec)
    {
        GameObject holder = new(spec.Name) { layer = _layer };
        holder.transform.SetParent(_lights!.transform, false);
        Vector3 from = Quaternion.Euler(-spec.Elevation, spec.Azimuth, 0f) * new Vector3(0f, 0f, LightDistance);
        holder.transform.localPosition = from;
        holder.transform.localRotation = Quaternion.LookRotation(-from);
        Light light = holder.AddComponent<Light>();
        light.type = LightType.Spot;
        light.color = spec.Color;
        light.range = LightRange;
        light.spotAngle = spec.Angle;
        light.shadows = spec.Shadows ? LightShadows.Soft : LightShadows.None;
        HDAdditionalLightData data = holder.AddComponent<HDAdditionalLightData>();
        data.type = HDLightType.Spot;
        data.lightUnit = LightUnit.Candela;
        data.intensity = Candela(spec.Lux);
        data.innerSpotPercent = InnerSpotPercent;
        data.range = LightRange;
        data.affectsVolumetric = false;
        // Only the key uses a 0.25 shape radius and a 1024 shadow map.
        data.EnableShadows(spec.Shadows);
        if (spec.Shadows)
        {
            data.shapeRadius = 0.25f;
            data.SetShadowResolution(1024);
        }
        if (_lightLayers)
        {
            // Restricted to the stage's rendering layer, so only stage renderers receive it.
            data.lightlayersMask = (LightLayerEnum)StageRenderingLayers;
        }
        // Kept in NeutralRig order, so RigIndex positions address the matching light.
        _lightData.Add(data);
    }

    /// <summary>
    /// Adds a red point light near the pivot target, on layer 0 instead of the stage layer, with
    /// the light layers of the brightest active directional light. It is neither tracked nor gated
    /// and goes away with the root. An empty string means the stage was not usable.
    /// </summary>
    internal string? AddExcludedTestLight()
    {
        if (!Usable())
        {
            return "";
        }
        // the test light takes the light layers of the main directional light
        Light? main = MainDirectionalLight();
        uint layers = main != null ? LightLayersOf(main) : 1u;
        GameObject holder = new("Excluded test light") { layer = 0 };
        holder.transform.SetParent(_root!.transform, false);
        holder.transform.localPosition = _pivotTarget + TestLightOffset;
        Light point = holder.AddComponent<Light>();
        point.type = LightType.Point;
        point.color = Color.red;
        point.range = 4f;
        point.shadows = LightShadows.None;
        HDAdditionalLightData data = holder.AddComponent<HDAdditionalLightData>();
        data.type = HDLightType.Point;
        data.lightUnit = LightUnit.Candela;
        data.intensity = 3500f;
        data.lightlayersMask = (LightLayerEnum)layers;
        _dirty = true;
        return "test light layers " + Hex(layers) + (main != null ? " from " + main.name : " (no directional light)");
    }

    /// <summary>
    /// Adds a red directional light with the key's lux, using the stage's rendering layer when
    /// light layers are on. HoldOff makes the gate switch it off during stage frames, like scene
    /// suns.
    /// </summary>
    internal string? AddExcludedTestSun()
    {
        if (!Usable())
        {
            return "";
        }
        GameObject holder = new("Excluded test sun") { layer = 0 };
        holder.transform.SetParent(_root!.transform, false);
        holder.transform.localRotation = Quaternion.LookRotation(-TestLightOffset);
        Light light = holder.AddComponent<Light>();
        light.type = LightType.Directional;
        light.color = Color.red;
        light.shadows = LightShadows.None;
        HDAdditionalLightData data = holder.AddComponent<HDAdditionalLightData>();
        data.type = HDLightType.Directional;
        data.lightUnit = LightUnit.Lux;
        data.intensity = NeutralRig[0].Lux;
        data.affectsVolumetric = false;
        uint layers = _lightLayers ? StageRenderingLayers : 1u;
        data.lightlayersMask = (LightLayerEnum)layers;
        // held off for the stage camera like every other directional light
        HoldOff(light);
        _dirty = true;
        return "test sun " + Number(NeutralRig[0].Lux) + " lx, light layers " + Hex(layers);
    }

    private void FollowLights(Vector3 pivot)
    {
        if (_lights != null)
        {
            _lights.transform.SetPositionAndRotation(pivot, Quaternion.Euler(0f, _yaw, 0f));
        }
    }

    /// <summary>
    /// Read-only view of the live list, or an empty list after disposal.
    /// </summary>
    public IReadOnlyList<PreviewPart> Parts =>
        _disposed ? Array.Empty<PreviewPart>() : _parts.AsReadOnly();

    /// <summary>
    /// The ID is trimmed and matched exactly (ordinal).
    /// </summary>
    public bool TryGetPart(string partId, out PreviewPart? part)
    {
        part = Usable() ? FindPart(partId) : null;
        return part != null;
    }

    public bool TryFindBone(string boneName, out Transform? bone)
    {
        bone = null;
        return Usable() && _skeleton != null && _skeleton.TryFind(boneName, out bone);
    }

    public void ResetPose()
    {
        if (!Usable() || _skeleton == null)
        {
            return;
        }
        PoseRest();
        ContentChanged();
    }

    /// <summary>
    /// The time is clamped to the clip length before sampling onto the skeleton root, then the
    /// framing is refreshed for the new pose.
    /// </summary>
    public bool TrySamplePose(AnimationClip clip, float time, out string status)
    {
        if (!Usable(out status))
        {
            return false;
        }
        if (_skeleton == null || !Live(_skeleton.Root))
        {
            status = "The stage has no skeleton yet.";
            return false;
        }
        if (!Live(clip) || !float.IsFinite(time))
        {
            status = "A clip and a finite time are required.";
            return false;
        }
        try
        {
            clip.SampleAnimation(_skeleton.Root.gameObject, Mathf.Clamp(time, 0f, clip.length));
        }
        catch (Exception error)
        {
            status = "The clip could not be sampled: " + error.Message;
            return false;
        }
        ContentChanged();
        status = "";
        return true;
    }

    /// <summary>
    /// Validates the request, records one load per part and supersedes any running build.
    /// UpdateBuild finishes the loads and stages the parts in later ticks; the result arrives
    /// through BuildCompleted with the returned id.
    /// </summary>
    public bool TryBuild(PreviewBodyRequest request, out long buildId, out string status)
    {
        buildId = 0;
        if (!Usable(out status))
        {
            return false;
        }
        if (request == null || request.Parts.Count == 0)
        {
            status = "A build needs at least one part.";
            return false;
        }
        if (request.Parts.Count > MaxParts)
        {
            status = "A build takes at most " + MaxParts + " parts.";
            return false;
        }
        // IDs are compared exactly, and a repeated ID rejects the whole request.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (PreviewPartRequest part in request.Parts)
        {
            if (part == null)
            {
                status = "A part request is missing.";
                return false;
            }
            if (!ids.Add(part.PartId))
            {
                status = "Part " + part.PartId + " is requested twice.";
                return false;
            }
        }
        if (request.SkeletonPartId != null && !ids.Contains(request.SkeletonPartId))
        {
            status = "The skeleton part " + request.SkeletonPartId + " is not in the request.";
            return false;
        }
        // The id counter advances even when starting the build fails later.
        BuildJob job = new(++_nextBuildId)
        {
            Request = request,
            Deadline = Time.unscaledTime + LoadTimeout
        };
        try
        {
            foreach (PreviewPartRequest part in request.Parts)
            {
                PartLoad load = new(part);
                PreviewPart? existing = FindPart(part.PartId);
                // A part with the same ID and key is kept as it is and not loaded again.
                if (existing != null && existing.Key == part.Key)
                {
                    load.Kept = existing;
                }
                else if (part.Source == PreviewPartSource.Prefab)
                {
                    if (Live(part.Prefab))
                    {
                        load.Prefab = part.Prefab;
                    }
                    else
                    {
                        load.Failure = "its prefab was destroyed";
                    }
                }
                else
                {
                    // Other sources go through an addressable load; a refused key throws and fails
                    // the whole start.
                    load.Handle = Load(part.RuntimeKey);
                }
                job.Loads.Add(load);
            }
        }
        catch (Exception error)
        {
            // Releases every handle already started for this job.
            DiscardJob(job);
            status = "The build could not start: " + error.Message;
            return false;
        }
        Supersede(job);
        buildId = job.Id;
        status = "building";
        return true;
    }

    /// <summary>
    /// Staged turns true once StageRequest has run, or at creation for capture jobs. Staging is an
    /// inactive container for new parts until Commit. Failed maps part IDs to reasons.
    /// </summary>
    private sealed class BuildJob(long id)
    {
        internal long Id { get; } = id;
        internal PreviewBodyRequest Request { get; init; } = null!;
        internal List<PartLoad> Loads { get; } = new();
        internal List<PreviewPart> Parts { get; } = new();
        internal HashSet<PreviewPart> Kept { get; } = new();
        internal List<string> Rebuilt { get; } = new();
        internal Dictionary<string, string> Failed { get; } = new(StringComparer.Ordinal);
        internal float Deadline { get; init; }
        internal PlayerAppearanceCapture? Capture { get; init; }
        internal PreviewCaptureOptions? CaptureOptions { get; init; }
        internal bool Staged { get; set; }
        internal GameObject? Staging { get; set; }
        internal PreviewSkeleton? Skeleton { get; set; }
    }

    /// <summary>
    /// A load settles as exactly one of Kept, Prefab or Failure. Rebuild remembers a kept part that
    /// a new skeleton forced to be rebuilt, so its handle can move to the new part.
    /// </summary>
    private sealed class PartLoad(PreviewPartRequest request)
    {
        internal PreviewPartRequest Request { get; } = request;
        internal AsyncOperationHandle<GameObject>? Handle { get; set; }
        internal PreviewPart? Kept { get; set; }
        internal PreviewPart? Rebuild { get; set; }
        internal PreviewPart? Built { get; set; }
        internal GameObject? Prefab { get; set; }
        internal string? Failure { get; set; }
    }

    private readonly record struct LightSpec(
        string Name, float Azimuth, float Elevation, float Angle, float Lux, Color Color, bool Shadows);

    internal bool CanEdit() => Usable();

    internal void ContentChanged()
    {
        RefreshFocus();
        _dirty = true;
    }

    /// <summary>
    /// Not null, a managed wrapper that was not collected, and a native object Unity still reports
    /// as alive.
    /// </summary>
    internal static bool Live(UnityEngine.Object? value)
        => value is not null && !value.WasCollected && value;

    /// <summary>
    /// Returns the error message instead of throwing, so cleanup loops can continue.
    /// </summary>
    internal static string? ReleaseLoad(AsyncOperationHandle<GameObject>? handle)
    {
        // nothing was acquired, so there is nothing to release
        if (handle is null)
        {
            return null;
        }
        try
        {
            if (handle.IsValid())
            {
                Addressables.Release<GameObject>(handle);
            }
            return null;
        }
        catch (Exception error)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Expresses the source's world transform in the space's local frame and applies it as the
    /// target's local position, rotation and scale. A degenerate matrix leaves the target
    /// unchanged.
    /// </summary>
    internal static void PlaceRelative(Transform target, Transform source, Transform? space)
    {
        if (!TryDecompose(
                space != null ? space.worldToLocalMatrix * source.localToWorldMatrix : source.localToWorldMatrix,
                out Vector3 position, out Quaternion rotation, out Vector3 scale))
        {
            return;
        }
        target.localPosition = position;
        target.localRotation = rotation;
        target.localScale = scale;
    }

    /// <summary>
    /// The first three columns are the scaled axes, so their lengths are the scale. Columns
    /// (2,0,0), (0,3,0) and (0,0,4) give scale (2,3,4) and no rotation. A zero or non-finite scale,
    /// or a non-finite position, returns false.
    /// </summary>
    internal static bool TryDecompose(Matrix4x4 matrix, out Vector3 position, out Quaternion rotation, out Vector3 scale)
    {
        Vector3 right = new(matrix.m00, matrix.m10, matrix.m20);
        Vector3 up = new(matrix.m01, matrix.m11, matrix.m21);
        Vector3 forward = new(matrix.m02, matrix.m12, matrix.m22);
        position = new Vector3(matrix.m03, matrix.m13, matrix.m23);
        scale = new Vector3(right.magnitude, up.magnitude, forward.magnitude);
        rotation = Quaternion.identity;
        if (!(scale.x > 1e-08f) || !(scale.y > 1e-08f) || !(scale.z > 1e-08f)
            || !float.IsFinite(scale.x + scale.y + scale.z)
            || !float.IsFinite(position.x + position.y + position.z))
        {
            return false;
        }
        // a mirrored basis shows as a negative x scale
        if (Vector3.Dot(Vector3.Cross(right, up), forward) < 0f)
        {
            scale.x = -scale.x;
        }
        // The rotation is built from the normalised forward and up alone, so any shear in the
        // matrix is dropped.
        rotation = Quaternion.LookRotation(forward / scale.z, up / scale.y);
        return true;
    }

    /// <summary>
    /// Content later holds the skeleton root as well; Parts holds every committed part node.
    /// </summary>
    private void CreateContent()
    {
        _content = new GameObject("Content") { layer = _layer };
        _content.transform.SetParent(_root!.transform, false);
        _partsRoot = new GameObject("Parts") { layer = _layer };
        _partsRoot.transform.SetParent(_content.transform, false);
    }

    private PreviewPart? FindPart(string? partId)
    {
        if (string.IsNullOrWhiteSpace(partId))
        {
            return null;
        }
        string id = partId.Trim();
        foreach (PreviewPart part in _parts)
        {
            if (string.Equals(part.PartId, id, StringComparison.Ordinal))
            {
                return part;
            }
        }
        return null;
    }

    /// <summary>
    /// A key that is already an Il2Cpp object is passed on as is; any other key is passed as its
    /// string form. An invalid handle throws.
    /// </summary>
    private static AsyncOperationHandle<GameObject> Load(object key)
    {
        Il2CppSystem.Object native = key as Il2CppSystem.Object
            ?? (Il2CppSystem.String)(key as string ?? key.ToString()!);
        AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(native);
        if (handle is null || !handle.IsValid())
        {
            throw new InvalidOperationException("Addressables refused the key " + key?.ToString() + ".");
        }
        return handle;
    }

    /// <summary>
    /// The previous job is discarded and reported as a failed result naming the build that replaced
    /// it.
    /// </summary>
    private void Supersede(BuildJob job)
    {
        BuildJob? previous = _job;
        _job = job;
        if (previous == null)
        {
            return;
        }
        string? failure = DiscardJob(previous);
        if (failure != null)
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Preview stage build cleanup failed: " + failure);
        }
        _completed.Add(PreviewBuildResult.Create(
            false, previous.Id, "superseded by build " + job.Id, null, null));
    }

    /// <summary>
    /// Polls the loads. While any load is still running before the deadline, it returns and tries
    /// again next tick. Then it stages the job once and commits it in the same tick.
    /// </summary>
    private void UpdateBuild()
    {
        BuildJob? job = _job;
        if (job == null)
        {
            return;
        }
        if (!job.Staged)
        {
            bool waiting = false;
            bool expired = Time.unscaledTime > job.Deadline;
            foreach (PartLoad load in job.Loads)
            {
                // Loads that already settled are skipped on later polls.
                if (load.Kept != null || load.Prefab != null || load.Failure != null)
                {
                    continue;
                }
                AsyncOperationHandle<GameObject>? handle = load.Handle;
                if (handle is null || !handle.IsValid())
                {
                    load.Failure = "its load handle is invalid";
                }
                else if (!handle.IsDone)
                {
                    // After 60 s each unfinished load fails instead of waiting.
                    if (expired)
                    {
                        load.Failure = "loading timed out";
                    }
                    else
                    {
                        waiting = true;
                    }
                }
                else if (handle.Status != AsyncOperationStatus.Succeeded || !Live(handle.Result))
                {
                    load.Failure = "it could not be loaded";
                }
                else
                {
                    load.Prefab = handle.Result;
                }
            }
            if (waiting)
            {
                return;
            }
            try
            {
                StageRequest(job);
            }
            catch (Exception error)
            {
                // A staging error drops the job and queues a failure result.
                _job = null;
                DiscardJob(job);
                _completed.Add(PreviewBuildResult.Create(
                    false, job.Id, "The build failed: " + error.Message, null, null));
                return;
            }
        }
        // Capture jobs arrive already staged and are committed on their first tick.
        _job = null;
        Commit(job);
    }

    /// <summary>
    /// Copies and clears the queue first, so handlers can queue new results. Stops if a handler
    /// closed the stage.
    /// </summary>
    private void FlushCompleted()
    {
        if (_completed.Count == 0)
        {
            return;
        }
        PreviewBuildResult[] results = _completed.ToArray();
        _completed.Clear();
        foreach (PreviewBuildResult result in results)
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                BuildCompleted?.Invoke(result);
            }
            catch (Exception error)
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Preview stage BuildCompleted handler failed: " + error.Message);
            }
        }
    }

    /// <summary>
    /// Picks what the skeleton is bound to: the named skeleton part, else the first loaded part
    /// whose prefab carries bones, else the live player's rig. It then builds every part that is
    /// not kept.
    /// </summary>
    private void StageRequest(BuildJob job)
    {
        job.Staged = true;
        PartLoad? carrier = null;
        Transform? root;
        Transform? space;
        string key;
        foreach (PartLoad load in job.Loads)
        {
            GameObject? prefab = load.Prefab ?? load.Kept?.Prefab;
            if (!Live(prefab))
            {
                continue;
            }
            if (job.Request.SkeletonPartId != null
                ? load.Request.PartId == job.Request.SkeletonPartId && CarriesBones(prefab!)
                : CarriesBones(prefab!))
            {
                carrier = load;
                break;
            }
        }
        if (carrier != null)
        {
            // The carrier's prefab is both the bone source and the space parts are placed in.
            root = space = (carrier.Prefab ?? carrier.Kept!.Prefab!).transform;
            // The same key on a later build reuses the current skeleton.
            key = "part:" + carrier.Request.PartId + "|" + carrier.Request.Key;
        }
        else
        {
            // no part carries bones: bind to the live player's rig
            if (!PlayerAppearanceCapture.TryReadRig(out PlayerRaceSystem? _, out root, out space, out string? reason))
            {
                // With nothing to bind to, every part fails; the job has no parts and Commit
                // reports the failure.
                foreach (PartLoad load in job.Loads)
                {
                    job.Failed[load.Request.PartId] =
                        load.Failure ?? "no part carries bones to bind to (" + reason + ")";
                }
                return;
            }
            key = "live:" + root!.Pointer.ToString("X");
        }
        PreviewSkeleton? skeleton = _skeleton;
        // A new skeleton is built when the key changes or the old root was destroyed; it stays
        // under the inactive staging object until Commit.
        if (skeleton == null || skeleton.Key != key || !Live(skeleton.Root))
        {
            job.Staging = CreateStaging();
            skeleton = job.Skeleton = new PreviewSkeleton(key, root!, space!, job.Staging.transform, _layer);
            // a new skeleton rebuilds every kept part on it
            foreach (PartLoad load in job.Loads)
            {
                if (load.Kept != null)
                {
                    load.Rebuild = load.Kept;
                    load.Prefab = load.Kept.Prefab;
                    load.Kept = null;
                }
            }
        }
        foreach (PartLoad load in job.Loads)
        {
            string partId = load.Request.PartId;
            if (load.Kept != null)
            {
                job.Parts.Add(load.Kept);
                job.Kept.Add(load.Kept);
            }
            else if (load.Failure != null || !Live(load.Prefab))
            {
                job.Failed[partId] = load.Failure ?? "its prefab was unloaded";
            }
            else
            {
                // Created lazily when the current skeleton is reused.
                job.Staging ??= CreateStaging();
                // Prefab parts pass -1 as the expression offset.
                PreviewPart part = NewPart(job, partId, load.Request.Key, -1);
                part.Prefab = load.Prefab;
                string? failure;
                try
                {
                    TryBuildPrefabPart(part, load.Prefab!, load.Request.AttachBone, skeleton, out failure);
                }
                catch (Exception error)
                {
                    failure = error.Message;
                }
                if (failure != null)
                {
                    // A failed part is removed at once and recorded under its ID.
                    part.Remove();
                    job.Failed[partId] = failure;
                }
                else
                {
                    load.Built = part;
                    job.Parts.Add(part);
                    job.Rebuilt.Add(partId);
                }
            }
        }
    }

    /// <summary>
    /// Copies the prefab's visible renderers into the part. Skinned meshes are remapped onto the
    /// skeleton, and mesh renderers go onto the attach bone when one is named, else under the part
    /// node. Any skinned mapping failure ends the part.
    /// </summary>
    private void TryBuildPrefabPart(
        PreviewPart part, GameObject prefab, string? attachBone, PreviewSkeleton skeleton, out string? failure)
    {
        failure = null;
        Transform? bone = null;
        if (attachBone != null)
        {
            // An attach bone missing from the skeleton fails the part before anything is copied.
            if (!skeleton.TryMapPath(attachBone, out int index))
            {
                failure = "bone " + attachBone + " not found";
                return;
            }
            bone = skeleton.Node(index);
        }
        Transform root = prefab.transform;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (!Live(renderer) || !Shown(renderer, root))
            {
                continue;
            }
            SkinnedMeshRenderer? skinned = renderer.TryCast<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                // A skinned renderer without a mesh is skipped and does not fail the part.
                if (!Live(skinned.sharedMesh))
                {
                    continue;
                }
                if (!TryPrefabBones(skinned, root, skeleton, out int[]? bones, out int rootBone, out failure))
                {
                    return;
                }
                CreateSkinned(part, skinned, null, bones!, rootBone, root, skeleton);
            }
            else if (renderer.TryCast<MeshRenderer>() != null)
            {
                if (bone != null)
                {
                    CreateStatic(part, renderer, null, bone, root, true);
                }
                else
                {
                    CreateStatic(part, renderer, null, part.Node.transform, root, false);
                }
            }
        }
        // A part that produced no copies fails.
        if (part.Entries.Count == 0)
        {
            failure = "it has no visible mesh";
        }
    }

    // bones by their path under the prefab, or the remap cache's paths when the
    // renderer keeps no bones of its own
    private static bool TryPrefabBones(
        SkinnedMeshRenderer source, Transform prefab, PreviewSkeleton skeleton,
        out int[]? bones, out int rootBone, out string? failure)
    {
        bones = null;
        rootBone = -1;
        failure = null;
        Il2CppReferenceArray<Transform> sourceBones = source.bones;
        // With its own bone array, each bone is found in the skeleton by its path under the
        // prefab.
        if (sourceBones.Length > 0)
        {
            bones = new int[sourceBones.Length];
            for (int i = 0; i < sourceBones.Length; i++)
            {
                Transform? bone = sourceBones[i];
                if (bone == null || !skeleton.TryMapPath(PathFrom(prefab, bone), out bones[i]))
                {
                    failure = "bone " + (bone != null ? bone.name : "#" + i) + " not found";
                    return false;
                }
            }
            if (source.rootBone != null && !skeleton.TryMapPath(PathFrom(prefab, source.rootBone), out rootBone))
            {
                failure = "root bone " + source.rootBone.name + " not found";
                return false;
            }
            return true;
        }
        SkinnedMeshBoneRemapCache? cache = FindRemapCache(source, prefab);
        Il2CppSystem.Collections.Generic.List<string>? paths = cache != null ? cache.CachedBonePaths : null;
        if (paths is null || paths.Count == 0)
        {
            failure = "it has no bones or bone paths";
            return false;
        }
        // The cached paths must match the mesh's bind poses one to one.
        if (paths.Count != source.sharedMesh.bindposes.Length)
        {
            failure = "its bone paths do not match its mesh";
            return false;
        }
        bones = new int[paths.Count];
        for (int i = 0; i < bones.Length; i++)
        {
            if (!skeleton.TryMapPath(paths[i], out bones[i]))
            {
                failure = "bone " + paths[i] + " not found";
                return false;
            }
        }
        string rootPath = cache!.CachedRootBonePath;
        if (!string.IsNullOrEmpty(rootPath) && !skeleton.TryMapPath(rootPath, out rootBone))
        {
            failure = "root bone " + rootPath + " not found";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The renderer's own cache comes first, then any cache in the prefab whose renderer has the
    /// same native pointer.
    /// </summary>
    private static SkinnedMeshBoneRemapCache? FindRemapCache(SkinnedMeshRenderer renderer, Transform prefab)
    {
        SkinnedMeshBoneRemapCache? cache = renderer.GetComponent<SkinnedMeshBoneRemapCache>();
        if (cache != null)
        {
            return cache;
        }
        foreach (SkinnedMeshBoneRemapCache candidate in prefab.GetComponentsInChildren<SkinnedMeshBoneRemapCache>(true))
        {
            SkinnedMeshRenderer? owner = candidate != null ? candidate._skinnedMeshRenderer : null;
            if (owner != null && owner.Pointer == renderer.Pointer)
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// True when some live skinned renderer has bones with a non-null first entry.
    /// </summary>
    private static bool CarriesBones(GameObject prefab)
    {
        foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!Live(renderer))
            {
                continue;
            }
            Il2CppReferenceArray<Transform> bones = renderer.bones;
            if (bones.Length > 0 && bones[0] != null)
            {
                return true;
            }
        }
        return false;
    }

    // enabled and active up to the prefab root
    private static bool Shown(Renderer renderer, Transform root)
    {
        // Walks up to the prefab root; the root's own active flag is not checked.
        if (!renderer.enabled)
        {
            return false;
        }
        for (Transform? node = renderer.transform; node != null; node = node.parent)
        {
            if (!node.gameObject.activeSelf && node.Pointer != root.Pointer)
            {
                return false;
            }
            if (node.Pointer == root.Pointer)
            {
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// For root/Armature/Hips/Spine the path is "Armature/Hips/Spine". A target outside the root
    /// collects every ancestor up to the scene top.
    /// </summary>
    private static string PathFrom(Transform root, Transform target)
    {
        List<string> names = new();
        for (Transform? node = target; node != null && node.Pointer != root.Pointer; node = node.parent)
        {
            names.Add(node.name);
        }
        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>
    /// Made inactive before parenting, so nothing built under it shows until Commit moves it out.
    /// </summary>
    private GameObject CreateStaging()
    {
        GameObject staging = new("Staging") { layer = _layer };
        staging.SetActive(false);
        staging.transform.SetParent(_root!.transform, false);
        return staging;
    }

    /// <summary>
    /// The part node starts under the job's staging object and is listed in the part's objects so
    /// Commit activates it.
    /// </summary>
    private PreviewPart NewPart(BuildJob job, string id, string? key, int expressionOffset)
    {
        PreviewPart part = new(this, id, key, expressionOffset);
        GameObject node = new(id) { layer = _layer };
        node.transform.SetParent(job.Staging!.transform, false);
        part.Node = node;
        part.Objects.Add(node);
        return part;
    }

    /// <summary>
    /// Makes a new skinned renderer sharing the source mesh and materials, bound to the skeleton
    /// nodes the bone indices name. It also copies bounds, quality and blend shape weights and
    /// turns skinned motion vectors off.
    /// </summary>
    private void CreateSkinned(
        PreviewPart part, SkinnedMeshRenderer source, Renderer? live, int[] bones, int rootBone,
        Transform? space, PreviewSkeleton skeleton)
    {
        GameObject holder = new(source.name) { layer = _layer };
        holder.transform.SetParent(part.Node.transform, false);
        PlaceRelative(holder.transform, source.transform, space);
        SkinnedMeshRenderer clone = holder.AddComponent<SkinnedMeshRenderer>();
        Mesh mesh = source.sharedMesh;
        clone.sharedMesh = mesh;
        Transform[] nodes = new Transform[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            nodes[i] = skeleton.Node(bones[i]);
        }
        clone.bones = new Il2CppReferenceArray<Transform>(nodes);
        // A root bone index of -1 leaves the root bone empty.
        clone.rootBone = rootBone >= 0 ? skeleton.Node(rootBone) : null;
        clone.localBounds = source.localBounds;
        clone.quality = source.quality;
        clone.skinnedMotionVectors = false;
        clone.sharedMaterials = source.sharedMaterials;
        int shapes = mesh.blendShapeCount;
        for (int i = 0; i < shapes; i++)
        {
            clone.SetBlendShapeWeight(i, source.GetBlendShapeWeight(i));
        }
        ConfigureRenderer(clone);
        part.Add(new PartRenderer(clone, live, bones));
    }

    /// <summary>
    /// Copies a mesh renderer with its mesh and materials under the given parent; a source without
    /// a live mesh is skipped silently.
    /// </summary>
    private void CreateStatic(
        PreviewPart part, Renderer source, Renderer? live, Transform parent, Transform? space, bool onBone)
    {
        MeshFilter? filter = source.GetComponent<MeshFilter>();
        Mesh? mesh = filter != null ? filter.sharedMesh : null;
        if (!Live(mesh))
        {
            return;
        }
        GameObject holder = new(source.name) { layer = _layer };
        if (onBone)
        {
            // outside the part's node, so it stays hidden until the commit
            holder.SetActive(false);
            part.Objects.Add(holder);
        }
        holder.transform.SetParent(parent, false);
        // With a space the world placement is converted into it; without one the source's local
        // position, rotation and scale are copied as they are.
        if (space != null)
        {
            PlaceRelative(holder.transform, source.transform, space);
        }
        else
        {
            holder.transform.localPosition = source.transform.localPosition;
            holder.transform.localRotation = source.transform.localRotation;
            holder.transform.localScale = source.transform.localScale;
        }
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = source.sharedMaterials;
        ConfigureRenderer(renderer);
        part.Add(new PartRenderer(renderer, live, null));
    }

    /// <summary>
    /// Swaps in the staged build. It moves load handles to the new parts, removes parts no longer
    /// wanted, swaps the skeleton, moves new parts under Parts and activates them, then poses,
    /// reframes and queues a result.
    /// </summary>
    private void Commit(BuildJob job)
    {
        // A job with no parts changes nothing on the stage and reports every failure.
        if (job.Parts.Count == 0)
        {
            string message = job.Failed.Count > 0
                ? "No part could be built: "
                    + string.Join("; ", job.Failed.Select(entry => entry.Key + ": " + entry.Value))
                : "The build had nothing to show.";
            DiscardJob(job);
            _completed.Add(PreviewBuildResult.Create(false, job.Id, message, null, job.Failed));
            return;
        }
        string? failure = null;
        foreach (PartLoad load in job.Loads)
        {
            if (load.Built == null)
            {
                continue;
            }
            // A new part owns its own load handle, or the handle taken from the part it rebuilt.
            // Nulling the load's handle keeps the release loop below from freeing it.
            load.Built.Handle = load.Handle ?? load.Rebuild?.TakeHandle();
            load.Handle = null;
        }
        HashSet<PreviewPart> next = new(job.Parts);
        // Old parts missing from the new set are untracked and removed; only the first failure is
        // kept.
        foreach (PreviewPart part in _parts)
        {
            if (next.Contains(part))
            {
                continue;
            }
            Untrack(part);
            failure ??= part.Remove();
        }
        if (job.Skeleton != null)
        {
            PreviewSkeleton? previous = _skeleton;
            // The new skeleton moves under Content. The old one is deactivated at once, since
            // Destroy only takes effect at the end of the frame.
            job.Skeleton.Root.SetParent(_content!.transform, false);
            _skeleton = job.Skeleton;
            if (previous != null && Live(previous.Root))
            {
                previous.Root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(previous.Root.gameObject);
            }
        }
        foreach (PreviewPart part in job.Parts)
        {
            // Kept parts are already parented, active and tracked.
            if (job.Kept.Contains(part))
            {
                continue;
            }
            part.Node.transform.SetParent(_partsRoot!.transform, false);
            foreach (GameObject item in part.Objects)
            {
                // Objects includes the part node and every bone-attached holder created inactive.
                item.SetActive(true);
            }
            foreach (PartRenderer entry in part.Entries)
            {
                Track(entry.Clone);
            }
        }
        _parts.Clear();
        _parts.AddRange(job.Parts);
        if (Live(job.Staging))
        {
            UnityEngine.Object.Destroy(job.Staging);
        }
        job.Staging = null;
        // Handles still left, such as those of failed loads, are released here.
        foreach (PartLoad load in job.Loads)
        {
            failure ??= ReleaseLoad(load.Handle);
        }
        _capture = job.Capture;
        _captureOptions = job.CaptureOptions;
        // Parts are reset to rest pose unless the capture asked for the live pose.
        if (!(_captureOptions?.LivePose ?? false))
        {
            PoseRest();
        }
        ContentChanged();
        Publish();
        if (failure != null)
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Preview stage swap cleanup failed: " + failure);
        }
        string summary = job.Failed.Count == 0
            ? "built " + job.Parts.Count + " parts"
            : "built " + job.Parts.Count + " parts; left out "
                + string.Join("; ", job.Failed.Select(entry => entry.Key + ": " + entry.Value));
        // Success only when no part failed; the rebuilt IDs and the failures go with the result.
        _completed.Add(PreviewBuildResult.Create(job.Failed.Count == 0, job.Id, summary, job.Rebuilt, job.Failed));
    }

    /// <summary>
    /// Removes the job's new parts (never kept ones), releases every handle and destroys the
    /// staging object. Returns the first failure.
    /// </summary>
    private string? DiscardJob(BuildJob job)
    {
        string? failure = null;
        foreach (PreviewPart part in job.Parts)
        {
            if (!job.Kept.Contains(part))
            {
                failure ??= part.Remove();
            }
        }
        foreach (PartLoad load in job.Loads)
        {
            failure ??= ReleaseLoad(load.Handle);
            load.Handle = null;
        }
        if (Live(job.Staging))
        {
            try
            {
                UnityEngine.Object.Destroy(job.Staging);
            }
            catch (Exception error)
            {
                failure ??= error.Message;
            }
        }
        job.Staging = null;
        return failure;
    }

    // the renderers with the most bones first
    private void PoseRest()
    {
        if (_skeleton == null)
        {
            return;
        }
        List<(SkinnedMeshRenderer Renderer, int[] Bones)> skinned = new();
        foreach (PreviewPart part in _parts)
        {
            foreach (PartRenderer entry in part.Entries)
            {
                if (entry.Skinned != null && entry.Bones != null && entry.Bones.Length != 0)
                {
                    skinned.Add((entry.Skinned, entry.Bones));
                }
            }
        }
        // The skeleton receives the skinned copies sorted by bone count, most first.
        _skeleton.ResetPose(skinned.OrderByDescending(item => item.Bones.Length).ToList());
    }

    /// <summary>
    /// Stops gate control of the part's copies; the part itself is removed by the caller.
    /// </summary>
    private void Untrack(PreviewPart part)
    {
        foreach (PartRenderer entry in part.Entries)
        {
            _renderers.Remove(entry.Clone);
        }
    }

    /// <summary>
    /// Drops the pending job and every part and clears queued results; objects under the root are
    /// destroyed with it.
    /// </summary>
    private string? ReleaseContent()
    {
        string? failure = null;
        if (_job != null)
        {
            failure = DiscardJob(_job);
            _job = null;
        }
        foreach (PreviewPart part in _parts)
        {
            failure ??= part.Remove();
        }
        _parts.Clear();
        _completed.Clear();
        _skeleton = null;
        _capture = null;
        _content = null;
        _partsRoot = null;
        return failure;
    }

    /// <summary>
    /// Reads the local player and stages copies synchronously. The commit happens on the next tick
    /// through UpdateBuild, like any build.
    /// </summary>
    public bool TryCaptureLocalPlayer(PreviewCaptureOptions? options, out long buildId, out string status)
    {
        buildId = 0;
        if (!Usable(out status))
        {
            return false;
        }
        if (!PlayerAppearanceCapture.TryRead(out PlayerAppearanceCapture? capture, out status))
        {
            return false;
        }
        BuildJob job = new(++_nextBuildId)
        {
            Capture = capture,
            CaptureOptions = new PreviewCaptureOptions { LivePose = options != null && options.LivePose },
            Staged = true
        };
        try
        {
            StageCapture(job);
        }
        catch (Exception error)
        {
            DiscardJob(job);
            status = "The local player could not be captured: " + error.Message;
            return false;
        }
        // When every renderer failed, the job is discarded and the failures are joined into the
        // status.
        if (job.Parts.Count == 0)
        {
            DiscardJob(job);
            status = "No renderer of the local player could be copied: " + string.Join("; ", job.Failed.Values);
            return false;
        }
        Supersede(job);
        buildId = job.Id;
        status = "building";
        return true;
    }

    public bool Sync() => Sync(out _);

    /// <summary>
    /// Updates the copies from the live player and detects changes that need a fresh capture.
    /// Returns true when the copies are current; otherwise it may start a re-capture, at most once
    /// per 0.5 s and only while no build is running.
    /// </summary>
    public bool Sync(out string status)
    {
        if (!Usable(out status))
        {
            return false;
        }
        PlayerAppearanceCapture? capture = _capture;
        if (capture == null)
        {
            status = "Nothing on the stage was captured from the local player.";
            return false;
        }
        string? rebuild = capture.Changed() ? "the player's look changed" : null;
        bool updated = false;
        foreach (PreviewPart part in _parts)
        {
            foreach (PartRenderer entry in part.Entries)
            {
                // Entries without a source renderer, such as prefab copies, are skipped.
                if (entry.Source == null || !Live(entry.Clone))
                {
                    continue;
                }
                if (!Live(entry.Source))
                {
                    rebuild ??= "a source renderer was destroyed";
                    continue;
                }
                if (entry.SourceSkinned != null && entry.Skinned != null
                    && !SameMesh(entry.SourceSkinned.sharedMesh, entry.Skinned.sharedMesh))
                {
                    rebuild ??= "a mesh changed";
                    continue;
                }
                // Any entry reporting a change makes the stage redraw.
                updated |= entry.Sync(part.Visible);
            }
        }
        if (rebuild == null)
        {
            // a renderer the capture skipped that has since been shown
            foreach (PlayerAppearanceCapture.Source source in capture.Sources)
            {
                foreach (Renderer renderer in source.Skipped)
                {
                    if (Live(renderer) && renderer!.enabled && renderer.gameObject.activeInHierarchy)
                    {
                        rebuild = "a hidden renderer was shown";
                        break;
                    }
                }
                if (rebuild != null)
                {
                    break;
                }
            }
        }
        if (updated)
        {
            _dirty = true;
        }
        if (rebuild == null)
        {
            status = "";
            return true;
        }
        status = "rebuilding: " + rebuild;
        // With a build already running, or too soon after the last re-capture, it only reports the
        // reason.
        if (_job == null && Time.unscaledTime >= _recaptureAt)
        {
            _recaptureAt = Time.unscaledTime + RecaptureInterval;
            if (!TryCaptureLocalPlayer(_captureOptions, out _, out string failure))
            {
                status = "rebuild waiting: " + failure;
            }
        }
        return false;
    }

    /// <summary>
    /// The skeleton key includes the job id, so each capture builds a new skeleton.
    /// </summary>
    private void StageCapture(BuildJob job)
    {
        PlayerAppearanceCapture capture = job.Capture!;
        job.Staging = CreateStaging();
        job.Skeleton = new PreviewSkeleton(
            "capture:" + job.Id, capture.SkeletonRoot, capture.Space, job.Staging!.transform, _layer);
        PreviewSkeleton skeleton = job.Skeleton!;
        foreach (PlayerAppearanceCapture.Source source in capture.Sources)
        {
            // A source with no enabled renderers adds no part.
            if (source.Enabled.Count == 0)
            {
                continue;
            }
            PreviewPart part = NewPart(job, source.PartId, null, source.ExpressionOffset);
            string? failure = null;
            foreach (Renderer renderer in source.Enabled)
            {
                try
                {
                    if (Live(renderer))
                    {
                        failure = CloneLive(part, renderer!, capture.Space, skeleton);
                    }
                    else
                    {
                        failure = "a renderer was destroyed during the capture";
                    }
                }
                catch (Exception error)
                {
                    failure = error.Message;
                }
                if (failure != null)
                {
                    // The first failing renderer ends the source, and its part is removed below.
                    break;
                }
            }
            if (failure == null && part.Entries.Count == 0)
            {
                failure = "it has no mesh to show";
            }
            if (failure != null)
            {
                part.Remove();
                job.Failed[source.PartId] = failure;
            }
            else
            {
                job.Parts.Add(part);
                job.Rebuilt.Add(source.PartId);
            }
        }
    }

    /// <summary>
    /// Copies one live renderer into the part. Returns a failure message, or null when the renderer
    /// was copied or skipped.
    /// </summary>
    private string? CloneLive(PreviewPart part, Renderer renderer, Transform? space, PreviewSkeleton skeleton)
    {
        SkinnedMeshRenderer? source = renderer.TryCast<SkinnedMeshRenderer>();
        if (source == null)
        {
            // a rigid piece rides its parent bone's copy when the skeleton has it,
            // otherwise it stays where it was captured
            Transform? parent = renderer.transform.parent;
            if (parent != null && skeleton.TryMap(parent, out int bindBone))
            {
                CreateStatic(part, renderer, renderer, skeleton.Node(bindBone), null, true);
            }
            else
            {
                CreateStatic(part, renderer, renderer, part.Node.transform, space, false);
            }
            return null;
        }
        // A skinned renderer without a mesh adds nothing and fails nothing.
        if (!Live(source!.sharedMesh))
        {
            return null;
        }
        Il2CppReferenceArray<Transform> bones = source.bones;
        int[] mapped = new int[bones.Length];
        for (int index = 0; index < bones.Length; index++)
        {
            // Every bone must map into the skeleton, or the whole source fails.
            if (!skeleton.TryMap(bones[index], out mapped[index]))
            {
                return "bone " + (bones[index] != null ? bones[index]!.name : "#" + index)
                    + " not found";
            }
        }
        int rootBone = -1;
        Transform? root = source.rootBone;
        if (root != null && !skeleton.TryMap(root, out rootBone))
        {
            return "root bone " + root.name + " not found";
        }
        CreateSkinned(part, source, renderer, mapped, rootBone, space, skeleton);
        return null;
    }

    /// <summary>
    /// True only when both meshes are alive and share a native pointer.
    /// </summary>
    private static bool SameMesh(Mesh? first, Mesh? second)
        => first is not null && second is not null && !first.WasCollected && !second.WasCollected
            && first.Pointer == second.Pointer;
}
