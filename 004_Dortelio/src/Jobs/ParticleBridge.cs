/*
 * Exposes the native x, y, z (and w) float arrays of a Unity particle job as spans, so particle
 * vectors can be read and written by index. Each ref struct keeps one span per component, all
 * sized to the same count. A component whose pointer is zero, or any component when the count is
 * zero, becomes an empty span. IsAvailable tells whether every span really holds the full count.
 * The indexer builds a vector from one element of each span.
 */
using System;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;

namespace Dortelio.Jobs;

public readonly ref struct ParticleVector3Data
{
    public Span<float> X { get; }

    public Span<float> Y { get; }

    public Span<float> Z { get; }

    public int Count { get; }

    /// <summary>
    /// Example: with Count 5 and a zero y pointer, Y is empty, so this is false and indexing any
    /// particle throws.
    /// </summary>
    public bool IsAvailable =>
        X.Length == Count && Y.Length == Count && Z.Length == Count;

    /// <summary>
    /// The spans alias the native buffers and do not copy them, so writes through Set go straight
    /// into the particle data. Being a ref struct, the view cannot be stored past the job callback
    /// that supplied the buffers.
    /// </summary>
    internal unsafe ParticleVector3Data(
        scoped in NativeParticleData.Array3 data,
        int count)
    {
        Count = count;
        X = data.x == IntPtr.Zero || count == 0
            ? Span<float>.Empty
            : new Span<float>(data.x.ToPointer(), count);
        Y = data.y == IntPtr.Zero || count == 0
            ? Span<float>.Empty
            : new Span<float>(data.y.ToPointer(), count);
        Z = data.z == IntPtr.Zero || count == 0
            ? Span<float>.Empty
            : new Span<float>(data.z.ToPointer(), count);
    }

    /// <summary>
    /// No availability check is made here: an empty component span makes the span indexer throw
    /// IndexOutOfRangeException.
    /// </summary>
    public Vector3 this[int index] => new()
    {
        x = X[index],
        y = Y[index],
        z = Z[index]
    };

    public void Set(int index, Vector3 value)
    {
        // The uint casts also reject negative indices, since -1 becomes uint.MaxValue.
        if ((uint)index >= (uint)X.Length
            || (uint)index >= (uint)Y.Length
            || (uint)index >= (uint)Z.Length)
        {
            // Every span is checked before any write, so a failing index never leaves a vector
            // half written.
            throw new IndexOutOfRangeException();
        }

        X[index] = value.x;
        Y[index] = value.y;
        Z[index] = value.z;
    }
}

public readonly ref struct ParticleVector4Data
{
    public Span<float> X { get; }

    public Span<float> Y { get; }

    public Span<float> Z { get; }

    public Span<float> W { get; }

    public int Count { get; }

    public bool IsAvailable =>
        X.Length == Count
        && Y.Length == Count
        && Z.Length == Count
        && W.Length == Count;

    internal unsafe ParticleVector4Data(
        scoped in NativeParticleData.Array4 data,
        int count)
    {
        Count = count;
        X = data.x == IntPtr.Zero || count == 0
            ? Span<float>.Empty
            : new Span<float>(data.x.ToPointer(), count);
        Y = data.y == IntPtr.Zero || count == 0
            ? Span<float>.Empty
            : new Span<float>(data.y.ToPointer(), count);
        Z = data.z == IntPtr.Zero || count == 0
            ? Span<float>.Empty
            : new Span<float>(data.z.ToPointer(), count);
        W = data.w == IntPtr.Zero || count == 0
            ? Span<float>.Empty
            : new Span<float>(data.w.ToPointer(), count);
    }

    public Vector4 this[int index] => new()
    {
        x = X[index],
        y = Y[index],
        z = Z[index],
        w = W[index]
    };

    public void Set(int index, Vector4 value)
    {
        // Same all-components check as the three-component Set, now including W, so nothing is
        // written unless every component span can take the index.
        if ((uint)index >= (uint)X.Length
            || (uint)index >= (uint)Y.Length
            || (uint)index >= (uint)Z.Length
            || (uint)index >= (uint)W.Length)
        {
            throw new IndexOutOfRangeException();
        }

        X[index] = value.x;
        Y[index] = value.y;
        Z[index] = value.z;
        W[index] = value.w;
    }
}
