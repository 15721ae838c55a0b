// Stand-in for FMODUnity (the FMOD library's native objects behind the handles): each live object by its handle.
namespace FMOD
{
    /// <summary>The objects FMOD made and has not released; a handle not listed is invalid.</summary>
    internal static class Handles
    {
        private static readonly global::System.Collections.Generic.Dictionary<nint, object> Live = new();
        private static nint _next;

        internal static nint Add(object target)
        {
            lock (Live) { Live.Add(++_next, target); return _next; }
        }

        internal static T Get<T>(nint handle) where T : class
        {
            lock (Live) return Live.TryGetValue(handle, out object target) ? target as T : null;
        }

        internal static void Remove(nint handle)
        {
            lock (Live) Live.Remove(handle);
        }
    }
}
