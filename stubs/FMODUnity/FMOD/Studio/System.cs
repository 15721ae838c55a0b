// Stand-in for FMODUnity (FMOD.Studio.System): the Studio system with its core system; loads a bank file that exists, refuses a missing one.
#nullable disable
namespace FMOD.Studio
{
    public partial struct System
    {
        public nint handle;

        /// <summary>A new Studio system; it holds its core system (the decoder of sound files).</summary>
        public static global::FMOD.RESULT create(out global::FMOD.Studio.System studiosystem)
        {
            studiosystem = new global::FMOD.Studio.System { handle = global::FMOD.Handles.Add(new global::FMOD.System { handle = global::FMOD.Handles.Add(new object()) }) };
            return global::FMOD.RESULT.OK;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool isValid() => global::FMOD.Handles.Get<object>(handle) is global::FMOD.System;

        /// <summary>A bank file that exists loads (its metadata at once); a missing one is not found. No bank format is read.</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT loadBankFile(string arg0, object arg1, out global::FMOD.Studio.Bank arg2)
        {
            arg2 = default;
            if (!isValid()) return global::FMOD.RESULT.ERR_INVALID_HANDLE;
            if (!global::System.IO.File.Exists(arg0)) return global::FMOD.RESULT.ERR_FILE_NOTFOUND;
            arg2.handle = global::FMOD.Handles.Add(new global::FMOD.Studio.Bank.Data());
            return global::FMOD.RESULT.OK;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getCoreSystem(out global::FMOD.System arg0)
        {
            arg0 = global::FMOD.Handles.Get<object>(handle) is global::FMOD.System core ? core : default;
            return arg0.handle != 0 ? global::FMOD.RESULT.OK : global::FMOD.RESULT.ERR_INVALID_HANDLE;
        }
    }
}
