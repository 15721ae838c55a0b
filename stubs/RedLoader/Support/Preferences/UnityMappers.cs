// Stand-in for RedLoader (RedLoader.Support.Preferences.UnityMappers): only the members Dortelio calls.
using Tomlet;
using Tomlet.Models;
using UnityEngine;

namespace RedLoader.Support.Preferences;

/// <summary>Teaches Tomlet the Unity value types, so config entries can hold them.</summary>
public static partial class UnityMappers
{
    public static void RegisterMappers()
    {
        TomletMain.RegisterMapper(WriteColor, ReadColor);
        TomletMain.RegisterMapper(WriteVector3, ReadVector3);
    }

    private static TomlValue? WriteColor(Color value) => Floats(value.r, value.g, value.b, value.a);

    private static Color ReadColor(TomlValue value)
    {
        float[] parts = Read(value, 4);
        return new Color(parts[0], parts[1], parts[2], parts[3]);
    }

    private static TomlValue? WriteVector3(Vector3 value) => Floats(value.x, value.y, value.z);

    private static Vector3 ReadVector3(TomlValue value)
    {
        float[] parts = Read(value, 3);
        return new Vector3(parts[0], parts[1], parts[2]);
    }

    private static TomlArray Floats(params float[] values)
    {
        var array = new TomlArray();
        foreach (float value in values) array.ArrayValues.Add(new TomlDouble(value));
        return array;
    }

    private static float[] Read(TomlValue value, int count)
    {
        if (value is not TomlArray array || array.Count != count)
            throw new Tomlet.Exceptions.TomlTypeMismatchException(typeof(TomlArray), value.GetType(), typeof(float[]));
        return array.Select(item => item is TomlDouble d ? (float)d.Value : item is TomlLong l ? l.Value : throw new FormatException("Not a number: " + item)).ToArray();
    }
}
