// Stand-in for UnityEngine.AudioModule (UnityEngine.AudioClip): a sound's length and format.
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

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

    public bool LoadAudioData() => true;

    public bool UnloadAudioData() => true;
}
