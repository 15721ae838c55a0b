// Stand-in for BepInEx.Unity.Common (the Unity version type of UnityInfo.Version): only the members Dortelio calls.
using System.Globalization;

namespace BepInEx.Unity.Common;

/// <summary>A Unity version such as "2022.2.16f1": major.minor.build, then a release letter and number.</summary>
public readonly partial struct UnityVersion : IEquatable<UnityVersion>
{
    public UnityVersion(ushort major, ushort minor, ushort build)
        : this(major, minor, build, default, 0)
    {
    }

    public UnityVersion(ushort major, ushort minor, ushort build, char type, byte typeNumber)
    {
        Major = major;
        Minor = minor;
        Build = build;
        Type = type;
        TypeNumber = typeNumber;
    }

    public ushort Major { get; }

    public ushort Minor { get; }

    public ushort Build { get; }

    public char Type { get; }

    public byte TypeNumber { get; }

    public static UnityVersion Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var parts = text.Trim().Split('.', 3);
        if (parts.Length < 2)
            throw new FormatException("Not a Unity version: " + text);
        var major = ushort.Parse(parts[0], CultureInfo.InvariantCulture);
        var minor = ushort.Parse(parts[1], CultureInfo.InvariantCulture);
        if (parts.Length == 2)
            return new UnityVersion(major, minor, 0);
        var rest = parts[2];
        var digits = 0;
        while (digits < rest.Length && char.IsAsciiDigit(rest[digits]))
            digits++;
        var build = ushort.Parse(rest[..digits], CultureInfo.InvariantCulture);
        if (digits == rest.Length)
            return new UnityVersion(major, minor, build);
        var type = rest[digits];
        if (!char.IsAsciiLetter(type))
            throw new FormatException("Not a Unity version: " + text);
        var typeNumber = rest.Length > digits + 1 ? byte.Parse(rest[(digits + 1)..], CultureInfo.InvariantCulture) : (byte)0;
        return new UnityVersion(major, minor, build, type, typeNumber);
    }

    public bool Equals(UnityVersion other) =>
        Major == other.Major && Minor == other.Minor && Build == other.Build && Type == other.Type && TypeNumber == other.TypeNumber;

    public override bool Equals(object? obj) => obj is UnityVersion other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Build, Type, TypeNumber);

    public override string ToString() => Type == default ? $"{Major}.{Minor}.{Build}" : $"{Major}.{Minor}.{Build}{Type}{TypeNumber}";

    public static bool operator ==(UnityVersion left, UnityVersion right) => left.Equals(right);

    public static bool operator !=(UnityVersion left, UnityVersion right) => !left.Equals(right);
}
