/*
 * Preview options: focus, light rig, part source and render mode. Stage tier names are kept as
 * lowercase string constants.
 */
namespace Dortelio.Sons;

public enum PreviewFocus
{
    Body,
    Face,
    Hands,
    LeftHand,
    RightHand
}

public enum PreviewLightRig
{
    Neutral,
    None
}

internal enum PreviewPartSource
{
    Addressable,
    Prefab
}

public enum PreviewRenderMode
{
    OnDemand,
    Continuous
}

public static class PreviewStageTiers
{
    public const string Base            = "base";
    public const string VolumeOverrides = "volume-overrides";
}
