// Stand-in for RedLoader (RedLoader.MetadataHelper): the attributes of a patcher method.
using System.Reflection;

namespace RedLoader;

public static partial class MetadataHelper
{
    public static T[] GetAttributes<T>(MemberInfo member) where T : Attribute =>
        member.GetCustomAttributes(typeof(T), true).OfType<T>().ToArray();
}
