// Stand-in for FMODUnity (FMOD.System): the core system; opens a plain PCM WAV file as a sound decoded into memory.
#nullable disable
namespace FMOD
{
    public partial struct System
    {
        public nint handle;

        /// <summary>
        /// Decodes the file at once (the stand-in reads plain PCM WAV only: integer 8, 16, 24 or 32
        /// bits, or 32-bit float); a missing file is not found, any other content is of a format it
        /// cannot read. The mode changes nothing here.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT createSound(string arg0, object arg1, out global::FMOD.Sound arg2)
        {
            arg2 = default;
            if (Handles.Get<object>(handle) == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            if (!global::System.IO.File.Exists(arg0)) return global::FMOD.RESULT.ERR_FILE_NOTFOUND;
            global::FMOD.Sound.Data sound = global::FMOD.Sound.Data.ReadWave(global::System.IO.File.ReadAllBytes(arg0));
            if (sound == null) return global::FMOD.RESULT.ERR_FORMAT;
            arg2.handle = Handles.Add(sound);
            return global::FMOD.RESULT.OK;
        }
    }
}
