/*
 * Immutable, read-only records that describe audio state: the overall bank system, each loaded
 * bank, each playback, and an event's metadata with one page of its parameters. Constructors are
 * internal, so outside code can only read these values. The option types are the exception:
 * callers build them with init-only setters and the defaults declared here. AudioEventMetadata
 * holds a window of parameters, and ParameterOffset and NextParameterOffset let a caller request
 * the following page.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dortelio.Sons {
/// <summary>
/// Combines the system flags, the last operation and its error with lists of bank and playback
/// snapshots. It keeps the list references it is given rather than copying them.
/// </summary>
public sealed class AudioBankState {
  internal AudioBankState(bool initialized, bool stopping, string operation,
      string error, IReadOnlyList<AudioBankSnapshot> banks,
      IReadOnlyList<AudioPlaybackSnapshot> playbacks) {
    Initialized = initialized;
    Stopping = stopping;
    LastOperation = operation;
    LastError = error;
    Banks = banks;
    Playbacks = playbacks;
  }

  public bool Initialized {
    get;
  }
  public bool Stopping {
    get;
  }
  public string LastOperation {
    get;
  }
  public string LastError {
    get;
  }
  public IReadOnlyList<AudioBankSnapshot> Banks {
    get;
  }
  public IReadOnlyList<AudioPlaybackSnapshot> Playbacks {
    get;
  }
}

/// <summary>
/// Describes one bank file. The two owns flags record separately whether this entry holds the
/// content and the strings data.
/// </summary>
public sealed class AudioBankSnapshot {
  internal AudioBankSnapshot(string modId, string path, string stringsPath,
      bool loaded, bool ownsContent, bool ownsStrings, bool samplesRequested,
      string lastSampleLoadingState, string error) {
    ModId = modId;
    FullPath = path;
    StringsFullPath = stringsPath;
    Loaded = loaded;
    OwnsContent = ownsContent;
    OwnsStrings = ownsStrings;
    SamplesRequested = samplesRequested;
    LastSampleLoadingState = lastSampleLoadingState;
    Error = error;
  }

  public string ModId {
    get;
  }
  public string FullPath {
    get;
  }
  public string StringsFullPath {
    get;
  }
  public bool Loaded {
    get;
  }
  public bool OwnsContent {
    get;
  }
  public bool OwnsStrings {
    get;
  }
  public bool SamplesRequested {
    get;
  }
  public string LastSampleLoadingState {
    get;
  }
  public string Error {
    get;
  }
}

public sealed class AudioEventSnapshot {
  internal AudioEventSnapshot(string id, string path, string pathStatus) {
    Id = id;
    // A null path becomes an empty string, so readers need no null check. Id and PathStatus are
    // stored as given.
    Path = path ?? "";
    PathStatus = pathStatus;
  }

  public string Id {
    get;
  }
  public string Path {
    get;
  }
  public string PathStatus {
    get;
  }
}

/// <summary>
/// Volume and Pitch default to 1. Attributes stays null unless it is set. Init-only setters fix all
/// three once the object is built.
/// </summary>
public sealed class AudioPlaybackOptions {
  public float Volume {
    get;
    init;
  } = 1;
  public float Pitch {
    get;
    init;
  } = 1;
  public AudioAttributes Attributes {
    get;
    init;
  }
}

public sealed class AudioAttributes {
  public Vector3 Position {
    get;
    init;
  }
  public Vector3 Velocity {
    get;
    init;
  }
  public Vector3 Forward {
    get;
    // A new Vector3 is all zeros, so these initializers give Forward (0,0,1) and Up (0,1,0).
    // Position and Velocity stay at zero.
    init;
  } = new Vector3 { z = 1 };
  public Vector3 Up {
    get;
    init;
  } = new Vector3 { y = 1 };
}

public sealed class AudioPlaybackSnapshot {
  internal AudioPlaybackSnapshot(long id, string modId, string bankPath,
      string eventId, bool is3D, bool startSubmitted, bool releaseSubmitted,
      string lastPlaybackState, string error) {
    Id = id;
    ModId = modId;
    BankFullPath = bankPath;
    EventId = eventId;
    Is3D = is3D;
    StartSubmitted = startSubmitted;
    ReleaseSubmitted = releaseSubmitted;
    LastPlaybackState = lastPlaybackState;
    Error = error;
  }

  public long Id {
    get;
  }
  public string ModId {
    get;
  }
  public string BankFullPath {
    get;
  }
  public string EventId {
    get;
  }
  public bool Is3D {
    get;
  }
  public bool StartSubmitted {
    get;
  }
  public bool ReleaseSubmitted {
    get;
  }
  public string LastPlaybackState {
    get;
  }
  public string Error {
    get;
  }
}

/// <summary>
/// Describes one event and the slice of its parameters that starts at ParameterOffset, out of
/// TotalParameterCount.
/// </summary>
public sealed class AudioEventMetadata {
  internal AudioEventMetadata(string modId, string bankPath, string eventId,
      string path, string pathStatus, long playbackId, int length, bool is3D,
      bool isOneShot, int parameterOffset, int totalParameterCount,
      IReadOnlyList<AudioParameterSnapshot> parameters,
      int unavailableValueCount) {
    ModId = modId;
    BankFullPath = bankPath;
    EventId = eventId;
    Path = path ?? "";
    PathStatus = pathStatus;
    PlaybackId = playbackId;
    TimelineLengthMilliseconds = length;
    Is3D = is3D;
    IsOneShot = isOneShot;
    ParameterOffset = parameterOffset;
    TotalParameterCount = totalParameterCount;
    Parameters = parameters;
    UnavailableValueCount = unavailableValueCount;
  }

  public string ModId {
    get;
  }
  public string BankFullPath {
    get;
  }
  public string EventId {
    get;
  }
  public string Path {
    get;
  }
  public string PathStatus {
    get;
  }
  public long PlaybackId {
    get;
  }
  public int TimelineLengthMilliseconds {
    get;
  }
  public bool Is3D {
    get;
  }
  public bool IsOneShot {
    get;
  }
  public int ParameterOffset {
    get;
  }
  public int TotalParameterCount {
    get;
  }
  /// <summary>
  /// Compares only this page's count with the total and ignores the offset. For example, 5 of 15
  /// parameters gives true.
  /// </summary>
  public bool Truncated => Parameters.Count != TotalParameterCount;
  public int NextParameterOffset {
    get {
      // Gives -1 when no parameters remain. Offset 0, 5 returned, total 15 gives 5. Offset 10, 5
      // returned, total 15 reaches 15 and gives -1.
      return ParameterOffset + Parameters.Count >= TotalParameterCount
          ? -1
          : ParameterOffset + Parameters.Count;
    }
  }
  public IReadOnlyList<AudioParameterSnapshot> Parameters {
    get;
  }
  public int UnavailableValueCount {
    get;
  }
}

/// <summary>
/// Value and FinalValue are nullable, and ValueStatus accompanies them. A null Name is stored as an
/// empty string.
/// </summary>
public sealed class AudioParameterSnapshot {
  internal AudioParameterSnapshot(int index, string name, uint idData1,
      uint idData2, float minimum, float maximum, float defaultValue,
      string type, uint flags, bool isReadOnly, bool isAutomatic, bool isGlobal,
      float? value, float? finalValue, string valueStatus) {
    Index = index;
    Name = name ?? "";
    IdData1 = idData1;
    IdData2 = idData2;
    Minimum = minimum;
    Maximum = maximum;
    DefaultValue = defaultValue;
    Type = type;
    Flags = flags;
    IsReadOnly = isReadOnly;
    IsAutomatic = isAutomatic;
    IsGlobal = isGlobal;
    Value = value;
    FinalValue = finalValue;
    ValueStatus = valueStatus;
  }

  public int Index {
    get;
  }
  public string Name {
    get;
  }
  public uint IdData1 {
    get;
  }
  public uint IdData2 {
    get;
  }
  public float Minimum {
    get;
  }
  public float Maximum {
    get;
  }
  public float DefaultValue {
    get;
  }
  public string Type {
    get;
  }
  public uint Flags {
    get;
  }
  public bool IsReadOnly {
    get;
  }
  public bool IsAutomatic {
    get;
  }
  public bool IsGlobal {
    get;
  }
  public float? Value {
    get;
  }
  public float? FinalValue {
    get;
  }
  public string ValueStatus {
    get;
  }
}
}
