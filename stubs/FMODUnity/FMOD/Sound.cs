// Stand-in for FMODUnity (FMOD.Sound): a sound decoded into memory: its open state, format, rate and length, and its PCM data locked for reading.
#nullable disable
using global::System.Buffers.Binary;

namespace FMOD
{
    public partial struct Sound
    {
        public nint handle;

        /// <summary>A decoded sound: its PCM data (signed, little-endian) in native memory until it is released.</summary>
        internal sealed class Data
        {
            internal global::FMOD.SOUND_FORMAT Format;
            internal int Channels;
            internal int Bits;
            internal float Frequency;
            internal uint Length;
            internal nint Samples;

            /// <summary>The sound in a RIFF WAVE file of PCM or float samples, or null.</summary>
            internal static unsafe Data ReadWave(byte[] file)
            {
                global::System.ReadOnlySpan<byte> bytes = file;
                if (bytes.Length < 12 || !bytes.Slice(0, 4).SequenceEqual("RIFF"u8) || !bytes.Slice(8, 4).SequenceEqual("WAVE"u8)) return null;
                Data sound = null;
                for (int at = 12; at + 8 <= bytes.Length;)
                {
                    global::System.ReadOnlySpan<byte> id = bytes.Slice(at, 4);
                    long size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at + 4));
                    if (at + 8 + size > bytes.Length) return null;
                    global::System.ReadOnlySpan<byte> chunk = bytes.Slice(at + 8, (int)size);
                    if (id.SequenceEqual("fmt "u8) && chunk.Length >= 16)
                    {
                        int tag = BinaryPrimitives.ReadUInt16LittleEndian(chunk);
                        int bits = BinaryPrimitives.ReadUInt16LittleEndian(chunk.Slice(14));
                        global::FMOD.SOUND_FORMAT? format = (tag, bits) switch
                        {
                            (1, 8) => global::FMOD.SOUND_FORMAT.PCM8,
                            (1, 16) => global::FMOD.SOUND_FORMAT.PCM16,
                            (1, 24) => global::FMOD.SOUND_FORMAT.PCM24,
                            (1, 32) => global::FMOD.SOUND_FORMAT.PCM32,
                            (3, 32) => global::FMOD.SOUND_FORMAT.PCMFLOAT,
                            _ => null,
                        };
                        if (format == null) return null;
                        sound = new Data { Format = format.Value, Bits = bits, Channels = BinaryPrimitives.ReadUInt16LittleEndian(chunk.Slice(2)), Frequency = BinaryPrimitives.ReadUInt32LittleEndian(chunk.Slice(4)) };
                    }
                    else if (id.SequenceEqual("data"u8) && sound != null)
                    {
                        sound.Length = (uint)chunk.Length;
                        sound.Samples = (nint)global::System.Runtime.InteropServices.NativeMemory.Alloc((nuint)global::System.Math.Max(1, chunk.Length));
                        global::System.Span<byte> samples = new global::System.Span<byte>((void*)sound.Samples, chunk.Length);
                        chunk.CopyTo(samples);
                        // WAV keeps 8-bit samples unsigned; FMOD's PCM8 is signed.
                        if (sound.Format == global::FMOD.SOUND_FORMAT.PCM8) for (int i = 0; i < samples.Length; i++) samples[i] ^= 0x80;
                        return sound;
                    }
                    at += 8 + (int)size + (int)(size & 1);
                }
                return null;
            }
        }

        private Data State => Handles.Get<Data>(handle);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool hasHandle() => handle != 0;
        /// <summary>The sound is decoded when it is created, so a live one is ready.</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getOpenState(ref global::FMOD.OPENSTATE arg0, ref uint arg1, ref bool arg2, ref bool arg3)
        {
            if (State == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            arg0 = global::FMOD.OPENSTATE.READY;
            arg1 = 100;
            arg2 = false;
            arg3 = false;
            return global::FMOD.RESULT.OK;
        }
        /// <summary>
        /// FMOD reports the file type in arg0, but this stub leaves it as passed.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getFormat(ref global::FMOD.SOUND_TYPE arg0, ref global::FMOD.SOUND_FORMAT arg1, ref int arg2, ref int arg3)
        {
            Data state = State;
            if (state == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            arg1 = state.Format;
            arg2 = state.Channels;
            arg3 = state.Bits;
            return global::FMOD.RESULT.OK;
        }
        /// <summary>
        /// arg1 is always null here, where FMOD's wrapper hands back the default priority as an
        /// int.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getDefaults(out float arg0, out object arg1)
        {
            Data state = State;
            arg0 = state?.Frequency ?? 0;
            arg1 = null;
            return state == null ? global::FMOD.RESULT.ERR_INVALID_HANDLE : global::FMOD.RESULT.OK;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getLength(out uint arg0, global::FMOD.TIMEUNIT arg1)
        {
            Data state = State;
            arg0 = 0;
            if (state == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            uint frames = state.Length / (uint)global::System.Math.Max(1, state.Channels * state.Bits / 8);
            // Every unit other than PCM bytes and PCM frames comes back as milliseconds here,
            // unlike FMOD. For example, 176400 bytes of 16-bit stereo is 176400 / 4 = 44100
            // frames, which is 1000 ms at 44100 Hz.
            arg0 = arg1 switch
            {
                global::FMOD.TIMEUNIT.PCMBYTES => state.Length,
                global::FMOD.TIMEUNIT.PCM => frames,
                _ => (uint)(frames * 1000L / global::System.Math.Max(1, (long)state.Frequency)),
            };
            return global::FMOD.RESULT.OK;
        }
        /// <summary>The decoded data from the offset: all of it in the first piece, none in the second.</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT @lock(int arg0, uint arg1, out nint arg2, out nint arg3, out uint arg4, out uint arg5)
        {
            Data state = State;
            arg2 = arg3 = 0;
            arg4 = arg5 = 0;
            if (state == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            arg2 = state.Samples + arg0;
            arg4 = global::System.Math.Min(arg1, state.Length - (uint)arg0);
            return global::FMOD.RESULT.OK;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT unlock(nint arg0, nint arg1, uint arg2, uint arg3) => State == null ? global::FMOD.RESULT.ERR_INVALID_HANDLE : global::FMOD.RESULT.OK;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public unsafe global::FMOD.RESULT release()
        {
            Data state = State;
            if (state == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            Handles.Remove(handle);
            global::System.Runtime.InteropServices.NativeMemory.Free((void*)state.Samples);
            return global::FMOD.RESULT.OK;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void clearHandle() => handle = 0;
    }
}
