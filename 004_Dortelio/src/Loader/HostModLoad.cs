/*
 * Holds one mod's load result: identity, assembly path, status, load time and error text.
 */
namespace Dortelio.Loader;
/// <summary>
/// Ok is true only when Status is exactly "loaded" (ordinal, case-sensitive).
/// </summary>
internal sealed record HostModLoad(string Id,string Name,string Version,string Loader,string AssemblyPath,string Status,double LoadMs,string Error){public bool Ok=>Status== "loaded";}
