/*
 * Internal enums name the building blocks of the mods menu: control kinds, user intents,
 * navigation and page kinds, row kinds and templates, theme tiers, tones and screen panel row
 * kinds. Being internal, they are visible only inside this assembly. Each first member is zero, so
 * None, Group, Home, Info, Card, Plain, Neutral or Header is the default value.
 */
namespace Dortelio.Loader;

internal enum MenuControlKind
{
    None,
    Toggle,
    Choice,
    Slider,
    TextApply,
    InputLive,
    Run,
    Open,
    Swatches,
    Input
}

internal enum MenuIntentKind
{
    None,
    Open,
    Back,
    Refresh,
    ApplySetting,
    ApplyConfigValue,
    SetInput,
    RunCommand,
    SetFilter,
    Expand,
    Collapse,
    OpenConfigFile,
    OpenLiveSettings,
    OpenModActions
}

internal enum MenuNavKind
{
    Group,
    Mod,
    Provider,
    Home,
    About
}

internal enum MenuPageKind
{
    Home,
    Mod,
    Provider,
    About,
    Loading,
    Card
}

internal enum MenuRowKind
{
    Info,
    ModEntry,
    ProviderLink,
    Content,
    Setting,
    ConfigValue,
    Input,
    Command,
    Credit,
    FriendlyConfig,
    Toggle
}

internal enum MenuRowTemplate
{
    Card,
    Header,
    Notice,
    Value,
    Link,
    Toggle,
    Choice,
    Slider,
    TextApply,
    Input,
    Command,
    Swatches,
    Stats
}

internal enum MenuThemeTier
{
    Plain,
    Mixed,
    Native
}

internal enum MenuTone
{
    Neutral,
    Good,
    Info,
    Warn,
    Bad
}

internal enum ScreenPanelRowKind
{
    Header,
    Slider,
    Choice,
    Toggle,
    Button,
    Swatches,
    Label
}
