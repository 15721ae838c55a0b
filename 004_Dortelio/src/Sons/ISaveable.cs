namespace Dortelio.Sons;

/// <summary>
/// Selects a Sons save side effect. A service without this preference uses
/// its compatibility default.
/// </summary>
public interface ISaveStoragePreference
{
    SaveStorageMode StorageMode { get; }
}

/// <summary>
/// SidecarJson is 0, so default(SaveStorageMode) and an unassigned field both select it.
/// </summary>
public enum SaveStorageMode
{
    SidecarJson,
    EmbeddedPreferred,
    EmbeddedRequired,
}

/// <summary>A piece of mod state that is written to and read from a save.</summary>
public interface ISaveable
{
    string ModId { get; }
    string Name { get; }
    bool IncludeInPlayerSave { get; }

    string Save();
    void Load(string data);
}
