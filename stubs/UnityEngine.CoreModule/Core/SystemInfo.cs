// Stand-in for UnityEngine.CoreModule (UnityEngine.SystemInfo): device facts; the host sets them.
namespace UnityEngine;

public partial class SystemInfo
{
    public static string graphicsDeviceName { get; set; } = "Null Device";
    public static string graphicsDeviceVendor { get; set; } = string.Empty;
    public static int graphicsDeviceVendorID { get; set; }
    public static int graphicsDeviceID { get; set; }
    public static string graphicsDeviceVersion { get; set; } = "Null";
    public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    public static int graphicsShaderLevel { get; set; }
    public static int graphicsMemorySize { get; set; }
    public static bool supportsComputeShaders { get; set; }
    public static bool supportsGeometryShaders { get; set; }
    public static bool supportsTessellationShaders { get; set; }
    public static bool supportsInstancing { get; set; }
    public static bool supportsRayTracing { get; set; }
    public static bool supportsAsyncCompute { get; set; }
    public static bool supportsAsyncGPUReadback { get; set; }
    public static bool supportsGraphicsFence { get; set; }
    public static string operatingSystem { get; set; } = Environment.OSVersion.ToString();
    public static string processorType { get; set; } = string.Empty;
    public static int processorCount { get; set; } = Environment.ProcessorCount;
    public static int systemMemorySize { get; set; }
    public static string deviceName { get; set; } = Environment.MachineName;
    /// <summary>
    /// Empty unless the host sets it, while Unity returns a per-device identifier.
    /// </summary>
    public static string deviceUniqueIdentifier { get; set; } = string.Empty;
}
