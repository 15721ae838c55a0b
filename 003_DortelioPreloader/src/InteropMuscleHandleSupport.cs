/*
 * Fills a caller's array of MuscleHandle values with the fixed list of 95 (part, dof) pairs.
 * Before writing, it checks by reflection that T has the exact two-int layout, that the part enum
 * has the expected names and values, and that the running engine version matches. The layout check
 * runs once per T through a static field of a nested generic class. Each element is then
 * overwritten by reinterpreting it as a private struct with the same layout.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Startup;

namespace Dortelio.Preloader;

/// <summary>
/// Fills muscle handles in the Unity 2022.2.16 muscle enumeration order.
/// </summary>
public static class InteropMuscleHandleSupport
{
    private const int MuscleCount = 95;
    private const string AnimationModule = "UnityEngine.AnimationModule";
    private static readonly Version SupportedVersion = new(2022, 2, 16);

    /// <summary>
    /// Mirrors the validated handle layout: part at offset 0, dof at offset 4, eight bytes in all,
    /// so Unsafe.As can write it over a T element.
    /// </summary>
    private readonly struct MuscleValue
    {
        internal readonly int Part;
        internal readonly int Dof;

        internal MuscleValue(int part, int dof)
        {
            Part = part;
            Dof = dof;
        }
    }

    /// <summary>
    /// IsSupported is computed once per T when this class is initialized, and every later call for
    /// the same T reuses that result.
    /// </summary>
    private static class HandleLayout<T> where T : struct
    {
        private static bool Validate()
        {
            Type type = typeof(T);
            // T must be the named non-generic type from the animation assembly, with sequential
            // layout, no references and a size of exactly eight bytes.
            if (type.FullName != "UnityEngine.Animations.MuscleHandle" ||
                type.Assembly.GetName().Name != AnimationModule ||
                type.IsGenericType ||
                !type.IsLayoutSequential ||
                RuntimeHelpers.IsReferenceOrContainsReferences<T>() ||
                Unsafe.SizeOf<T>() != 8)
            {
                return false;
            }

            FieldInfo[] fields = type.GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo partField = type.GetField(
                "<humanPartDof>k__BackingField",
                BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
            FieldInfo dofField = type.GetField(
                "<dof>k__BackingField",
                BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
            // Exactly two instance fields, both compiler-generated property backing fields; dof
            // must be an int at offset 4 and the part field must sit at offset 0.
            if (fields.Length != 2 || partField == null || dofField == null ||
                dofField.FieldType != typeof(int) ||
                Marshal.OffsetOf<T>(partField.Name) != IntPtr.Zero ||
                Marshal.OffsetOf<T>(dofField.Name) != new IntPtr(4))
            {
                return false;
            }

            // The part field's type must be an int-backed enum from the same assembly, so its
            // values fit the int stored by MuscleValue.
            Type partEnum = partField.FieldType;
            if (partEnum.FullName != "UnityEngine.HumanPartDof" ||
                partEnum.Assembly != type.Assembly ||
                !partEnum.IsEnum ||
                Enum.GetUnderlyingType(partEnum) != typeof(int))
            {
                return false;
            }

            string[] expectedNames =
            {
                "Body", "Head", "LeftLeg", "RightLeg",
                "LeftArm", "RightArm", "LeftThumb", "LeftIndex",
                "LeftMiddle", "LeftRing", "LeftLittle", "RightThumb",
                "RightIndex", "RightMiddle", "RightRing", "RightLittle",
                "LastHumanPartDof",
            };
            string[] names = Enum.GetNames(partEnum);
            if (names.Length != expectedNames.Length)
            {
                return false;
            }

            // Each expected name must sit at its own index and carry that index as its value, for
            // example Head = 1 and LastHumanPartDof = 16; any rename, reorder or renumbering
            // rejects T.
            for (int index = 0; index < expectedNames.Length; index++)
            {
                if (names[index] != expectedNames[index] ||
                    partEnum.GetField(expectedNames[index])?.GetRawConstantValue()
                        is not int constant ||
                    constant != index)
                {
                    return false;
                }
            }

            return true;
        }

        internal static readonly bool IsSupported = Validate();
    }

    public static void GetMuscleHandles<T>(T[] muscleHandles) where T : struct
    {
        ArgumentNullException.ThrowIfNull(muscleHandles);
        // A longer array is allowed; only the first 95 elements are written and the rest are left
        // as they were.
        if (muscleHandles.Length < MuscleCount)
        {
            throw new ArgumentException(
                "At least 95 muscle handles are required.", nameof(muscleHandles));
        }

        if (!HandleLayout<T>.IsSupported)
        {
            throw new NotSupportedException(
                "Muscle enumeration requires the exact restored MuscleHandle layout.");
        }

        if (Il2CppInteropRuntime.Instance.UnityVersion != SupportedVersion)
        {
            throw new NotSupportedException(
                "Muscle enumeration requires the matched Unity 2022.2.16 runtime.");
        }

        int index = 0;
        // Parts 0 to 15 are written and LastHumanPartDof (16) is not. The counts total 95: parts
        // 0, 4 and 5 have 9, part 1 has 12, parts 2 and 3 have 8, and the ten finger parts have 4
        // each, giving 27 + 12 + 16 + 40.
        for (int part = 0; part < 16; part++)
        {
            int dofCount;
            switch (part)
            {
                case 0:
                case 4:
                case 5:
                    dofCount = 9;
                    break;
                case 1:
                    dofCount = 12;
                    break;
                case 2:
                case 3:
                    dofCount = 8;
                    break;
                default:
                    dofCount = 4;
                    break;
            }

            for (int dof = 0; dof < dofCount; dof++)
            {
                // The index runs from 0 to 94 in part order. For example, part 0 fills slots 0 to
                // 8, part 1 fills 9 to 20 and part 2 starts at 21.
                Unsafe.As<T, MuscleValue>(ref muscleHandles[index++]) =
                    new MuscleValue(part, dof);
            }
        }
    }
}
