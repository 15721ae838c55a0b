// Stand-in for UnityEngine.AudioModule (UnityEngine.AudioClip): a sound's length and format.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed partial class AudioClip : Object
{
    public AudioClip(IntPtr pointer) : base(pointer)
    {
    }

    public AudioClip()
    {
    }

    public float length => frequency > 0 ? (float)samples / frequency : 0f;
    public int samples { get; set; }
    public int channels { get; set; } = 1;
    public int frequency { get; set; } = 44100;
    public bool preloadAudioData { get; set; } = true;
    public bool loadInBackground { get; set; }
    public AudioDataLoadState loadState { get; set; } = AudioDataLoadState.Loaded;

    private float[] _data = System.Array.Empty<float>();

    /// <summary>The engine's empty clip, to be sized by CreateUserSound.</summary>
    public static AudioClip Construct_Internal() => new();

    public void CreateUserSound(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        this.name = name;
        samples = lengthSamples;
        this.channels = channels;
        this.frequency = frequency;
        _data = new float[Math.Max(0, lengthSamples * channels)];
    }

    public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        if (offsetSamples < 0 || (offsetSamples * channels) + data.Length > _data.Length) return false;
        data.CopyTo(_data, offsetSamples * channels);
        return true;
    }

    public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        if (offsetSamples < 0) return false;
        for (var i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) data[i] = _data[offsetSamples * channels + i];
        return true;
    }

    /// <summary>
    /// Unlike Unity, allocates no sample buffer, so SetData then fails for any non-empty data.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

    public bool LoadAudioData() => true;

    public bool UnloadAudioData() => true;
}
