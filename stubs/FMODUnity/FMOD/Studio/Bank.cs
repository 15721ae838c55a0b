// Stand-in for FMODUnity (FMOD.Studio.Bank): a loaded bank's loading and sample states and its unload; no bank format is read, so it lists no events.
#nullable disable
namespace FMOD.Studio
{
    public partial struct Bank
    {
        public nint handle;

        /// <summary>What FMOD holds for a loaded bank.</summary>
        internal sealed class Data
        {
            /// <summary>A bank file loads whole when it is loaded.</summary>
            internal global::FMOD.Studio.LOADING_STATE Loading = global::FMOD.Studio.LOADING_STATE.LOADED;
            internal global::FMOD.Studio.LOADING_STATE Samples = global::FMOD.Studio.LOADING_STATE.UNLOADED;
        }

        private Data State => global::FMOD.Handles.Get<Data>(handle);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getEventList(out global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::FMOD.Studio.EventDescription> arg0)
        {
            // A valid bank always gives an empty list here, while FMOD lists the events the bank
            // holds.
            arg0 = State == null ? null : new global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::FMOD.Studio.EventDescription>(0);
            return arg0 == null ? global::FMOD.RESULT.ERR_INVALID_HANDLE : global::FMOD.RESULT.OK;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getEventCount(out int arg0) { arg0 = 0; return State == null ? global::FMOD.RESULT.ERR_INVALID_HANDLE : global::FMOD.RESULT.OK; }
        /// <summary>
        /// Sample data is LOADED at once here; FMOD loads it asynchronously and reports LOADING
        /// until it is done.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT loadSampleData() => SetSamples(global::FMOD.Studio.LOADING_STATE.LOADED);
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT unloadSampleData() => SetSamples(global::FMOD.Studio.LOADING_STATE.UNLOADED);
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getSampleLoadingState(ref global::FMOD.Studio.LOADING_STATE arg0)
        {
            Data state = State;
            if (state == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            arg0 = state.Samples;
            return global::FMOD.RESULT.OK;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool isValid() => State != null;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getLoadingState(ref global::FMOD.Studio.LOADING_STATE arg0)
        {
            Data state = State;
            if (state == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            arg0 = state.Loading;
            return global::FMOD.RESULT.OK;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT unload()
        {
            if (State == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            global::FMOD.Handles.Remove(handle);
            return global::FMOD.RESULT.OK;
        }

        private global::FMOD.RESULT SetSamples(global::FMOD.Studio.LOADING_STATE samples)
        {
            Data state = State;
            if (state == null) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            state.Samples = samples;
            return global::FMOD.RESULT.OK;
        }
    }
}
