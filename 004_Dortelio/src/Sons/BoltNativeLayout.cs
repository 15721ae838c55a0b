/*
 * Checks at startup that the native IL2CPP layout matches the hard-coded byte offsets used to read
 * Bolt's event dispatch queue and event objects directly. Qualify first confirms that
 * EventDispatcher's static _dispatchQueue field has type Queue<Event>. It then passes each queue
 * field and each event field to Require, which checks the field's name, offset and static flag.
 * The first mismatch throws InvalidOperationException, so the constants describe the layout only
 * once Qualify returns normally.
 */
using System;
using System.Runtime.CompilerServices;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UdpKit;

namespace Dortelio.Sons;

static class BoltNativeLayout
{
    internal const int QueueArray = 0x10;
    internal const int QueueHead = 0x18;
    internal const int QueueTail = 0x1c;
    internal const int QueueSize = 0x20;
    internal const int QueueVersion = 0x24;
    internal const int EventStorage = 0x40;
    internal const int EventTargets = 0x50;
    internal const int EventTargetEntity = 0x58;
    internal const int EventTargetConnection = 0x60;
    internal const int EventSourceConnection = 0x68;
    internal const int EventMeta = 0x70;

    internal static void Qualify()
    {
        // Running the wrapper type's class constructor completes its static initialization before
        // its native class pointer is read from the pointer store.
        RuntimeHelpers.RunClassConstructor(typeof(Il2CppSystem.Collections.Generic.Queue<Bolt.Event>).TypeHandle);
        var queueClass = Il2CppInterop.Runtime.Il2CppClassPointerStore<
            Il2CppSystem.Collections.Generic.Queue<Bolt.Event>>.NativeClassPtr;

        var queueType = Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_type(
            Require(Il2CppInterop.Runtime.Il2CppClassPointerStore<EventDispatcher>.NativeClassPtr, "_dispatchQueue", 0, true));
        // Comparing the resolved class rejects a field whose type is some other class; for a
        // generic instance this is the specific Queue<Event> instantiation.
        if (Il2CppInterop.Runtime.IL2CPP.il2cpp_type_get_class_or_element_class(queueType) != queueClass)
            throw new InvalidOperationException("Native dispatcher queue type is not Queue<Event>.");

        Require(queueClass, "_array", QueueArray, false);
        Require(queueClass, "_head", QueueHead, false);
        Require(queueClass, "_tail", QueueTail, false);
        Require(queueClass, "_size", QueueSize, false);
        Require(queueClass, "_version", QueueVersion, false);

        var eventClass = Il2CppInterop.Runtime.Il2CppClassPointerStore<Bolt.Event>.NativeClassPtr;
        foreach ((var name, var offset) in new[]
                 {
                     ("storage", EventStorage),
                     ("Targets", EventTargets),
                     ("TargetEntity", EventTargetEntity),
                     ("TargetConnection", EventTargetConnection),
                     ("SourceConnection", EventSourceConnection),
                     ("Meta", EventMeta)
                 })
            Require(eventClass, name, offset, false);
    }

    private static nint Require(nint type, string name, int offset, bool isStatic)
    {
        var field = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_field_from_name(type, name);
        // A field fails if it is absent, if it sits at another byte offset, or if its 0x10 flag
        // bit disagrees with isStatic; in ECMA-335 field attributes that bit marks a static field.
        // The static _dispatchQueue is expected at offset 0.
        if (field == IntPtr.Zero || (long)Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_offset(field) != offset ||
            ((Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_flags(field) & QueueArray) != 0) != isStatic)
            throw new InvalidOperationException("Unqualified native event field: " + name);
        return field;
    }
}
