/*
 * Declares the menu provider contract. Every provider exposes its id, name, kind, priority,
 * source, description and two flags through IMenuProvider, and four derived interfaces add
 * commands, content, inputs and settings. Reads return snapshots, while writes use a Try pattern
 * that returns a bool and reports a CommandResultSnapshot through an out parameter.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Loader;

public interface IMenuProvider
{
    string Id { get; }
    string DisplayName { get; }
    string Kind { get; }
    int Priority { get; }
    string Source { get; }
    string Description { get; }
    bool RequiresAuthorization { get; }
    bool Enabled { get; }
}

public interface ICommandProvider : IMenuProvider
{
    IReadOnlyList<CommandSnapshot> GetCommands();
    bool TryInvokeCommand(string commandId, out CommandResultSnapshot result);
}

public interface IMenuContentProvider : IMenuProvider
{
    MenuContentSnapshot CreateContent();
}

public interface IMenuInputProvider : IMenuProvider
{
    MenuInputSnapshot GetInputs();
    bool TrySetInput(Guid scope, string fieldId, string value, out CommandResultSnapshot result);
}

public interface IMenuSettingsProvider : IMenuProvider
{
    MenuSettingsSnapshot GetSettings();
    bool TrySetSetting(Guid scope, string key, string value, CommandOrigin origin,
        out CommandResultSnapshot result);
}

