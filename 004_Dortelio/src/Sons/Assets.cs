/*
 * Manages per-mod asset and audio files under the loader's storage roots. It resolves and lists
 * files, loads and unloads Unity AssetBundles, and turns audio files into AudioClips by decoding
 * them through the game's FMOD system. All registries and counters live in static dictionaries and
 * fields guarded by SyncRoot. Unity and FMOD calls run outside that lock and only on the thread
 * captured by Initialize. Audio loads happen in two phases: TryBeginLoadAudioClip starts a
 * non-blocking decode, and each later Tick turns finished decodes into registered clips. Changes
 * republish an AssetsSnapshot through Refresh for the service registry and the status menu.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using FMOD;
using FMOD.Studio;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// All state is process-wide. Initialize must run once on the Unity lifecycle thread before any
    /// method that calls EnsureRuntimeThread can succeed.
    /// </summary>
    public static class Assets
    {
        /// <summary>
        /// Publish stores the latest AssetsSnapshot with Modding.SetService under this key.
        /// </summary>
        public const string ServiceKey = "solmerel.sons.assets";
        internal const string SolmeRelAssetsDirectoryName = "Assets";
        internal const string SolmeRelAudioDirectoryName = "Audio";
        internal const string SolmeRelModAssetsDirectoryName = "Mods";
        /// <summary>
        /// Default and hard cap for file listings and bundle path lists. A request of 0 or less
        /// uses 256, and anything above 1024 is cut to 1024.
        /// </summary>
        internal const int DefaultMaxListedFiles = 256;
        internal const int MaxListedFiles = 1024;
        /// <summary>
        /// Reported through SupportedAssetExtensions. Only .assetbundle and .bundle are accepted by
        /// TryLoadAssetBundle.
        /// </summary>
        private static readonly string[] AssetExtensions = { ".assetbundle", ".bundle", ".prefab", ".mat", ".png", ".jpg", ".jpeg", ".json", ".txt" };
        /// <summary>
        /// .bank is listed for discovery, but IsAudioClipFile rejects it, so banks are never
        /// decoded into AudioClips here.
        /// </summary>
        private static readonly string[] AudioExtensions = { ".wav", ".ogg", ".mp3", ".aiff", ".aif", ".bank" };
        /// <summary>
        /// Guards the three registries, the counters, the last-operation fields and _state. Unity
        /// and FMOD work is done outside it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keyed by CreateAssetKey. The case-insensitive comparer makes keys that differ only in
        /// case collide.
        /// </summary>
        private static readonly Dictionary<string, LoadedAssetBundleHandle> LoadedAssetBundles = new Dictionary<string, LoadedAssetBundleHandle>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, LoadedAudioClipHandle> LoadedAudioClips = new Dictionary<string, LoadedAudioClipHandle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds decodes that have started but that Tick has not yet completed. It also holds
        /// canceled entries whose FMOD request could not be disposed.
        /// </summary>
        private static readonly Dictionary<string, PendingAudioClipLoadHandle> PendingAudioClipLoads = new Dictionary<string, PendingAudioClipLoadHandle>(StringComparer.OrdinalIgnoreCase);
        private static AssetsSnapshot _state = AssetsSnapshot.CreateUnknown();
        /// <summary>
        /// Environment.TickCount64 at the last Refresh. CreateContent reuses _state while it is
        /// under 2000 ms old.
        /// </summary>
        private static long _refreshedAt;
        private static bool _initialized;
        /// <summary>
        /// Stays 0 until Initialize, so EnsureRuntimeThread rejects every caller before then.
        /// </summary>
        private static int _ownerThreadId;
        private static int _assetBundleLoadAttemptCount;
        private static int _assetBundleLoadFailureCount;
        private static int _assetBundleUnloadCount;
        private static int _audioClipLoadAttemptCount;
        private static int _audioClipLoadFailureCount;
        private static int _audioClipLoadCompleteCount;
        private static int _audioClipUnloadCount;
        /// <summary>
        /// Last operation name and error, shown in the menu. Each operation resets the error to
        /// empty, and failure paths overwrite it.
        /// </summary>
        private static string _lastAssetOperation = "initialize";
        private static string _lastAssetError = "";

        /// <summary>
        /// Registry entry for one loaded bundle. Its content index is built lazily on first
        /// inspection and then reused for the handle's lifetime.
        /// </summary>
        private sealed class LoadedAssetBundleHandle
        {
            internal LoadedAssetBundleHandle(string key, string modId, string normalizedModId, string relativePath, string fullPath, AssetBundle bundle, string loadedUtc)
            {
                Key = key ?? "";
                ModId = modId ?? "";
                NormalizedModId = normalizedModId ?? "";
                RelativePath = relativePath ?? "";
                FullPath = fullPath ?? "";
                Bundle = bundle;
                LoadedUtc = loadedUtc ?? "";
            }

            internal string Key { get; }
            internal string ModId { get; }
            internal string NormalizedModId { get; }
            internal string RelativePath { get; }
            internal string FullPath { get; }
            internal AssetBundle Bundle { get; }
            internal string LoadedUtc { get; }
            internal string[] ContentPaths { get; private set; }
            internal bool IsSceneBundle { get; private set; }
            internal string ContentIndexUtc { get; private set; }

            /// <summary>
            /// Builds the sorted path index once. ContentPaths is assigned last, so if Unity
            /// returns a null or partial list, the exception leaves the index unset and the next
            /// call tries again.
            /// </summary>
            internal void EnsureContentIndex()
            {
                if (ContentPaths != null) return;

                bool scene = Bundle.isStreamedSceneAssetBundle;
                // Scene bundles expose scene paths and other bundles expose asset names; either
                // list becomes ContentPaths.
                Il2CppStringArray source = scene ? Bundle.GetAllScenePaths() : Bundle.GetAllAssetNames();
                if (source == null) throw new InvalidOperationException("Unity did not return a bundle path index; contents are unknown.");

                string[] paths = new string[source.Length];
                for (int i = 0; i < paths.Length; i++)
                {
                    string path = source[i];
                    if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("Unity returned an incomplete bundle path index; contents are unknown.");
                    paths[i] = path;
                }

                // The ordinal order is required. TryInspectMeshAsset looks up exact paths with
                // Array.BinarySearch using the same comparer, and any other order would make that
                // search miss entries that are present.
                Array.Sort(paths, StringComparer.Ordinal);
                IsSceneBundle = scene;
                ContentIndexUtc = DateTimeOffset.UtcNow.ToString("O");
                ContentPaths = paths;
            }

            internal LoadedAssetBundleSnapshot ToSnapshot()
            {
                return new LoadedAssetBundleSnapshot(Key, ModId, NormalizedModId, RelativePath, FullPath, LoadedUtc);
            }
        }

        /// <summary>
        /// Registry entry for a clip created by CompleteAudioClipLoad.
        /// </summary>
        private sealed class LoadedAudioClipHandle
        {
            internal LoadedAudioClipHandle(string key, string modId, string normalizedModId, string relativePath, string fullPath, string audioType, AudioClip clip, string loadedUtc)
            {
                Key = key ?? "";
                ModId = modId ?? "";
                NormalizedModId = normalizedModId ?? "";
                RelativePath = relativePath ?? "";
                FullPath = fullPath ?? "";
                AudioType = audioType ?? "";
                Clip = clip;
                LoadedUtc = loadedUtc ?? "";
                // Length, channels, frequency and samples are read once here. ToSnapshot reports
                // these cached values without touching the clip again.
                Length = clip.length;
                Channels = clip.channels;
                Frequency = clip.frequency;
                Samples = clip.samples;
            }

            internal string Key { get; }
            internal string ModId { get; }
            internal string NormalizedModId { get; }
            internal string RelativePath { get; }
            internal string FullPath { get; }
            internal string AudioType { get; }
            internal AudioClip Clip { get; }
            internal string LoadedUtc { get; }
            private float Length { get; }
            private int Channels { get; }
            private int Frequency { get; }
            private int Samples { get; }

            internal LoadedAudioClipSnapshot ToSnapshot()
            {
                return new LoadedAudioClipSnapshot(Key, ModId, NormalizedModId, RelativePath, FullPath, AudioType, LoadedUtc, Length, Channels, Frequency, Samples);
            }
        }

        /// <summary>
        /// Wraps one FMOD Sound opened from a file. Start opens it, IsDone polls the decode,
        /// ReadSamples copies the decoded PCM into floats, and Dispose releases the sound. It keeps
        /// the Studio system it was created on and throws rather than touch the sound once that
        /// system is no longer valid.
        /// </summary>
        private sealed class AudioClipFileRequest : IDisposable
        {
            /// <summary>
            /// Upper bound on decoded samples across all channels: 64 × 1024 × 1024 = 67,108,864.
            /// At 48 kHz stereo that is 67,108,864 / 96,000 ≈ 699 seconds.
            /// </summary>
            private const uint MaxDecodedSamples = 64U * 1024U * 1024U;
            private FMOD.Studio.System _system;
            private FMOD.Sound _sound;

            internal void Start(string fullPath)
            {
                // Throws unless the game's FMOD Studio wrapper exists and reports isInitialized.
                if (!FMOD_StudioSystem.TryGetInstance(out FMOD_StudioSystem wrapper, false) ||
                    wrapper == null || !wrapper.isInitialized)
                {
                    throw new InvalidOperationException("The game's FMOD Studio system is not initialized.");
                }

                _system = wrapper.System;
                EnsureSystem();
                Check(_system.getCoreSystem(out FMOD.System core), "get the audio decoder");
                // CREATESAMPLE decodes the whole file into memory. NONBLOCKING makes createSound
                // return at once while decoding continues, which is why IsDone must be polled
                // before ReadSamples.
                Check(core.createSound(fullPath,
                    MODE.LOOP_OFF | MODE._2D | MODE.CREATESAMPLE | MODE.ACCURATETIME | MODE.NONBLOCKING,
                    out _sound), "open the audio file");
                if (!_sound.hasHandle()) throw new InvalidOperationException("FMOD did not return an audio file handle.");
            }

            /// <summary>
            /// True only once FMOD reports READY. An ERROR open state throws InvalidDataException,
            /// and any other state returns false. Tick relies on that throw to retire failed
            /// decodes.
            /// </summary>
            internal bool IsDone
            {
                get
                {
                    EnsureSystem();
                    OPENSTATE state = default;
                    uint percentBuffered = default;
                    bool starving = default, diskBusy = default;
                    Check(_sound.getOpenState(ref state, ref percentBuffered, ref starving, ref diskBusy), "poll audio decoding");
                    if (state == OPENSTATE.ERROR) throw new InvalidDataException("FMOD could not decode the audio file.");
                    return state == OPENSTATE.READY;
                }
            }

            /// <summary>
            /// Precondition: IsDone is true. Returns interleaved float samples, the channel count
            /// and the rounded sample rate. Example: one second of 48 kHz stereo PCM16 gives length
            /// 192,000 bytes, 96,000 floats, channels 2 and frequency 48000.
            /// </summary>
            internal Il2CppStructArray<float> ReadSamples(out int channels, out int frequency)
            {
                if (!IsDone) throw new InvalidOperationException("Audio decoding is not complete.");
                SOUND_TYPE type = default;
                SOUND_FORMAT format = default;
                int bits = default;
                channels = 0;
                Check(_sound.getFormat(ref type, ref format, ref channels, ref bits),
                    "read the audio format");
                Check(_sound.getDefaults(out float defaultFrequency, out _), "read the audio sample rate");
                // The length is asked for in PCM bytes so it can be divided by the byte width
                // chosen just below.
                Check(_sound.getLength(out uint length, TIMEUNIT.PCMBYTES), "read the decoded audio length");

                int bytesPerSample = format switch
                {
                    SOUND_FORMAT.PCM8 => 1,
                    SOUND_FORMAT.PCM16 => 2,
                    SOUND_FORMAT.PCM24 => 3,
                    SOUND_FORMAT.PCM32 or SOUND_FORMAT.PCMFLOAT => 4,
                    _ => throw new InvalidDataException("FMOD returned non-PCM audio data: " + format),
                };
                // Rejects dimensions that would split samples unevenly. The bit depth must match
                // the format width, and the byte length must be a whole number of frames; stereo
                // PCM16, for example, needs a multiple of 4 bytes.
                if (channels <= 0 || bits != bytesPerSample * 8 || length == 0 || length > int.MaxValue ||
                    length % ((uint)channels * (uint)bytesPerSample) != 0 ||
                    !float.IsFinite(defaultFrequency) || defaultFrequency <= 0)
                {
                    throw new InvalidDataException("FMOD returned invalid decoded audio dimensions.");
                }

                // Rounded to whole hertz. checked makes a rate beyond int range throw
                // OverflowException instead of wrapping.
                frequency = checked((int)Math.Round(defaultFrequency));
                if (frequency <= 0) throw new InvalidDataException("FMOD returned an invalid audio sample rate.");
                // The limit is tested before the array is allocated, so an oversized file fails
                // without allocating its buffer.
                if (length / (uint)bytesPerSample > MaxDecodedSamples)
                {
                    throw new InvalidDataException("Decoded audio exceeds the AudioClip limit of " + MaxDecodedSamples.ToString() +
                        " samples (about 11 minutes of 48 kHz stereo). Use an FMOD bank for longer audio.");
                }

                Il2CppStructArray<float> samples = new Il2CppStructArray<float>(length / (uint)bytesPerSample);
                // lock may return the data in two pieces. Both are copied in order and must
                // together cover exactly length bytes.
                Check(_sound.@lock(0, length, out IntPtr first, out IntPtr second,
                    out uint firstLength, out uint secondLength), "access the decoded audio samples");
                try
                {
                    // Each piece must hold whole samples, and a non-empty piece must have a
                    // pointer. Otherwise the copy below would read partial values or null memory.
                    if (firstLength + secondLength != length || firstLength % (uint)bytesPerSample != 0 ||
                        secondLength % (uint)bytesPerSample != 0 ||
                        (firstLength != 0 && first == IntPtr.Zero) || (secondLength != 0 && second == IntPtr.Zero))
                    {
                        throw new InvalidDataException("FMOD returned an incomplete decoded audio buffer.");
                    }

                    Span<float> destination = samples.AsSpan();
                    // Sample index where the second piece starts. For example, a 4000-byte first
                    // piece of PCM16 puts it at 2000.
                    int firstSamples = checked((int)firstLength / bytesPerSample);
                    CopyPcm(first, firstLength, format, destination.Slice(0, firstSamples));
                    CopyPcm(second, secondLength, format, destination.Slice(firstSamples));
                }
                finally
                {
                    // Keeps the interop array reachable until the span copies into it are done.
                    // unlock runs even when the copy throws, and an unlock failure itself throws
                    // through Check.
                    GC.KeepAlive(samples);
                    Check(_sound.unlock(first, second, firstLength, secondLength), "release the decoded audio buffer");
                }

                return samples;
            }

            /// <summary>
            /// Converts little-endian PCM into floats around −1..1, dividing each integer format by
            /// 2^(bits−1). The destination length decides how many samples are read from the input.
            /// </summary>
            private static unsafe void CopyPcm(IntPtr source, uint byteLength, SOUND_FORMAT format, Span<float> destination)
            {
                ReadOnlySpan<byte> input = new ReadOnlySpan<byte>(source.ToPointer(), checked((int)byteLength));
                switch (format)
                {
                    case SOUND_FORMAT.PCM8:
                        // PCM8 bytes are read as signed here: 0x80 becomes −128 and maps to −1.0,
                        // and 0x7F maps to 127/128.
                        for (int i = 0; i < destination.Length; i++) destination[i] = (sbyte)input[i] / 128f;
                        break;
                    case SOUND_FORMAT.PCM16:
                        for (int i = 0; i < destination.Length; i++)
                        {
                            destination[i] = BinaryPrimitives.ReadInt16LittleEndian(input.Slice(i * 2)) / 32768f;
                        }
                        break;
                    case SOUND_FORMAT.PCM24:
                        for (int i = 0; i < destination.Length; i++)
                        {
                            int offset = i * 3;
                            // Assembles three little-endian bytes into the low 24 bits of an int.
                            int value = input[offset] | (input[offset + 1] << 8) | (input[offset + 2] << 16);
                            // Shifting left and then arithmetically right sign-extends bit 23.
                            // Bytes 00 00 80 give 0x800000, which becomes −8,388,608 and maps to
                            // −1.0.
                            destination[i] = ((value << 8) >> 8) / 8388608f;
                        }
                        break;
                    case SOUND_FORMAT.PCM32:
                        for (int i = 0; i < destination.Length; i++)
                        {
                            destination[i] = BinaryPrimitives.ReadInt32LittleEndian(input.Slice(i * 4)) / 2147483648f;
                        }
                        break;
                    case SOUND_FORMAT.PCMFLOAT:
                        for (int i = 0; i < destination.Length; i++)
                        {
                            float value = BinaryPrimitives.ReadSingleLittleEndian(input.Slice(i * 4));
                            // Float data must be finite, so NaN or infinity aborts the whole read.
                            // Finite values outside the range are clamped, so 1.5 becomes 1.0.
                            if (!float.IsFinite(value)) throw new InvalidDataException("Decoded audio contains a non-finite sample.");
                            destination[i] = Math.Clamp(value, -1f, 1f);
                        }
                        break;
                    default:
                        throw new InvalidDataException("Unexpected decoded audio format.");
                }
            }

            /// <summary>
            /// Can be called repeatedly, because the handle is cleared after the first pass and
            /// later calls return at once. If the owning system is already invalid, release is
            /// skipped. ERR_INVALID_HANDLE from release is taken as already released; other non-OK
            /// results throw.
            /// </summary>
            public void Dispose()
            {
                if (!_sound.hasHandle()) return;
                if (_system.isValid())
                {
                    RESULT result = _sound.release();
                    if (result != RESULT.ERR_INVALID_HANDLE) Check(result, "release the audio file");
                }
                _sound.clearHandle();
            }

            private void EnsureSystem()
            {
                if (!_system.isValid()) throw new InvalidOperationException("The FMOD system owning this audio request is no longer valid.");
            }

            /// <summary>
            /// Turns any non-OK FMOD result into an InvalidOperationException that names the step,
            /// such as "Could not open the audio file: ERR_FILE_NOTFOUND."
            /// </summary>
            private static void Check(RESULT result, string operation)
            {
                if (result != RESULT.OK) throw new InvalidOperationException("Could not " + operation + ": " + result + ".");
            }
        }

        /// <summary>
        /// Registry entry for a started decode. A canceled entry remains registered only while
        /// disposal of its FMOD request has failed. It blocks new loads of the key until an unload
        /// retries the disposal.
        /// </summary>
        private sealed class PendingAudioClipLoadHandle
        {
            internal PendingAudioClipLoadHandle(string key, string modId, string normalizedModId, string relativePath, string fullPath, string audioType, AudioClipFileRequest request, string requestedUtc)
            {
                Key = key ?? "";
                ModId = modId ?? "";
                NormalizedModId = normalizedModId ?? "";
                RelativePath = relativePath ?? "";
                FullPath = fullPath ?? "";
                AudioType = audioType ?? "";
                Request = request;
                RequestedUtc = requestedUtc ?? "";
            }

            internal string Key { get; }
            internal string ModId { get; }
            internal string NormalizedModId { get; }
            internal string RelativePath { get; }
            internal string FullPath { get; }
            internal string AudioType { get; }
            internal AudioClipFileRequest Request { get; }
            internal bool Canceled { get; set; }
            internal string RequestedUtc { get; }

            internal PendingAudioClipLoadSnapshot ToSnapshot()
            {
                return new PendingAudioClipLoadSnapshot(Key, ModId, NormalizedModId, RelativePath, FullPath, AudioType, RequestedUtc);
            }
        }

        internal static IReadOnlyList<string> SupportedAssetExtensions => AssetExtensions;
        internal static IReadOnlyList<string> SupportedAudioExtensions => AudioExtensions;

        /// <summary>
        /// Reads under SyncRoot, so callers see the snapshot most recently assigned by Publish.
        /// </summary>
        public static AssetsSnapshot State
        {
            get
            {
                lock (SyncRoot)
                {
                    return _state;
                }
            }
        }

        public static bool Ready => State.Ready;

        /// <summary>
        /// Builds the per-mod directory under the current snapshot's mod assets root. When that
        /// root is blank the directory is null and the exists flag is false.
        /// </summary>
        public static ModAssetPath GetModAssetPath(string modId)
        {
            AssetsSnapshot state = State;
            string normalized = NormalizeModId(modId);
            string directory = CombineUnderRoot(state.DortelioModAssetsDirectory, normalized, "asset");
            return new ModAssetPath("asset", modId, normalized, directory, Directory.Exists(directory));
        }

        public static string GetModAssetDirectory(string modId)
        {
            return GetModAssetPath(modId).Directory;
        }

        /// <summary>
        /// Creates the directory when a path is available, then calls Refresh so the published
        /// snapshot reflects it.
        /// </summary>
        public static string EnsureModAssetDirectory(string modId)
        {
            ModAssetPath path = GetModAssetPath(modId);
            EnsureDirectory(path.Directory);
            Refresh();
            return path.Directory;
        }

        /// <summary>
        /// Throws when the mod directory is unavailable, or when the path is blank, rooted, or
        /// resolves outside that directory.
        /// </summary>
        public static string GetModAssetFilePath(string modId, string relativePath)
        {
            return ResolveModFilePath(GetModAssetDirectory(modId), relativePath, "asset");
        }

        /// <summary>
        /// Audio counterpart of GetModAssetPath, rooted at the mod audio directory.
        /// </summary>
        public static ModAssetPath GetModAudioPath(string modId)
        {
            AssetsSnapshot state = State;
            string normalized = NormalizeModId(modId);
            string directory = CombineUnderRoot(state.DortelioModAudioDirectory, normalized, "audio");
            return new ModAssetPath("audio", modId, normalized, directory, Directory.Exists(directory));
        }

        public static string GetModAudioDirectory(string modId)
        {
            return GetModAudioPath(modId).Directory;
        }

        public static string EnsureModAudioDirectory(string modId)
        {
            ModAssetPath path = GetModAudioPath(modId);
            EnsureDirectory(path.Directory);
            Refresh();
            return path.Directory;
        }

        public static string GetModAudioFilePath(string modId, string relativePath)
        {
            return ResolveModFilePath(GetModAudioDirectory(modId), relativePath, "audio");
        }

        /// <summary>
        /// Lists all files, up to 256.
        /// </summary>
        public static IReadOnlyList<AssetFileSnapshot> ListModAssetFiles(string modId)
        {
            return ListModAssetFiles(modId, "*", DefaultMaxListedFiles);
        }

        public static IReadOnlyList<AssetFileSnapshot> ListModAssetFiles(string modId, string searchPattern, int maxFiles)
        {
            return ListFiles(GetModAssetDirectory(modId), searchPattern, maxFiles, "asset");
        }

        public static IReadOnlyList<AssetFileSnapshot> ListModAudioFiles(string modId)
        {
            return ListModAudioFiles(modId, "*", DefaultMaxListedFiles);
        }

        public static IReadOnlyList<AssetFileSnapshot> ListModAudioFiles(string modId, string searchPattern, int maxFiles)
        {
            return ListFiles(GetModAudioDirectory(modId), searchPattern, maxFiles, "audio");
        }

        /// <summary>
        /// Unlike GetModAssetFilePath, returns false instead of throwing for an invalid or missing
        /// path.
        /// </summary>
        public static bool TryFindModAssetFile(string modId, string relativePath, out AssetFileSnapshot file)
        {
            return TryFindModFile(GetModAssetDirectory(modId), relativePath, "asset", out file);
        }

        public static bool TryFindModAudioFile(string modId, string relativePath, out AssetFileSnapshot file)
        {
            return TryFindModFile(GetModAudioDirectory(modId), relativePath, "audio", out file);
        }

        /// <summary>
        /// Returns a sorted array copy, so callers never hold the live dictionary. Null entries are
        /// skipped.
        /// </summary>
        public static IReadOnlyList<LoadedAudioClipSnapshot> GetLoadedAudioClips()
        {
            lock (SyncRoot)
            {
                var clips = new List<LoadedAudioClipSnapshot>(LoadedAudioClips.Count);
                foreach (LoadedAudioClipHandle handle in LoadedAudioClips.Values)
                {
                    if (handle != null) clips.Add(handle.ToSnapshot());
                }
                clips.Sort((left, right) => string.Compare(left.Key, right.Key, StringComparison.OrdinalIgnoreCase));
                return clips.ToArray();
            }
        }

        public static IReadOnlyList<PendingAudioClipLoadSnapshot> GetPendingAudioClipLoads()
        {
            lock (SyncRoot)
            {
                var clips = new List<PendingAudioClipLoadSnapshot>(PendingAudioClipLoads.Count);
                foreach (PendingAudioClipLoadHandle handle in PendingAudioClipLoads.Values)
                {
                    if (handle != null) clips.Add(handle.ToSnapshot());
                }
                clips.Sort((left, right) => string.Compare(left.Key, right.Key, StringComparison.OrdinalIgnoreCase));
                return clips.ToArray();
            }
        }

        /// <summary>
        /// Starts a decode and returns at once. The clip becomes available only after a later Tick
        /// completes it, and is then read through TryGetLoadedAudioClip. Returns true for a
        /// started, already pending or already loaded key. Returns false for any failure, and every
        /// such failure is counted through FailAudioClipLoad.
        /// </summary>
        public static bool TryBeginLoadAudioClip(string modId, string relativePath, out AssetLoadResult result)
        {
            string normalized = NormalizeModId(modId);
            lock (SyncRoot)
            {
                // Counted before any checks, so invalid paths and wrong-thread calls also count as
                // attempts.
                _audioClipLoadAttemptCount++;
                _lastAssetOperation = "begin-load-audioclip";
                _lastAssetError = "";
            }

            string normalizedRelative;
            try
            {
                EnsureRuntimeThread();
                normalizedRelative = NormalizeRelativeAssetPath(relativePath, "audio");
            }
            catch (Exception exception)
            {
                result = FailAudioClipLoad("begin-load-audioclip", modId, normalized, relativePath, null, exception.Message);
                return false;
            }

            string key = CreateAssetKey(normalized, normalizedRelative);
            lock (SyncRoot)
            {
                // An entry whose clip compares equal to null is ignored here. A fresh load then
                // starts and later replaces that entry.
                if (LoadedAudioClips.TryGetValue(key, out LoadedAudioClipHandle existing) && existing?.Clip != null)
                {
                    result = AssetLoadResult.Succeeded("begin-load-audioclip", modId, normalized, normalizedRelative, existing.FullPath, true, "AudioClip is already loaded by Dortelio.");
                    return true;
                }

                if (PendingAudioClipLoads.TryGetValue(key, out PendingAudioClipLoadHandle pending) && pending != null)
                {
                    // A canceled entry means its request could not be disposed. Loading again is
                    // refused until TryUnloadAudioClip manages to dispose it.
                    if (pending.Canceled)
                    {
                        result = AssetLoadResult.Failed("begin-load-audioclip", modId, normalized, normalizedRelative, pending.FullPath, "The previous AudioClip request still needs disposal. Retry unloading it before loading again.");
                        return false;
                    }

                    result = AssetLoadResult.Pending("begin-load-audioclip", modId, normalized, normalizedRelative, pending.FullPath, true, "AudioClip load is already pending in Dortelio.");
                    return true;
                }
            }

            string fullPath;
            try
            {
                // File checks run without the lock. The lookup above and the registration below
                // are separate lock sections.
                fullPath = ResolveModFilePath(GetModAudioDirectory(modId), normalizedRelative, "audio");
            }
            catch (Exception exception)
            {
                result = FailAudioClipLoad("begin-load-audioclip", modId, normalized, normalizedRelative, null, exception.Message);
                return false;
            }

            if (!File.Exists(fullPath))
            {
                result = FailAudioClipLoad("begin-load-audioclip", modId, normalized, normalizedRelative, fullPath, "Audio file does not exist.");
                return false;
            }

            if (!IsAudioClipFile(fullPath))
            {
                result = FailAudioClipLoad("begin-load-audioclip", modId, normalized, normalizedRelative, fullPath, "Only .wav, .ogg, .mp3, .aiff, and .aif files can be loaded as AudioClips; use AudioBanks for .bank files.");
                return false;
            }

            // Kept only as text on the handles. FMOD is not told the type when it opens the file.
            AudioType audioType = GetAudioType(fullPath);
            var request = new AudioClipFileRequest();
            try
            {
                request.Start(fullPath);
            }
            catch (Exception exception)
            {
                // The failed request is disposed at once. If disposal also fails, the request is
                // kept as a canceled pending entry so TryUnloadAudioClip can retry releasing it.
                string disposeError = DisposeAudioRequest(request);
                if (disposeError != null)
                {
                    lock (SyncRoot)
                    {
                        PendingAudioClipLoads[key] = new PendingAudioClipLoadHandle(key, modId, normalized, normalizedRelative, fullPath, audioType.ToString(), request, DateTimeOffset.UtcNow.ToString("O"))
                        {
                            Canceled = true,
                        };
                    }
                }
                result = FailAudioClipLoad("begin-load-audioclip", modId, normalized, normalizedRelative, fullPath, CombineErrors(exception.Message, disposeError));
                return false;
            }

            lock (SyncRoot)
            {
                // Overwrites any earlier entry under the key; loaded and pending keys have already
                // returned above.
                PendingAudioClipLoads[key] = new PendingAudioClipLoadHandle(key, modId, normalized, normalizedRelative, fullPath, audioType.ToString(), request, DateTimeOffset.UtcNow.ToString("O"));
                _lastAssetOperation = "begin-load-audioclip";
                _lastAssetError = "";
            }

            Refresh();
            result = AssetLoadResult.Pending("begin-load-audioclip", modId, normalized, normalizedRelative, fullPath, false, "AudioClip load request started through the Dortelio audio service.");
            return true;
        }

        /// <summary>
        /// Hands out only a registered clip. A pending load returns false with a Pending result, so
        /// callers keep polling across Ticks.
        /// </summary>
        public static bool TryGetLoadedAudioClip(string modId, string relativePath, out AudioClip audioClip, out AssetLoadResult result)
        {
            audioClip = null;
            string normalized = NormalizeModId(modId);
            string normalizedRelative;
            try
            {
                EnsureRuntimeThread();
                normalizedRelative = NormalizeRelativeAssetPath(relativePath, "audio");
            }
            catch (Exception exception)
            {
                result = AssetLoadResult.Failed("get-audioclip", modId, normalized, relativePath, null, exception.Message);
                return false;
            }

            string key = CreateAssetKey(normalized, normalizedRelative);
            lock (SyncRoot)
            {
                if (LoadedAudioClips.TryGetValue(key, out LoadedAudioClipHandle handle) && handle?.Clip != null)
                {
                    audioClip = handle.Clip;
                    result = AssetLoadResult.Succeeded("get-audioclip", modId, normalized, normalizedRelative, handle.FullPath, true, "AudioClip is loaded by Dortelio.");
                    return true;
                }

                if (PendingAudioClipLoads.TryGetValue(key, out PendingAudioClipLoadHandle pending) && pending != null)
                {
                    if (pending.Canceled)
                    {
                        result = AssetLoadResult.Failed("get-audioclip", modId, normalized, normalizedRelative, pending.FullPath, "AudioClip load was canceled; request disposal is still pending.");
                        return false;
                    }

                    result = AssetLoadResult.Pending("get-audioclip", modId, normalized, normalizedRelative, pending.FullPath, true, "AudioClip load is still pending.");
                    return false;
                }
            }

            result = AssetLoadResult.Failed("get-audioclip", modId, normalized, normalizedRelative, null, "AudioClip is not loaded by Dortelio.");
            return false;
        }

        /// <summary>
        /// Cancels any pending decode for the key first, then destroys a loaded clip. Returns true
        /// when something was removed and every disposal succeeded. A disposal error fails the call
        /// even if the clip was destroyed, and the canceled entry stays for a retry.
        /// </summary>
        public static bool TryUnloadAudioClip(string modId, string relativePath, out AssetLoadResult result)
        {
            string normalized = NormalizeModId(modId);
            string normalizedRelative;
            try
            {
                EnsureRuntimeThread();
                normalizedRelative = NormalizeRelativeAssetPath(relativePath, "audio");
            }
            catch (Exception exception)
            {
                result = AssetLoadResult.Failed("unload-audioclip", modId, normalized, relativePath, null, exception.Message);
                return false;
            }

            string key = CreateAssetKey(normalized, normalizedRelative);
            LoadedAudioClipHandle handle = null;
            PendingAudioClipLoadHandle pending = null;
            lock (SyncRoot)
            {
                _lastAssetOperation = "unload-audioclip";
                _lastAssetError = "";
                LoadedAudioClips.TryGetValue(key, out handle);
                PendingAudioClipLoads.TryGetValue(key, out pending);
            }

            // Runs even when a loaded clip exists, so one call clears both states of the key.
            string pendingDisposeError = CancelAudioClipLoad(pending);
            if (handle == null)
            {
                if (pendingDisposeError != null)
                {
                    result = RecordAudioClipUnloadFailure(modId, normalized, normalizedRelative, pending.FullPath, pendingDisposeError);
                    return false;
                }

                // The key is neither loaded nor pending, so there is nothing to unload.
                if (pending == null)
                {
                    result = RecordAudioClipUnloadFailure(modId, normalized, normalizedRelative, null, "AudioClip was not loaded by Dortelio.");
                    return false;
                }

                result = AssetLoadResult.Succeeded("unload-audioclip", modId, normalized, normalizedRelative, pending.FullPath, false, "Pending AudioClip load was canceled before completion.");
                Refresh();
                return true;
            }

            if (!TryUnloadAudioClipHandle(handle, out string destroyError))
            {
                result = RecordAudioClipUnloadFailure(modId, normalized, normalizedRelative, handle.FullPath, CombineErrors(destroyError, pendingDisposeError));
                return false;
            }

            if (pendingDisposeError != null)
            {
                result = RecordAudioClipUnloadFailure(modId, normalized, normalizedRelative, handle.FullPath, pendingDisposeError);
                return false;
            }

            Refresh();
            result = AssetLoadResult.Succeeded("unload-audioclip", modId, normalized, normalizedRelative, handle.FullPath, false, "AudioClip unloaded through the Dortelio audio service.");
            return true;
        }

        /// <summary>
        /// Unloads every clip and pending decode of one mod and returns how many loaded clips were
        /// destroyed; canceled decodes are not counted. Throws on the wrong thread instead of
        /// returning a result. Handles are collected under the lock and processed outside it, and
        /// only the last error survives in _lastAssetError.
        /// </summary>
        public static int UnloadModAudioClips(string modId)
        {
            EnsureRuntimeThread();
            string normalized = NormalizeModId(modId);
            List<LoadedAudioClipHandle> handles = new List<LoadedAudioClipHandle>();
            List<PendingAudioClipLoadHandle> pendingHandles = new List<PendingAudioClipLoadHandle>();
            lock (SyncRoot)
            {
                foreach (KeyValuePair<string, LoadedAudioClipHandle> pair in LoadedAudioClips)
                {
                    if (pair.Value != null && string.Equals(pair.Value.NormalizedModId, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        handles.Add(pair.Value);
                    }
                }
                foreach (KeyValuePair<string, PendingAudioClipLoadHandle> pair in PendingAudioClipLoads)
                {
                    if (pair.Value != null && string.Equals(pair.Value.NormalizedModId, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        pendingHandles.Add(pair.Value);
                    }
                }
                _lastAssetOperation = "unload-mod-audioclips";
                _lastAssetError = "";
            }

            foreach (PendingAudioClipLoadHandle pending in pendingHandles)
            {
                string error = CancelAudioClipLoad(pending);
                if (error != null)
                {
                    lock (SyncRoot) { _lastAssetError = error; }
                }
            }

            int unloaded = 0;
            foreach (LoadedAudioClipHandle handle in handles)
            {
                if (TryUnloadAudioClipHandle(handle, out string error)) unloaded++;
                else
                {
                    lock (SyncRoot) { _lastAssetError = error; }
                }
            }
            Refresh();
            return unloaded;
        }

        /// <summary>
        /// Sorted array copy of the bundle registry, skipping null entries.
        /// </summary>
        public static IReadOnlyList<LoadedAssetBundleSnapshot> GetLoadedAssetBundles()
        {
            lock (SyncRoot)
            {
                var bundles = new List<LoadedAssetBundleSnapshot>(LoadedAssetBundles.Count);
                foreach (LoadedAssetBundleHandle handle in LoadedAssetBundles.Values)
                {
                    if (handle != null) bundles.Add(handle.ToSnapshot());
                }
                bundles.Sort((left, right) => string.Compare(left.Key, right.Key, StringComparison.OrdinalIgnoreCase));
                return bundles.ToArray();
            }
        }

        /// <summary>
        /// Reports the bundle's content paths without loading any asset. maxPaths of 0 or less uses
        /// 256, larger values are capped at 1024, and the floor is 1; for example, 5000 becomes
        /// 1024. Any exception, including a wrong-thread call or a bad path, becomes a Failed
        /// result.
        /// </summary>
        public static bool TryInspectLoadedAssetBundle(string modId, string relativePath, int maxPaths, out AssetBundleContentsSnapshot contents, out AssetLoadResult result)
        {
            contents = null;
            string normalized = null;
            string normalizedRelative = null;
            LoadedAssetBundleHandle handle = null;
            try
            {
                EnsureRuntimeThread();
                normalized = NormalizeModId(modId);
                normalizedRelative = NormalizeRelativeAssetPath(relativePath, "asset");
                lock (SyncRoot) { LoadedAssetBundles.TryGetValue(CreateAssetKey(normalized, normalizedRelative), out handle); }
                if (handle == null || handle.Bundle == null)
                {
                    result = AssetLoadResult.Unavailable("inspect-assetbundle", modId, normalized, normalizedRelative, handle?.FullPath,
                        handle == null ? "AssetBundle is not currently loaded by the Dortelio asset service." : "The registered AssetBundle no longer has a live native object.");
                    return false;
                }

                handle.EnsureContentIndex();
                int limit = Math.Max(1, Math.Min(MaxListedFiles, maxPaths <= 0 ? DefaultMaxListedFiles : maxPaths));
                contents = new AssetBundleContentsSnapshot(handle.ToSnapshot(), handle.IsSceneBundle,
                    handle.ContentPaths, limit, handle.ContentIndexUtc, DateTimeOffset.UtcNow.ToString("O"));
                result = AssetLoadResult.Succeeded("inspect-assetbundle", modId, normalized, normalizedRelative, handle.FullPath, true,
                    "Native bundle is available. Paths describe bundle contents, not loaded asset objects or scenes." +
                    (contents.Truncated ? " The returned path list is truncated; exact-path queries use the complete index." : ""));
                return true;
            }
            catch (Exception exception)
            {
                contents = null;
                result = AssetLoadResult.Failed("inspect-assetbundle", modId, normalized, normalizedRelative ?? relativePath, handle?.FullPath, exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads one named Mesh from a registered non-scene bundle. It copies the vertex and
        /// submesh counts, readability and bounds into a snapshot. The asset path must match an
        /// index entry exactly, case included, because lookup is an ordinal binary search on the
        /// sorted index.
        /// </summary>
        public static bool TryInspectMeshAsset(string modId, string bundlePath, string assetPath, out MeshAssetSnapshot snapshot, out AssetLoadResult result)
        {
            snapshot = null;
            string normalized = null;
            string normalizedBundlePath = null;
            LoadedAssetBundleHandle handle = null;
            try
            {
                EnsureRuntimeThread();
                normalized = NormalizeModId(modId);
                normalizedBundlePath = NormalizeRelativeAssetPath(bundlePath, "asset");
                lock (SyncRoot) { LoadedAssetBundles.TryGetValue(CreateAssetKey(normalized, normalizedBundlePath), out handle); }
                if (handle == null || handle.Bundle == null)
                {
                    result = AssetLoadResult.Unavailable("inspect-mesh-asset", modId, normalized, normalizedBundlePath, handle?.FullPath,
                        handle == null ? "AssetBundle is not currently loaded by the asset service." : "The registered AssetBundle no longer has a live native object.");
                    return false;
                }

                handle.EnsureContentIndex();
                if (handle.IsSceneBundle)
                {
                    result = AssetLoadResult.Unavailable("inspect-mesh-asset", modId, normalized, normalizedBundlePath, handle.FullPath,
                        "Scene AssetBundles do not support named mesh asset inspection.");
                    return false;
                }
                if (assetPath == null || Array.BinarySearch(handle.ContentPaths, assetPath, StringComparer.Ordinal) < 0)
                {
                    result = AssetLoadResult.Unavailable("inspect-mesh-asset", modId, normalized, normalizedBundlePath, handle.FullPath,
                        "The exact asset path is absent from the complete bundle index: " + assetPath);
                    return false;
                }

                // The loaded Mesh is not released here; its lifetime follows the bundle's unload.
                Mesh mesh = handle.Bundle.LoadAsset<Mesh>(assetPath);
                if (mesh == null)
                {
                    result = AssetLoadResult.Unavailable("inspect-mesh-asset", modId, normalized, normalizedBundlePath, handle.FullPath,
                        "The indexed asset did not load as a live Mesh: " + assetPath);
                    return false;
                }

                int vertexCount = mesh.vertexCount;
                int subMeshCount = mesh.subMeshCount;
                bool readable = mesh.isReadable;
                Bounds bounds = mesh.bounds;
                Vector3 center = bounds.center;
                Vector3 extents = bounds.extents;
                // Unity vectors are copied into System.Numerics vectors, so the snapshot holds
                // plain values.
                snapshot = new MeshAssetSnapshot(handle.ToSnapshot(), assetPath, vertexCount, subMeshCount, readable,
                    new System.Numerics.Vector3(center.x, center.y, center.z), new System.Numerics.Vector3(extents.x, extents.y, extents.z),
                    DateTimeOffset.UtcNow.ToString("O"));
                result = AssetLoadResult.Succeeded("inspect-mesh-asset", modId, normalized, normalizedBundlePath, handle.FullPath, false,
                    "Mesh metadata copied. The loaded asset remains subject to explicit bundle unload policy.");
                return true;
            }
            catch (Exception exception)
            {
                snapshot = null;
                result = AssetLoadResult.Failed("inspect-mesh-asset", modId, normalized, normalizedBundlePath ?? bundlePath, handle?.FullPath, exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads a bundle synchronously with AssetBundle.LoadFromFile and registers it under its
        /// key. A key already registered with a live bundle returns that bundle without reloading.
        /// Failures at every step, including argument and thread errors, go through
        /// FailAssetBundleLoad and raise the failure counter.
        /// </summary>
        public static bool TryLoadAssetBundle(string modId, string relativePath, out AssetBundle assetBundle, out AssetLoadResult result)
        {
            assetBundle = null;
            string normalized = NormalizeModId(modId);
            lock (SyncRoot)
            {
                _assetBundleLoadAttemptCount++;
                _lastAssetOperation = "load-assetbundle";
                _lastAssetError = "";
            }

            string normalizedRelative;
            try
            {
                EnsureRuntimeThread();
                normalizedRelative = NormalizeRelativeAssetPath(relativePath, "asset");
            }
            catch (Exception exception)
            {
                result = FailAssetBundleLoad("load-assetbundle", modId, normalized, relativePath, null, exception.Message);
                return false;
            }

            string key = CreateAssetKey(normalized, normalizedRelative);
            lock (SyncRoot)
            {
                // A registered handle whose bundle compares equal to null falls through and is
                // replaced by a fresh load.
                if (LoadedAssetBundles.TryGetValue(key, out LoadedAssetBundleHandle existing) && existing?.Bundle != null)
                {
                    assetBundle = existing.Bundle;
                    result = AssetLoadResult.Succeeded("load-assetbundle", modId, normalized, normalizedRelative, existing.FullPath, true, "AssetBundle is already loaded by Dortelio.");
                    return true;
                }
            }

            string fullPath;
            try
            {
                fullPath = ResolveModFilePath(GetModAssetDirectory(modId), normalizedRelative, "asset");
            }
            catch (Exception exception)
            {
                result = FailAssetBundleLoad("load-assetbundle", modId, normalized, normalizedRelative, null, exception.Message);
                return false;
            }

            if (!File.Exists(fullPath))
            {
                result = FailAssetBundleLoad("load-assetbundle", modId, normalized, normalizedRelative, fullPath, "Asset file does not exist.");
                return false;
            }

            // The extension is checked after existence, so a missing file is reported first.
            if (!IsAssetBundleFile(fullPath))
            {
                result = FailAssetBundleLoad("load-assetbundle", modId, normalized, normalizedRelative, fullPath, "Only .assetbundle and .bundle files can be loaded as AssetBundles.");
                return false;
            }

            try
            {
                assetBundle = AssetBundle.LoadFromFile(fullPath);
            }
            catch (Exception exception)
            {
                result = FailAssetBundleLoad("load-assetbundle", modId, normalized, normalizedRelative, fullPath, exception.Message);
                return false;
            }

            // A null result counts as a failure even though no exception was thrown.
            if (assetBundle == null)
            {
                result = FailAssetBundleLoad("load-assetbundle", modId, normalized, normalizedRelative, fullPath, "Unity returned null while loading the AssetBundle.");
                return false;
            }

            lock (SyncRoot)
            {
                LoadedAssetBundles[key] = new LoadedAssetBundleHandle(key, modId, normalized, normalizedRelative, fullPath, assetBundle, DateTimeOffset.UtcNow.ToString("O"));
                _lastAssetOperation = "load-assetbundle";
                _lastAssetError = "";
            }

            Refresh();
            result = AssetLoadResult.Succeeded("load-assetbundle", modId, normalized, normalizedRelative, fullPath, false, "AssetBundle loaded through the Dortelio asset service.");
            return true;
        }

        /// <summary>
        /// Passes the caller's flag to AssetBundle.Unload; with true, Unity also destroys objects
        /// loaded from the bundle. If Unload throws, the handle stays registered so the unload can
        /// be retried.
        /// </summary>
        public static bool TryUnloadAssetBundle(string modId, string relativePath, bool unloadAllLoadedObjects, out AssetLoadResult result)
        {
            string normalized = NormalizeModId(modId);
            string normalizedRelative;
            try
            {
                EnsureRuntimeThread();
                normalizedRelative = NormalizeRelativeAssetPath(relativePath, "asset");
            }
            catch (Exception exception)
            {
                result = AssetLoadResult.Failed("unload-assetbundle", modId, normalized, relativePath, null, exception.Message);
                return false;
            }

            string key = CreateAssetKey(normalized, normalizedRelative);
            LoadedAssetBundleHandle handle = null;
            lock (SyncRoot)
            {
                _lastAssetOperation = "unload-assetbundle";
                _lastAssetError = "";
                LoadedAssetBundles.TryGetValue(key, out handle);
            }

            if (handle == null)
            {
                result = RecordUnloadFailure(modId, normalized, normalizedRelative, null, "AssetBundle was not loaded by Dortelio.");
                return false;
            }

            if (!TryUnloadAssetBundleHandle(handle, unloadAllLoadedObjects, out string unloadError))
            {
                result = RecordUnloadFailure(modId, normalized, normalizedRelative, handle.FullPath, unloadError);
                return false;
            }

            Refresh();
            result = AssetLoadResult.Succeeded("unload-assetbundle", modId, normalized, normalizedRelative, handle.FullPath, false, "AssetBundle unloaded through the Dortelio asset service.");
            return true;
        }

        /// <summary>
        /// Uses the same collect-then-unload pattern as UnloadModAudioClips. Returns how many
        /// bundles unloaded without an exception.
        /// </summary>
        public static int UnloadModAssetBundles(string modId, bool unloadAllLoadedObjects)
        {
            EnsureRuntimeThread();
            string normalized = NormalizeModId(modId);
            List<LoadedAssetBundleHandle> handles = new List<LoadedAssetBundleHandle>();
            lock (SyncRoot)
            {
                foreach (KeyValuePair<string, LoadedAssetBundleHandle> pair in LoadedAssetBundles)
                {
                    if (pair.Value != null && string.Equals(pair.Value.NormalizedModId, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        handles.Add(pair.Value);
                    }
                }
                _lastAssetOperation = "unload-mod-assetbundles";
                _lastAssetError = "";
            }

            int unloaded = 0;
            foreach (LoadedAssetBundleHandle handle in handles)
            {
                if (TryUnloadAssetBundleHandle(handle, unloadAllLoadedObjects, out string error)) unloaded++;
                else
                {
                    lock (SyncRoot) { _lastAssetError = error; }
                }
            }

            Refresh();
            return unloaded;
        }

        /// <summary>
        /// Completes finished audio decodes. Non-canceled pending handles are copied under the lock
        /// and polled outside it. Each finished or failed handle is removed from the registry
        /// before its clip is built, so a later Tick cannot complete it twice.
        /// </summary>
        internal static void Tick()
        {
            EnsureRuntimeThread();
            PendingAudioClipLoadHandle[] pending;
            lock (SyncRoot)
            {
                int count = 0;
                foreach (PendingAudioClipLoadHandle handle in PendingAudioClipLoads.Values)
                {
                    if (!handle.Canceled) count++;
                }
                if (count == 0) return;

                pending = new PendingAudioClipLoadHandle[count];
                int index = 0;
                foreach (PendingAudioClipLoadHandle handle in PendingAudioClipLoads.Values)
                {
                    if (!handle.Canceled) pending[index++] = handle;
                }
            }

            bool changed = false;
            foreach (PendingAudioClipLoadHandle handle in pending)
            {
                if (handle.Canceled) continue;
                string tickError = null;
                // A request still decoding is left for the next Tick. An exception from IsDone,
                // such as a decode error, is captured, and the handle is retired as a failure.
                try { if (handle.Request != null && !handle.Request.IsDone) continue; }
                catch (Exception exception) { tickError = exception.Message; }

                lock (SyncRoot)
                {
                    // Proceeds only if the exact handle captured above is still registered. A key
                    // removed or replaced since the copy is skipped.
                    if (!PendingAudioClipLoads.TryGetValue(handle.Key, out PendingAudioClipLoadHandle current) || !ReferenceEquals(current, handle)) continue;
                    PendingAudioClipLoads.Remove(handle.Key);
                }
                changed = true;
                // Failed decodes still have their request disposed; FinishAudioRequest
                // re-registers the handle as canceled when that disposal fails.
                if (tickError == null) CompleteAudioClipLoad(handle);
                else RecordAudioClipCompletionFailure(handle, CombineErrors(tickError, FinishAudioRequest(handle)));
            }

            if (changed) Refresh();
        }

        /// <summary>
        /// Builds a new snapshot, publishes it, and stamps the time used by CreateContent's 2000 ms
        /// reuse window.
        /// </summary>
        public static AssetsSnapshot Refresh()
        {
            AssetsSnapshot snapshot = AssetsSnapshot.Create();
            Publish(snapshot);
            _refreshedAt = Environment.TickCount64;
            return snapshot;
        }

        /// <summary>
        /// Runs once, and later calls return at once. The calling thread becomes the only thread on
        /// which runtime operations are accepted. The menu provider is registered here; a failed
        /// registration only logs a warning.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized) return;

            _initialized = true;
            _ownerThreadId = Environment.CurrentManagedThreadId;
            Publish(AssetsSnapshot.CreateUnknown());
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
            {
                RuntimeEntryPoint.LogSource?.LogWarning("Dortelio SDK asset provider could not be registered.");
            }
        }

        internal static string NormalizeModId(string modId)
        {
            return SaveData.NormalizeModId(modId);
        }

        /// <summary>
        /// Throws before Initialize (owner id 0) and on any thread other than the one that ran
        /// Initialize.
        /// </summary>
        private static void EnsureRuntimeThread()
        {
            if (_ownerThreadId == 0 || Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                throw new InvalidOperationException("Asset runtime operations require the initialized Unity lifecycle thread.");
            }
        }

        /// <summary>
        /// A null snapshot is replaced by CreateUnknown. The field and the service entry are
        /// updated under the same lock, so State and the service registry agree.
        /// </summary>
        private static void Publish(AssetsSnapshot snapshot)
        {
            lock (SyncRoot)
            {
                _state = snapshot ?? AssetsSnapshot.CreateUnknown();
                Modding.SetService(ServiceKey, _state);
            }
        }

        /// <summary>
        /// Reuses the published state if Refresh ran under 2000 ms ago. For example, a call 1500 ms
        /// later reads State, while a call 2500 ms later refreshes first.
        /// </summary>
        private static MenuContentSnapshot CreateContent()
        {
            AssetsSnapshot snapshot = Environment.TickCount64 - _refreshedAt < 2000 ? State : Refresh();
            return new MenuContentSnapshot(
                "Sons Assets",
                "Per-mod asset and audio paths for Sons Of The Forest.",
                new[]
                {
                    CreateStorageSection(snapshot),
                    CreateSdkSection(snapshot),
                    CreateLoadedBundlesSection(snapshot),
                });
        }

        /// <summary>
        /// Each directory row shows READY when the snapshot says the directory exists and CHECK
        /// otherwise.
        /// </summary>
        private static MenuSectionSnapshot CreateStorageSection(AssetsSnapshot snapshot)
        {
            return new MenuSectionSnapshot(
                "Asset Storage",
                new[]
                {
                    Row("Service", snapshot.ServiceKey, snapshot.Status, snapshot.Detail),
                    Row("Storage", snapshot.StorageModel, snapshot.Ready ? "READY" : "CHECK", "Deterministic Dortelio UserData asset roots."),
                    Row("Assets Root", ShortPath(snapshot.DortelioAssetsDirectory), snapshot.DortelioAssetsDirectoryExists ? "READY" : "CHECK", snapshot.DortelioAssetsDirectory),
                    Row("Mod Assets", ShortPath(snapshot.DortelioModAssetsDirectory), snapshot.DortelioModAssetsDirectoryExists ? "READY" : "CHECK", snapshot.DortelioModAssetsDirectory),
                    Row("Audio Root", ShortPath(snapshot.DortelioAudioDirectory), snapshot.DortelioAudioDirectoryExists ? "READY" : "CHECK", snapshot.DortelioAudioDirectory),
                    Row("Mod Audio", ShortPath(snapshot.DortelioModAudioDirectory), snapshot.DortelioModAudioDirectoryExists ? "READY" : "CHECK", snapshot.DortelioModAudioDirectory),
                });
        }

        /// <summary>
        /// Listing rows turn CHECK when a listing hit its limit, and failure rows turn CHECK once
        /// any load failure has been counted.
        /// </summary>
        private static MenuSectionSnapshot CreateSdkSection(AssetsSnapshot snapshot)
        {
            return new MenuSectionSnapshot(
                "SDK Surface",
                new[]
                {
                    Row("Asset Pattern", ShortPath(snapshot.DefaultModAssetDirectoryPattern), "INFO", snapshot.DefaultModAssetDirectoryPattern),
                    Row("Audio Pattern", ShortPath(snapshot.DefaultModAudioDirectoryPattern), "INFO", snapshot.DefaultModAudioDirectoryPattern),
                    Row("Listing Limit", snapshot.DefaultMaxListedFiles.ToString() + "/" + snapshot.MaxListedFiles.ToString(), "INFO", "Bounded file listings protect menu/state refreshes."),
                    Row("Asset Files", snapshot.AssetFileCount.ToString() + " files", snapshot.AssetFileLimitReached ? "CHECK" : "INFO", "Supported files discovered under the Dortelio per-mod asset root."),
                    Row("AssetBundles", snapshot.AssetBundleFileCount.ToString() + " candidates | " + snapshot.LoadedAssetBundleCount.ToString() + " loaded", snapshot.AssetBundleLoadFailureCount == 0 ? "READY" : "CHECK", "AssetBundle load/unload is routed through Dortelio helper methods."),
                    Row("Audio Files", snapshot.AudioFileCount.ToString() + " files", snapshot.AudioFileLimitReached ? "CHECK" : "INFO", "Supported audio files discovered under the Dortelio per-mod audio root."),
                    Row("Asset Loading", snapshot.RuntimeAssetLoadingEnabled ? "AssetBundle.LoadFromFile" : "Path-only", snapshot.RuntimeAssetLoadingEnabled ? "READY" : "INFO", "Dortelio exposes safe per-mod AssetBundle load/unload helpers."),
                    Row("Audio Loading", snapshot.RuntimeAudioLoadingEnabled ? "FMOD-decoded AudioClip" : "Discovery-only", snapshot.RuntimeAudioLoadingEnabled ? "READY" : "INFO", "Dortelio exposes non-blocking AudioClip helpers and a separate FMOD bank metadata service."),
                    Row("Audio Clips", snapshot.LoadedAudioClipCount.ToString() + " loaded | " + snapshot.PendingAudioClipLoadCount.ToString() + " pending", snapshot.AudioClipLoadFailureCount == 0 ? "READY" : "CHECK", "AudioClip loads are pumped by the Dortelio runtime driver."),
                    Row("Load Attempts", snapshot.AssetBundleLoadAttemptCount.ToString(), "INFO", "Dortelio AssetBundle load attempts this run."),
                    Row("Load Failures", snapshot.AssetBundleLoadFailureCount.ToString(), snapshot.AssetBundleLoadFailureCount == 0 ? "READY" : "CHECK", string.IsNullOrWhiteSpace(snapshot.LastAssetError) ? "No AssetBundle load/unload errors recorded." : snapshot.LastAssetError),
                    Row("Audio Attempts", snapshot.AudioClipLoadAttemptCount.ToString(), "INFO", "Dortelio AudioClip load requests this run."),
                    Row("Audio Failures", snapshot.AudioClipLoadFailureCount.ToString(), snapshot.AudioClipLoadFailureCount == 0 ? "READY" : "CHECK", string.IsNullOrWhiteSpace(snapshot.LastAssetError) ? "No AudioClip load/unload errors recorded." : snapshot.LastAssetError),
                    Row("Unload Ops", snapshot.AssetBundleUnloadCount.ToString(), "INFO", "Dortelio AssetBundle unload operations this run."),
                    Row("Audio Unloads", snapshot.AudioClipUnloadCount.ToString(), "INFO", "Dortelio AudioClip unload operations this run."),
                    Row("Last Operation", string.IsNullOrWhiteSpace(snapshot.LastAssetOperation) ? "None" : snapshot.LastAssetOperation, "INFO", "Most recent asset helper operation."),
                });
        }

        /// <summary>
        /// One row per loaded bundle in the snapshot, or a single placeholder row when none are
        /// loaded.
        /// </summary>
        private static MenuSectionSnapshot CreateLoadedBundlesSection(AssetsSnapshot snapshot)
        {
            var rows = new List<MenuRowSnapshot>();
            foreach (LoadedAssetBundleSnapshot bundle in snapshot.LoadedAssetBundles)
            {
                rows.Add(Row(bundle.RelativePath, bundle.NormalizedModId, "READY", string.IsNullOrWhiteSpace(bundle.LoadedUtc) ? bundle.FullPath : bundle.FullPath + " loaded " + bundle.LoadedUtc));
            }

            if (rows.Count == 0)
            {
                rows.Add(Row("Entries", "None", "INFO", "No AssetBundles are loaded through Dortelio."));
            }

            return new MenuSectionSnapshot("Loaded AssetBundles", rows);
        }

        /// <summary>
        /// Recursively lists files that match the pattern, sorted by relative path with '/'
        /// separators. A missing or blank root yields an empty list. The limit is 256 for 0 or less
        /// and is capped at 1024. It stops enumeration early, so with more files than the limit the
        /// result is the first files the file system yields, sorted, not the alphabetically first.
        /// </summary>
        private static IReadOnlyList<AssetFileSnapshot> ListFiles(string root, string searchPattern, int maxFiles, string kind)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return Array.Empty<AssetFileSnapshot>();

            string pattern = NormalizeSearchPattern(searchPattern);
            int limit = Math.Max(0, Math.Min(maxFiles <= 0 ? DefaultMaxListedFiles : maxFiles, MaxListedFiles));
            List<AssetFileSnapshot> files = new List<AssetFileSnapshot>();
            string rootPath = EnsureTrailingSeparator(Path.GetFullPath(root));
            foreach (string file in Directory.EnumerateFiles(rootPath, pattern, SearchOption.AllDirectories))
            {
                if (files.Count >= limit) break;
                string fullPath = Path.GetFullPath(file);
                // Files whose resolved path falls outside the root are skipped, and so are files
                // whose FileInfo cannot be built.
                if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) continue;

                FileInfo info;
                try { info = new FileInfo(fullPath); }
                catch { continue; }

                files.Add(new AssetFileSnapshot(
                    kind,
                    fullPath.Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '/'),
                    fullPath,
                    info.Length,
                    info.LastWriteTimeUtc.ToString("O")));
            }

            files.Sort((left, right) => string.Compare(left.RelativePath, right.RelativePath, StringComparison.OrdinalIgnoreCase));
            return files.ToArray();
        }

        /// <summary>
        /// Like ResolveModFilePath but never throws. An invalid path, a missing file, a path
        /// outside the root or unreadable file info all give false.
        /// </summary>
        private static bool TryFindModFile(string modDirectory, string relativePath, string kind, out AssetFileSnapshot file)
        {
            file = null;
            string fullPath;
            try { fullPath = ResolveModFilePath(modDirectory, relativePath, kind); }
            catch { return false; }

            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath)) return false;

            string rootPath = EnsureTrailingSeparator(Path.GetFullPath(modDirectory));
            string resolvedPath = Path.GetFullPath(fullPath);
            if (!resolvedPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) return false;

            FileInfo info;
            try { info = new FileInfo(resolvedPath); }
            catch { return false; }

            file = new AssetFileSnapshot(
                kind,
                resolvedPath.Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '/'),
                resolvedPath,
                info.Length,
                info.LastWriteTimeUtc.ToString("O"));
            return true;
        }

        /// <summary>
        /// Load failures raise the failure counter and publish a fresh snapshot. The unload helpers
        /// below record the error without counting it.
        /// </summary>
        private static AssetLoadResult FailAssetBundleLoad(string operation, string modId, string normalizedModId, string relativePath, string fullPath, string error)
        {
            lock (SyncRoot)
            {
                _assetBundleLoadFailureCount++;
                _lastAssetOperation = operation ?? "load-assetbundle";
                _lastAssetError = error ?? "";
            }
            Refresh();
            return AssetLoadResult.Failed(operation, modId, normalizedModId, relativePath, fullPath, error);
        }

        private static AssetLoadResult RecordUnloadFailure(string modId, string normalizedModId, string relativePath, string fullPath, string error)
        {
            lock (SyncRoot)
            {
                _lastAssetOperation = "unload-assetbundle";
                _lastAssetError = error ?? "";
            }
            Refresh();
            return AssetLoadResult.Failed("unload-assetbundle", modId, normalizedModId, relativePath, fullPath, error);
        }

        private static AssetLoadResult FailAudioClipLoad(string operation, string modId, string normalizedModId, string relativePath, string fullPath, string error)
        {
            lock (SyncRoot)
            {
                _audioClipLoadFailureCount++;
                _lastAssetOperation = operation ?? "begin-load-audioclip";
                _lastAssetError = error ?? "";
            }
            Refresh();
            return AssetLoadResult.Failed(operation, modId, normalizedModId, relativePath, fullPath, error);
        }

        private static AssetLoadResult RecordAudioClipUnloadFailure(string modId, string normalizedModId, string relativePath, string fullPath, string error)
        {
            lock (SyncRoot)
            {
                _lastAssetOperation = "unload-audioclip";
                _lastAssetError = error ?? "";
            }
            Refresh();
            return AssetLoadResult.Failed("unload-audioclip", modId, normalizedModId, relativePath, fullPath, error);
        }

        /// <summary>
        /// An Unload exception leaves the handle registered and returns the message. The entry is
        /// removed, and the unload counted, only while the key still maps to this exact handle.
        /// </summary>
        private static bool TryUnloadAssetBundleHandle(LoadedAssetBundleHandle handle, bool unloadAllLoadedObjects, out string error)
        {
            error = null;
            try
            {
                if (handle.Bundle != null) handle.Bundle.Unload(unloadAllLoadedObjects);
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }

            lock (SyncRoot)
            {
                if (LoadedAssetBundles.TryGetValue(handle.Key, out LoadedAssetBundleHandle existing) && ReferenceEquals(existing, handle))
                {
                    LoadedAssetBundles.Remove(handle.Key);
                    _assetBundleUnloadCount++;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same removal rule as TryUnloadAssetBundleHandle. A Destroy exception leaves the
        /// clip registered.
        /// </summary>
        private static bool TryUnloadAudioClipHandle(LoadedAudioClipHandle handle, out string error)
        {
            error = null;
            try
            {
                if (handle.Clip != null) UnityEngine.Object.Destroy(handle.Clip);
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }

            lock (SyncRoot)
            {
                if (LoadedAudioClips.TryGetValue(handle.Key, out LoadedAudioClipHandle existing) && ReferenceEquals(existing, handle))
                {
                    LoadedAudioClips.Remove(handle.Key);
                    _audioClipUnloadCount++;
                }
            }
            return true;
        }

        /// <summary>
        /// Converts a disposal exception into an error string. Null means success, including for a
        /// null request.
        /// </summary>
        private static string DisposeAudioRequest(AudioClipFileRequest request)
        {
            try
            {
                request?.Dispose();
                return null;
            }
            catch (Exception exception)
            {
                return "Audio request disposal failed: " + exception.Message;
            }
        }

        /// <summary>
        /// Marks the handle canceled first so Tick skips it, then disposes the request. The entry
        /// leaves the registry only when disposal succeeded and the key still maps to this handle.
        /// Otherwise it remains as a canceled entry for a later retry.
        /// </summary>
        private static string CancelAudioClipLoad(PendingAudioClipLoadHandle pending)
        {
            if (pending == null) return null;
            pending.Canceled = true;
            string error = DisposeAudioRequest(pending.Request);
            if (error == null)
            {
                lock (SyncRoot)
                {
                    if (PendingAudioClipLoads.TryGetValue(pending.Key, out PendingAudioClipLoadHandle existing) && ReferenceEquals(existing, pending))
                    {
                        PendingAudioClipLoads.Remove(pending.Key);
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Called after Tick has removed the handle. If disposal fails, the handle is put back as
        /// canceled, so its FMOD sound stays tracked and a later unload can release it.
        /// </summary>
        private static string FinishAudioRequest(PendingAudioClipLoadHandle pending)
        {
            string disposeError = DisposeAudioRequest(pending.Request);
            if (disposeError != null)
            {
                pending.Canceled = true;
                lock (SyncRoot) { PendingAudioClipLoads[pending.Key] = pending; }
            }
            return disposeError;
        }

        /// <summary>
        /// Joins optional messages: ("a", null) gives "a", (null, "b") gives "b", and ("a", "b")
        /// gives "a b".
        /// </summary>
        private static string CombineErrors(string first, string second)
        {
            return first == null ? second : second == null ? first : first + " " + second;
        }

        /// <summary>
        /// Copies the decoded samples into a new AudioClip and registers it. The finally block
        /// always disposes the FMOD request, destroys the clip if it was created but not
        /// registered, and records any error. Early returns inside try still pass through finally.
        /// </summary>
        private static void CompleteAudioClipLoad(PendingAudioClipLoadHandle pending)
        {
            if (pending == null) return;
            string error = null;
            AudioClip clip = null;
            bool clipRegistered = false;
            try
            {
                AudioClipFileRequest request = pending.Request;
                if (request == null)
                {
                    error = "Audio file request was null.";
                    return;
                }

                // ReadSamples returns interleaved samples, so the per-channel length given to
                // CreateUserSound is samples.Length / channels. For example, 96,000 floats in
                // stereo give 48,000.
                Il2CppStructArray<float> samples = request.ReadSamples(out int channels, out int frequency);
                clip = AudioClip.Construct_Internal();
                if (clip == null)
                {
                    error = "Unity returned null while creating the AudioClip.";
                    return;
                }
                string clipName = Path.GetFileNameWithoutExtension(pending.FullPath);
                clip.CreateUserSound(clipName, samples.Length / channels, channels, frequency, false);
                // SetData writes all samples from offset 0. A false return throws, so finally
                // destroys the unregistered clip.
                if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Unity could not upload the decoded AudioClip samples.");

                lock (SyncRoot)
                {
                    LoadedAudioClips[pending.Key] = new LoadedAudioClipHandle(pending.Key, pending.ModId, pending.NormalizedModId, pending.RelativePath, pending.FullPath, pending.AudioType, clip, DateTimeOffset.UtcNow.ToString("O"));
                    clipRegistered = true;
                    _audioClipLoadCompleteCount++;
                    _lastAssetOperation = "complete-load-audioclip";
                    _lastAssetError = "";
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }
            finally
            {
                if (!clipRegistered)
                {
                    try { if (clip != null) UnityEngine.Object.Destroy(clip); }
                    catch (Exception exception) { error = CombineErrors(error, "Unregistered AudioClip cleanup failed: " + exception.Message); }
                }
                error = CombineErrors(error, FinishAudioRequest(pending));
                // If the clip was already registered, a later disposal error is recorded without
                // counting a failed load.
                if (error != null) RecordAudioClipCompletionFailure(pending, error, !clipRegistered);
            }
        }

        private static void RecordAudioClipCompletionFailure(PendingAudioClipLoadHandle pending, string error, bool loadFailed = true)
        {
            lock (SyncRoot)
            {
                if (loadFailed) _audioClipLoadFailureCount++;
                _lastAssetOperation = "complete-load-audioclip";
                _lastAssetError = error ?? "";
            }
        }

        /// <summary>
        /// Turns a caller path into the canonical '/'-joined relative form used in keys; for
        /// example, "./sfx//hit.wav" becomes "sfx/hit.wav". Any ".." segment is rejected outright
        /// rather than resolved. A path with no segments left, such as ".", is rejected as well.
        /// </summary>
        private static string NormalizeRelativeAssetPath(string relativePath, string kind)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) throw new ArgumentException("A relative " + kind + " file path is required.", nameof(relativePath));
            relativePath = relativePath.Trim();
            if (Path.IsPathRooted(relativePath)) throw new ArgumentException("Mod " + kind + " file paths must be relative.", nameof(relativePath));

            // Both platform separators map to '/', and empty segments from doubled separators are
            // dropped.
            string[] parts = relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> safe = new List<string>();
            foreach (string part in parts)
            {
                if (part == "..") throw new ArgumentException("Mod " + kind + " file paths must stay under the mod " + kind + " directory.", nameof(relativePath));
                if (part != ".") safe.Add(part);
            }

            string normalized = string.Join("/", safe);
            if (normalized.Length == 0) throw new ArgumentException("Mod " + kind + " file paths must stay under the mod " + kind + " directory.", nameof(relativePath));
            return normalized;
        }

        /// <summary>
        /// The key is the mod id, a colon, and the lowercased relative path. For example, "mymod"
        /// and "Sfx/Hit.WAV" give "mymod:sfx/hit.wav".
        /// </summary>
        private static string CreateAssetKey(string normalizedModId, string normalizedRelativePath)
        {
            return (normalizedModId ?? "unknown-mod") + ":" + (normalizedRelativePath ?? "").ToLowerInvariant();
        }

        private static bool IsAssetBundleFile(string path)
        {
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".assetbundle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".bundle", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAudioClipFile(string path)
        {
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".aiff", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".aif", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unmatched extensions give UNKNOWN. The result is only stored as text on the handles.
        /// </summary>
        private static AudioType GetAudioType(string path)
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase)) return AudioType.WAV;
            if (string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase)) return AudioType.OGGVORBIS;
            if (string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase)) return AudioType.MPEG;
            if (string.Equals(extension, ".aiff", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".aif", StringComparison.OrdinalIgnoreCase)) return AudioType.AIFF;
            return AudioType.UNKNOWN;
        }

        /// <summary>
        /// Reads every counter and list inside one lock, so the values agree with each other. The
        /// nested Get calls take SyncRoot again, which Monitor allows on the same thread.
        /// </summary>
        internal static void GetRuntimeMetrics(
            out int loadedAssetBundleCount,
            out int assetBundleLoadAttemptCount,
            out int assetBundleLoadFailureCount,
            out int assetBundleUnloadCount,
            out int loadedAudioClipCount,
            out int pendingAudioClipLoadCount,
            out int audioClipLoadAttemptCount,
            out int audioClipLoadFailureCount,
            out int audioClipLoadCompleteCount,
            out int audioClipUnloadCount,
            out string lastAssetOperation,
            out string lastAssetError,
            out IReadOnlyList<LoadedAssetBundleSnapshot> loadedAssetBundles,
            out IReadOnlyList<LoadedAudioClipSnapshot> loadedAudioClips,
            out IReadOnlyList<PendingAudioClipLoadSnapshot> pendingAudioClipLoads)
        {
            lock (SyncRoot)
            {
                loadedAssetBundleCount = LoadedAssetBundles.Count;
                assetBundleLoadAttemptCount = _assetBundleLoadAttemptCount;
                assetBundleLoadFailureCount = _assetBundleLoadFailureCount;
                assetBundleUnloadCount = _assetBundleUnloadCount;
                loadedAudioClipCount = LoadedAudioClips.Count;
                pendingAudioClipLoadCount = PendingAudioClipLoads.Count;
                audioClipLoadAttemptCount = _audioClipLoadAttemptCount;
                audioClipLoadFailureCount = _audioClipLoadFailureCount;
                audioClipLoadCompleteCount = _audioClipLoadCompleteCount;
                audioClipUnloadCount = _audioClipUnloadCount;
                lastAssetOperation = _lastAssetOperation ?? "";
                lastAssetError = _lastAssetError ?? "";
                loadedAssetBundles = GetLoadedAssetBundles();
                loadedAudioClips = GetLoadedAudioClips();
                pendingAudioClipLoads = GetPendingAudioClipLoads();
            }
        }

        /// <summary>
        /// Combines and fully resolves the path, then requires it to start with the root plus a
        /// trailing separator, compared case-insensitively. Without the separator, a sibling
        /// directory such as "mymod2" would pass a check against "mymod".
        /// </summary>
        private static string ResolveModFilePath(string modDirectory, string relativePath, string kind)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) throw new ArgumentException("A relative " + kind + " file path is required.", nameof(relativePath));
            if (string.IsNullOrWhiteSpace(modDirectory)) throw new InvalidOperationException("Dortelio mod " + kind + " directory is not available.");
            if (Path.IsPathRooted(relativePath)) throw new ArgumentException("Mod " + kind + " file paths must be relative.", nameof(relativePath));

            string candidate = Path.GetFullPath(Path.Combine(modDirectory, relativePath));
            string rootPath = EnsureTrailingSeparator(Path.GetFullPath(modDirectory));
            if (!candidate.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Mod " + kind + " file paths must stay under the mod " + kind + " directory.", nameof(relativePath));
            return candidate;
        }

        /// <summary>
        /// Returns null for a blank root. A null child falls back to "unknown-mod", and a child
        /// that resolves outside the root throws.
        /// </summary>
        private static string CombineUnderRoot(string root, string child, string kind)
        {
            if (string.IsNullOrWhiteSpace(root)) return null;

            string rootPath = EnsureTrailingSeparator(Path.GetFullPath(root));
            string candidate = Path.GetFullPath(Path.Combine(rootPath, child ?? "unknown-mod"));
            if (!candidate.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Resolved " + kind + " path escaped the Dortelio " + kind + " root.");
            }
            return candidate;
        }

        /// <summary>
        /// Blank patterns mean "*". Patterns containing a directory separator or a colon are
        /// rejected, because only file-name patterns are accepted.
        /// </summary>
        private static string NormalizeSearchPattern(string searchPattern)
        {
            string pattern = string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern.Trim();
            if (pattern.IndexOf(Path.DirectorySeparatorChar) >= 0 || pattern.IndexOf(Path.AltDirectorySeparatorChar) >= 0 || pattern.IndexOf(':') >= 0)
            {
                throw new ArgumentException("Search patterns must be file patterns, not paths.", nameof(searchPattern));
            }
            return pattern;
        }

        /// <summary>
        /// Adds the platform separator when it is missing, so prefix checks compare whole directory
        /// names.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;

            string separator = Path.DirectorySeparatorChar.ToString();
            return path.EndsWith(separator, StringComparison.Ordinal) ? path : path + separator;
        }

        private static void EnsureDirectory(string path)
        {
            if (!string.IsNullOrWhiteSpace(path)) Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Gives the last path component for compact menu values; for example, a path ending in
        /// "Mods\" gives "Mods". Blank input gives "Unavailable".
        /// </summary>
        private static string ShortPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "Unavailable";
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrWhiteSpace(name) ? path : name;
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }

        /// <summary>
        /// Menu provider registered by Initialize. Each CreateContent call builds the status page
        /// through Assets.CreateContent.
        /// </summary>
        private sealed class Provider : IMenuContentProvider
        {
            public string Id { get { return "solmerel.menu.sons.assets"; } }
            public string DisplayName { get { return "Sons Assets"; } }
            public string Kind { get { return "status"; } }
            public int Priority { get { return 722; } }
            public string Source { get { return "Dortelio Loader"; } }
            public string Description { get { return "Show Sons asset and audio path helpers."; } }
            public bool RequiresAuthorization { get { return false; } }
            public bool Enabled { get { return true; } }
            public MenuContentSnapshot CreateContent() { return Assets.CreateContent(); }
        }
    }
}
