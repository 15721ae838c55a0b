// Stand-in for UnityEngine.CoreModule (UnityEngine.Matrix4x4): a 4x4 transform matrix (column vectors).
using System.Numerics;

namespace UnityEngine;

public partial struct Matrix4x4 : IEquatable<Matrix4x4>
{
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    public static Matrix4x4 zero => new();

    public float this[int row, int column]
    {
        get => this[row + column * 4];
        set => this[row + column * 4] = value;
    }

    public float this[int index]
    {
        get => index switch
        {
            0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
            8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
            _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
        };
        set
        {
            switch (index)
            {
                case 0: m00 = value; break;
                case 1: m10 = value; break;
                case 2: m20 = value; break;
                case 3: m30 = value; break;
                case 4: m01 = value; break;
                case 5: m11 = value; break;
                case 6: m21 = value; break;
                case 7: m31 = value; break;
                case 8: m02 = value; break;
                case 9: m12 = value; break;
                case 10: m22 = value; break;
                case 11: m32 = value; break;
                case 12: m03 = value; break;
                case 13: m13 = value; break;
                case 14: m23 = value; break;
                case 15: m33 = value; break;
                default: throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }
    }

    public Matrix4x4 inverse
    {
        get
        {
            // System.Numerics uses row vectors; transpose in and out.
            var n = new Matrix4x4x(this);
            return Matrix4x4x.Invert(n);
        }
    }

    public float determinant => new System.Numerics.Matrix4x4(
        m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33).GetDeterminant();

    public Matrix4x4 transpose
    {
        get
        {
            var t = new Matrix4x4();
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++) t[r, c] = this[c, r];
            }

            return t;
        }
    }

    public Vector4 GetColumn(int index) => new(this[0, index], this[1, index], this[2, index], this[3, index]);

    public Vector4 GetRow(int index) => new(this[index, 0], this[index, 1], this[index, 2], this[index, 3]);

    public void SetColumn(int index, Vector4 column)
    {
        this[0, index] = column.x;
        this[1, index] = column.y;
        this[2, index] = column.z;
        this[3, index] = column.w;
    }

    public void SetRow(int index, Vector4 row)
    {
        this[index, 0] = row.x;
        this[index, 1] = row.y;
        this[index, 2] = row.z;
        this[index, 3] = row.w;
    }

    public Vector3 GetPosition() => new(m03, m13, m23);

    public Vector3 lossyScale => new(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);

    public Quaternion rotation => Quaternion.LookRotation(GetColumn(2), GetColumn(1));

    public Vector3 MultiplyPoint(Vector3 point)
    {
        var v = this * new Vector4(point.x, point.y, point.z, 1f);
        // This stub divides by 1 when w is zero; Unity divides by w as it is, giving infinity or
        // NaN.
        return new Vector3(v.x, v.y, v.z) / (v.w == 0f ? 1f : v.w);
    }

    public Vector3 MultiplyPoint3x4(Vector3 point) =>
        new(m00 * point.x + m01 * point.y + m02 * point.z + m03,
            m10 * point.x + m11 * point.y + m12 * point.z + m13,
            m20 * point.x + m21 * point.y + m22 * point.z + m23);

    public Vector3 MultiplyVector(Vector3 vector) =>
        new(m00 * vector.x + m01 * vector.y + m02 * vector.z,
            m10 * vector.x + m11 * vector.y + m12 * vector.z,
            m20 * vector.x + m21 * vector.y + m22 * vector.z);

    public static Matrix4x4 Translate(Vector3 vector)
    {
        var m = identity;
        m.m03 = vector.x;
        m.m13 = vector.y;
        m.m23 = vector.z;
        return m;
    }

    public static Matrix4x4 Scale(Vector3 vector)
    {
        var m = identity;
        m.m00 = vector.x;
        m.m11 = vector.y;
        m.m22 = vector.z;
        return m;
    }

    public static Matrix4x4 Rotate(Quaternion q)
    {
        var m = identity;
        m.SetColumn(0, (Vector4)(q * Vector3.right));
        m.SetColumn(1, (Vector4)(q * Vector3.up));
        m.SetColumn(2, (Vector4)(q * Vector3.forward));
        return m;
    }

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);

    public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
    {
        var result = new Matrix4x4();
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++)
            {
                var sum = 0f;
                for (var k = 0; k < 4; k++) sum += lhs[r, k] * rhs[k, c];
                result[r, c] = sum;
            }
        }

        return result;
    }

    public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector) =>
        new(lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
            lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
            lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
            lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);

    /// <summary>
    /// This stub compares the 16 elements exactly; Unity's == compares the four columns as Vector4
    /// values, which allows a small tolerance.
    /// </summary>
    public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs) => lhs.Equals(rhs);
    public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs) => !lhs.Equals(rhs);

    public bool Equals(Matrix4x4 other)
    {
        for (var i = 0; i < 16; i++)
        {
            if (!this[i].Equals(other[i])) return false;
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is Matrix4x4 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(m00, m11, m22, m33, m03, m13, m23);

    /// <summary>Bridge to System.Numerics for the inverse.</summary>
    private readonly struct Matrix4x4x
    {
        private readonly System.Numerics.Matrix4x4 _m;

        public Matrix4x4x(Matrix4x4 m)
        {
            _m = new System.Numerics.Matrix4x4(
                m.m00, m.m10, m.m20, m.m30,
                m.m01, m.m11, m.m21, m.m31,
                m.m02, m.m12, m.m22, m.m32,
                m.m03, m.m13, m.m23, m.m33);
        }

        public static Matrix4x4 Invert(Matrix4x4x n)
        {
            if (!System.Numerics.Matrix4x4.Invert(n._m, out var inv)) return zero;
            return new Matrix4x4
            {
                m00 = inv.M11, m10 = inv.M12, m20 = inv.M13, m30 = inv.M14,
                m01 = inv.M21, m11 = inv.M22, m21 = inv.M23, m31 = inv.M24,
                m02 = inv.M31, m12 = inv.M32, m22 = inv.M33, m32 = inv.M34,
                m03 = inv.M41, m13 = inv.M42, m23 = inv.M43, m33 = inv.M44,
            };
        }
    }
}
