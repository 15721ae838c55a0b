using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortelio.Diagnostics;

public sealed record ConsoleEntry(long Id, DateTimeOffset Timestamp, string Level, string Source, string Message);
public sealed record ConsoleCommandInfo(string Name, string Description, bool Enabled, bool RequiresConfirmation, bool AcceptsArguments = false);
/// <summary>
/// Omitted fields fall back to these defaults: After 0, Limit 256, Command and Arguments empty,
/// Confirmed false.
/// </summary>
public sealed record ConsoleRequest(string Operation, long After = 0, int Limit = 256, string Command = "", bool Confirmed = false, string Arguments = "");

/// <summary>
/// Record equality compares the array members by reference, so two snapshots with identical
/// contents but separate arrays are unequal.
/// </summary>
public sealed record ConsoleSnapshot(
    string SessionId,
    string Phase,
    string Summary,
    bool Ready,
    long FirstId,
    long LastId,
    long Dropped,
    ConsoleEntry[] Entries,
    ConsoleCommandInfo[] Commands,
    string[] Mods,
    bool Accepted = false,
    string Detail = "");

public sealed record ConsoleEndpoint(int Schema, string Pipe, int ProcessId, DateTimeOffset StartedUtc);
