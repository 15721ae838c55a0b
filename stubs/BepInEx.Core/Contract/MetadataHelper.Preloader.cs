// Stand-in for BepInEx.Core (BepInEx.MetadataHelper): the attributes of a patcher method.
using System.Reflection;

namespace BepInEx;

public static partial class MetadataHelper
{
    public static T[] GetAttributes<T>(MemberInfo member) where T : Attribute =>
        member.GetCustomAttributes(typeof(T), true).OfType<T>().ToArray();
}
